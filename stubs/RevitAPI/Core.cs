// Заглушка Revit (stand-in): идентификаторы, категории, элемент и его тип, местоположение, сборщик элементов.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB.ExtensibleStorage;

[assembly: InternalsVisibleTo("Revit")]

namespace Autodesk.Revit.DB;

[Serializable]
public class ElementId : IEquatable<ElementId>
{
    public ElementId(long value) { Value = value; }
    public ElementId(BuiltInCategory category) { Value = (int)category; }
    public long Value { get; }
    public static ElementId InvalidElementId => new ElementId(-1);
    public bool Equals(ElementId other) => !(other is null) && other.Value == Value;
    public override bool Equals(object obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => Value.ToString();
    public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId a, ElementId b) => !(a == b);
}

// Номера категорий — собственные номера заглушки; id категории — отрицательное значение перечисления.
public enum BuiltInCategory
{
    INVALID = -1,
    OST_Walls = -1001, OST_Floors = -1002, OST_Rooms = -1003, OST_RoomSeparationLines = -1004,
    OST_ShaftOpening = -1005, OST_SWallRectOpening = -1006, OST_FloorOpening = -1007,
    OST_CurtainWallPanels = -1008, OST_CurtainWallMullions = -1009, OST_GenericModel = -1010,
    OST_Doors = -1011, OST_Windows = -1012, OST_Furniture = -1013, OST_StructuralFraming = -1014,
    OST_StructuralColumns = -1015, OST_Levels = -1016, OST_Grids = -1017, OST_Views = -1018,
    OST_ProjectInformation = -1019, OST_Cameras = -1020, OST_Lines = -1021, OST_SketchLines = -1022,
    OST_Areas = -1023, OST_MEPSpaces = -1024, OST_CLines = -1025, OST_ProjectBasePoint = -1026,
    OST_SharedBasePoint = -1027, OST_IOSModelGroups = -1028, OST_SectionBox = -1029, OST_RvtLinks = -1030,
    OST_Parts = -1031,
}

public enum CategoryType { Invalid, Model, Annotation, Internal }

[Serializable]
public class Category
{
    private readonly BuiltInCategory _bic;
    internal Category(BuiltInCategory bic) { _bic = bic; }
    public ElementId Id => new ElementId(_bic);
    /// <summary>
    /// In this stub the name is the enum name without its OST_ prefix, so OST_StructuralFraming
    /// gives "StructuralFraming". Revit gives the category's display name in the interface
    /// language.
    /// </summary>
    public string Name => _bic.ToString().Substring(4);
    public CategoryType CategoryType =>
        _bic == BuiltInCategory.OST_Levels || _bic == BuiltInCategory.OST_Grids || _bic == BuiltInCategory.OST_CLines
        || _bic == BuiltInCategory.OST_Cameras || _bic == BuiltInCategory.OST_SectionBox ? CategoryType.Annotation
        : _bic == BuiltInCategory.OST_Views || _bic == BuiltInCategory.OST_ProjectInformation ? CategoryType.Internal
        : CategoryType.Model;
    internal BuiltInCategory Bic => _bic;
    public override bool Equals(object obj) => obj is Category c && c._bic == _bic;
    public override int GetHashCode() => (int)_bic;
}

public class Categories
{
    public Category get_Item(BuiltInCategory category) =>
        category != BuiltInCategory.INVALID && Enum.IsDefined(typeof(BuiltInCategory), category) ? new Category(category) : null;
}

public class Settings
{
    public Categories Categories { get; } = new Categories();
}

[Serializable]
public class CategorySet : IEnumerable<Category>
{
    private readonly List<Category> _items = new List<Category>();
    public bool Insert(Category category)
    {
        if (category == null || _items.Contains(category)) return false;
        _items.Add(category); return true;
    }
    public bool Contains(Category category) => _items.Contains(category);
    public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

[Serializable]
public abstract class Location { }

[Serializable]
public class LocationPoint : Location
{
    internal LocationPoint(XYZ p) { Point = p; }
    public XYZ Point { get; set; }
}

[Serializable]
public class LocationCurve : Location
{
    internal LocationCurve(Curve c) { Curve = c; }
    public Curve Curve { get; set; }
}

// Элемент документа: значения, которые ему дали, и встроенные параметры его класса.
[Serializable]
public class Element
{
    [NonSerialized] internal Document Doc;
    [NonSerialized] internal bool Gone;
    internal long IdValue = -1;
    internal string Uid;
    internal string NameValue = "";
    internal BuiltInCategory Cat = BuiltInCategory.INVALID;
    internal long TypeRef = -1, LevelRef = -1, HostRef = -1;
    internal Location Loc;
    internal List<GeometryObject> Geom;
    internal Dictionary<BuiltInParameter, PVal> Bip = new Dictionary<BuiltInParameter, PVal>();
    internal Dictionary<string, object> Ext = new Dictionary<string, object>();
    internal Dictionary<Guid, Entity> Entities = new Dictionary<Guid, Entity>();

