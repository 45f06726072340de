using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using OpenMcdf;

namespace RevitDowngrader.App.Services
{
    /// <summary>
    /// Версия и признак совместной работы из потока BasicFileInfo файла .rvt (составной файл).
    /// Текст в UTF-16 и может начинаться с нечётного байта потока.
    /// </summary>
    public sealed class RvtFileInfo
    {
        public int Year;
        public bool Workshared;

        /// <summary>null, если потока BasicFileInfo нет или год в нём не найден.</summary>
        public static RvtFileInfo Read(string path)
        {
            var ms = new MemoryStream();
            using (var root = RootStorage.OpenRead(path))
            {
                if (!root.TryOpenStream("BasicFileInfo", out CfbStream s)) return null;
                using (s) s.CopyTo(ms);
            }
            byte[] data = ms.ToArray();
            for (int shift = 0; shift < 2 && shift < data.Length; shift++)
            {
                string text = Encoding.Unicode.GetString(data, shift, data.Length - shift);
                // "Format: 2024"; в файлах старше этой строки — "Autodesk Revit 2016 (...)".
                Match m = Regex.Match(text, @"Format: (\d{4})");
                if (!m.Success) m = Regex.Match(text, @"Autodesk Revit (\d{4})");
                if (!m.Success) continue;
                Match ws = Regex.Match(text, @"Worksharing: ([^\r\n\0]*)");
                return new RvtFileInfo
                {
                    Year = int.Parse(m.Groups[1].Value),
                    Workshared = ws.Success && ws.Groups[1].Value.Trim() != "Not enabled"
                };
            }
            return null;
        }
    }
}
