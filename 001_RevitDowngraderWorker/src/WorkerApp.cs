/*
 * Add-in that Revit loads. On startup it reads the job as JSON from the environment, and once the
 * application is initialized it runs either an extract (open the source model and hand it to
 * Exporter) or a place (Importer). Whatever happens inside the job, a JobResult with its outcome
 * and elapsed time is saved to ResultPath, where Pipeline in the desktop app waits for it. The
 * stopwatch started in OnStartup times the whole job, including Revit's own initialization.
 */
using System;
using System.Diagnostics;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using RevitDowngrader.Shared;

namespace RevitDowngrader.Worker
{
    /// <summary>
    /// Модуль, который загружает Revit. Задание приходит в переменной окружения JobData.EnvVar;
    /// без неё модуль ничего не делает, и обычный сеанс Revit не затрагивается. С заданием оно
    /// выполняется, когда Revit готов, итог пишется в ResultPath.
    /// </summary>
    public sealed class WorkerApp : IExternalDBApplication
    {
        /// <summary>
        /// Stays null in an ordinary Revit session, because OnInitialized is then never subscribed.
        /// </summary>
        private JobData _job;
        private readonly Stopwatch _watch = new Stopwatch();

        public ExternalDBApplicationResult OnStartup(ControlledApplication app)
        {
            string text = Environment.GetEnvironmentVariable(JobData.EnvVar);
            // Without a job, the handler is not attached, so nothing else in this class runs.
            if (string.IsNullOrEmpty(text)) return ExternalDBApplicationResult.Succeeded;
            _watch.Start();
            _job = Json.FromText<JobData>(text);
            // Set before anything is logged, so every message of the job goes to the job's log
            // file.
            Log.Path = _job.LogPath;
            // The job runs in the ApplicationInitialized handler, which receives the full
            // Application as its sender. ControlledApplication, given to OnStartup, has no
            // OpenDocumentFile or Create.
            app.ApplicationInitialized += OnInitialized;
            return ExternalDBApplicationResult.Succeeded;
        }

        public ExternalDBApplicationResult OnShutdown(ControlledApplication app) => ExternalDBApplicationResult.Succeeded;

        private void OnInitialized(object sender, ApplicationInitializedEventArgs e)
        {
            var app = (Application)sender;
            // The Revit version is recorded even if the job fails.
            var result = new JobResult { RevitVersion = app.VersionNumber };
            Log.Info("Revit " + app.VersionNumber + ", задание «" + _job.Mode + "»");
            try
            {
                LicenseInfo licence = Licensing.Current();
                // The mode strings match those that Pipeline.Job writes: "extract" and "place".
                if (_job.Mode == "extract") Extract(app, licence, result);
                else if (_job.Mode == "place") new Importer(app, _job, result, licence).Run();
                else throw new InvalidOperationException("Неизвестный режим задания: " + _job.Mode);
                // Reached only if the job threw nothing. Otherwise the exception message becomes
                // result.Error.
                result.Success = true;
            }
            catch (Exception ex) { result.Error = ex.Message; Log.Warn(ex.ToString()); }
            // Time is measured from OnStartup, so Revit's initialization is counted too.
            result.Seconds = _watch.Elapsed.TotalSeconds;
            Json.Save(_job.ResultPath, result);
            Log.Info(result.Success ? "Задание выполнено" : "Задание не выполнено: " + result.Error);
        }

        /// <summary>Модель совместной работы открывается отсоединённой от центральной; закрывается без сохранения.</summary>
        private void Extract(Application app, LicenseInfo licence, JobResult result)
        {
            var options = new OpenOptions();
            // BasicFileInfo reads the file's header without opening the model, and tells whether
            // it is workshared.
            if (BasicFileInfo.Extract(_job.SourcePath).IsWorkshared)
                options.DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets;
            Document doc = app.OpenDocumentFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(_job.SourcePath), options);
            // The source document is closed without saving, whether or not the export throws.
            try { new Exporter(doc, result, licence).Run(_job.DataDir, _job.SourcePath, app.VersionNumber); }
            finally { doc.Close(false); }
        }
    }
}
