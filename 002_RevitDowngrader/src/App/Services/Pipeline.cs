/*
 * Runs the conversion from the desktop app as one or two Revit jobs. For each job it registers the
 * worker add-in for that Revit year, starts Revit.exe with the job serialized into an environment
 * variable, and polls: it tails the worker's log to report progress and messages, and checks for
 * the JobResult file. A full run extracts in the source Revit and places in the target Revit, then
 * merges the two results. Work runs on a thread-pool task, so both callbacks are invoked from that
 * thread. BuildReport turns the options and the result into a plain-text report.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using RevitDowngrader.Shared;

namespace RevitDowngrader.App.Services
{
    /// <summary>
    /// Запуск заданий в Revit: выгрузка ("extract") в версии источника и сборка ("place") в целевой.
    /// Служебный модуль регистрируется в папке Addins версии, Revit запускается с заданием в
    /// переменной окружения JobData.EnvVar; журнал модуля читается по мере записи, итог — из ResultPath.
    /// </summary>
    public sealed class Pipeline
    {
        /// <summary>
        /// Receives a position on the overall 0–100 scale and a status text.
        /// </summary>
        private readonly Action<int, string> _progress;
        private readonly Action<string> _log;

        public Pipeline(Action<int, string> progress, Action<string> log)
        {
            _progress = progress;
            _log = log;
        }

        /// <summary>
        /// The token is also passed to Task.Run, so a cancellation before the task starts means Run
        /// never executes.
        /// </summary>
        public Task<JobResult> RunAsync(RunOptions o, CancellationToken ct) => Task.Run(() => Run(o, ct), ct);

        private JobResult Run(RunOptions o, CancellationToken ct)
        {
            // Job logs, result files and the exported data all live in DataDir, so it has to exist
            // before either job starts.
            Directory.CreateDirectory(o.DataDir);
            if (o.Mode == RunMode.ExportOnly) return RunJob(o.SourceRevit, Job(o, "extract"), 0, 100, ct);
            if (o.Mode == RunMode.ImportOnly) return RunJob(o.TargetRevit, Job(o, "place"), 0, 100, ct);
            // Полный перевод: ход выгрузки занимает первую половину шкалы, сборки — вторую.
            JobResult extract = RunJob(o.SourceRevit, Job(o, "extract"), 0, 50, ct);
            // A failed extract is returned as it is, and the place job is not started.
            if (!extract.Success) return extract;
            JobResult place = RunJob(o.TargetRevit, Job(o, "place"), 50, 100, ct);
            // Notes from the extract come first, followed by those from the place.
            place.Notes.InsertRange(0, extract.Notes);
            // Times are added together. Stats come only from the place result.
            place.Seconds += extract.Seconds;
            return place;
        }

        /// <summary>
        /// Log and result names carry the mode, so the two jobs don't overwrite each other: with
        /// DataDir C:\d, the extract uses C:\d\extract.log and C:\d\extract.result.json.
        /// </summary>
        private static JobData Job(RunOptions o, string mode) => new JobData
        {
            Mode = mode, SourcePath = o.SourcePath, DataDir = o.DataDir, OutputPath = o.OutputPath,
            TemplatePath = o.TemplatePath, FamilyLibrary = o.FamilyLibrary, MappingPath = o.MappingPath,
            UseDirectShape = o.UseDirectShape,
            LogPath = Path.Combine(o.DataDir, mode + ".log"),
            ResultPath = Path.Combine(o.DataDir, mode + ".result.json"),
        };

        private JobResult RunJob(RevitInstall revit, JobData job, int from, int to, CancellationToken ct)
        {
            // The manifest is rewritten on every run, so it always points at the worker beside the
            // current program.
            Register(revit.Year);
            // Files from an earlier run are removed first; otherwise an old result could be read
            // as this job's outcome. File.Delete does nothing when the file is missing.
            File.Delete(job.LogPath);
            File.Delete(job.ResultPath);
            _log((job.Mode == "extract" ? "Выгрузка в " : "Сборка в ") + revit);
            var psi = new ProcessStartInfo(revit.ExePath) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(revit.ExePath) };
            // The variable is set only in the child's environment, and this is how
            // WorkerApp.OnStartup detects a job.
            psi.EnvironmentVariables[JobData.EnvVar] = Json.ToText(job);
            // These three persist across Follow calls: the byte offset already read, a trailing
            // partial line, and the decoder state for a UTF-8 character split between reads.
            long pos = 0;
            var rest = new StringBuilder();
            Decoder utf8 = new UTF8Encoding(false).GetDecoder();
            using (Process p = Process.Start(psi))
            {
                JobResult result = null;
                // Конец задания — записанный итог или завершение Revit; отмена закрывает Revit.
                while (result == null && !p.HasExited)
                {
                    Follow(job.LogPath, ref pos, rest, utf8, from, to);
                    // Cancellation kills Revit first, then throws OperationCanceledException out
                    // of RunJob.
                    if (ct.IsCancellationRequested) { End(p); ct.ThrowIfCancellationRequested(); }
                    result = TryResult(job.ResultPath);
                    // The wait ends after 200 ms, or earlier if cancellation is requested.
                    if (result == null) ct.WaitHandle.WaitOne(200);
                }
                // Revit may still be running after the result is written, so it gets two seconds
                // to exit and is then killed.
                if (!p.WaitForExit(2000)) End(p);
                // One last read picks up lines the worker wrote just before it finished.
                Follow(job.LogPath, ref pos, rest, utf8, from, to);
                ct.ThrowIfCancellationRequested();
                // The loop's result comes first, then a result file written just as Revit exited.
                // Failing both, a failure result carries Revit's exit code.
                result = result ?? TryResult(job.ResultPath) ?? new JobResult
                {
                    Success = false, RevitVersion = revit.Year.ToString(),
                    Error = revit + " завершился, не записав итог задания (код " + p.ExitCode + ")",
                };
                // The bar is moved to the end of this job's range only on success.
                if (result.Success) _progress(to, job.Mode == "extract" ? "Выгрузка завершена" : "Сборка завершена");
                return result;
            }
        }

        /// <summary>Манифест модуля (из папки Workers\&lt;год&gt;) с полным путём к сборке — в папку Addins этой версии.</summary>
        private static void Register(int year)
        {
            // For 2024 this is Workers\2024\RevitDowngraderWorker.dll beside the program, and the
            // manifest next to it is RevitDowngraderWorker.addin.
            string dll = RevitLocator.WorkerPath(year), addin = Path.ChangeExtension(dll, ".addin");
            XDocument x = XDocument.Load(addin);
            // The Assembly element gets the worker's absolute path, so Revit loads it from the
            // program folder rather than from Addins.
            x.Root.Element("AddIn").Element("Assembly").Value = dll;
            // The per-user Addins folder for that year, which is one of the folders the stub
            // Revit.exe reads manifests from.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Autodesk", "Revit", "Addins", year.ToString());
            Directory.CreateDirectory(dir);
            x.Save(Path.Combine(dir, Path.GetFileName(addin)));
        }

        /// <summary>Итог задания, если файл уже записан целиком; иначе null.</summary>
        private static JobResult TryResult(string path)
        {
            // A file that is still being written fails to parse and gives null, so the next poll
            // tries again.
            try { return File.Exists(path) ? Json.Load<JobResult>(path) : null; }
            catch { return null; }
        }

        private static void End(Process p)
        {
            // Errors are ignored, for example when the process exits between the HasExited check
            // and Kill.
            try { if (!p.HasExited) { p.Kill(); p.WaitForExit(5000); } } catch { }
        }

        /// <summary>
        /// Дочитывает журнал модуля. Строки: "P|процент|текст" — ход (переводится в диапазон from–to),
        /// "I|текст" — сведения, "W|текст" — предупреждение.
        /// </summary>
        private void Follow(string path, ref long pos, StringBuilder rest, Decoder utf8, int from, int to)
        {
            // Before the worker creates its log, there is nothing to read yet.
            if (!File.Exists(path)) return;
            var buf = new byte[8192];
            // Sharing ReadWrite and Delete lets the worker keep appending while the file is open,
            // and lets RunJob delete it later.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                fs.Seek(pos, SeekOrigin.Begin);
                int n;
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    pos += n;
                    // The decoder holds back the bytes of an incomplete trailing character until
                    // the next read.
                    var chars = new char[utf8.GetCharCount(buf, 0, n)];
                    utf8.GetChars(buf, 0, n, chars, 0);
                    rest.Append(chars);
                }
            }
            string text = rest.ToString();
            // Only complete lines are handled. The text after the last newline stays in rest for
            // the next call.
            int end = text.LastIndexOf('\n');
            if (end < 0) return;
            rest.Remove(0, end + 1);
            foreach (string line in text.Substring(0, end).Split('\n').Select(l => l.TrimEnd('\r')))
            {
                string[] f = line.Split(new[] { '|' }, 3);
                // The percent is scaled into the job's range with integer arithmetic. With from 50
                // and to 100, "P|40|text" gives 50 + 50 * 40 / 100 = 70.
                if (f[0] == "P" && f.Length == 3 && int.TryParse(f[1], out int pct)) _progress(from + (to - from) * pct / 100, f[2]);
                else if (f[0] == "W" && f.Length > 1) _log("Предупреждение: " + line.Substring(2));
                else if (f[0] == "I" && f.Length > 1) _log(line.Substring(2));
                else if (line.Length > 0) _log(line);
            }
        }

        /// <summary>Текстовый отчёт: режим, пути, версии Revit, итог, таблица по группам и заметки.</summary>
        public static string BuildReport(RunOptions o, JobResult r)
        {
            var sb = new StringBuilder();
            // The report is stamped with the local time.
            sb.AppendLine("RevitDowngrader — отчёт от " + DateTime.Now.ToString("dd.MM.yyyy HH:mm"));
            sb.AppendLine("Режим: " + (o.Mode == RunMode.ExportOnly ? "только выгрузка" : o.Mode == RunMode.ImportOnly ? "только сборка" : "полностью"));
            if (o.Mode != RunMode.ImportOnly) sb.AppendLine("Исходная модель: " + o.SourcePath);
            if (o.Mode != RunMode.ExportOnly) sb.AppendLine("Файл результата: " + o.OutputPath);
            sb.AppendLine("Папка данных: " + o.DataDir);
            if (o.Mode != RunMode.ImportOnly && o.SourceRevit != null) sb.AppendLine("Выгрузка: " + o.SourceRevit);
            if (o.Mode != RunMode.ExportOnly && o.TargetRevit != null) sb.AppendLine("Сборка: " + o.TargetRevit);
            sb.AppendLine(r.Success ? "Итог: выполнено" : "Итог: ошибка — " + r.Error);
            if (r.Seconds > 0) sb.AppendLine("Время: " + r.Seconds.ToString("0") + " с");
            if (r.Stats != null && r.Stats.Count > 0)
            {
                sb.AppendLine();
                // Header and rows use the same column widths, so the table stays aligned.
                sb.AppendLine(string.Format("{0,-32}{1,10}{2,14}{3,13}{4,8}{5,11}", "Группа", "Нативно", "Сопоставлено", "DirectShape", "Ошибки", "Пропущено"));
                foreach (StatRow s in r.Stats)
                    sb.AppendLine(string.Format("{0,-32}{1,10}{2,14}{3,13}{4,8}{5,11}", s.Group, s.Native, s.Mapped, s.Shape, s.Failed, s.Skipped));
            }
            if (r.Notes != null && r.Notes.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Заметки:");
                foreach (string n in r.Notes) sb.AppendLine("  • " + n);
            }
            return sb.ToString();
        }
    }
}
