// Заглушка Revit (stand-in): классы элементов модели. Каждый хранит то, что ему дали при создании; ничего не строится и не пересчитывается.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.DB;

using BIP = BuiltInParameter;

[Serializable]
public class Level : Element
{
    internal double Elev;
    internal Level(Document doc) : base(doc, BuiltInCategory.OST_Levels) { }
    public double Elevation => Elev;
    public static Level Create(Document document, double elevation)
    {
        var l = new Level(document) { Elev = elevation, NameValue = document.FreeName(x => x is Level, "Level ", 1) };
        document.Add(l);
        return l;
    }
}

[Serializable]
public class Grid : Element
{
    internal Grid(Document doc) : base(doc, BuiltInCategory.OST_Grids) { }
    public Curve Curve => ((LocationCurve)Loc).Curve;
    public override ElementId LevelId => ElementId.InvalidElementId;
    public static Grid Create(Document document, Line line) => Make(document, line);
    public static Grid Create(Document document, Arc arc) => Make(document, arc);
    private static Grid Make(Document doc, Curve c)
    {
        var g = new Grid(doc) { Loc = new LocationCurve(c.Clone()), NameValue = doc.FreeName(x => x is Grid, "", 1) };
        doc.Add(g);
        return g;
    }
}

public enum MaterialFunctionAssignment { None, Structure, Substrate, Insulation, Finish1, Finish2, Membrane, StructuralDeck }
public enum ShellLayerType { Exterior, Interior }

[Serializable]
public class CompoundStructureLayer
{
    public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
    { Width = width; Function = function; MaterialId = materialId ?? ElementId.InvalidElementId; }
    public double Width { get; set; }
    public MaterialFunctionAssignment Function { get; set; }
    public ElementId MaterialId { get; set; }
}

[Serializable]
public class CompoundStructure
{
    private List<CompoundStructureLayer> _layers = new List<CompoundStructureLayer>();
    private int _ext, _int;
    public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> layers)
    {
        var cs = new CompoundStructure();
        cs.SetLayers(layers);
        return cs;
    }
    public IList<CompoundStructureLayer> GetLayers() =>
        _layers.Select(l => new CompoundStructureLayer(l.Width, l.Function, l.MaterialId)).ToList();
    public void SetLayers(IList<CompoundStructureLayer> layers)
    {
        _layers = layers.Select(l => new CompoundStructureLayer(l.Width, l.Function, l.MaterialId)).ToList();
        _ext = Math.Min(_ext, _layers.Count); _int = Math.Min(_int, _layers.Count - _ext);
    }
    public int GetNumberOfShellLayers(ShellLayerType shellLayerType) => shellLayerType == ShellLayerType.Exterior ? _ext : _int;
    public void SetNumberOfShellLayers(ShellLayerType shellLayerType, int numLayers)
    {
        if (numLayers < 0 || numLayers + GetNumberOfShellLayers(shellLayerType == ShellLayerType.Exterior ? ShellLayerType.Interior : ShellLayerType.Exterior) > _layers.Count)
            throw new ArgumentException("Слоёв оболочки больше, чем слоёв.");
        if (shellLayerType == ShellLayerType.Exterior) _ext = numLayers; else _int = numLayers;
    }
    internal CompoundStructure Copy() { var c = CreateSimpleCompoundStructure(_layers); c._ext = _ext; c._int = _int; return c; }
}

[Serializable]
public class HostObjAttributes : ElementType
{
    internal CompoundStructure Structure;
    internal HostObjAttributes(Document doc, BuiltInCategory cat) : base(doc, cat) { }
    public CompoundStructure GetCompoundStructure() => Structure?.Copy();
    public void SetCompoundStructure(CompoundStructure structure) => Structure = structure?.Copy();
}

public enum WallKind { Unknown = -1, Basic, Curtain, Stacked }

