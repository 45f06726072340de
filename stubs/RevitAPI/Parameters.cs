// Заглушка Revit (stand-in): параметры, их определения, файл общих параметров и привязки к категориям.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB;

// Только встроенные параметры, которые называет код надстройки, и PHASE_CREATED. Номера — собственные.
public enum BuiltInParameter
{
    INVALID = -1,
    WALL_BASE_CONSTRAINT = -5001, WALL_BASE_OFFSET = -5002, WALL_HEIGHT_TYPE = -5003, WALL_TOP_OFFSET = -5004,
    WALL_USER_HEIGHT_PARAM = -5005, WALL_KEY_REF_PARAM = -5006, WALL_STRUCTURAL_SIGNIFICANT = -5007,
    FLOOR_HEIGHTABOVELEVEL_PARAM = -5010, FLOOR_PARAM_IS_STRUCTURAL = -5011,
    ROOM_NAME = -5020, VIEW_PHASE = -5030, SCHEDULE_LEVEL_PARAM = -5040, PHASE_CREATED = -5050,
}

public enum StorageType { None, Integer, Double, String, ElementId }

[Serializable]
internal sealed class PVal { public StorageType St; public object V; }

[Serializable]
public class ForgeTypeId
{
    public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
    public string TypeId { get; }

    // Способ хранения значения по тексту TypeId (правило заглушки): string/text — строка,
    // reference/elementid/material — ElementId, int/bool/yesno — целое, иначе — число.
    internal StorageType Storage()
    {
        string t = TypeId.ToLowerInvariant();
        if (t.Contains("string") || t.Contains("text")) return StorageType.String;
        if (t.Contains("reference") || t.Contains("elementid") || t.Contains("material")) return StorageType.ElementId;
        if (t.Contains("int") || t.Contains("bool") || t.Contains("yesno")) return StorageType.Integer;
        return StorageType.Double;
    }
    internal static ForgeTypeId For(StorageType st) =>
        new ForgeTypeId(st == StorageType.String ? "spec:text" : st == StorageType.Integer ? "spec:integer"
            : st == StorageType.ElementId ? "spec:elementid" : "spec:number");
}

[Serializable]
public abstract class Definition
{
    private readonly ForgeTypeId _spec;
    internal Definition(string name, ForgeTypeId spec) { Name = name; _spec = spec ?? new ForgeTypeId(""); }
    public string Name { get; }
    public ForgeTypeId GetDataType() => _spec;
    internal virtual StorageType Storage => _spec.Storage();
    internal abstract string Key { get; }
}

[Serializable]
public class InternalDefinition : Definition
{
    private readonly StorageType _st;
    internal InternalDefinition(BuiltInParameter bip, StorageType st) : base(bip.ToString(), ForgeTypeId.For(st))
    { BuiltInParameter = bip; _st = st; }

    // Собственное средство заглушки: определение проектного (не общего) параметра;
    // привязывается через Document.ParameterBindings.Insert.
    public InternalDefinition(string name, ForgeTypeId spec) : base(name, spec)
    { BuiltInParameter = BuiltInParameter.INVALID; _st = spec?.Storage() ?? StorageType.Double; }

    public BuiltInParameter BuiltInParameter { get; }
    internal override StorageType Storage => _st;
    internal override string Key => BuiltInParameter != BuiltInParameter.INVALID ? "b:" + BuiltInParameter : "n:" + Name;
}

[Serializable]
public class ExternalDefinition : Definition
{
    internal ExternalDefinition(string name, ForgeTypeId spec, Guid guid) : base(name, spec) { GUID = guid; }
    public Guid GUID { get; }
    internal override string Key => "g:" + GUID;
}

public class Parameter
{
    private readonly Element _e;
    internal Parameter(Element e, Definition d) { _e = e; Definition = d; }

    public Definition Definition { get; }
    private BuiltInParameter Bip => (Definition as InternalDefinition)?.BuiltInParameter ?? BuiltInParameter.INVALID;
    private bool BuiltIn => Bip != BuiltInParameter.INVALID;
    public StorageType StorageType => Definition.Storage;
    public bool IsShared => Definition is ExternalDefinition;
    public Guid GUID => Definition is ExternalDefinition x ? x.GUID : throw new InvalidOperationException("Параметр не общий.");
    public bool IsReadOnly => BuiltIn && _e.Computed(Bip) != null;
    public bool HasValue => BuiltIn || _e.Ext.ContainsKey(Definition.Key);

    private object Raw => BuiltIn ? _e.Computed(Bip) ?? _e.Bip[Bip].V : _e.Ext.TryGetValue(Definition.Key, out object v) ? v : null;
    public double AsDouble() => StorageType == StorageType.Double && Raw is double d ? d : 0;
    public int AsInteger() => StorageType == StorageType.Integer && Raw is int i ? i : 0;
    public string AsString() => StorageType == StorageType.String ? Raw as string : null;
    public ElementId AsElementId() => new ElementId(StorageType == StorageType.ElementId && Raw is long l ? l : -1);

    public bool Set(double value) => Put(StorageType.Double, value);
    public bool Set(int value) => Put(StorageType.Integer, value);
    public bool Set(string value) => Put(StorageType.String, value);
    public bool Set(ElementId value) => Put(StorageType.ElementId, value?.Value ?? -1L);

