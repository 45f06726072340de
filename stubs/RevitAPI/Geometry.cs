// Заглушка Revit (stand-in): векторы, кривые, контуры и хранимая геометрия (тела и сетки из треугольников).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB;

/// <summary>
/// Geometry here is plain in-memory data that is moved by building new objects through Moved and
/// Map, and it does only simple bookkeeping, without Revit's tolerance and validity checks.
/// </summary>
[Serializable]
public class XYZ
{
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public static XYZ Zero => new XYZ(0, 0, 0);
    public static XYZ BasisX => new XYZ(1, 0, 0);
    public static XYZ BasisY => new XYZ(0, 1, 0);
    public static XYZ BasisZ => new XYZ(0, 0, 1);
    public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static XYZ operator *(XYZ a, double k) => new XYZ(a.X * k, a.Y * k, a.Z * k);
    public static XYZ operator /(XYZ a, double k) => new XYZ(a.X / k, a.Y / k, a.Z / k);
    public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
    public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
    public double GetLength() => Math.Sqrt(DotProduct(this));
    public double DistanceTo(XYZ o) => (this - o).GetLength();
    public XYZ Normalize() { double l = GetLength(); return l > 0 ? this / l : this; }
    public override string ToString() => $"({X}, {Y}, {Z})";
}

[Serializable]
public class UV
{
    public UV(double u, double v) { U = u; V = v; }
    public double U { get; }
    public double V { get; }
}

[Serializable]
public class Transform
{
    public static Transform Identity => new Transform();
    public XYZ Origin { get; set; } = XYZ.Zero;
    public XYZ BasisX { get; set; } = XYZ.BasisX;
    public XYZ BasisY { get; set; } = XYZ.BasisY;
    public XYZ BasisZ { get; set; } = XYZ.BasisZ;
    public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
    public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
}

[Serializable]
public class Plane
{
    private Plane(XYZ normal, XYZ origin) { Normal = normal.Normalize(); Origin = origin; }
    public XYZ Normal { get; }
    public XYZ Origin { get; }
    public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new Plane(normal, origin);
}

[Serializable]
public abstract class GeometryObject
{
    internal virtual GeometryObject Moved(Transform t) => this;
}

// Кривая с параметром t на отрезке [T0, T1].
[Serializable]
public abstract class Curve : GeometryObject
{
    internal double T0, T1;
    internal abstract XYZ At(double t);
    // Та же кривая после отображения точек f (движение): сохраняет вид кривой.
    internal abstract Curve Map(Func<XYZ, XYZ> f);

    private bool _unbound;
    public bool IsBound => !_unbound;
    // Неограниченная кривая: для дуги — вся окружность; MakeBound снова ограничивает её.
    public void MakeUnbound() => _unbound = true;
    public virtual bool IsCyclic => false;
    public virtual double Period => throw new InvalidOperationException("Кривая не периодическая.");
    public XYZ GetEndPoint(int index) => At(index == 0 ? T0 : T1);
    public XYZ Evaluate(double parameter, bool normalized) => At(normalized ? T0 + parameter * (T1 - T0) : parameter);
    public Curve Clone() => (Curve)MemberwiseClone();
    public void MakeBound(double startParameter, double endParameter)
    {
        if (endParameter <= startParameter) throw new ArgumentException("Конец кривой должен быть после начала.");
        T0 = startParameter; T1 = endParameter; _unbound = false;
    }
    public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
    public abstract Curve CreateReversed();
    internal override GeometryObject Moved(Transform t) => Map(t.OfPoint);
}

[Serializable]
public class Line : Curve
{
    private XYZ _origin, _dir;
    public XYZ Direction => _dir;
    internal override XYZ At(double t) => _origin + _dir * t;
    public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
    {
        double len = endpoint1.DistanceTo(endpoint2);
        // Only ends closer than 1e-9 are rejected here, while Revit also refuses lines shorter
        // than its short-curve tolerance.
        if (len < 1e-9) throw new ArgumentException("Концы отрезка совпадают.");
        return new Line { _origin = endpoint1, _dir = (endpoint2 - endpoint1) / len, T0 = 0, T1 = len };
    }
    public override Curve CreateReversed() => CreateBound(GetEndPoint(1), GetEndPoint(0));
    internal override Curve Map(Func<XYZ, XYZ> f) => CreateBound(f(GetEndPoint(0)), f(GetEndPoint(1)));
}