[Serializable]
public class WallType : HostObjAttributes
{
    internal WallType(Document doc) : base(doc, BuiltInCategory.OST_Walls) { }
    // Сеттер — собственное средство заглушки (например, чтобы сделать тип составной стены).
    public WallKind Kind { get; set; }
    public override string FamilyName => Kind == WallKind.Curtain ? "Curtain Wall" : Kind == WallKind.Stacked ? "Stacked Wall" : "Basic Wall";
}

[Serializable]
public class FloorType : HostObjAttributes
{
    internal FloorType(Document doc) : base(doc, BuiltInCategory.OST_Floors) { }
    public bool IsFoundationSlab { get; internal set; }
    public override string FamilyName => IsFoundationSlab ? "Foundation Slab" : "Floor";
}

// Эскиз стены или перекрытия: контуры, как их дали.
[Serializable]
public class Sketch : Element
{
    internal long OwnerRef;
    internal Sketch(Document doc) : base(doc, BuiltInCategory.INVALID) { }
    public CurveArrArray Profile { get; internal set; } = new CurveArrArray();
    internal override IEnumerable<long> DependsOn() { yield return OwnerRef; }
    internal static long Make(Document doc, Element owner, IEnumerable<IEnumerable<Curve>> loops)
    {
        var s = new Sketch(doc) { OwnerRef = owner.IdValue };
        foreach (var loop in loops)
        {
            var a = new CurveArray();
            foreach (var c in loop) a.Append(c.Clone());
            s.Profile.Append(a);
        }
        doc.Add(s);
        return s.IdValue;
    }
}

[Serializable]
public class Wall : Element
{
    internal bool IsFlipped;
    internal long SketchRef = -1;
    internal bool[] Joins = { true, true };
    internal Wall(Document doc) : base(doc, BuiltInCategory.OST_Walls) { }

    public WallType WallType => Ref(TypeRef) as WallType;
    public bool Flipped => IsFlipped;
    /// <summary>
    /// There is no open-transaction check here, unlike Revit, which throws when the document is
    /// changed outside a transaction.
    /// </summary>
    public void Flip() => IsFlipped = !IsFlipped;
    // Сеттер — собственное средство заглушки: отметить стену частью составной стены.
    public bool IsStackedWallMember { get; set; }
    public ElementId SketchId => new ElementId(SketchRef);
    public override ElementId LevelId => new ElementId(IdOf(BIP.WALL_BASE_CONSTRAINT));

    // Высота стены, привязанной сверху к уровню, вычисляется и доступна только для чтения.
    internal override object Computed(BIP b)
    {
        if (b != BIP.WALL_USER_HEIGHT_PARAM || !(Ref(IdOf(BIP.WALL_HEIGHT_TYPE)) is Level top)) return null;
        double baseZ = (Doc.GetElement(LevelId) as Level)?.Elevation ?? 0;
        return top.Elevation + (double)Bip[BIP.WALL_TOP_OFFSET].V - baseZ - (double)Bip[BIP.WALL_BASE_OFFSET].V;
    }

    private static Wall Make(Document doc, ElementId typeId, ElementId levelId, double height, double offset, bool structural)
    {
        if (!(doc.GetElement(typeId) is WallType)) throw new ArgumentException("Нет такого типа стены.");
        if (!(doc.GetElement(levelId) is Level)) throw new ArgumentException("Нет такого уровня.");
        var w = new Wall(doc) { TypeRef = typeId.Value };
        w.P(BIP.WALL_BASE_CONSTRAINT, levelId.Value);
        w.P(BIP.WALL_BASE_OFFSET, offset);
        w.P(BIP.WALL_HEIGHT_TYPE, -1L);
        w.P(BIP.WALL_TOP_OFFSET, 0.0);
        w.P(BIP.WALL_USER_HEIGHT_PARAM, height);
        w.P(BIP.WALL_KEY_REF_PARAM, 0);
        w.P(BIP.WALL_STRUCTURAL_SIGNIFICANT, structural ? 1 : 0);
        w.PhaseParam();
        return w;
    }

