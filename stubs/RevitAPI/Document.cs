// Заглушка Revit (stand-in): документ — таблица элементов по id, привязки параметров, откат транзакции, файл .rvt и создание элементов.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB;

public enum UnitSystem { Metric, Imperial }

[Serializable]
internal sealed class DocData
{
    public SortedDictionary<long, Element> Elements = new SortedDictionary<long, Element>();
    public Dictionary<string, BoundDef> Bindings = new Dictionary<string, BoundDef>();
    public long NextId = 1, InfoId = -1, LocationId = -1;
    public UnitSystem Units;
    public bool Workshared;
}

public class Document
{
    internal DocData D;
    internal readonly ApplicationServices.Application App;
    internal Transaction Tx;
    internal bool Loading;                       // наполнение документа самой заглушкой, вне транзакции
    internal readonly List<FailureMessage> Posted = new List<FailureMessage>();
    private byte[] _snapshot;
    private readonly Dictionary<long, Element> _removed = new Dictionary<long, Element>();

    internal Document(ApplicationServices.Application app, DocData data)
    {
        App = app; D = data;
        foreach (var e in D.Elements.Values) e.Doc = this;
        Create = new Creation.Document(this);
    }

    public Creation.Document Create { get; }
    public Settings Settings { get; } = new Settings();
    public BindingMap ParameterBindings => new BindingMap(this);
    public string PathName { get; private set; } = "";
    public UnitSystem DisplayUnitSystem => D.Units;
    // Сеттер — собственное средство заглушки: отметить модель как модель совместной работы.
    public bool IsWorkshared { get => D.Workshared; set => D.Workshared = value; }
    public ProjectInfo ProjectInformation => GetElement(new ElementId(D.InfoId)) as ProjectInfo;
    public ProjectLocation ActiveProjectLocation => GetElement(new ElementId(D.LocationId)) as ProjectLocation;
    public PhaseArray Phases => new PhaseArray(All().OfType<Phase>().ToList());

    public Element GetElement(ElementId id) => id != null && D.Elements.TryGetValue(id.Value, out Element e) ? e : null;

    // Удаляет элемент и всё, что от него зависит (размещённое на нём, его эскиз, виды уровня, экземпляры типа).
    public ICollection<ElementId> Delete(ElementId elementId)
    {
        CheckModifiable();
        if (GetElement(elementId) == null) throw new ArgumentException("Нет такого элемента.");
        var gone = new List<ElementId>();
        var queue = new Queue<long>(new[] { elementId.Value });
        while (queue.Count > 0)
        {
            long id = queue.Dequeue();
            if (!D.Elements.TryGetValue(id, out Element e)) continue;
            D.Elements.Remove(id);
            e.Gone = true;
            _removed[id] = e;
            gone.Add(e.Id);
            foreach (var d in D.Elements.Values.Where(x => x.DependsOn().Contains(id))) queue.Enqueue(d.IdValue);
        }
        return gone;
    }

    /// <summary>
    /// Empty body, unlike Revit, where Regenerate updates the model's elements and geometry after
    /// changes; the stub stores values as given and has nothing to recompute.
    /// </summary>
    public void Regenerate() { }

    // Семейство из текстового файла: категория, способ размещения, затем по типоразмеру в строке; имя — имя файла.
    public bool LoadFamily(string filename, out Family family)
    {
        family = null;
        string name = Path.GetFileNameWithoutExtension(filename);
        if (All().OfType<Family>().Any(f => f.Name == name)) return false;
        // Revit loads a binary .rfa family file; this stub reads the file as plain text lines,
        // drops blank ones and loads a repeated type name only once.
        var lines = File.ReadAllLines(filename).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (lines.Count < 2 || !Enum.TryParse(lines[0], out BuiltInCategory cat) || !Enum.TryParse(lines[1], out FamilyPlacementType pt))
            throw new ArgumentException("Файл семейства не читается: " + filename);
        var fam = new Family(this) { NameValue = name, FamilyPlacementType = pt };
        Add(fam);
        foreach (string t in lines.Skip(2).Distinct()) Add(new FamilySymbol(this, cat) { NameValue = t, FamilyRef = fam.IdValue });
        family = fam;
        return true;
    }

    public void SaveAs(string filepath, SaveAsOptions options)
    {
        if (Tx != null) throw new InvalidOperationException("Документ нельзя сохранить при открытой транзакции.");
        if (File.Exists(filepath) && options?.OverwriteExistingFile != true) throw new InvalidOperationException("Файл уже есть: " + filepath);
        RvtFile.Write(filepath, App.VersionNumber, D);
        PathName = filepath;
    }

    public bool Close(bool saveModified)
    {
        if (Tx != null) throw new InvalidOperationException("Документ нельзя закрыть при открытой транзакции.");
        if (saveModified && PathName != "") RvtFile.Write(PathName, App.VersionNumber, D);
        return true;
    }

    // Сообщение об отказе в текущей транзакции; разбирается при её фиксации.
    public void PostFailure(FailureMessage failure)
    {
        if (Tx == null) throw new InvalidOperationException("Сообщение об отказе возможно только в транзакции.");
        Posted.Add(failure);
    }

    internal IEnumerable<Element> All() => D.Elements.Values;

    internal void CheckModifiable()
    {
        if (Tx == null && !Loading) throw new InvalidOperationException("Документ меняется только в открытой транзакции.");
    }

    internal void Add(Element e)
    {
        CheckModifiable();
        e.Doc = this;
        e.IdValue = D.NextId++;
        e.Uid = Guid.NewGuid().ToString() + "-" + e.IdValue.ToString("x8");
        D.Elements[e.IdValue] = e;
    }