// Дуга окружности: центр, радиус и оси плоскости; параметр — угол.
[Serializable]
public class Arc : Curve
{
    private XYZ _c, _x, _y;
    private double _r;
    public override bool IsCyclic => true;
    public override double Period => 2 * Math.PI;
    internal override XYZ At(double t) => _c + _x * (_r * Math.Cos(t)) + _y * (_r * Math.Sin(t));

    public static Arc Create(XYZ end0, XYZ end1, XYZ pointOnArc)
    {
        XYZ a = pointOnArc - end0, b = end1 - end0, n = a.CrossProduct(b);
        if (n.GetLength() < 1e-12) throw new ArgumentException("Точки дуги лежат на одной прямой.");
        // Центр описанной окружности треугольника end0, pointOnArc, end1.
        XYZ c = end0 + (b.CrossProduct(n) * a.DotProduct(a) + n.CrossProduct(a) * b.DotProduct(b)) / (2 * n.DotProduct(n));
        XYZ x = (end0 - c).Normalize(), y = n.Normalize().CrossProduct(x);
        XYZ e = end1 - c;
        double t1 = Math.Atan2(e.DotProduct(y), e.DotProduct(x));
        if (t1 <= 0) t1 += 2 * Math.PI;
        return new Arc { _c = c, _x = x, _y = y, _r = end0.DistanceTo(c), T0 = 0, T1 = t1 };
    }
    public override IList<XYZ> Tessellate()
    {
        int n = Math.Max(2, (int)Math.Ceiling((T1 - T0) / (Math.PI / 24)));
        return Enumerable.Range(0, n + 1).Select(i => At(T0 + (T1 - T0) * i / n)).ToList();
    }
    public override Curve CreateReversed() => Create(GetEndPoint(1), GetEndPoint(0), Evaluate(0.5, true));
    internal override Curve Map(Func<XYZ, XYZ> f) => Create(f(GetEndPoint(0)), f(GetEndPoint(1)), f(Evaluate(0.5, true)));
}

// Кубический сплайн Эрмита через точки; параметр i — i-я точка.
[Serializable]
public class HermiteSpline : Curve
{
    private List<XYZ> _pts;
    /// <summary>
    /// The periodic flag is only stored: At, Tessellate and IsCyclic treat the points as an open
    /// chain, whereas a periodic Revit spline closes back to its first point.
    /// </summary>
    private bool _periodic;
    public static HermiteSpline Create(IList<XYZ> controlPoints, bool periodic)
    {
        if (controlPoints == null || controlPoints.Count < 2) throw new ArgumentException("Нужно не меньше двух точек.");
        return new HermiteSpline { _pts = controlPoints.ToList(), _periodic = periodic, T0 = 0, T1 = controlPoints.Count - 1 };
    }
    private XYZ Tangent(int i)
    {
        int n = _pts.Count;
        return i == 0 ? _pts[1] - _pts[0] : i == n - 1 ? _pts[n - 1] - _pts[n - 2] : (_pts[i + 1] - _pts[i - 1]) / 2;
    }
    internal override XYZ At(double t)
    {
        int i = Math.Max(0, Math.Min(_pts.Count - 2, (int)Math.Floor(t)));
        double s = t - i, s2 = s * s, s3 = s2 * s;
        return _pts[i] * (2 * s3 - 3 * s2 + 1) + Tangent(i) * (s3 - 2 * s2 + s)
             + _pts[i + 1] * (-2 * s3 + 3 * s2) + Tangent(i + 1) * (s3 - s2);
    }
    /// <summary>
    /// This returns the control points themselves, not points sampled along the curve as Revit's
    /// tessellation does.
    /// </summary>
    public override IList<XYZ> Tessellate() => _pts.ToList();
    public override Curve CreateReversed() => Create(Enumerable.Reverse(_pts).ToList(), _periodic);
    internal override Curve Map(Func<XYZ, XYZ> f) => Create(_pts.Select(f).ToList(), _periodic);
}

