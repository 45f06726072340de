// Заглушка Revit (stand-in): файл модели (составной файл), сведения о нём и параметры открытия и сохранения.
using System;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using OpenMcdf;

namespace Autodesk.Revit.DB;

/// <summary>
/// A model is written as an OpenMcdf compound file with two streams: BasicFileInfo, holding a
/// five-byte header followed by UTF-16 text lines, and the model stream, holding the document data
/// serialized with BinaryFormatter. BasicFileInfo.Extract reads only the first stream, decodes
/// every byte after the header, ignores the stored length and parses just the Worksharing and
/// Format lines.
/// </summary>
public class SaveAsOptions
{
    public bool OverwriteExistingFile { get; set; }
    public int MaximumBackups { get; set; } = 20;
}

internal static class Bytes
{
    public static byte[] Save(object o)
    {
        using (var ms = new MemoryStream()) { new BinaryFormatter().Serialize(ms, o); return ms.ToArray(); }
    }
    public static object Load(byte[] b)
    {
        using (var ms = new MemoryStream(b)) return new BinaryFormatter().Deserialize(ms);
    }
}

// Файл модели — составной файл: поток BasicFileInfo (5 байт заголовка, затем строки UTF-16LE
// «Worksharing: …», «Format: год», «Last Save Path: …») и поток StandInModel с содержимым документа.
internal static class RvtFile
{
    public const string InfoStream = "BasicFileInfo", ModelStream = "StandInModel";
    public const int HeaderLength = 5;

    public static void Write(string path, string year, DocData d)
    {
        string text = "Worksharing: " + (d.Workshared ? "Enabled" : "Not enabled") + "\r\nFormat: " + year
                    + "\r\nLast Save Path: " + Path.GetFullPath(path) + "\r\n";
        byte[] t = Encoding.Unicode.GetBytes(text);
        var info = new byte[HeaderLength + t.Length];
        info[0] = 1;                                                   // версия заголовка
        BitConverter.GetBytes(text.Length).CopyTo(info, 1);            // длина текста в символах
        t.CopyTo(info, HeaderLength);
        byte[] model = Bytes.Save(d);
        if (File.Exists(path)) File.Delete(path);
        using (var root = RootStorage.Create(path, OpenMcdf.Version.V3, StorageModeFlags.None))
        {
            using (var s = root.CreateStream(InfoStream)) s.Write(info, 0, info.Length);
            using (var s = root.CreateStream(ModelStream)) s.Write(model, 0, model.Length);
        }
    }

    public static byte[] Read(string path, string stream)
    {
        using (var root = RootStorage.OpenRead(path, StorageModeFlags.None))
        using (var s = root.OpenStream(stream))
        using (var ms = new MemoryStream())
        {
            s.CopyTo(ms);
            return ms.ToArray();
        }
    }

    public static DocData ReadModel(string path) => (DocData)Bytes.Load(Read(path, ModelStream));
}

public class ModelPath
{
    internal ModelPath(string path) { UserVisiblePath = path; }
    internal string UserVisiblePath { get; }
}

public static class ModelPathUtils
{
    public static ModelPath ConvertUserVisiblePathToModelPath(string strPath) => new ModelPath(strPath);
}

public enum DetachFromCentralOption { DoNotDetach, DetachAndPreserveWorksets, DetachAndDiscardWorksets }

public class OpenOptions
{
    public DetachFromCentralOption DetachFromCentralOption { get; set; } = DetachFromCentralOption.DoNotDetach;
}

// Сведения о файле модели из потока BasicFileInfo, без открытия модели.
public class BasicFileInfo
{
    private BasicFileInfo() { }
    public bool IsWorkshared { get; private set; }
    public string Format { get; private set; } = "";

    public static BasicFileInfo Extract(string file)
    {
        byte[] b = RvtFile.Read(file, RvtFile.InfoStream);
        var info = new BasicFileInfo();
        foreach (string line in System.Text.Encoding.Unicode.GetString(b, RvtFile.HeaderLength, b.Length - RvtFile.HeaderLength).Split('\r', '\n'))
        {
            if (line.StartsWith("Worksharing: ")) info.IsWorkshared = line.Substring(13).Trim() != "Not enabled";
            else if (line.StartsWith("Format: ")) info.Format = line.Substring(8).Trim();
        }
        return info;
    }
}
