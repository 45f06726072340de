// Заглушка Revit (stand-in): приложение (версия, новые и открытые документы, файл общих параметров) и связь с надстройками.
using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    public enum ExternalDBApplicationResult { Succeeded, Failed, Cancelled }

    public interface IExternalDBApplication
    {
        ExternalDBApplicationResult OnStartup(ApplicationServices.ControlledApplication application);
        ExternalDBApplicationResult OnShutdown(ApplicationServices.ControlledApplication application);
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class ApplicationInitializedEventArgs : EventArgs
    {
        internal ApplicationInitializedEventArgs() { }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        // Собственное средство заглушки: приложение данной версии ("2024") вне Revit.exe.
        public Application(string versionNumber)
        {
            VersionNumber = versionNumber;
            Create = new Creation.Application();
        }

        public string VersionNumber { get; }
        public double ShortCurveTolerance => 1.0 / 384;               // 1/32 дюйма в футах
        // Пусто — шаблона по умолчанию нет. Сеттер — собственное средство заглушки.
        public string DefaultProjectTemplate { get; set; } = "";
        public string SharedParametersFilename { get; set; } = "";
        public Creation.Application Create { get; }

        public DefinitionFile OpenSharedParameterFile() =>
            string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename) ? null : new DefinitionFile(SharedParametersFilename);

        public Document NewProjectDocument(string templateFileName)
        {
            var doc = Document.Open(this, templateFileName);
            return new Document(this, doc.D);
        }

        public Document NewProjectDocument(UnitSystem unitSystem) => Document.Blank(this, unitSystem);

        public Document OpenDocumentFile(ModelPath modelPath, OpenOptions openOptions)
        {
            var doc = Document.Open(this, modelPath.UserVisiblePath);
            // Only DetachAndDiscardWorksets has an effect in this stub, and all it does is clear
            // IsWorkshared. Other options, such as DetachAndPreserveWorksets, are ignored, whereas
            // Revit would open the model detached from its central file.
            if (openOptions?.DetachFromCentralOption == DetachFromCentralOption.DetachAndDiscardWorksets) doc.IsWorkshared = false;
            return doc;
        }
    }

    public class ControlledApplication
    {
        private readonly Application _app;
        internal ControlledApplication(Application app) { _app = app; }
        public event EventHandler<ApplicationInitializedEventArgs> ApplicationInitialized;

        // Вызывает Revit.exe, когда все надстройки запущены; отправитель — Application.
        internal void RaiseApplicationInitialized() => ApplicationInitialized?.Invoke(_app, new ApplicationInitializedEventArgs());
    }
}