// Цепочка кривых, где каждая начинается там, где кончилась предыдущая.
public class CurveLoop : IEnumerable<Curve>
{
    internal const double Gap = 1e-5;
    private readonly List<Curve> _curves;
    private CurveLoop(List<Curve> curves) { _curves = curves; }
    public static CurveLoop Create(IList<Curve> curves)
    {
        for (int i = 1; i < curves.Count; i++)
            if (curves[i - 1].GetEndPoint(1).DistanceTo(curves[i].GetEndPoint(0)) > Gap)
                throw new ArgumentException("Кривые не образуют цепочку: разрыв после кривой " + (i - 1) + ".");
        return new CurveLoop(curves.ToList());
    }
    public bool IsOpen() => _curves.Count == 0 || _curves[_curves.Count - 1].GetEndPoint(1).DistanceTo(_curves[0].GetEndPoint(0)) > Gap;
    public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

[Serializable]
public class CurveArray : IEnumerable<Curve>
{
    private readonly List<Curve> _items = new List<Curve>();
    public void Append(Curve curve) => _items.Add(curve);
    public int Size => _items.Count;
    public IEnumerator<Curve> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

[Serializable]
public class CurveArrArray : IEnumerable<CurveArray>
{
    private readonly List<CurveArray> _items = new List<CurveArray>();
    public void Append(CurveArray curves) => _items.Add(curves);
    public IEnumerator<CurveArray> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

public class Options
{
    public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Undefined;
    public bool ComputeReferences { get; set; }
    public bool IncludeNonVisibleObjects { get; set; }
}

[Serializable]
public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
{
    private readonly List<GeometryObject> _items;
    internal GeometryElement(IEnumerable<GeometryObject> items) { _items = items.ToList(); }
    public IEnumerator<GeometryObject> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    internal override GeometryObject Moved(Transform t) => new GeometryElement(_items.Select(g => g.Moved(t)));
}

// Геометрия типоразмера, поставленная преобразованием экземпляра.
[Serializable]
public class GeometryInstance : GeometryObject
{
    private readonly GeometryElement _symbol;
    private readonly Transform _t;
    internal GeometryInstance(GeometryElement symbolGeometry, Transform transform) { _symbol = symbolGeometry; _t = transform; }
    public GeometryElement GetInstanceGeometry() => (GeometryElement)_symbol.Moved(_t);
    internal override GeometryObject Moved(Transform t) => GetInstanceGeometry().Moved(t);
}

[Serializable]
public class Mesh : GeometryObject
{
    internal List<XYZ> Pts = new List<XYZ>();
    internal List<int> Tri = new List<int>();
    internal long Mat = -1;
    public IList<XYZ> Vertices => Pts.AsReadOnly();
    public int NumTriangles => Tri.Count / 3;
    public MeshTriangle get_Triangle(int index) => new MeshTriangle(this, index);
    public ElementId MaterialElementId => new ElementId(Mat);
    internal void AddPolygon(IList<XYZ> pts)
    {
        int b = Pts.Count;
        Pts.AddRange(pts);
        for (int i = 1; i + 1 < pts.Count; i++) Tri.AddRange(new[] { b, b + i, b + i + 1 });
    }
    internal override GeometryObject Moved(Transform t) => new Mesh { Pts = Pts.Select(t.OfPoint).ToList(), Tri = Tri.ToList(), Mat = Mat };
}

public class MeshTriangle
{
    private readonly Mesh _m;
    private readonly int _i;
    internal MeshTriangle(Mesh m, int i) { _m = m; _i = i; }
    public uint get_Index(int idx) => (uint)_m.Tri[_i * 3 + idx];
}

[Serializable]
public class Face : GeometryObject
{
    internal Mesh Tris;
    public ElementId MaterialElementId => Tris.MaterialElementId;
    /// <summary>
    /// The levelOfDetail value is ignored, so this always returns a copy of the stored triangles,
    /// while Revit produces finer triangles as the value rises toward 1.
    /// </summary>
    public Mesh Triangulate(double levelOfDetail) => (Mesh)Tris.Moved(Transform.Identity);
    internal override GeometryObject Moved(Transform t) => new Face { Tris = (Mesh)Tris.Moved(t) };
}

public class FaceArray : IEnumerable<Face>
{
    private readonly List<Face> _items;
    internal FaceArray(List<Face> items) { _items = items; }
    public bool IsEmpty => _items.Count == 0;
    public IEnumerator<Face> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

// Тело как набор граней из треугольников; объём и топология не вычисляются.
[Serializable]
public class Solid : GeometryObject
{
    internal List<Face> FaceList = new List<Face>();
    public FaceArray Faces => new FaceArray(FaceList);
    internal override GeometryObject Moved(Transform t) => new Solid { FaceList = FaceList.Select(f => (Face)f.Moved(t)).ToList() };
}

public class TessellatedFace
{
    public TessellatedFace(IList<XYZ> outerLoopVertices, ElementId materialId)
    {
        if (outerLoopVertices == null || outerLoopVertices.Count < 3) throw new ArgumentException("У грани должно быть не меньше трёх вершин.");
        Vertices = outerLoopVertices.ToList();
        MaterialId = materialId ?? ElementId.InvalidElementId;
    }
    internal List<XYZ> Vertices { get; }
    internal ElementId MaterialId { get; }
}

public enum TessellatedShapeBuilderTarget { AnyGeometry, Solid, Mesh }
public enum TessellatedShapeBuilderFallback { Mesh, Abort, Salvage }

// Наборы граней превращаются в тело (грань — многоугольник, разбитый веером) или в сетки по материалам.
public class TessellatedShapeBuilder
{
    private readonly List<List<TessellatedFace>> _sets = new List<List<TessellatedFace>>();
    private List<TessellatedFace> _open;
    private TessellatedShapeBuilderResult _result;
    public TessellatedShapeBuilderTarget Target { get; set; } = TessellatedShapeBuilderTarget.AnyGeometry;
    public TessellatedShapeBuilderFallback Fallback { get; set; } = TessellatedShapeBuilderFallback.Mesh;

