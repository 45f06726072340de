using System;
using System.IO;
using System.Text;

namespace RevitDowngrader.Worker
{
    /// <summary>
    /// Журнал задания: каждая запись — одна строка, дописывается в LogPath сразу, чтобы программа
    /// читала журнал, пока Revit работает. Строка: "P|процент|текст" — ход работы, "I|текст" —
    /// сведения, "W|текст" — предупреждение. Без пути журнала записи не пишутся.
    /// </summary>
    internal static class Log
    {
        private static readonly object Gate = new object();
        public static string Path;

        public static void Progress(int percent, string text) => Write("P|" + percent + "|" + text);
        public static void Info(string text) => Write("I|" + text);
        public static void Warn(string text) => Write("W|" + text);

        private static void Write(string line)
        {
            if (string.IsNullOrEmpty(Path)) return;
            // Переводы строк внутри записи (тексты исключений) заменяются, чтобы запись осталась одной строкой.
            lock (Gate)
                File.AppendAllText(Path, line.Replace("\r", "").Replace("\n", " ") + Environment.NewLine, new UTF8Encoding(false));
        }
    }
}