    private bool Put(StorageType st, object v)
    {
        if (IsReadOnly) throw new InvalidOperationException("Параметр «" + Definition.Name + "» только для чтения.");
        if (st != StorageType) return false;
        _e.Doc?.CheckModifiable();
        if (BuiltIn) _e.Bip[Bip].V = v; else _e.Ext[Definition.Key] = v;
        return true;
    }
}

public class ExternalDefinitionCreationOptions
{
    public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }
    public string Name { get; set; }
    public ForgeTypeId Type { get; set; }
    public Guid GUID { get; set; } = Guid.Empty;
}

// Файл общих параметров. Формат заглушки: строки «GROUP имя» и «PARAM guid имя тип группа» через табуляцию.
public class DefinitionFile
{
    private readonly string _path;
    internal DefinitionFile(string path)
    {
        _path = path;
        Groups = new DefinitionGroups(this);
        // Unlike a Revit shared parameter file, whose PARAM lines point to their group by the
        // number given on a GROUP line and carry further columns, this stub joins a parameter to
        // its group by name and skips every line not starting with GROUP or PARAM.
        foreach (string[] f in File.ReadAllLines(path).Select(l => l.Split('\t')))
        {
            if (f[0] == "GROUP" && f.Length > 1) Groups.Add(f[1]);
            else if (f[0] == "PARAM" && f.Length > 4)
                (Groups.Find(f[4]) ?? Groups.Add(f[4])).Definitions.Items.Add(new ExternalDefinition(f[2], new ForgeTypeId(f[3]), Guid.Parse(f[1])));
        }
    }
    public DefinitionGroups Groups { get; }
    internal void Append(params string[] fields) => File.AppendAllLines(_path, new[] { string.Join("\t", fields) });
}

public class DefinitionGroups
{
    private readonly DefinitionFile _file;
    private readonly List<DefinitionGroup> _items = new List<DefinitionGroup>();
    internal DefinitionGroups(DefinitionFile file) { _file = file; }
    internal DefinitionGroup Find(string name) => _items.FirstOrDefault(g => g.Name == name);
    internal DefinitionGroup Add(string name) { var g = new DefinitionGroup(_file, name); _items.Add(g); return g; }
    public DefinitionGroup Create(string name)
    {
        if (Find(name) != null) throw new ArgumentException("Группа «" + name + "» уже есть.");
        _file.Append("GROUP", name);
        return Add(name);
    }
}

public class DefinitionGroup
{
    internal DefinitionGroup(DefinitionFile file, string name) { Name = name; Definitions = new Definitions(file, this); }
    public string Name { get; }
    public Definitions Definitions { get; }
}

public class Definitions
{
    private readonly DefinitionFile _file;
    private readonly DefinitionGroup _group;
    internal readonly List<Definition> Items = new List<Definition>();
    internal Definitions(DefinitionFile file, DefinitionGroup group) { _file = file; _group = group; }
    public Definition Create(ExternalDefinitionCreationOptions options)
    {
        if (Items.Any(d => d.Name == options.Name)) throw new ArgumentException("Параметр «" + options.Name + "» уже есть в группе.");
        var d = new ExternalDefinition(options.Name, options.Type, options.GUID == Guid.Empty ? Guid.NewGuid() : options.GUID);
        _file.Append("PARAM", d.GUID.ToString(), d.Name, d.GetDataType().TypeId, _group.Name);
        Items.Add(d);
        return d;
    }
}

[Serializable]
public abstract class Binding { }

[Serializable]
public abstract class ElementBinding : Binding
{
    internal ElementBinding(CategorySet categories) { Categories = categories ?? new CategorySet(); }
    public CategorySet Categories { get; set; }
}

/// <summary>
/// Revit gives InstanceBinding and TypeBinding public constructors; here both are internal.
/// </summary>
[Serializable]
public class InstanceBinding : ElementBinding { internal InstanceBinding(CategorySet c) : base(c) { } }

[Serializable]
public class TypeBinding : ElementBinding { internal TypeBinding(CategorySet c) : base(c) { } }

[Serializable]
internal sealed class BoundDef { public Definition Def; public ElementBinding Binding; }

// Привязки проектных и общих параметров документа к категориям.
public class BindingMap
{
    private readonly Document _doc;
    internal BindingMap(Document doc) { _doc = doc; }
    public Binding get_Item(Definition key) =>
        key != null && _doc.D.Bindings.TryGetValue(key.Key, out BoundDef b) ? b.Binding : null;
    public bool Insert(Definition key, Binding item)
    {
        if (key == null || !(item is ElementBinding eb) || key is InternalDefinition i && i.BuiltInParameter != BuiltInParameter.INVALID)
            throw new ArgumentException("Привязать можно только проектный или общий параметр к категориям.");
        if (_doc.D.Bindings.ContainsKey(key.Key) || _doc.D.Bindings.Values.Any(b => b.Def.Name == key.Name)) return false;
        _doc.CheckModifiable();
        _doc.D.Bindings[key.Key] = new BoundDef { Def = key, Binding = eb };
        return true;
    }
}