    internal Element(Document doc, BuiltInCategory cat) { Doc = doc; Cat = cat; }

    public ElementId Id => new ElementId(IdValue);
    public string UniqueId => Uid;
    public Document Document => Doc;
    public bool IsValidObject => !Gone;
    public virtual string Name
    {
        get => NameValue == "" && Ref(TypeRef) is Element t ? t.Name : NameValue;
        set { Doc?.CheckName(this, value); NameValue = value ?? ""; }
    }
    public Category Category => Cat == BuiltInCategory.INVALID ? null : new Category(Cat);
    public Location Location => Loc;
    public virtual ElementId LevelId => new ElementId(LevelRef);
    public virtual ElementId OwnerViewId => ElementId.InvalidElementId;
    public ElementId GetTypeId() => new ElementId(TypeRef);

    public IEnumerable<Parameter> Parameters
    {
        get
        {
            var list = Bip.Keys.Select(b => get_Parameter(b)).ToList();
            if (Doc != null) list.AddRange(Doc.BoundTo(this).Select(d => new Parameter(this, d)));
            return list;
        }
    }
    public Parameter get_Parameter(BuiltInParameter parameterId) =>
        Bip.TryGetValue(parameterId, out PVal v) ? new Parameter(this, new InternalDefinition(parameterId, v.St)) : null;
    public Parameter get_Parameter(Guid guid) =>
        Doc?.BoundTo(this).OfType<ExternalDefinition>().Where(d => d.GUID == guid).Select(d => new Parameter(this, d)).FirstOrDefault();
    public Parameter LookupParameter(string name) => Parameters.FirstOrDefault(p => p.Definition.Name == name);

    public virtual GeometryElement get_Geometry(Options options) =>
        Geom != null && Geom.Count > 0 ? new GeometryElement(Geom) : null;

    // Собственное средство заглушки: дать элементу геометрию (Solid, Mesh); без аргументов — убрать её.
    public void SetGeometry(params GeometryObject[] geometry) =>
        Geom = geometry == null || geometry.Length == 0 ? null : geometry.ToList();

    /// <summary>
    /// The entity is stored with no check for an open transaction, which Revit requires before it
    /// will modify an element.
    /// </summary>
    public void SetEntity(Entity entity) => Entities[entity.Schema.GUID] = entity;
    public Entity GetEntity(Schema schema) =>
        schema != null && Entities.TryGetValue(schema.GUID, out Entity e) ? e : new Entity();

    // Встроенные параметры класса; значение ElementId хранится числом.
    // Способ хранения — по типу значения: double, int, string, long (id элемента).
    internal void P(BuiltInParameter b, object v) =>
        Bip[b] = new PVal { St = v is double ? StorageType.Double : v is int ? StorageType.Integer : v is string ? StorageType.String : StorageType.ElementId, V = v };
    internal void PhaseParam() => P(BuiltInParameter.PHASE_CREATED, Doc.LastPhaseId());
    internal Element Ref(long id) => Doc?.GetElement(new ElementId(id));
    internal long IdOf(BuiltInParameter b) => Bip.TryGetValue(b, out PVal v) ? (long)v.V : -1;
    // Параметр, который вычисляется, а не хранится: значение и признак «только чтение».
    internal virtual object Computed(BuiltInParameter b) => null;
    internal virtual IEnumerable<long> DependsOn() { yield return LevelId.Value; yield return HostRef; yield return TypeRef; }
}

[Serializable]
public class ElementType : Element
{
    internal ElementType(Document doc, BuiltInCategory cat) : base(doc, cat) { }
    public virtual string FamilyName => "";

    public ElementType Duplicate(string name)
    {
        Doc.CheckName(this, name, true);
        var copy = Doc.Copy(this);
        copy.NameValue = name;
        Doc.Add(copy);
        return copy;
    }
}

// Элементы документа; фильтры сужают набор, перечисление — по возрастанию id.
public class FilteredElementCollector : IEnumerable<Element>
{
    private readonly Document _doc;
    private readonly List<Func<Element, bool>> _filters = new List<Func<Element, bool>>();
    public FilteredElementCollector(Document document) { _doc = document; }

    private FilteredElementCollector Where(Func<Element, bool> f) { _filters.Add(f); return this; }
    public FilteredElementCollector OfClass(Type type) => Where(type.IsInstanceOfType);
    public FilteredElementCollector OfCategory(BuiltInCategory category) => Where(e => e.Cat == category);
    public FilteredElementCollector WhereElementIsNotElementType() => Where(e => !(e is ElementType));
    public FilteredElementCollector WhereElementIsViewIndependent() => Where(e => e.OwnerViewId.Value < 0);
    public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();
    public IEnumerator<Element> GetEnumerator() =>
        _doc.All().Where(e => _filters.All(f => f(e))).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
