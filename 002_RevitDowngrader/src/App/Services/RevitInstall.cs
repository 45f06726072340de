namespace RevitDowngrader.App.Services
{
    /// <summary>Установленная версия Revit.</summary>
    public sealed class RevitInstall
    {
        public int Year;
        public string ExePath;      // путь к Revit.exe
        public bool HasWorker;      // есть служебный модуль для этой версии

        public override string ToString() => "Revit " + Year;
    }
}
