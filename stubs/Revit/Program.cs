// Заглушка Revit (stand-in): программа Revit.exe — загружает надстройки DBApplication по файлам .addin, сообщает им о готовности и завершается.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit;

internal static class Program
{
    private static int Main()
    {
        // Версия — из имени папки программы: "...\Revit 2024\Revit.exe".
        string dir = Path.GetDirectoryName(Path.GetFullPath(Assembly.GetExecutingAssembly().Location));
        Match m = Regex.Match(Path.GetFileName(dir) ?? "", @"(\d{4})$");
        if (!m.Success)
        {
            Console.Error.WriteLine("Revit: версия не видна из имени папки «" + dir + "» (нужно, например, «Revit 2024»).");
            return 2;
        }
        string year = m.Groups[1].Value;
        var app = new Application(year);
        var controlled = new ControlledApplication(app);

        var started = new List<IExternalDBApplication>();
        foreach (var (assembly, className) in Manifests(year))
        {
            try
            {
                Type t = Assembly.LoadFrom(assembly).GetType(className, true);
                var addin = (IExternalDBApplication)Activator.CreateInstance(t);
                if (addin.OnStartup(controlled) == ExternalDBApplicationResult.Succeeded) started.Add(addin);
            }
            catch (Exception e) { Console.Error.WriteLine("Revit: надстройка " + className + " (" + assembly + ") не запущена: " + e); }
        }

        try { controlled.RaiseApplicationInitialized(); }
        catch (Exception e) { Console.Error.WriteLine("Revit: ошибка в обработчике ApplicationInitialized: " + e); }

        foreach (var addin in started)
        {
            try { addin.OnShutdown(controlled); }
            catch (Exception e) { Console.Error.WriteLine("Revit: ошибка при остановке " + addin.GetType().FullName + ": " + e); }
        }
        // This stub returns 0 and exits as soon as the add-ins have been shut down, whereas Revit
        // keeps running until it is closed or killed.
        return 0;
    }

    // Надстройки DBApplication из *.addin в Autodesk\Revit\Addins\год у пользователя и у машины.
    private static IEnumerable<(string, string)> Manifests(string year)
    {
        foreach (var root in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.CommonApplicationData })
        {
            string folder = Path.Combine(Environment.GetFolderPath(root), "Autodesk", "Revit", "Addins", year);
            if (!Directory.Exists(folder)) continue;
            foreach (string file in Directory.GetFiles(folder, "*.addin").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                List<XElement> addins;
                try { addins = XDocument.Load(file).Root.Elements("AddIn").ToList(); }
                catch (Exception e) { Console.Error.WriteLine("Revit: файл " + file + " не читается: " + e.Message); continue; }
                // Only DBApplication entries are loaded here, whereas Revit also loads
                // Application-type add-ins from the same manifests.
                foreach (XElement a in addins.Where(x => (string)x.Attribute("Type") == "DBApplication"))
                {
                    string asm = ((string)a.Element("Assembly") ?? "").Trim(), cls = ((string)a.Element("FullClassName") ?? "").Trim();
                    if (asm == "" || cls == "") { Console.Error.WriteLine("Revit: в " + file + " нет Assembly или FullClassName."); continue; }
                    yield return (Path.IsPathRooted(asm) ? asm : Path.Combine(Path.GetDirectoryName(file), asm), cls);
                }
            }
        }
    }
}