    public static Wall Create(Document document, Curve curve, ElementId wallTypeId, ElementId levelId,
        double height, double offset, bool flip, bool structural)
    {
        var w = Make(document, wallTypeId, levelId, height, offset, structural);
        w.Loc = new LocationCurve(curve.Clone());
        w.IsFlipped = flip;
        document.Add(w);
        return w;
    }

    // Стена по замкнутому профилю; линия привязки — нижнее ребро профиля.
    public static Wall Create(Document document, IList<Curve> profile, ElementId wallTypeId, ElementId levelId, bool structural)
    {
        if (CurveLoop.Create(profile).IsOpen()) throw new ArgumentException("Профиль стены не замкнут.");
        var pts = profile.SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
        double minZ = pts.Min(p => p.Z), maxZ = pts.Max(p => p.Z);
        Curve bottom = profile.FirstOrDefault(c => c is Line && Math.Abs(c.GetEndPoint(0).Z - minZ) < CurveLoop.Gap
                                                   && Math.Abs(c.GetEndPoint(1).Z - minZ) < CurveLoop.Gap)?.Clone();
        if (bottom == null)
        {
            var low = pts.Where(p => Math.Abs(p.Z - minZ) < CurveLoop.Gap).ToList();
            var pair = low.SelectMany(a => low.Select(b => new[] { a, b })).OrderByDescending(x => x[0].DistanceTo(x[1])).First();
            bottom = Line.CreateBound(pair[0], pair[1]);
        }
        double levelZ = ((document.GetElement(levelId) as Level)?.Elevation).GetValueOrDefault();
        var w = Make(document, wallTypeId, levelId, maxZ - minZ, minZ - levelZ, structural);
        w.Loc = new LocationCurve(bottom);
        document.Add(w);
        w.SketchRef = Sketch.Make(document, w, new[] { profile });
        return w;
    }
}

public static class WallUtils
{
    public static bool IsWallJoinAllowedAtEnd(Wall wall, int end) => wall.Joins[end];
    /// <summary>
    /// This changes the wall without checking for an open transaction, and only sets the flag; in
    /// Revit the change needs a transaction.
    /// </summary>
    public static void DisallowWallJoinAtEnd(Wall wall, int end) => wall.Joins[end] = false;
}

[Serializable]
public class Floor : Element
{
    internal long SketchRef = -1;
    internal Floor(Document doc) : base(doc, BuiltInCategory.OST_Floors) { }
    public FloorType FloorType => Ref(TypeRef) as FloorType;
    public ElementId SketchId => new ElementId(SketchRef);

    public static Floor Create(Document document, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
    {
        if (!(document.GetElement(floorTypeId) is FloorType)) throw new ArgumentException("Нет такого типа перекрытия.");
        if (!(document.GetElement(levelId) is Level)) throw new ArgumentException("Нет такого уровня.");
        if (profile == null || profile.Count == 0 || profile.Any(l => l.IsOpen())) throw new ArgumentException("Контур перекрытия не замкнут.");
        var f = new Floor(document) { TypeRef = floorTypeId.Value, LevelRef = levelId.Value };
        f.P(BIP.FLOOR_HEIGHTABOVELEVEL_PARAM, 0.0);
        f.P(BIP.FLOOR_PARAM_IS_STRUCTURAL, 0);
        f.PhaseParam();
        document.Add(f);
        f.SketchRef = Sketch.Make(document, f, profile);
        return f;
    }
}

[Serializable]
public class Opening : Element
{
    internal Opening(Document doc, BuiltInCategory cat) : base(doc, cat) { }
    public Element Host => Ref(HostRef);
    public bool IsRectBoundary { get; internal set; }
    public IList<XYZ> BoundaryRect { get; internal set; }
    public CurveArray BoundaryCurves { get; internal set; }
}

public enum FamilyPlacementType { Invalid = -1, OneLevelBased, OneLevelBasedHosted, TwoLevelsBased, WorkPlaneBased, CurveBased, CurveDrivenStructural }

// Семейство: имя, способ размещения и его типоразмеры (FamilySymbol этого семейства).
[Serializable]
public class Family : Element
{
    internal Family(Document doc) : base(doc, BuiltInCategory.INVALID) { }
    // Сеттер — собственное средство заглушки.
    public FamilyPlacementType FamilyPlacementType { get; set; }
    // Сеттер — собственное средство заглушки: сделать семейство «на месте».
    public bool IsInPlace { get; set; }
    public ISet<ElementId> GetFamilySymbolIds() =>
        new HashSet<ElementId>(Doc.All().OfType<FamilySymbol>().Where(s => s.FamilyRef == IdValue).Select(s => s.Id));
}

[Serializable]
public class FamilySymbol : ElementType
{
    internal long FamilyRef;
    internal bool Active;
    internal FamilySymbol(Document doc, BuiltInCategory cat) : base(doc, cat) { }
    public Family Family => Ref(FamilyRef) as Family;
    public override string FamilyName => Family?.Name ?? "";
    public bool IsActive => Active;
    /// <summary>
    /// There is no open-transaction check here, unlike Revit, where activating a symbol changes the
    /// document and needs an open transaction.
    /// </summary>
    public void Activate() => Active = true;
    internal override IEnumerable<long> DependsOn() { yield return FamilyRef; }
}

[Serializable]
public class FamilyInstance : Element
{
    internal XYZ BX = XYZ.BasisX, BY = XYZ.BasisY, BZ = XYZ.BasisZ;
    internal bool FFlip, HFlip;
    internal long SuperRef = -1;
    internal FamilyInstance(Document doc, BuiltInCategory cat) : base(doc, cat) { }

