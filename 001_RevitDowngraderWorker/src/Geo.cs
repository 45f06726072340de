/*
 * Converts between Revit geometry and plain double arrays. Points become three-element x,y,z
 * arrays, and curves become CurveData records tagged Line, Arc or Spline, which FromData turns
 * back into curves. ToLoop builds a closed loop from curves and reorders them if needed.
 * Triangulate walks an element's geometry tree through Collect, and AddMesh fills a single shared
 * MeshData with vertices, triangle indices and one material index per triangle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using RevitDowngrader.Shared;

namespace RevitDowngrader.Worker;

/// <summary>
///     Revit geometri API'leri (XYZ/Curve/Mesh) ile köprü katmanının düz, tipsiz veri
///     dizileri arasındaki dönüşümler. Mekanizmanın "geometriyi ilkellere oku,
///     doğrudan geometri olarak yeniden yaz" fikrinin Revit tarafı.
/// </summary>
internal static class Geo
{
    /// <summary>
    /// The order is x, y, z, which is the same order X and FromData read back.
    /// </summary>
    public static double[] P(XYZ p)
    {
        return new[] { p.X, p.Y, p.Z };
    }

    /// <summary>
    /// Reads only the first three entries, so any extra values are ignored.
    /// </summary>
    public static XYZ X(double[] a)
    {
        return new XYZ(a[0], a[1], a[2]);
    }

    /// <summary>
    ///     Periyodik eğri (çember vb.) bound değilse doğrudan kopyalanmaz; periyodun
    ///     ortasından ikiye bölünüp iki parça döner. Bound ise tek parça.
    /// </summary>
    public static List<CurveData> ToData(Curve c)
    {
        // A null curve yields an empty list, not null.
        var parts = new List<CurveData>();
        if (c == null) return parts;
        if (!c.IsBound)
        {
            // An unbound curve uses its period as the span if it is cyclic, and 2π otherwise. For
            // example, an unbound circle with period 2π is split at π into [0, π] and [π, 2π], and
            // each half goes through Bound.
            double span = c.IsCyclic ? c.Period : 2 * Math.PI;
            Curve c1 = c.Clone();
            c1.MakeBound(0, span / 2);
            Curve c2 = c.Clone();
            c2.MakeBound(span / 2, span);
            parts.Add(Bound(c1));
            parts.Add(Bound(c2));
            return parts;
        }
        parts.Add(Bound(c));
        return parts;
    }

    /// <summary>
    /// A Line keeps only its two endpoints. An Arc also keeps its point at normalized parameter
    /// 0.5, so three points fix it for Arc.Create. Any other curve is tessellated into a flat x,y,z
    /// array; five tessellated points give Pts of length 15.
    /// </summary>
    private static CurveData Bound(Curve c)
    {
        if (c is Line)
            return new CurveData { Kind = "Line", P0 = P(c.GetEndPoint(0)), P1 = P(c.GetEndPoint(1)) };
        if (c is Arc)
            return new CurveData
            {
                Kind = "Arc", P0 = P(c.GetEndPoint(0)), P1 = P(c.GetEndPoint(1)),
                PM = P(c.Evaluate(0.5, true))
            };
        IList<XYZ> pts = c.Tessellate();
        var flat = new double[pts.Count * 3];
        for (var i = 0; i < pts.Count; i++)
        {
            flat[i * 3] = pts[i].X;
            flat[i * 3 + 1] = pts[i].Y;
            flat[i * 3 + 2] = pts[i].Z;
        }
        return new CurveData { Kind = "Spline", P0 = P(c.GetEndPoint(0)), P1 = P(c.GetEndPoint(1)), Pts = flat };
    }

    /// <summary>Tek eğri lazımsa ilk parçayı döner (geri uyumlu yardımcı).</summary>
    public static CurveData ToDataSingle(Curve c)
    {
        // Returns null when ToData gives no parts, which happens for a null curve.
        List<CurveData> parts = ToData(c);
        return parts.Count > 0 ? parts[0] : null;
    }

    /// <param name="z">Verilmezse noktanın kendi z'si; verilirse tüm noktalar bu z'ye oturtulur.</param>
    public static Curve FromData(CurveData d, double? z = null)
    {
        if (d == null) return null;
        // When z is given, every point's own z is replaced, so the curve is flattened onto that
        // height.
        Func<double[], XYZ> toPt = a => z.HasValue ? new XYZ(a[0], a[1], z.Value) : X(a);
        switch (d.Kind)
        {
            case "Line":
                return Line.CreateBound(toPt(d.P0), toPt(d.P1));
            case "Arc":
                return Arc.Create(toPt(d.P0), toPt(d.P1), toPt(d.PM));
            default:
                var pts = new List<XYZ>();
                // Only complete triples are read, so one or two trailing values are ignored.
                for (var i = 0; i + 2 < d.Pts.Length; i += 3)
                    pts.Add(toPt(new[] { d.Pts[i], d.Pts[i + 1], d.Pts[i + 2] }));
                // With one or two points, a straight line from the first to the last point is used
                // instead of a spline.
                if (pts.Count < 3) return Line.CreateBound(pts[0], pts[pts.Count - 1]);
                return HermiteSpline.Create(pts, false);
        }
    }

    /// <summary>Eğrilerden kapalı bir halka kurar; doğrudan kurulamazsa segmentleri
    ///     uç uca sıralayıp yeniden dener.</summary>
    public static CurveLoop ToLoop(IList<Curve> curves)
    {
        // The curves are first tried in the order given.
        try
        {
            return CurveLoop.Create(curves);
        }
        catch
        {
        }

        // Sıra dışı/yanlış yönlendirilmiş segmentlere tolere: mevcut noktalarla
        // sıralayarak yeniden kurmayı dene.
        List<Curve> rem = curves.ToList();
        // Greedy chaining starts from the first curve and keeps appending a remaining curve whose
        // start, or whose end after reversal, lies within 1e-4 of the current tail. When nothing
        // matches, the loop stops and the leftover curves are dropped. The final CurveLoop.Create
        // is not guarded, so any exception it throws reaches the caller.
        var ordered = new List<Curve> { rem[0] };
        rem.RemoveAt(0);
        while (rem.Count > 0)
        {
            XYZ tail = ordered[ordered.Count - 1].GetEndPoint(1);
            var pick = -1;
            var flip = false;
            for (var i = 0; i < rem.Count; i++)
            {
                // The start point is checked first, so a curve that touches the tail at its start
                // keeps its own direction.
                if (rem[i].GetEndPoint(0).DistanceTo(tail) < 1e-4) { pick = i; break; }
                if (rem[i].GetEndPoint(1).DistanceTo(tail) < 1e-4) { pick = i; flip = true; break; }
            }
            if (pick < 0) break;
            ordered.Add(flip ? rem[pick].CreateReversed() : rem[pick]);
            rem.RemoveAt(pick);
        }
        return CurveLoop.Create(ordered);
    }

    public static Options GeomOptions()
    {
        // Fine detail is requested and references are not computed, because only triangles are
        // read from the result.
        return new Options { DetailLevel = ViewDetailLevel.Fine, ComputeReferences = false, IncludeNonVisibleObjects = false };
    }

    /// <summary>
    ///     Herhangi bir elementin (mesh/solid/instance fark etmez) tüm yüzeylerini
    ///     üçgenle dolaşır; geometri alınamazsa veya sonuç boşsa null döner.
    /// </summary>
    public static MeshData Triangulate(Element e, Func<ElementId, int> materialIndex)
    {
        GeometryElement ge;
        try
        {
            // An exception while reading geometry is treated the same as missing geometry and
            // gives null.
            ge = e.get_Geometry(GeomOptions());
        }
        catch
        {
            return null;
        }
        if (ge == null) return null;
        var m = new MeshData();
        Collect(ge, m, materialIndex, 0);
        return m.IsEmpty ? null : m;
    }

    private static void Collect(GeometryElement ge, MeshData m, Func<ElementId, int> mat, int depth)
    {
        // Nesting deeper than 12 levels of instances or geometry elements is skipped without
        // notice.
        if (depth > 12) return;
        foreach (GeometryObject go in ge)
        {
            if (go is Solid s)
            {
                if (s.Faces.IsEmpty) continue;
                foreach (Face f in s.Faces)
                {
                    Mesh mesh;
                    try
                    {
                        // Each face is triangulated at level of detail 0.5, and a face that throws
                        // is skipped while the others continue.
                        mesh = f.Triangulate(0.5);
                    }
                    catch
                    {
                        continue;
                    }
                    if (mesh != null) AddMesh(m, mesh, mat(f.MaterialElementId));
                }
            }
            else if (go is Mesh mh)
            {
                AddMesh(m, mh, mat(mh.MaterialElementId));
            }
            else if (go is GeometryInstance gi)
            {
                // GetInstanceGeometry returns the instance's geometry already transformed, so no
                // extra transform is applied before recursing.
                GeometryElement g2 = gi.GetInstanceGeometry();
                if (g2 != null) Collect(g2, m, mat, depth + 1);
            }
            else if (go is GeometryElement g3)
            {
                Collect(g3, m, mat, depth + 1);
            }
        }
    }

    private static void AddMesh(MeshData m, Mesh me, int material)
    {
        // Indices of the new mesh are offset by the number of vertices already stored. For
        // example, if 4 vertices (12 doubles) exist, the new local index 0 becomes 4.
        int baseI = m.Vertices.Count / 3;
        foreach (XYZ v in me.Vertices)
        {
            m.Vertices.Add(v.X);
            m.Vertices.Add(v.Y);
            m.Vertices.Add(v.Z);
        }
        for (var i = 0; i < me.NumTriangles; i++)
        {
            MeshTriangle tri = me.get_Triangle(i);
            m.Triangles.Add(baseI + (int)tri.get_Index(0));
            m.Triangles.Add(baseI + (int)tri.get_Index(1));
            m.Triangles.Add(baseI + (int)tri.get_Index(2));
            // One material is added per triangle, so TriMaterials[k] belongs to the triangle at
            // Triangles[3k..3k+2].
            m.TriMaterials.Add(material);
        }
    }

    public static XYZ Vertex(MeshData m, int i)
    {
        // i is a vertex index, not a double index; vertex 2 reads entries 6, 7 and 8.
        return new XYZ(m.Vertices[i * 3], m.Vertices[i * 3 + 1], m.Vertices[i * 3 + 2]);
    }
}
