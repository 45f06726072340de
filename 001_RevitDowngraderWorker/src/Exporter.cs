/*
 * Exports an open Revit document into intermediate data: a model.json description and a meshes.bin
 * file of triangulated geometry. Run opens a MeshWriter, then calls each export section in a fixed
 * order through Step, which logs progress and turns a section's exception into a warning. The
 * sections share _md, the ModelData that is finally serialized, and _handled, the set of element
 * ids already exported or deliberately dropped. Walls must run before family instances, because
 * instances consult _nativeWalls. Any element that earlier sections leave unhandled is sent to
 * ExportOthers and AddShape, which writes it as a generic DirectShape with its parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RevitDowngrader.Shared;

namespace RevitDowngrader.Worker
{
    /// <summary>Выгрузка модели Revit в промежуточные данные (model.json и meshes.bin).</summary>
    internal sealed class Exporter
    {
        private readonly Document _doc;
        private readonly JobResult _res;
        private readonly ParamReader _params;
        /// <summary>
        /// Assigned only inside Run's using block, so Mesh and AddShape work only while the export
        /// sections run and the writer is still open.
        /// </summary>
        private MeshWriter _mw;
        private readonly LicenseInfo _license;
        /// <summary>
        /// The single result object; every section appends to it, and Run serializes it after all
        /// sections and the trial check.
        /// </summary>
        private readonly ModelData _md = new ModelData();
        /// <summary>
        /// Base and AddShape add ids here, and the catch blocks remove them again before falling
        /// back to AddShape. ExportOthers skips any id found here, which keeps an element from
        /// being written twice.
        /// </summary>
        private readonly HashSet<long> _handled = new HashSet<long>();          // обработанные элементы
        /// <summary>
        /// Keyed by material element id; values are indexes into _md.Materials. A -1 result for an
        /// id that is not a material is cached too.
        /// </summary>
        private readonly Dictionary<long, int> _matIndex = new Dictionary<long, int>();
        /// <summary>
        /// The three type sets record which wall, floor and family type ids have already been
        /// written, so each type appears once in the output.
        /// </summary>
        private readonly HashSet<long> _wallTypes = new HashSet<long>();
        private readonly HashSet<long> _floorTypes = new HashSet<long>();
        private readonly HashSet<long> _familyTypes = new HashSet<long>();
        /// <summary>
        /// Filled only after a wall is fully added to _md.Walls. ExportInstances uses it to drop
        /// curtain panels and mullions on these walls and to choose the WallHosted placement.
        /// </summary>
        private readonly HashSet<long> _nativeWalls = new HashSet<long>();      // стены, перенесённые нативно

        public Exporter(Document doc, JobResult res, LicenseInfo license)
        {
            // A null license is replaced by a default LicenseInfo, so later code can read
            // _license.Valid without a null check.
            _license = license ?? new LicenseInfo();
            _doc = doc; _res = res;
            _params = new ParamReader(doc);
        }

        public void Run(string dataDir, string sourcePath, string version)
        {
            // CreateDirectory does nothing if the folder already exists, so a repeated run writes
            // into the same folder.
            System.IO.Directory.CreateDirectory(dataDir);
            _md.SourceFile = sourcePath; _md.SourceVersion = version;
            _md.ExportedAt = DateTime.Now.ToString("s");
            // The using block disposes the mesh writer before model.json is written, so meshes.bin
            // is complete by then.
            using (_mw = new MeshWriter(System.IO.Path.Combine(dataDir, "meshes.bin")))
            {
                // Section order matters: walls fill _nativeWalls for ExportInstances, and every
                // section fills _handled before ExportOthers collects what remains. The first
                // argument is the progress percentage shown for that section.
                Step(2, "Проект и площадка", ExportProject);
                Step(5, "Уровни и оси", ExportDatums);
                Step(10, "Стены", ExportWalls);
                Step(25, "Перекрытия", ExportFloors);
                Step(35, "Проёмы и шахты", ExportOpenings);
                Step(40, "Экземпляры семейств", ExportInstances);
                Step(65, "Помещения", ExportRooms);
                Step(70, "Прочие элементы", ExportOthers);
            }
            // Taken after all sections, once every parameter Read call has run.
            _md.ParamDefs = _params.Defs;
            // The key is the lowercased file name without extension, then "|", then the project
            // information UniqueId. For example, "Tower.rvt" gives "tower|" plus that id. A null
            // sourcePath gives an empty file part.
            _md.ProjectId = (System.IO.Path.GetFileNameWithoutExtension(sourcePath ?? "").ToLowerInvariant()
                + "|" + _doc.ProjectInformation?.UniqueId);
            // The trial check runs after the full export but before model.json is written, so a
            // refused project leaves meshes.bin on disk and no model.json.
            if (!_license.Valid && !Licensing.TrialAllows(_md.ProjectId))
                throw new InvalidOperationException(
                    "Пробная версия RevitDowngrader позволяет перевести только один проект, и она уже использована для другого проекта. " +
                    "Для работы с другими проектами нужна лицензия: license@vendor.example, vendor.example.");
            Log.Progress(97, "Запись model.json");
            Json.Save(System.IO.Path.Combine(dataDir, "model.json"), _md);
            // Section and element warnings collected during the export are copied into the job
            // result's notes.
            _res.Notes.AddRange(_md.ExportWarnings);
            Log.Info($"Выгружено: стен {_md.Walls.Count}, перекрытий {_md.Floors.Count}, семейств {_md.Instances.Count}, " +
                     $"помещений {_md.Rooms.Count}, прочих {_md.Shapes.Count}");
        }

        /// <summary>
        /// A failing section is logged in full, and only its message goes to ExportWarnings. The
        /// later sections still run, so the export can finish partially.
        /// </summary>
        private void Step(int pct, string name, Action a)
        {
            Log.Progress(pct, "Выгрузка: " + name);
            try { a(); }
            catch (Exception e) { Log.Warn($"{name}: {e}"); _md.ExportWarnings.Add($"Ошибка выгрузки раздела «{name}»: {e.Message}"); }
        }

        /// <summary>
        /// Returns a lazy collector query of all elements of exact class T, including element types
        /// when T is a type class.
        /// </summary>
        private IEnumerable<T> All<T>() where T : Element =>
            new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>();

        /// <summary>Регистрация материала; возвращает индекс в таблице материалов.</summary>
        private int MaterialIndex(ElementId id)
        {
            // An invalid id maps to -1, the value that also marks "no material".
            if (!Compat.IsValid(id)) return -1;
            long key = Compat.Val(id);
            // Each element id is resolved only once; later triangles with the same material reuse
            // the cached index.
            if (_matIndex.TryGetValue(key, out int idx)) return idx;
            idx = -1;
            if (_doc.GetElement(id) is Material m)
                idx = AddMaterial(m);
            // The result is cached even when it is -1, for example when the id belongs to an
            // element that is not a Material.
            _matIndex[key] = idx;
            return idx;
        }

        private int AddMaterial(Material m)
        {
            // Materials are deduplicated by name, so two materials with the same name share one
            // table entry, and the first one's color and transparency win.
            int found = _md.Materials.FindIndex(x => x.Name == m.Name);
            if (found >= 0) return found;                                  // материал с таким именем уже есть
            var md = new MaterialData { Name = m.Name, Transparency = m.Transparency };
            // If the color cannot be read, the exception is swallowed and R, G and B keep their
            // default values.
            try { if (m.Color != null && m.Color.IsValid) { md.R = m.Color.Red; md.G = m.Color.Green; md.B = m.Color.Blue; } }
            catch { }
            _md.Materials.Add(md);
            return _md.Materials.Count - 1;
        }

        /// <summary>
        /// Used for compound layers: it returns the name but still calls AddMaterial, so the
        /// material table also includes materials that only appear in layers.
        /// </summary>
        private string MaterialName(ElementId id)
        {
            if (!Compat.IsValid(id)) return null;
            if (!(_doc.GetElement(id) is Material m)) return null;
            AddMaterial(m);
            return m.Name;
        }

        /// <summary>
        /// Geo.Triangulate receives MaterialIndex as a callback to turn material ids into table
        /// indexes. A null mesh gives -1, otherwise the index MeshWriter.Add returns.
        /// </summary>
        private int Mesh(Element e)
        {
            var mesh = Geo.Triangulate(e, MaterialIndex);
            return mesh == null ? -1 : _mw.Add(mesh);
        }

        /// <summary>
        /// Fills the common id, unique id, category and instance parameters, and marks the element
        /// handled. Callers that fail after Base must remove the id from _handled again.
        /// </summary>
        private T Base<T>(T d, Element e) where T : ElementBase
        {
            d.Id = Compat.Val(e.Id);
            d.UniqueId = e.UniqueId;
            d.Category = Compat.BicName(e.Category);
            d.Params = _params.Read(e, false);
            _handled.Add(d.Id);
            return d;
        }

        // ---------- проект, уровни, оси ----------

        private void ExportProject()
        {
            // Reads the survey position of the internal origin from the active location; if there
            // is no active location, the Project fields keep their defaults.
            var pos = _doc.ActiveProjectLocation?.GetProjectPosition(XYZ.Zero);
            if (pos != null)
            {
                _md.Project.EastWest = pos.EastWest; _md.Project.NorthSouth = pos.NorthSouth;
                _md.Project.Elevation = pos.Elevation; _md.Project.Angle = pos.Angle;
            }
            _md.Project.InfoParams = _params.Read(_doc.ProjectInformation, false);
            foreach (Phase ph in _doc.Phases) _md.Phases.Add(ph.Name);
        }

        private void ExportDatums()
        {
            // Levels and grids are passed through Base, so ExportOthers does not export them
            // again.
            foreach (var l in All<Level>())
                _md.Levels.Add(Base(new LevelData { Name = l.Name, Elevation = l.Elevation }, l));
            foreach (var g in All<Grid>())
            {
                // A grid whose curve cannot be converted is skipped with a warning; the other
                // grids still export.
                try { _md.Grids.Add(Base(new GridData { Name = g.Name, Curve = Geo.ToDataSingle(g.Curve) }, g)); }
                catch (Exception e) { _md.ExportWarnings.Add($"Ось {g.Name}: {e.Message}"); }
            }
            // Statistic rows are looked up by their display name; the counts here are the number
            // exported natively.
            _res.Row("Уровни").Native = _md.Levels.Count;
            _res.Row("Оси").Native = _md.Grids.Count;
        }

        // ---------- основы, перекрытия и стены ----------

        private HostTypeData HostType(HostObjAttributes t, string kind)
        {
            // The type id is not added to _handled here; callers track types through their own
            // sets.
            var d = new HostTypeData { Id = Compat.Val(t.Id), UniqueId = t.UniqueId, Name = t.Name, Kind = kind };
            d.Params = _params.Read(t, true);
            // Types with no compound structure, such as some curtain wall types, are written with
            // an empty layer list and zero shell counts.
            CompoundStructure cs = t.GetCompoundStructure();
            if (cs != null)
            {
                foreach (CompoundStructureLayer l in cs.GetLayers())
                    d.Layers.Add(new LayerData { Function = (int)l.Function, Width = l.Width, Material = MaterialName(l.MaterialId) });
                // Counts of exterior and interior shell layers come from the compound structure.
                d.ExteriorShell = cs.GetNumberOfShellLayers(ShellLayerType.Exterior);
                d.InteriorShell = cs.GetNumberOfShellLayers(ShellLayerType.Interior);
            }
            return d;
        }

        /// <summary>
        /// Each wall takes one of three paths: dropped (stacked parent), exported as a generic
        /// shape, or exported natively with its curve, offsets, profile and mesh.
        /// </summary>
        private void ExportWalls()
        {
            StatRow row = _res.Row("Стены");
            foreach (var w in All<Wall>())
            {
                WallType type = w.WallType;
                // A stacked wall's own element is only marked handled; its member walls are
                // collected separately and, being stacked members, become shapes.
                if (type.Kind == WallKind.Stacked) { _handled.Add(Compat.Val(w.Id)); continue; }
                // Any wall kind other than Basic or Curtain counts as complex here and is exported
                // as a shape.
                bool complex = type.Kind != WallKind.Basic && type.Kind != WallKind.Curtain;
                // A wall without a LocationCurve has no baseline to rebuild from, so it also falls
                // back to a shape.
                if (complex || w.IsStackedWallMember || !(w.Location is LocationCurve))
                {
                    AddShape(w, w.IsStackedWallMember ? "часть составной стены" : "стена без линии привязки");
                    row.Shape++;
                    continue;
                }
                try
                {
                    LocationCurve lc = (LocationCurve)w.Location;
                    // Missing parameters read as 0 through GetD and GetI. JoinStart and JoinEnd
                    // use wall ends 0 and 1.
                    var d = Base(new WallData
                    {
                        TypeId = Compat.Val(type.Id),
                        Curve = Geo.ToDataSingle(lc.Curve),
                        LevelId = Compat.Val(w.LevelId),
                        BaseOffset = GetD(w, BuiltInParameter.WALL_BASE_OFFSET),
                        TopOffset = GetD(w, BuiltInParameter.WALL_TOP_OFFSET),
                        Height = GetD(w, BuiltInParameter.WALL_USER_HEIGHT_PARAM),
                        Flipped = w.Flipped,
                        Structural = GetI(w, BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT) == 1,
                        LocationLine = GetI(w, BuiltInParameter.WALL_KEY_REF_PARAM),
                        JoinStart = WallUtils.IsWallJoinAllowedAtEnd(w, 0),
                        JoinEnd = WallUtils.IsWallJoinAllowedAtEnd(w, 1),
                    }, w);
                    // The top level is set only when WALL_HEIGHT_TYPE holds a valid id; an
                    // unconnected wall keeps the default TopLevelId.
                    Parameter top = w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
                    if (top != null && Compat.IsValid(top.AsElementId()))
                        d.TopLevelId = Compat.Val(top.AsElementId());
                    // профиль стены по её эскизу
                    Sketch sk = Compat.GetSketch(_doc, w);
                    // Profile stays null when the wall has no sketch. With a sketch, all loops are
                    // flattened into one curve list.
                    if (sk != null)
                    {
                        d.Profile = new List<CurveData>();
                        foreach (CurveArray loop in sk.Profile)
                            foreach (Curve c in loop) d.Profile.AddRange(Geo.ToData(c));
                    }
                    d.Mesh = Mesh(w);
                    // Each wall type is exported once, on the first wall that uses it. The type is
                    // read before the wall is added and marked only once read, so a wall whose type
                    // can't be read ends in the catch block alone.
                    if (!_wallTypes.Contains(Compat.Val(type.Id)))
                    {
                        _md.WallTypes.Add(HostType(type, type.Kind == WallKind.Curtain ? "Curtain" : "Basic"));
                        _wallTypes.Add(Compat.Val(type.Id));
                    }
                    _md.Walls.Add(d);
                    // A wall enters _nativeWalls only after every read above has succeeded.
                    _nativeWalls.Add(d.Id);
                }
                catch (Exception e)
                {
                    Log.Warn($"Стена {Compat.Val(w.Id)}: {e.Message}");
                    // Base already marked the wall handled, so the id is removed first. AddShape
                    // then re-adds it whether or not a mesh is produced.
                    _handled.Remove(Compat.Val(w.Id)); AddShape(w, "ошибка чтения стены"); row.Shape++;
                }
            }
        }

        /// <summary>
        /// Floors follow the same pattern as walls: native export with boundary loops when a sketch
        /// exists, otherwise a shape.
        /// </summary>
        private void ExportFloors()
        {
            StatRow row = _res.Row("Перекрытия");
            foreach (var f in All<Floor>())
            {
                try
                {
                    Sketch sk = Compat.GetSketch(_doc, f);
                    // Without a sketch there are no boundary loops to rebuild the floor from.
                    if (sk == null) { AddShape(f, "перекрытие без эскиза"); row.Shape++; continue; }
                    FloorType t = f.FloorType;
                    var d = Base(new FloorData
                    {
                        TypeId = Compat.Val(t.Id),
                        LevelId = Compat.Val(f.LevelId),
                        Offset = GetD(f, BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM),
                        Structural = GetI(f, BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL) == 1,
                    }, f);
                    // Unlike the wall profile, each sketch loop stays a separate list in d.Loops.
                    foreach (CurveArray loop in sk.Profile)
                    {
                        var c = new List<CurveData>();
                        foreach (Curve cc in loop) c.AddRange(Geo.ToData(cc));
                        d.Loops.Add(c);
                    }
                    d.Mesh = Mesh(f);
                    // As with walls, the type is read before the floor is added.
                    if (!_floorTypes.Contains(Compat.Val(t.Id)))
                    {
                        _md.FloorTypes.Add(HostType(t, t.IsFoundationSlab ? "Foundation" : "Floor"));
                        _floorTypes.Add(Compat.Val(t.Id));
                    }
                    _md.Floors.Add(d);
                }
                catch (Exception e)
                {
                    Log.Warn($"Перекрытие {Compat.Val(f.Id)}: {e.Message}");
                    // Same recovery as for walls: undo the mark set by Base, then export the floor
                    // as a shape.
                    _handled.Remove(Compat.Val(f.Id)); AddShape(f, "ошибка чтения перекрытия"); row.Shape++;
                }
            }
        }

        // ---------- проёмы и шахты ----------

        private void ExportOpenings()
        {
            // Each opening gets one of three kinds. Shaft stores base and top levels plus boundary
            // curves. Wall stores a rectangle's two corners on a wall host. Host stores boundary
            // curves on any other host. An opening with no host is skipped.
            foreach (var o in All<Opening>())
            {
                try
                {
                    var d = new OpeningData();
                    if (Compat.Is(o, BuiltInCategory.OST_ShaftOpening))
                    {
                        d.Kind = "Shaft";
                        ElementId bl = o.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT)?.AsElementId();
                        ElementId tl = o.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.AsElementId();
                        // A missing parameter or an invalid id both give -1.
                        d.BaseLevelId = bl != null && Compat.IsValid(bl) ? Compat.Val(bl) : -1;
                        d.TopLevelId = tl != null && Compat.IsValid(tl) ? Compat.Val(tl) : -1;
                        d.Curves = Curves(o.BoundaryCurves);
                    }
                    else if (o.Host is Wall && o.IsRectBoundary)
                    {
                        d.Kind = "Wall";
                        d.HostId = Compat.Val(o.Host.Id);
                        // BoundaryRect[0] and [1] are stored as the rectangle's min and max
                        // corners.
                        d.RectMin = Geo.P(o.BoundaryRect[0]); d.RectMax = Geo.P(o.BoundaryRect[1]);
                    }
                    else if (o.Host != null)
                    {
                        d.Kind = "Host";
                        d.HostId = Compat.Val(o.Host.Id);
                        d.Curves = Curves(o.BoundaryCurves);
                    }
                    else continue;                                            // проём без основы — построить нельзя
                    // Base runs only for openings that got a kind. ExportOthers skips all Opening
                    // elements, so skipped openings are not turned into shapes either.
                    _md.Openings.Add(Base(d, o));
                }
                catch (Exception e) { _md.ExportWarnings.Add($"Проём {Compat.Val(o.Id)}: {e.Message}"); }
            }
        }

        /// <summary>
        /// A null array gives an empty list rather than null. One Revit curve may expand into
        /// several CurveData entries through Geo.ToData.
        /// </summary>
        private static List<CurveData> Curves(CurveArray ca)
        {
            var list = new List<CurveData>();
            if (ca == null) return list;
            foreach (Curve c in ca) list.AddRange(Geo.ToData(c));
            return list;
        }

        // ---------- экземпляры семейств ----------

        private void ExportInstances()
        {
            StatRow row = _res.Row("Экземпляры семейств");
            // Materialized so the count is known for progress reporting.
            List<FamilyInstance> all = All<FamilyInstance>().ToList();
            int done = 0;
            foreach (var fi in all)
            {
                // Every 200 instances the progress moves within the 40–65 band. For example, 400
                // of 1000 done gives 40 + 25 * 400 / 1000 = 50, using integer division.
                if (++done % 200 == 0) Log.Progress(40 + 25 * done / all.Count, $"Выгрузка: семейства {done}/{all.Count}");
                // Nested sub-components are marked handled and skipped; they are expected to be
                // represented through their parent's geometry.
                if (fi.SuperComponent != null) { _handled.Add(Compat.Val(fi.Id)); continue; }   // дочерняя деталь вложенного семейства
                Category cat = fi.Category;
                // Instances without a category or outside model categories are skipped here
                // without being marked; ExportOthers applies the same category test and skips them
                // too.
                if (cat == null || cat.CategoryType != CategoryType.Model) continue;
                // панели и импосты витража на нативно перенесённой стене создаются вместе с ней
                if (Compat.Is(fi, BuiltInCategory.OST_CurtainWallPanels) || Compat.Is(fi, BuiltInCategory.OST_CurtainWallMullions))
                    if (fi.Host != null && _nativeWalls.Contains(Compat.Val(fi.Host.Id))) { _handled.Add(Compat.Val(fi.Id)); continue; }
                try
                {
                    // Placement is chosen in order. WallHosted needs a natively exported host
                    // wall, a point location and the OneLevelBasedHosted type. Point needs a
                    // level-based type, a point location and no host or a Level host. Curve needs
                    // a curve-based type, a curve location and no host. In-place families and
                    // every other case get no placement.
                    Family fam = fi.Symbol.Family;
                    string placement = null;
                    if (!fam.IsInPlace)
                    {
                        FamilyPlacementType pt = fam.FamilyPlacementType;
                        if (fi.Host is Wall hostWall && _nativeWalls.Contains(Compat.Val(hostWall.Id))
                            && fi.Location is LocationPoint && pt == FamilyPlacementType.OneLevelBasedHosted) placement = "WallHosted";
                        else if ((pt == FamilyPlacementType.OneLevelBased || pt == FamilyPlacementType.TwoLevelsBased) && fi.Location is LocationPoint && (fi.Host == null || fi.Host is Level)) placement = "Point";
                        else if ((pt == FamilyPlacementType.CurveBased || pt == FamilyPlacementType.CurveDrivenStructural) && fi.Location is LocationCurve && fi.Host == null) placement = "Curve";
                    }
                    // Instances with no supported placement become shapes; the reason text tells
                    // in-place families apart from unsupported placements.
                    if (placement == null)
                    {
                        AddShape(fi, fam.IsInPlace ? "семейство на месте" : "способ размещения не поддерживается"); row.Shape++;
                        continue;
                    }
                    Transform t = fi.GetTransform();
                    var d = Base(new InstanceData
                    {
                        TypeId = Compat.Val(fi.Symbol.Id),
                        Placement = placement,
                        StructuralType = (int)fi.StructuralType,
                        HostId = fi.Host != null && !(fi.Host is Level) ? Compat.Val(fi.Host.Id) : -1,
                        LevelId = Compat.IsValid(fi.LevelId) ? Compat.Val(fi.LevelId) : (fi.Host != null ? Compat.Val(fi.Host.LevelId) : -1),
                        BasisX = Geo.P(t.BasisX), FacingFlipped = fi.FacingFlipped, HandFlipped = fi.HandFlipped, Mirrored = fi.Mirrored,
                    }, fi);
                    // When neither the instance nor its host gives a level, the schedule level
                    // parameter is the last fallback; otherwise LevelId stays -1.
                    if (d.LevelId < 0)
                    {
                        ElementId al = fi.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM)?.AsElementId();
                        if (al != null && Compat.IsValid(al)) d.LevelId = Compat.Val(al);
                    }
                    // Only one of Point or Curve is set, depending on the location kind that the
                    // placement checks already required.
                    if (fi.Location is LocationPoint lp) d.Point = Geo.P(lp.Point);
                    if (fi.Location is LocationCurve lcu) d.Curve = Geo.ToDataSingle(lcu.Curve);
                    d.Mesh = Mesh(fi);
                    // Each family type is exported once, on its first successfully exported
                    // instance. The type is read before the instance is added.
                    if (!_familyTypes.Contains(Compat.Val(fi.Symbol.Id)))
                    {
                        _md.FamilyTypes.Add(new FamilyTypeData
                        {
                            Id = Compat.Val(fi.Symbol.Id), UniqueId = fi.Symbol.UniqueId,
                            Category = Compat.BicName(fi.Symbol.Category), FamilyName = fam.Name, TypeName = fi.Symbol.Name,
                            Params = _params.Read(fi.Symbol, true),
                        });
                        _familyTypes.Add(Compat.Val(fi.Symbol.Id));
                    }
                    _md.Instances.Add(d);
                }
                catch (Exception e)
                {
                    Log.Warn($"Семейство {Compat.Val(fi.Id)}: {e.Message}");
                    // Same recovery as for walls and floors: remove the mark set by Base, then
                    // export the instance as a shape.
                    _handled.Remove(Compat.Val(fi.Id)); AddShape(fi, "ошибка чтения экземпляра"); row.Shape++;
                }
            }
        }

        // ---------- помещения и разделители ----------

        private void ExportRooms()
        {
            // Rooms are always marked handled. Unplaced rooms, with no location point, are counted
            // as skipped and not exported.
            StatRow row = _res.Row("Помещения");
            foreach (Autodesk.Revit.DB.Architecture.Room r in new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().OfType<Autodesk.Revit.DB.Architecture.Room>())
            {
                _handled.Add(Compat.Val(r.Id));
                LocationPoint lp = r.Location as LocationPoint;
                if (lp == null) { row.Skipped++; continue; }
                _md.Rooms.Add(Base(new RoomData
                {
                    LevelId = Compat.Val(r.LevelId),
                    Name = r.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString(),
                    Number = r.Number,
                    Point = Geo.P(lp.Point),
                    UpperLimitId = r.UpperLimit != null ? Compat.Val(r.UpperLimit.Id) : -1,
                    LimitOffset = r.LimitOffset, BaseOffset = r.BaseOffset,
                }, r));
            }
            // A single summary warning reports how many unplaced rooms were skipped.
            if (row.Skipped > 0) _md.ExportWarnings.Add($"Неразмещённых помещений пропущено: {row.Skipped}");

            // разделители помещений — линии категории OST_RoomSeparationLines
            List<Level> levels = All<Level>().OrderBy(l => l.Elevation).ToList();
            // Separation lines are marked handled and stored as curves with a level id; the level
            // ids come from the ordered list above.
            foreach (CurveElement ce in new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_RoomSeparationLines).WhereElementIsNotElementType().OfType<CurveElement>())
            {
                _handled.Add(Compat.Val(ce.Id));
                Curve c = ce.GeometryCurve;
                if (c == null) continue;
                // If the line has no valid level, the highest level whose elevation is at most the
                // curve's start Z + 0.001 is used, or the lowest level if none qualifies. For
                // example, with levels at 0 and 10, a start Z of 9.9995 picks level 10.
                Level found = Compat.IsValid(ce.LevelId) ? null
                    : (levels.LastOrDefault(l => l.Elevation <= c.GetEndPoint(0).Z + 0.001) ?? levels.FirstOrDefault());
                // With no level at all in the document, levelId is -1.
                long levelId = Compat.IsValid(ce.LevelId) ? Compat.Val(ce.LevelId)
                    : (found != null ? Compat.Val(found.Id) : -1);
                // A curve that Geo.ToData splits into several pieces gives one separator record
                // for each piece, all with the same level.
                foreach (CurveData d in Geo.ToData(c))
                    _md.RoomSeparators.Add(new RoomSeparatorData { LevelId = levelId, Curve = d });
            }
        }

        // ---------- прочие элементы — фигуры DirectShape ----------

        // Категории, элементы которых не передаются фигурами DirectShape.
        private static readonly HashSet<BuiltInCategory> SkipCategories = new HashSet<BuiltInCategory>
        {
            BuiltInCategory.OST_Cameras, BuiltInCategory.OST_Lines, BuiltInCategory.OST_SketchLines,
            BuiltInCategory.OST_Rooms, BuiltInCategory.OST_Areas, BuiltInCategory.OST_MEPSpaces,
            BuiltInCategory.OST_CLines, BuiltInCategory.OST_ProjectBasePoint, BuiltInCategory.OST_SharedBasePoint,
            BuiltInCategory.OST_IOSModelGroups, (BuiltInCategory)(-2000278), BuiltInCategory.OST_SectionBox,
            BuiltInCategory.OST_RvtLinks, (BuiltInCategory)(-2000919), (BuiltInCategory)(-2000920), (BuiltInCategory)(-2000952),
            BuiltInCategory.OST_Parts, (BuiltInCategory)(-2010001), BuiltInCategory.OST_RoomSeparationLines,
            BuiltInCategory.OST_Levels, BuiltInCategory.OST_Grids, (BuiltInCategory)(-2000185),
        };

        /// <summary>
        /// Final sweep over all view-independent instances: anything not yet handled, in a model
        /// category, and not excluded by class or by SkipCategories is exported as a shape.
        /// </summary>
        private void ExportOthers()
        {
            StatRow row = _res.Row("Прочие элементы (DirectShape)");
            List<ElementId> ids = new FilteredElementCollector(_doc).WhereElementIsNotElementType()
                .WhereElementIsViewIndependent().ToElementIds().ToList();
            int done = 0, excludedParts = 0;
            foreach (var id in ids)
            {
                if (++done % 500 == 0) Log.Progress(70 + 25 * done / ids.Count, $"Выгрузка: прочие {done}/{ids.Count}");
                // Elements exported or dropped by earlier sections are skipped here.
                if (_handled.Contains(Compat.Val(id))) continue;
                Element e = _doc.GetElement(id);
                if (e?.Category == null || e.Category.CategoryType != CategoryType.Model) continue;
                // Imports, links, groups, sketch and curve helpers, openings, spatial elements,
                // datums and nested sub-components are skipped by class, whatever their category.
                if (e is ImportInstance || e is RevitLinkInstance || e is Group) continue;
                if (e is CurveElement || e is SketchPlane || e is Sketch || e is Opening || e is SpatialElement) continue;
                if (e is Level || e is Grid) continue;
                if (e is FamilyInstance fi && fi.SuperComponent != null) continue;            // часть вложенной детали
                string cn = Compat.BicName(e.Category);
                // The category is matched by parsing its built-in name back into the enum; a name
                // that does not parse is not skipped.
                if (cn != null && Enum.TryParse(cn, out BuiltInCategory bic) && SkipCategories.Contains(bic))
                {
                    // Parts are counted so that a single summary warning can report how many were
                    // left out.
                    if (bic == BuiltInCategory.OST_Parts) excludedParts++;
                    continue;
                }
                // The row counts only shapes that actually received a mesh.
                if (AddShape(e, "категория без нативного переноса")) row.Shape++;
            }
            if (excludedParts > 0)
                _md.ExportWarnings.Add($"Части (Parts) не переносятся, переносятся исходные элементы: {excludedParts} шт.");
        }

        /// <summary>Элемент передаётся одной фигурой (DirectShape) с полным набором параметров.</summary>
        private bool AddShape(Element e, string reason)
        {
            // The mesh is built first because a shape without geometry is not added.
            int mi = Mesh(e);
            _handled.Add(Compat.Val(e.Id));                                   // повторно в DirectShape не передаётся
            // A failed triangulation still leaves the element marked handled, so it is neither
            // retried nor exported elsewhere.
            if (mi < 0) return false;
            var d = new ShapeData
            {
                Id = Compat.Val(e.Id), UniqueId = e.UniqueId, Category = Compat.BicName(e.Category), Name = e.Name,
                Params = _params.Read(e, false), Mesh = mi, Reason = reason,
            };
            // If the element has a type, its label is "Family : Type", or just the type name when
            // the family name is empty, and the type parameters are read too.
            if (_doc.GetElement(e.GetTypeId()) is ElementType et)
            {
                d.TypeName = string.IsNullOrEmpty(et.FamilyName) ? et.Name : et.FamilyName + " : " + et.Name;
                d.TypeParams = _params.Read(et, true);
            }
            _md.Shapes.Add(d);
            return true;
        }

        /// <summary>
        /// A missing parameter reads as 0. For GetI, that also means a missing structural flag
        /// counts as not structural.
        /// </summary>
        private static double GetD(Element e, BuiltInParameter bip) => e.get_Parameter(bip)?.AsDouble() ?? 0;
        private static int GetI(Element e, BuiltInParameter bip) => e.get_Parameter(bip)?.AsInteger() ?? 0;
    }
}