    public FamilySymbol Symbol => Ref(TypeRef) as FamilySymbol;
    public Element Host => Ref(HostRef);
    public override ElementId LevelId => new ElementId(IdOf(BIP.SCHEDULE_LEVEL_PARAM));
    public StructuralType StructuralType { get; internal set; }
    public bool FacingFlipped => FFlip;
    public bool HandFlipped => HFlip;
    // Переворачиваются экземпляры, вставленные в стену (двери, окна).
    public bool CanFlipFacing => Host is Wall;
    public bool CanFlipHand => Host is Wall;
    /// <summary>
    /// Neither flip checks for an open transaction, unlike Revit, which throws when the document is
    /// changed outside a transaction.
    /// </summary>
    public bool flipFacing() { if (!CanFlipFacing) throw new InvalidOperationException("Экземпляр нельзя перевернуть."); FFlip = !FFlip; return true; }
    public bool flipHand() { if (!CanFlipHand) throw new InvalidOperationException("Экземпляр нельзя перевернуть."); HFlip = !HFlip; return true; }
    // Сеттер — собственное средство заглушки.
    public bool Mirrored { get; set; }
    // Сеттер — собственное средство заглушки: сделать экземпляр частью вложенного семейства.
    public Element SuperComponent
    {
        get => Ref(SuperRef);
        set => SuperRef = value?.IdValue ?? -1;
    }

    public Transform GetTransform() => new Transform
    {
        Origin = Loc is LocationPoint lp ? lp.Point : Loc is LocationCurve lc ? lc.Curve.GetEndPoint(0) : XYZ.Zero,
        BasisX = BX, BasisY = BY, BasisZ = BZ,
    };

