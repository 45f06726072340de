// Заглушка Revit (stand-in): расширяемое хранилище — схемы с простыми полями и записи по ним на элементах.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage;

/// <summary>
/// Schemas built with SchemaBuilder go into one process-wide registry keyed by Guid, and an Entity
/// checks every Get or Set against its schema's field name and the type's full name; a field that
/// was never set reads back as the type's default.
/// </summary>
public enum AccessLevel { Public, Vendor, Application }

// Схема: Guid, имя и поля (имя — тип значения). Зарегистрированные схемы общие для процесса.
[Serializable]
public class Schema
{
    private static readonly Dictionary<Guid, Schema> Registry = new Dictionary<Guid, Schema>();
    internal readonly Dictionary<string, string> Fields = new Dictionary<string, string>();
    internal Schema(Guid guid) { GUID = guid; }
    public Guid GUID { get; }
    public string SchemaName { get; internal set; } = "";
    public AccessLevel ReadAccessLevel { get; internal set; }
    public AccessLevel WriteAccessLevel { get; internal set; }

    public static Schema Lookup(Guid guid) { lock (Registry) return Registry.TryGetValue(guid, out Schema s) ? s : null; }
    internal static void Register(Schema s) { lock (Registry) if (!Registry.ContainsKey(s.GUID)) Registry[s.GUID] = s; }
}

public class SchemaBuilder
{
    private readonly Schema _s;
    public SchemaBuilder(Guid guid) { _s = new Schema(guid); }
    public void SetSchemaName(string name) => _s.SchemaName = name;
    public void SetReadAccessLevel(AccessLevel level) => _s.ReadAccessLevel = level;
    public void SetWriteAccessLevel(AccessLevel level) => _s.WriteAccessLevel = level;
    public void AddSimpleField(string fieldName, Type fieldType) => _s.Fields.Add(fieldName, fieldType.FullName);
    public Schema Finish()
    {
        if (Schema.Lookup(_s.GUID) != null) throw new InvalidOperationException("Схема с таким Guid уже есть.");
        Schema.Register(_s);
        return _s;
    }
}

[Serializable]
public class Entity
{
    private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
    internal Entity() { }
    public Entity(Schema schema) { Schema = schema ?? throw new ArgumentNullException(nameof(schema)); }
    public Schema Schema { get; }
    public bool IsValid() => Schema != null;

    public void Set<FieldType>(string fieldName, FieldType value)
    {
        Check(fieldName, typeof(FieldType));
        _values[fieldName] = value;
    }
    public FieldType Get<FieldType>(string fieldName)
    {
        Check(fieldName, typeof(FieldType));
        return _values.TryGetValue(fieldName, out object v) ? (FieldType)v : default;
    }
    private void Check(string name, Type t)
    {
        if (Schema == null) throw new InvalidOperationException("Пустая запись.");
        if (!Schema.Fields.TryGetValue(name, out string ft) || ft != t.FullName)
            throw new ArgumentException("В схеме нет поля «" + name + "» типа " + t.Name + ".");
    }
}
