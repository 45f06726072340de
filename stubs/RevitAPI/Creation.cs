// Заглушка Revit (stand-in): создание элементов через Document.Create и привязок через Application.Create.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation;

using Autodesk.Revit.DB;
using BIP = Autodesk.Revit.DB.BuiltInParameter;

// Создание проёмов, экземпляров семейств, помещений и разделителей помещений.
public class Document
{
    private readonly DB.Document _doc;
    internal Document(DB.Document doc) { _doc = doc; }

    private Opening Open(BuiltInCategory cat, Element host)
    {
        var o = new Opening(_doc, cat) { HostRef = host?.IdValue ?? -1 };
        o.PhaseParam();
        return o;
    }

    public Opening NewOpening(Wall wall, XYZ pntStart, XYZ pntEnd)
    {
        var o = Open(BuiltInCategory.OST_SWallRectOpening, wall ?? throw new ArgumentNullException(nameof(wall)));
        o.IsRectBoundary = true;
        o.BoundaryRect = new List<XYZ>
        {
            new XYZ(Math.Min(pntStart.X, pntEnd.X), Math.Min(pntStart.Y, pntEnd.Y), Math.Min(pntStart.Z, pntEnd.Z)),
            new XYZ(Math.Max(pntStart.X, pntEnd.X), Math.Max(pntStart.Y, pntEnd.Y), Math.Max(pntStart.Z, pntEnd.Z)),
        };
        _doc.Add(o);
        return o;
    }

    public Opening NewOpening(Element hostElement, CurveArray profile, bool iUsePerpendicular)
    {
        if (hostElement == null) throw new ArgumentNullException(nameof(hostElement));
        if (profile == null || profile.Size == 0) throw new ArgumentException("Пустой контур проёма.");
        var o = Open(hostElement is Wall ? BuiltInCategory.OST_SWallRectOpening : BuiltInCategory.OST_FloorOpening, hostElement);
        // The iUsePerpendicular argument is ignored, so the stored profile is the same either way;
        // in Revit it decides whether the cut runs perpendicular to the host face or vertically.
        o.BoundaryCurves = Copy(profile);
        _doc.Add(o);
        return o;
    }

    public Opening NewOpening(Level bottomLevel, Level topLevel, CurveArray profile)
    {
        if (bottomLevel == null || topLevel == null) throw new ArgumentNullException(nameof(bottomLevel));
        if (profile == null || profile.Size == 0) throw new ArgumentException("Пустой контур шахты.");
        var o = Open(BuiltInCategory.OST_ShaftOpening, null);
        o.LevelRef = bottomLevel.IdValue;
        o.BoundaryCurves = Copy(profile);
        o.P(BIP.WALL_BASE_CONSTRAINT, bottomLevel.IdValue);
        o.P(BIP.WALL_HEIGHT_TYPE, topLevel.IdValue);
        _doc.Add(o);
        return o;
    }

    private static CurveArray Copy(CurveArray a)
    {
        var c = new CurveArray();
        foreach (var x in a) c.Append(x.Clone());
        return c;
    }

    private FamilyInstance Instance(FamilySymbol symbol, Level level, StructuralType st, Location loc, Element host)
    {
        if (symbol == null || !symbol.IsValidObject) throw new ArgumentNullException(nameof(symbol));
        if (!symbol.IsActive) throw new InvalidOperationException("Типоразмер «" + symbol.Name + "» не активирован.");
        var fi = new FamilyInstance(_doc, symbol.Cat) { TypeRef = symbol.IdValue, HostRef = host?.IdValue ?? -1, Loc = loc, StructuralType = st };
        fi.P(BIP.SCHEDULE_LEVEL_PARAM, level?.IdValue ?? -1L);
        fi.PhaseParam();
        return fi;
    }

    // Оси экземпляра: X — по направлению, Z — вверх (если направление не вертикально).
    private static void Orient(FamilyInstance fi, XYZ dir)
    {
        XYZ x = dir.Normalize(), y = XYZ.BasisZ.CrossProduct(x);
        if (y.GetLength() < 1e-9) return;
        fi.BX = x; fi.BY = y.Normalize(); fi.BZ = XYZ.BasisZ;
    }

    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
    {
        var fi = Instance(symbol, level ?? throw new ArgumentNullException(nameof(level)), structuralType, new LocationPoint(location), level);
        _doc.Add(fi);
        return fi;
    }

    // Экземпляр в основе; в стене с прямой линией его ось X идёт вдоль стены.
    public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, Level level, StructuralType structuralType)
    {
        var fi = Instance(symbol, level, structuralType, new LocationPoint(location), host ?? throw new ArgumentNullException(nameof(host)));
        if (host.Loc is LocationCurve lc && lc.Curve is Line line) Orient(fi, line.Direction);
        _doc.Add(fi);
        return fi;
    }

    public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType)
    {
        var fi = Instance(symbol, level, structuralType, new LocationCurve(curve.Clone()), null);
        Orient(fi, curve.GetEndPoint(1) - curve.GetEndPoint(0));
        _doc.Add(fi);
        return fi;
    }

    // Помещение в точке плана уровня; верхняя граница — тот же уровень со смещением 10 футов.
    public Room NewRoom(Level level, UV point)
    {
        if (level == null) throw new ArgumentNullException(nameof(level));
        var r = new Room(_doc)
        {
            Loc = new LocationPoint(new XYZ(point.U, point.V, level.Elevation)), LevelRef = level.IdValue, UpperRef = level.IdValue,
            LimitOffset = 10, Number = (_doc.All().OfType<Room>().Count() + 1).ToString(),
        };
        r.P(BIP.ROOM_NAME, "Room");
        r.PhaseParam();
        _doc.Add(r);
        return r;
    }

    // Линии разделения помещений (категория OST_RoomSeparationLines) на уровне вида.
    public ModelCurveArray NewRoomBoundaryLines(SketchPlane sketchPlane, CurveArray curves, View view)
    {
        // The sketchPlane argument is ignored, unlike in Revit, which draws the lines on that
        // plane; here each line takes only the view's level, or -1 when the view is not a
        // ViewPlan.
        var result = new ModelCurveArray();
        long level = (view as ViewPlan)?.LevelId.Value ?? -1;
        foreach (var c in curves)
        {
            var m = new ModelCurve(_doc, BuiltInCategory.OST_RoomSeparationLines) { Loc = new LocationCurve(c.Clone()), LevelRef = level };
            _doc.Add(m);
            result.Append(m);
        }
        return result;
    }
}

public class Application
{
    internal Application() { }
    public CategorySet NewCategorySet() => new CategorySet();
    public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new InstanceBinding(categorySet);
    public TypeBinding NewTypeBinding(CategorySet categorySet) => new TypeBinding(categorySet);
}