    // Уровни, оси, виды и материалы различаются именами, типоразмеры — именами в пределах семейства.
    internal void CheckName(Element e, string name, bool copy = false)
    {
        Func<Element, bool> same = e is Level ? x => x is Level : e is Grid ? x => x is Grid : e is View ? x => x is View
            : e is Material ? x => x is Material
            : e is ElementType t ? x => x.GetType() == t.GetType() && ((ElementType)x).FamilyName == t.FamilyName : (Func<Element, bool>)null;
        if (same != null && All().Any(x => (copy || x.IdValue != e.IdValue) && same(x) && x.Name == name))
            throw new ArgumentException("Имя «" + name + "» уже занято.");
    }

    internal string FreeName(Func<Element, bool> kind, string prefix, int first)
    {
        var taken = new HashSet<string>(All().Where(kind).Select(x => x.Name));
        if (first == 0 && !taken.Contains(prefix)) return prefix;
        for (int i = Math.Max(first, 1); ; i++)
        {
            string n = first == 0 ? prefix + " (" + i + ")" : prefix + i;
            if (!taken.Contains(n)) return n;
        }
    }

    internal long LastPhaseId() => All().OfType<Phase>().LastOrDefault()?.IdValue ?? -1L;

    // Определения, привязанные к категории элемента: экземпляру — привязкой экземпляра, типу — привязкой типа.
    internal IEnumerable<Definition> BoundTo(Element e) =>
        e.Category == null ? Enumerable.Empty<Definition>()
        : D.Bindings.Values.Where(b => b.Binding.Categories.Contains(e.Category) && (b.Binding is TypeBinding) == (e is ElementType)).Select(b => b.Def);

    internal T Copy<T>(T e) where T : Element { var c = (T)Bytes.Load(Bytes.Save(e)); c.Doc = this; return c; }

    internal void Begin(Transaction t)
    {
        if (Tx != null) throw new InvalidOperationException("Транзакция уже открыта.");
        Tx = t;
        _snapshot = Bytes.Save(D);
        _removed.Clear();
        Posted.Clear();
    }

    internal void End(bool commit)
    {
        if (!commit) Restore();
        Tx = null; _snapshot = null;
        _removed.Clear();
        Posted.Clear();
    }

    // Откат: таблица элементов — как при начале транзакции. Прежние объекты элементов получают прежнее
    // состояние и остаются действительными, созданные в транзакции становятся недействительными.
    private void Restore()
    {
        var old = (DocData)Bytes.Load(_snapshot);
        var live = D.Elements.Values.Concat(_removed.Values).ToDictionary(e => e.IdValue);
        foreach (long id in old.Elements.Keys.ToList())
        {
            Element saved = old.Elements[id];
            if (live.TryGetValue(id, out Element cur))
            {
                for (Type t = cur.GetType(); t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsNotSerialized) f.SetValue(cur, f.GetValue(saved));
                cur.Gone = false;
                old.Elements[id] = cur;
            }
            old.Elements[id].Doc = this;
        }
        foreach (var e in D.Elements.Values) if (!old.Elements.ContainsKey(e.IdValue)) e.Gone = true;
        D = old;
    }

    // Пустой проект: то немногое, с чего может начаться работа в нём.
    internal static Document Blank(ApplicationServices.Application app, UnitSystem units)
    {
        var doc = new Document(app, new DocData { Units = units }) { Loading = true };
        var info = new ProjectInfo(doc) { NameValue = "Project Information" };
        doc.Add(info); doc.D.InfoId = info.IdValue;
        var loc = new ProjectLocation(doc) { NameValue = "Internal" };
        doc.Add(loc); doc.D.LocationId = loc.IdValue;
        doc.Add(new Phase(doc) { NameValue = "Existing" });
        doc.Add(new Phase(doc) { NameValue = "New Construction" });
        CompoundStructure Layer(double mm) => CompoundStructure.CreateSimpleCompoundStructure(new[]
            { new CompoundStructureLayer(mm / 304.8, MaterialFunctionAssignment.Structure, ElementId.InvalidElementId) });
        doc.Add(new WallType(doc) { NameValue = "Generic - 200mm", Kind = WallKind.Basic, Structure = Layer(200) });
        doc.Add(new WallType(doc) { NameValue = "Curtain Wall", Kind = WallKind.Curtain });
        doc.Add(new FloorType(doc) { NameValue = "Generic 300mm", Structure = Layer(300) });
        doc.Add(new FloorType(doc) { NameValue = "Foundation Slab 300mm", IsFoundationSlab = true, Structure = Layer(300) });
        var vft = new ViewFamilyType(doc) { NameValue = "Floor Plan", ViewFamily = ViewFamily.FloorPlan };
        doc.Add(vft);
        ViewPlan.Create(doc, vft.Id, Level.Create(doc, 0).Id);
        doc.Loading = false;
        return doc;
    }

    // Документ из файла, сохранённого заглушкой; файл более новой версии не открывается.
    internal static Document Open(ApplicationServices.Application app, string path)
    {
        var info = BasicFileInfo.Extract(path);
        if (int.TryParse(info.Format, out int year) && int.TryParse(app.VersionNumber, out int mine) && year > mine)
            throw new InvalidOperationException("Файл сохранён в более новой версии Revit (" + year + ") и не открывается в " + mine + ": " + path);
        var doc = new Document(app, RvtFile.ReadModel(path)) { PathName = path };
        foreach (var e in doc.All()) foreach (var en in e.Entities.Values) Schema.Register(en.Schema);
        return doc;
    }
}
