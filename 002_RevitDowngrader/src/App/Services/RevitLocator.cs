/*
 * Locates Revit installations under Program Files and the worker add-ins shipped in the program's
 * Workers folder, one subfolder per Revit year. Find marks each installation with HasWorker when a
 * worker exists for its year. Pipeline.Register uses WorkerPath to find the assembly and manifest
 * for a job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RevitDowngrader.App.Services
{
    /// <summary>
    /// Поиск установленных версий Revit (Autodesk\Revit &lt;год&gt;\Revit.exe в Program Files) и служебных
    /// модулей программы (Workers\&lt;год&gt;\RevitDowngraderWorker.dll рядом с программой).
    /// </summary>
    public static class RevitLocator
    {
        public const string WorkerFile = "RevitDowngraderWorker.dll";

        /// <summary>
        /// This is the folder of the assembly that contains this class, which is where Workers is
        /// looked for.
        /// </summary>
        public static string ProgramDir => Path.GetDirectoryName(typeof(RevitLocator).Assembly.Location);

        public static string WorkerPath(int year) => Path.Combine(ProgramDir, "Workers", year.ToString(), WorkerFile);

        public static List<int> SupportedYears()
        {
            var dir = Path.Combine(ProgramDir, "Workers");
            if (!Directory.Exists(dir)) return new List<int>();
            return Directory.GetDirectories(dir)
                .Select(d => int.TryParse(Path.GetFileName(d), out int y) ? y : 0)
                .Where(y => y > 0 && File.Exists(WorkerPath(y)))
                .OrderBy(y => y).ToList();
        }

        public static List<RevitInstall> Find()
        {
            var list = new List<RevitInstall>();
            var programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
            // No ProgramFiles variable, or no Autodesk folder, gives an empty list.
            if (string.IsNullOrEmpty(programFiles)) return list;
            var root = Path.Combine(programFiles, "Autodesk");
            if (!Directory.Exists(root)) return list;
            var years = SupportedYears();
            foreach (var dir in Directory.GetDirectories(root, "Revit *"))
            {
                var exe = Path.Combine(dir, "Revit.exe");
                // The search pattern guarantees the "Revit " prefix. "Revit 2024" gives 2024,
                // while a name such as "Revit Viewer" fails to parse and is skipped.
                if (int.TryParse(Path.GetFileName(dir).Substring("Revit ".Length), out int year) && File.Exists(exe))
                    list.Add(new RevitInstall { Year = year, ExePath = exe, HasWorker = years.Contains(year) });
            }
            // Installations are listed by ascending year, whether or not a worker exists for them.
            return list.OrderBy(i => i.Year).ToList();
        }
    }
}
