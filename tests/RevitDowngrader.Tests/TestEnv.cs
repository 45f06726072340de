using System;
using System.Diagnostics;
using System.IO;
using System.Xml.Linq;
using RevitDowngrader.Shared;
using Xunit;

// Тесты меняют переменные окружения процесса и папки рядом с программой: по одному.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RevitDowngrader.Tests
{
    /// <summary>Временные папки, установки заглушки Revit и запуск Revit.exe с заданием.</summary>
    internal static class TestEnv
    {
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        /// <summary>Папка сборки проекта репозитория в той же конфигурации, что и тесты (bin/&lt;конфигурация&gt;/net48).</summary>
        public static string Out(string project)
        {
            var dir = new DirectoryInfo(Bin);
            string root = dir.Parent.Parent.Parent.Parent.Parent.FullName;
            return Path.Combine(root, project, "bin", dir.Parent.Name, dir.Name);
        }

        public static string NewDir()
        {
            string d = Path.Combine(Path.GetTempPath(), "rdg-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>Копия заглушки Revit в programFiles\Autodesk\Revit &lt;год&gt;; возвращает путь к Revit.exe.</summary>
        public static string InstallRevit(string programFiles, int year)
        {
            string dir = Path.Combine(programFiles, "Autodesk", "Revit " + year);
            Directory.CreateDirectory(dir);
            foreach (string f in Directory.GetFiles(Out("stubs/Revit")))
                File.Copy(f, Path.Combine(dir, Path.GetFileName(f)), true);
            return Path.Combine(dir, "Revit.exe");
        }

        private static readonly string ProgramFiles = NewDir();

        /// <summary>Revit.exe заглушки в общей временной папке Program Files (ставится один раз).</summary>
        public static string RevitExe(int year)
        {
            string exe = Path.Combine(ProgramFiles, "Autodesk", "Revit " + year, "Revit.exe");
            return File.Exists(exe) ? exe : InstallRevit(ProgramFiles, year);
        }

        /// <summary>
        /// Запуск Revit.exe, как его запускает пользователь: манифест модуля в Addins под своим HOME,
        /// задание в RVTDG_JOB. Возвращает итог задания или null, если он не записан.
        /// </summary>
        public static JobResult RunRevit(string exe, JobData job, string home)
        {
            string year = Path.GetFileName(Path.GetDirectoryName(exe)).Substring("Revit ".Length);
            string addins = Path.Combine(home, ".config", "Autodesk", "Revit", "Addins", year);
            Directory.CreateDirectory(addins);
            string worker = Path.Combine(Out("001_RevitDowngraderWorker"), "RevitDowngraderWorker.dll");
            XDocument x = XDocument.Load(Path.ChangeExtension(worker, ".addin"));
            x.Root.Element("AddIn").Element("Assembly").Value = worker;
            x.Save(Path.Combine(addins, "RevitDowngraderWorker.addin"));

            Directory.CreateDirectory(job.DataDir);
            job.LogPath = job.LogPath ?? Path.Combine(job.DataDir, job.Mode + ".log");
            job.ResultPath = job.ResultPath ?? Path.Combine(job.DataDir, job.Mode + ".result.json");
            File.Delete(job.ResultPath);
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardError = true };
            psi.EnvironmentVariables["HOME"] = home;
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            psi.EnvironmentVariables[JobData.EnvVar] = Json.ToText(job);
            using (Process p = Process.Start(psi))
            {
                string err = p.StandardError.ReadToEnd();
                Assert.True(p.WaitForExit(120000), "Revit.exe не завершился");
                Assert.True(p.ExitCode == 0, err);
            }
            return File.Exists(job.ResultPath) ? Json.Load<JobResult>(job.ResultPath) : null;
        }
    }
}