    // Своя геометрия экземпляра, иначе геометрия типоразмера, поставленная его преобразованием.
    public override GeometryElement get_Geometry(Options options)
    {
        var own = base.get_Geometry(options);
        if (own != null) return own;
        var sym = Symbol?.get_Geometry(options);
        return sym == null ? null : new GeometryElement(new GeometryObject[] { new GeometryInstance(sym, GetTransform()) });
    }
}

[Serializable]
public class Material : Element
{
    internal Material(Document doc) : base(doc, BuiltInCategory.INVALID) { }
    public Color Color { get; set; } = new Color(128, 128, 128);
    public int Transparency { get; set; }
    public static ElementId Create(Document document, string name)
    {
        var m = new Material(document);
        document.CheckName(m, name);
        m.NameValue = name;
        document.Add(m);
        return m.Id;
    }
}

[Serializable]
public class Color
{
    public Color(byte red, byte green, byte blue) { Red = red; Green = green; Blue = blue; }
    public byte Red { get; }
    public byte Green { get; }
    public byte Blue { get; }
    /// <summary>
    /// This is always true in the stub, unlike Revit, where a color can be invalid and this
    /// property then reports false.
    /// </summary>
    public bool IsValid => true;
}

[Serializable]
public class Phase : Element
{
    internal Phase(Document doc) : base(doc, BuiltInCategory.INVALID) { }
}

public class PhaseArray : IEnumerable<Phase>
{
    private readonly List<Phase> _items;
    internal PhaseArray(List<Phase> items) { _items = items; }
    public int Size => _items.Count;
    public Phase this[int index] => _items[index];
    public IEnumerator<Phase> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

[Serializable]
public class ProjectInfo : Element
{
    internal ProjectInfo(Document doc) : base(doc, BuiltInCategory.OST_ProjectInformation) { }
}

[Serializable]
public class ProjectPosition
{
    public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
    { EastWest = eastWest; NorthSouth = northSouth; Elevation = elevation; Angle = angle; }
    public double EastWest { get; }
    public double NorthSouth { get; }
    public double Elevation { get; }
    public double Angle { get; }
}

// Площадка. Хранится одно положение — заданное в последний раз (точка, к которой его отнесли, не учитывается).
[Serializable]
public class ProjectLocation : Element
{
    internal ProjectPosition Pos = new ProjectPosition(0, 0, 0, 0);
    internal ProjectLocation(Document doc) : base(doc, BuiltInCategory.INVALID) { }
    public ProjectPosition GetProjectPosition(XYZ point) => new ProjectPosition(Pos.EastWest, Pos.NorthSouth, Pos.Elevation, Pos.Angle);
    public void SetProjectPosition(XYZ point, ProjectPosition position) =>
        Pos = new ProjectPosition(position.EastWest, position.NorthSouth, position.Elevation, position.Angle);
}

public enum ViewFamily { Invalid = -1, FloorPlan }

[Serializable]
public class ViewFamilyType : ElementType
{
    internal ViewFamilyType(Document doc) : base(doc, BuiltInCategory.INVALID) { }
    public ViewFamily ViewFamily { get; internal set; }
}

[Serializable]
public class View : Element
{
    internal View(Document doc) : base(doc, BuiltInCategory.OST_Views) { }
    // Сеттер — собственное средство заглушки.
    public bool IsTemplate { get; set; }
}

[Serializable]
public class ViewPlan : View
{
    internal ViewPlan(Document doc) : base(doc) { }
    public Level GenLevel => Doc.GetElement(LevelId) as Level;
    public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
    {
        if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType t) || t.ViewFamily == ViewFamily.Invalid)
            throw new ArgumentException("Нет такого типа плана.");
        if (!(document.GetElement(levelId) is Level l)) throw new ArgumentException("Нет такого уровня.");
        var v = new ViewPlan(document) { TypeRef = t.IdValue, LevelRef = l.IdValue };
        v.NameValue = document.FreeName(x => x is View, l.Name, 0);
        v.P(BIP.VIEW_PHASE, document.LastPhaseId());
        document.Add(v);
        return v;
    }
}

[Serializable]
public class SketchPlane : Element
{
    internal Plane PlaneValue;
    internal SketchPlane(Document doc) : base(doc, BuiltInCategory.INVALID) { }
    public static SketchPlane Create(Document document, Plane plane)
    {
        var s = new SketchPlane(document) { PlaneValue = plane };
        document.Add(s);
        return s;
    }
}

[Serializable]
public class CurveElement : Element
{
    internal CurveElement(Document doc, BuiltInCategory cat) : base(doc, cat) { }
    public Curve GeometryCurve => (Loc as LocationCurve)?.Curve;
}

[Serializable]
public class ModelCurve : CurveElement
{
    internal ModelCurve(Document doc, BuiltInCategory cat) : base(doc, cat) { }
}

