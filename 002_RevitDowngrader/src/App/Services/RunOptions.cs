namespace RevitDowngrader.App.Services
{
    /// <summary>Параметры запуска, собранные окном.</summary>
    public sealed class RunOptions
    {
        public RunMode Mode;
        public string SourcePath, OutputPath, DataDir;
        public RevitInstall SourceRevit;   // Revit для выгрузки
        public RevitInstall TargetRevit;   // Revit для сборки
        public string TemplatePath, FamilyLibrary, MappingPath;   // null — не используется
        public bool UseDirectShape;
    }
}