    /// <summary>
    /// The isSolid argument is ignored in this stub.
    /// </summary>
    public void OpenConnectedFaceSet(bool isSolid)
    {
        if (_open != null) throw new InvalidOperationException("Набор граней уже открыт.");
        _open = new List<TessellatedFace>();
    }
    public void AddFace(TessellatedFace face) =>
        (_open ?? throw new InvalidOperationException("Набор граней не открыт.")).Add(face);
    public void CloseConnectedFaceSet()
    {
        _sets.Add(_open ?? throw new InvalidOperationException("Набор граней не открыт."));
        _open = null;
    }
    /// <summary>
    /// Fallback is never read, and any Target other than Mesh builds a Solid without checking that
    /// the faces close, whereas Revit validates the faces and applies the fallback when that check
    /// fails.
    /// </summary>
    public void Build()
    {
        if (_open != null) throw new InvalidOperationException("Набор граней не закрыт.");
        var objs = new List<GeometryObject>();
        foreach (var set in _sets.Where(s => s.Count > 0))
        {
            if (Target == TessellatedShapeBuilderTarget.Mesh)
                foreach (var g in set.GroupBy(f => f.MaterialId.Value))
                {
                    var m = new Mesh { Mat = g.Key };
                    foreach (var f in g) m.AddPolygon(f.Vertices);
                    objs.Add(m);
                }
            else
            {
                var s = new Solid();
                foreach (var f in set)
                {
                    var m = new Mesh { Mat = f.MaterialId.Value };
                    m.AddPolygon(f.Vertices);
                    s.FaceList.Add(new Face { Tris = m });
                }
                objs.Add(s);
            }
        }
        _result = new TessellatedShapeBuilderResult(objs);
    }
    public TessellatedShapeBuilderResult GetBuildResult() => _result ?? throw new InvalidOperationException("Build не вызван.");
}

public class TessellatedShapeBuilderResult
{
    private readonly List<GeometryObject> _objs;
    internal TessellatedShapeBuilderResult(List<GeometryObject> objs) { _objs = objs; }
    public IList<GeometryObject> GetGeometricalObjects() => _objs.ToList();
}