public class ModelCurveArray : IEnumerable<ModelCurve>
{
    private readonly List<ModelCurve> _items = new List<ModelCurve>();
    internal void Append(ModelCurve c) => _items.Add(c);
    public IEnumerator<ModelCurve> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

[Serializable]
public class SpatialElement : Element
{
    internal SpatialElement(Document doc, BuiltInCategory cat) : base(doc, cat) { }
}

[Serializable]
public class DirectShape : Element
{
    internal DirectShape(Document doc, BuiltInCategory cat) : base(doc, cat) { }
    public string ApplicationId { get; set; } = "";
    public string ApplicationDataId { get; set; } = "";
    /// <summary>
    /// The list is stored as given with no geometry check, unlike Revit, which rejects a shape that
    /// fails its validity checks; passing null clears the stored geometry.
    /// </summary>
    public void SetShape(IList<GeometryObject> shape) => Geom = shape?.ToList();
    public void SetName(string name) => NameValue = name ?? "";
    public void SetTypeId(ElementId typeId)
    {
        if (!(Doc.GetElement(typeId) is DirectShapeType t) || t.Cat != Cat) throw new ArgumentException("Тип не подходит этой фигуре.");
        TypeRef = typeId.Value;
    }
    public static bool IsValidCategoryId(ElementId categoryId, Document document) =>
        categoryId != null && categoryId.Value < 0 && categoryId.Value >= int.MinValue
        && document.Settings.Categories.get_Item((BuiltInCategory)(int)categoryId.Value)?.CategoryType == CategoryType.Model;
    public static DirectShape CreateElement(Document document, ElementId categoryId)
    {
        if (!IsValidCategoryId(categoryId, document)) throw new ArgumentException("Категория не годится для DirectShape.");
        var d = new DirectShape(document, (BuiltInCategory)(int)categoryId.Value);
        d.PhaseParam();
        document.Add(d);
        return d;
    }
}

[Serializable]
public class DirectShapeType : ElementType
{
    internal DirectShapeType(Document doc, BuiltInCategory cat) : base(doc, cat) { }
    public static DirectShapeType Create(Document document, string name, ElementId categoryId)
    {
        if (!DirectShape.IsValidCategoryId(categoryId, document)) throw new ArgumentException("Категория не годится для DirectShape.");
        var t = new DirectShapeType(document, (BuiltInCategory)(int)categoryId.Value);
        document.CheckName(t, name);
        t.NameValue = name;
        document.Add(t);
        return t;
    }
}

// Классы, которые код надстройки только распознаёт; заглушка их не создаёт.
[Serializable] public class ImportInstance : Element { internal ImportInstance(Document d) : base(d, BuiltInCategory.INVALID) { } }
[Serializable] public class RevitLinkInstance : Element { internal RevitLinkInstance(Document d) : base(d, BuiltInCategory.OST_RvtLinks) { } }
[Serializable] public class Group : Element { internal Group(Document d) : base(d, BuiltInCategory.OST_IOSModelGroups) { } }

public static class ElementTransformUtils
{
    // Поворот точки или линии размещения элемента (и осей экземпляра семейства) вокруг оси.
    public static void RotateElement(Document document, ElementId elementId, Line axis, double angle)
    {
        Element e = document.GetElement(elementId) ?? throw new ArgumentException("Нет такого элемента.");
        document.CheckModifiable();
        XYZ o = axis.GetEndPoint(0), u = axis.Direction;
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        XYZ Vec(XYZ v) => v * cos + u.CrossProduct(v) * sin + u * (u.DotProduct(v) * (1 - cos));
        XYZ Pt(XYZ p) => o + Vec(p - o);
        if (e.Loc is LocationPoint lp) lp.Point = Pt(lp.Point);
        else if (e.Loc is LocationCurve lc) lc.Curve = lc.Curve.Map(Pt);
        else throw new InvalidOperationException("У элемента нет положения.");
        if (e is FamilyInstance fi) { fi.BX = Vec(fi.BX); fi.BY = Vec(fi.BY); fi.BZ = Vec(fi.BZ); }
    }
}
