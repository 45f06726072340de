/*
 * Runs the app's Pipeline end to end, with Revit 2024 and 2022 installs built in a temporary
 * Program Files and one sample project as the source. Each test copies the project into its own
 * folder, picks a run mode and reads the result, the progress values and the log lines. Other
 * tests check cancellation and a worker that never reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using RevitDowngrader.App.Services;
using RevitDowngrader.Shared;
using Xunit;

namespace RevitDowngrader.Tests
{
    /// <summary>
    /// Службы программы, как их соединяет окно: установки Revit 2024 и 2022 во временной Program Files,
    /// модули в Workers, как их кладёт сборка программы; все переводы — одного проекта (пробная версия под HOME тестов).
    /// </summary>
    public class PipelineTests : IClassFixture<PipelineTests.Installs>
    {
        /// <summary>
        /// Shared by every test in the class, so the installs and the source model are built once.
        /// </summary>
        public class Installs
        {
            public readonly RevitInstall R2022, R2024;
            public readonly string Source = SourceModel.Build(TestEnv.NewDir());
            public Installs()
            {
                string pf = TestEnv.NewDir(), prev = Environment.GetEnvironmentVariable("ProgramFiles");
                TestEnv.InstallRevit(pf, 2022);
                TestEnv.InstallRevit(pf, 2024);
                // RevitLocator.Find reads ProgramFiles, so the variable points at the temporary
                // folder only while Find runs and is then restored.
                Environment.SetEnvironmentVariable("ProgramFiles", pf);
                List<RevitInstall> found = RevitLocator.Find();
                Environment.SetEnvironmentVariable("ProgramFiles", prev);
                // Single throws unless exactly one install of each year is found with its worker
                // module.
                R2022 = found.Single(i => i.Year == 2022 && i.HasWorker);
                R2024 = found.Single(i => i.Year == 2024 && i.HasWorker);
            }
        }

        private readonly Installs _i;
        private readonly List<int> _progress = new List<int>();
        private readonly List<string> _lines = new List<string>();
        public PipelineTests(Installs i) { _i = i; }

        private RunOptions Options(RunMode mode)
        {
            // Each run gets a fresh copy of the source, so one test's output or data folder cannot
            // affect another.
            string dir = TestEnv.NewDir(), source = Path.Combine(dir, "house.rvt");
            File.Copy(_i.Source, source);
            return new RunOptions
            {
                Mode = mode, SourcePath = source, OutputPath = Path.Combine(dir, "house_R2022.rvt"), DataDir = Path.Combine(dir, "house_rdg"),
                SourceRevit = _i.R2024, TargetRevit = _i.R2022, UseDirectShape = true,
            };
        }

        private JobResult Run(RunOptions o, CancellationToken ct = default) =>
            new Pipeline((p, t) => _progress.Add(p), _lines.Add).RunAsync(o, ct).GetAwaiter().GetResult();

        [Fact]
        public void Full_ExtractsIn2024AndPlacesIn2022()
        {
            RunOptions o = Options(RunMode.Full);
            JobResult r = Run(o);
            Assert.True(r.Success, r.Error);
            Assert.Equal(2022, RvtFileInfo.Read(o.OutputPath).Year);
            Assert.Equal(100, _progress.Last());
            // Progress must pass through values strictly between 0 and 50 and between 50 and 100,
            // as well as end at 100.
            Assert.Contains(_progress, p => p > 0 && p < 50);
            Assert.Contains(_progress, p => p > 50 && p < 100);
            Assert.Contains(_lines, l => l.StartsWith("Сохранено: "));
            string report = Pipeline.BuildReport(o, r);
            Assert.Contains("Выгрузка: Revit 2024", report);
            Assert.Contains("Сборка: Revit 2022", report);
            // A row for walls with 6 followed by four zeros, separated by whitespace.
            Assert.Matches(@"Стены\s+6\s+0\s+0\s+0\s+0", report);
            Assert.Contains("Неразмещённых помещений пропущено: 1", report);   // заметка выгрузки
            Assert.Contains("Исходная версия: 2024", report);                  // заметка сборки
        }

        [Fact]
        public void ExportOnlyThenImportOnlyOnThatDataFolder()
        {
            RunOptions o = Options(RunMode.ExportOnly);
            Assert.True(Run(o).Success);
            Assert.True(File.Exists(Path.Combine(o.DataDir, "model.json")));
            Assert.False(File.Exists(o.OutputPath));
            o.Mode = RunMode.ImportOnly;
            // An empty source path: import has to work from the data folder alone.
            o.SourcePath = "";
            JobResult r = Run(o);
            Assert.True(r.Success, r.Error);
            Assert.Equal(2022, RvtFileInfo.Read(o.OutputPath).Year);
        }

        [Fact]
        public void CancelEndsRevitAndThrows()
        {
            RunOptions o = Options(RunMode.Full);
            var cts = new CancellationTokenSource();
            // Cancels on the very first progress report, while Revit is still running.
            var p = new Pipeline((pct, t) => cts.Cancel(), _lines.Add);
            Assert.ThrowsAny<OperationCanceledException>(() => p.RunAsync(o, cts.Token).GetAwaiter().GetResult());
            // Scans /proc for any process whose command line still holds the 2024 Revit executable
            // path; unreadable entries count as no match.
            Assert.DoesNotContain(Directory.GetDirectories("/proc"), d =>
            {
                try { return File.ReadAllText(Path.Combine(d, "cmdline")).Contains(_i.R2024.ExePath); } catch { return false; }
            });
            Assert.False(File.Exists(o.OutputPath));
        }

        [Fact]
        public void RevitThatEndsWithoutAResultGivesAnError()
        {
            RunOptions o = Options(RunMode.ExportOnly);
            string addin = Path.ChangeExtension(RevitLocator.WorkerPath(2024), ".addin");
            string good = File.ReadAllText(addin);
            try
            {
                XDocument x = XDocument.Parse(good);
                // Points the add-in at a class that does not exist, so Revit starts but the job
                // never writes a result.
                x.Root.Element("AddIn").Element("FullClassName").Value = "RevitDowngrader.Worker.НетТакого";
                x.Save(addin);
                JobResult r = Run(o);
                Assert.False(r.Success);
                Assert.Contains("не записав итог задания", r.Error);
            }
            finally { File.WriteAllText(addin, good); }
        }
    }
}
