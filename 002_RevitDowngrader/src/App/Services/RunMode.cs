namespace RevitDowngrader.App.Services
{
    /// <summary>Полный перевод, только выгрузка в папку данных или только сборка модели из неё.</summary>
    public enum RunMode { Full, ExportOnly, ImportOnly }
}
