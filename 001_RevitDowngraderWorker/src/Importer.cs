/*
 * Rebuilds a Revit model in the running Revit version from exported data: model.json holds the
 * elements and settings, and meshes.bin holds triangle meshes. Run loads the data, checks the
 * license, creates a document from a template and then imports in a fixed order: materials,
 * parameter definitions, project data, levels, grids, wall and floor types, walls, floors,
 * openings, family instances, rooms, other elements, view phases and a stamp. It then saves the
 * result. The order matters because later stages look up the dictionaries filled by earlier ones,
 * such as levels, types, materials, symbols and the source-to-target id map. Group steps run in
 * one transaction each through Tx. Per-element steps go through Batch, which commits chunks and
 * retries a rolled-back chunk one item at a time. Elements that still fail can be rebuilt from
 * their mesh as DirectShape when the job allows it, and every outcome is counted in the job
 * result's rows and notes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using RDG = RevitDowngrader.Shared;

namespace RevitDowngrader.Worker
{
    /// <summary>
    /// All the lookup dictionaries below are filled during Run and are never cleared, so they keep
    /// their contents for the whole life of the instance.
    /// </summary>
    internal sealed class Importer
    {
        /// <summary>
        /// Number of items per transaction in Batch; a chunk that rolls back costs up to this many
        /// single-item retries.
        /// </summary>
        private const int BatchSize = 150;
        /// <summary>
        /// Written into every DirectShape's ApplicationId, next to an ApplicationDataId taken from
        /// the source element.
        /// </summary>
        private const string AppId = "RevitDowngrader";

        private readonly Autodesk.Revit.ApplicationServices.Application _app;
        /// <summary>
        /// Supplies the input folder, template, output path, mapping file, family library and the
        /// DirectShape switch; _res collects the statistic rows and the notes.
        /// </summary>
        private readonly RDG.JobData _job;
        private readonly RDG.JobResult _res;
        private readonly RDG.LicenseInfo _license;

        /// <summary>
        /// These four are assigned inside Run and stay null until then.
        /// </summary>
        private RDG.ModelData _md;
        private RDG.MeshReader _mr;
        private Document _doc;
        private ParamWriter _pw;

        /// <summary>
        /// Maps a source element id to the created element id. Openings and hosted instances find
        /// their host walls and floors through it, so hosts must be imported before them.
        /// </summary>
        private readonly Dictionary<long, ElementId> _map = new Dictionary<long, ElementId>();
        /// <summary>
        /// Keyed by source level id; a wall, floor, room or instance whose level id is not here is
        /// not created natively.
        /// </summary>
        private readonly Dictionary<long, Level> _levels = new Dictionary<long, Level>();
        /// <summary>
        /// Floor plan created for each source level id; room separators need it as their view.
        /// </summary>
        private readonly Dictionary<long, ViewPlan> _plans = new Dictionary<long, ViewPlan>();
        /// <summary>
        /// Source type id to target type id. A wall or floor whose type has no entry makes
        /// CreateWall or CreateFloor return null, and the item then goes to the fallback.
        /// </summary>
        private readonly Dictionary<long, ElementId> _wallTypes = new Dictionary<long, ElementId>();
        private readonly Dictionary<long, ElementId> _floorTypes = new Dictionary<long, ElementId>();
        /// <summary>
        /// Material name to target id; the value can be InvalidElementId when creating that
        /// material failed.
        /// </summary>
        private readonly Dictionary<string, ElementId> _materials = new Dictionary<string, ElementId>();
        /// <summary>
        /// Cache key is the category id value, a bar, then the type name. A failed DirectShapeType
        /// creation is cached as an invalid id, so it is not tried again.
        /// </summary>
        private readonly Dictionary<string, ElementId> _shapeTypes = new Dictionary<string, ElementId>();
        /// <summary>
        /// Indexed in the same order as the source material list, because mesh triangles refer to
        /// materials by that index. It stays empty until ImportMaterials runs.
        /// </summary>
        private ElementId[] _matIds = new ElementId[0];

        /// <summary>
        /// Holds a null value for types that could not be resolved, so the lookup is not repeated.
        /// </summary>
        private readonly Dictionary<long, FamilySymbol> _symbols = new Dictionary<long, FamilySymbol>();
        private readonly Dictionary<long, string> _symbolStatus = new Dictionary<long, string>(); // mapped | native | missing
        /// <summary>
        /// Built in Run from the source family types by Id; ToDictionary throws if two types share
        /// an Id.
        /// </summary>
        private Dictionary<long, RDG.FamilyTypeData> _famTypes;
        private List<RDG.FamilyMapEntry> _mapping = new List<RDG.FamilyMapEntry>();
        /// <summary>
        /// Stays null unless the job's family library folder exists; family name to .rfa path.
        /// </summary>
        private Dictionary<string, string> _library;

        private readonly Dictionary<string, ElementId> _phases = new Dictionary<string, ElementId>();
        /// <summary>
        /// Counts how many times PhaseByName handed out each phase, keyed by the id value;
        /// FixViewPhases picks the highest count.
        /// </summary>
        private readonly Dictionary<long, int> _phaseUse = new Dictionary<long, int>();
        private ElementId _defaultPhase = ElementId.InvalidElementId;

        /// <summary>
        /// A null license is replaced by a default LicenseInfo, so later _license.Valid checks
        /// never dereference null.
        /// </summary>
        public Importer(Autodesk.Revit.ApplicationServices.Application app, RDG.JobData job, RDG.JobResult res, RDG.LicenseInfo license)
        { _app = app; _job = job; _res = res; _license = license ?? new RDG.LicenseInfo(); }

        public void Run()
        {
            _md = RDG.Json.Load<RDG.ModelData>(Path.Combine(_job.DataDir, "model.json"));
            // Without a valid license the run may go ahead only if the trial check accepts this
            // project id; otherwise it stops here, before any document is created.
            if (!_license.Valid && !RDG.Licensing.TrialAllows(_md.ProjectId))
                throw new InvalidOperationException("Пробная версия RevitDowngrader позволяет перевести только один проект, и она уже использована для другого проекта. Для работы с другими проектами нужна лицензия: sales@vendor.example, vendor.example.");
            _res.Notes.Add("Исходная версия: " + _md.SourceVersion + ", файл: " + Path.GetFileName(_md.SourceFile));
            // The mapping file is optional; a missing path or a file that loads as null leaves an
            // empty mapping.
            if (!string.IsNullOrEmpty(_job.MappingPath) && File.Exists(_job.MappingPath))
                _mapping = RDG.Json.Load<List<RDG.FamilyMapEntry>>(_job.MappingPath) ?? new List<RDG.FamilyMapEntry>();
            _famTypes = _md.FamilyTypes.ToDictionary(t => t.Id);
            // The mesh reader stays open for the whole import, because CreateShape and
            // CutHostForShape read meshes from it during several stages.
            using (_mr = new RDG.MeshReader(Path.Combine(_job.DataDir, "meshes.bin")))
            {
                Log.Progress(2, "Создание проекта");
                _doc = CreateDocument();
                // The ParamWriter resolves level, material and phase names through these methods,
                // so level and material names only resolve once ImportLevels and ImportMaterials
                // have filled their dictionaries.
                _pw = new ParamWriter(_doc, LevelByName, MaterialByName, PhaseByName);
                // Runs outside any transaction because it only reads the template's phases and
                // views.
                InitPhases();
                try
                {
                    Tx("Материалы", ImportMaterials);
                    // Parameter definitions are bound to Generic Model plus every distinct
                    // category used by the other shapes, because CategoryFor may put a DirectShape
                    // into Generic Model.
                    Tx("Параметры", () => _pw.CreateDefinitions(_app, _md.ParamDefs, _res,
                        new[] { "OST_GenericModel" }.Concat(_md.Shapes.Select(s => s.Category).Where(c => c != null)).Distinct()));
                    Tx("Проект", ImportProject);
                    Log.Progress(8, "Уровни и оси");
                    Tx("Уровни", ImportLevels);
                    Tx("Оси", ImportGrids);
                    Tx("Типы стен и перекрытий", ImportHostTypes);
                    Log.Progress(12, "Стены");
                    // Walls, floors, openings, instances, rooms and shapes are not wrapped in Tx,
                    // because Batch opens its own transactions per chunk.
                    ImportWalls();
                    Log.Progress(30, "Перекрытия");
                    ImportFloors();
                    Log.Progress(40, "Проёмы и шахты");
                    ImportOpenings();
                    Log.Progress(45, "Экземпляры семейств");
                    ImportInstances();
                    Log.Progress(70, "Помещения");
                    ImportRooms();
                    Log.Progress(75, "Прочие элементы");
                    ImportShapes();
                    // Runs after all elements exist, so _phaseUse holds the counts from every
                    // import stage.
                    Tx("Стадии видов", FixViewPhases);
                    Tx("Метка", Stamp);
                    Log.Progress(96, "Сохранение");
                    Save();
                    // The trial is marked used only after a successful save; an exception earlier
                    // leaves it unmarked.
                    if (!_license.Valid) { RDG.Licensing.TrialMarkUsed(_md.ProjectId); _res.Notes.Add("Пробная версия: перевод разрешён только для этого проекта. Для других проектов нужна лицензия."); }
                }
                finally { try { _doc.Close(false); } catch { } }
            }
        }

        private Document CreateDocument()
        {
            // Template choice falls back in three steps: the job's template, then Revit's default
            // project template, then an empty metric project.
            var tpl = _job.TemplatePath;
            if (string.IsNullOrEmpty(tpl) || !File.Exists(tpl)) tpl = _app.DefaultProjectTemplate;
            if (!string.IsNullOrEmpty(tpl) && File.Exists(tpl))
            {
                Log.Info("Шаблон: " + tpl);
                return _app.NewProjectDocument(tpl);
            }
            Log.Info("Шаблон не найден — пустой метрический проект");
            return _app.NewProjectDocument(UnitSystem.Metric);
        }

        private void Stamp()
        {
            // The schema is looked up by a fixed GUID and built only the first time. Its six
            // string field names must match the names passed to Set below, or Set throws.
            var guid = new Guid("8b0f5d7e-3c1a-4e2b-9f6d-5a7c2e1b4d90");
            var schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(guid);
            if (schema == null)
            {
                var b = new Autodesk.Revit.DB.ExtensibleStorage.SchemaBuilder(guid);
                b.SetSchemaName("RevitDowngraderStamp");
                b.SetReadAccessLevel(Autodesk.Revit.DB.ExtensibleStorage.AccessLevel.Public);
                b.SetWriteAccessLevel(Autodesk.Revit.DB.ExtensibleStorage.AccessLevel.Public);
                foreach (string name in new[] { "LicenseId", "Customer", "Machine", "SourceVersion", "SourceFile", "Created" })
                    b.AddSimpleField(name, typeof(string));
                schema = b.Finish();
            }
            var e = new Autodesk.Revit.DB.ExtensibleStorage.Entity(schema);
            // Unlicensed runs store TRIAL and an empty customer.
            e.Set("LicenseId", _license.Valid ? _license.Id : "TRIAL");
            e.Set("Customer", _license.Valid ? _license.Customer : "");
            e.Set("Machine", RDG.Licensing.MachineCode());
            e.Set("SourceVersion", _md.SourceVersion ?? "");
            e.Set("SourceFile", Path.GetFileName(_md.SourceFile ?? ""));
            // Local time in the sortable "s" format. The entity is attached to ProjectInformation,
            // which needs the open transaction that Tx provides.
            e.Set("Created", DateTime.Now.ToString("s"));
            _doc.ProjectInformation.SetEntity(e);
        }

        private void Save()
        {
            var dir = Path.GetDirectoryName(_job.OutputPath);
            // Creates the output folder when the path has one; a bare file name has no folder and
            // saves relative to the current directory.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // A failed delete is ignored, because OverwriteExistingFile below also lets SaveAs
            // replace the file.
            if (File.Exists(_job.OutputPath)) { try { File.Delete(_job.OutputPath); } catch { } }
            _doc.SaveAs(_job.OutputPath, new SaveAsOptions { OverwriteExistingFile = true, MaximumBackups = 1 });
            Log.Info("Сохранено: " + _job.OutputPath);
        }

        /// <summary>Одна транзакция на группу. Ошибка группы не прерывает остальные.</summary>
        private void Tx(string name, Action a)
        {
            using (var t = new Transaction(_doc, "RevitDowngrader: " + name))
            {
                // Failures.Setup is applied before Start, so it governs how warnings and errors
                // raised by this transaction are handled.
                Failures.Setup(t);
                t.Start();
                // An exception stops the group but is only logged and noted. The transaction is
                // still committed, so anything the group created before the exception is kept.
                try { a(); }
                catch (Exception e) { Log.Warn(name + ": " + e); _res.Notes.Add("Ошибка этапа «" + name + "»: " + e.Message); }
                var r = t.Commit();
                // A transaction that ends rolled back or in another state is only logged; the next
                // group runs regardless.
                if (r != TransactionStatus.Committed) Log.Warn(name + ": транзакция не зафиксирована (" + r + ")");
            }
        }

        /// <summary>Создание элементов пачками с независимыми транзакциями. create возвращает Id созданного элемента.
        /// Неудачная пачка повторяется поштучно, чтобы одна битая запись не обнулила сотни удачных.</summary>
        private List<T> Batch<T>(string name, IList<T> items, Func<T, ElementId> create, int pctFrom, int pctTo)
        {
            var failed = new List<T>();
            // Example: 320 items make chunks of 150, 150 and 20. For the walls range 12 to 30 the
            // reported percentages are 12+18*150/320=20, then 28, then 30, using integer division.
            for (int i = 0; i < items.Count; i += BatchSize)
            {
                var chunk = items.Skip(i).Take(BatchSize).ToList();
                // Retry is allowed only for chunks with more than one item, so a single-item chunk
                // is never retried again.
                failed.AddRange(RunChunk(name, chunk, create, chunk.Count > 1));
                if (items.Count > 0) Log.Progress(pctFrom + (pctTo - pctFrom) * Math.Min(items.Count, i + BatchSize) / items.Count,
                    name + ": " + Math.Min(items.Count, i + BatchSize) + "/" + items.Count);
            }
            return failed;
        }

        /// <summary>
        /// Returns the items that produced no element. Create may return null or an invalid id to
        /// mark an item as skipped, which counts the same as an exception.
        /// </summary>
        private List<T> RunChunk<T>(string name, List<T> chunk, Func<T, ElementId> create, bool canRetry)
        {
            var failed = new List<T>();
            var made = new List<KeyValuePair<T, ElementId>>();
            TransactionStatus st;
            using (var t = new Transaction(_doc, "RevitDowngrader: " + name))
            {
                Failures.Setup(t);
                t.Start();
                foreach (var item in chunk)
                {
                    try { ElementId id = create(item); if (id != null && Compat.IsValid(id)) made.Add(new KeyValuePair<T, ElementId>(item, id)); else failed.Add(item); }
                    catch (Exception e) { Log.Warn(name + ": " + e.Message); failed.Add(item); }
                }
                st = t.Commit();
            }
            // A rollback discards every element made in this chunk, including the ones whose
            // create call succeeded.
            if (st != TransactionStatus.Committed)
            {
                if (canRetry)
                {
                    Log.Warn(name + ": пачка откатилась, повтор поштучно");
                    var redo = new List<T>();
                    // Each item gets its own transaction, so one bad record no longer takes the
                    // other 149 down with it. The result is whatever those single runs report as
                    // failed.
                    foreach (var item in chunk) redo.AddRange(RunChunk(name, new List<T> { item }, create, false));
                    return redo;
                }
                // On a single-item run nothing is retried, and the item joins the failures even if
                // its create call returned an id.
                foreach (var kv in made) failed.Add(kv.Key);
                return failed;
            }
            // Even after a successful commit, failure handling may have deleted some new elements.
            // Any id that no longer resolves to a valid element counts as failed.
            foreach (var kv in made)
            {
                var e = _doc.GetElement(kv.Value);
                if (e == null || !e.IsValidObject) failed.Add(kv.Key);
            }
            return failed;
        }

        private ElementId LevelByName(string name)
        {
            // Searches only the levels created by ImportLevels; with duplicate names the first
            // found wins, and an unknown name gives InvalidElementId.
            return _levels.Values.FirstOrDefault(x => x.Name == name)?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>Стадия по умолчанию — та, что чаще всего назначена видам шаблона, иначе последняя.
        /// Стадии, которых нет в цели, не переносятся — это сообщается, чтобы не потерять геометрию молча.</summary>
        private void InitPhases()
        {
            // Phase names come from the template document, not from the source model.
            foreach (Phase p in _doc.Phases) _phases[p.Name] = p.Id;
            // Picks the phase most non-template views point at. Ties go to the first phase met,
            // because GroupBy keeps first-seen order and OrderByDescending is stable. With no
            // usable view phase it takes the last phase in the document, or an invalid id if there
            // are none.
            _defaultPhase = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate)
                .Select(v => v.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId())
                .Where(id => id != null && Compat.IsValid(id))
                .GroupBy(id => Compat.Val(id)).OrderByDescending(g => g.Count()).Select(g => g.First()).FirstOrDefault()
                ?? (_doc.Phases.Size > 0 ? _doc.Phases[_doc.Phases.Size - 1].Id : ElementId.InvalidElementId);
            // Source phases missing from the template are named in a note, because their elements
            // quietly land in the default phase.
            var skipped = _md.Phases.Where(p => !_phases.ContainsKey(p)).ToList();
            if (skipped.Count > 0)
                _res.Notes.Add("Стадии исходной модели, которых нет в шаблоне: " + string.Join(", ", skipped) + " — элементы отнесены к стадии «" + _doc.GetElement(_defaultPhase)?.Name + "».");
        }

        private ElementId PhaseByName(string name)
        {
            // A null or unknown name falls back to the default phase. Every valid id returned is
            // counted, so the count grows with each call and not with each distinct element.
            ElementId id = name != null && _phases.TryGetValue(name, out ElementId p) ? p : _defaultPhase;
            if (Compat.IsValid(id))
                _phaseUse[Compat.Val(id)] = (_phaseUse.TryGetValue(Compat.Val(id), out int c) ? c : 0) + 1;
            return id;
        }

        /// <summary>Все виды переключаются на стадию, которая назначена наибольшему числу элементов.</summary>
        private void FixViewPhases()
        {
            // Uses the phase handed out most often by PhaseByName; if nothing was counted, it uses
            // the default phase.
            var ph = _phaseUse.Count > 0
                ? Compat.ToId(_phaseUse.OrderByDescending(kv => kv.Value).First().Key)
                : _defaultPhase;
            if (!Compat.IsValid(ph)) return;
            foreach (View v in new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Where(x => !x.IsTemplate))
            {
                var p = v.get_Parameter(BuiltInParameter.VIEW_PHASE);
                // Only writable phase parameters are set, and any failure on a single view is
                // ignored; the note below is added either way.
                if (p != null && !p.IsReadOnly) { try { p.Set(ph); } catch { } }
            }
            _res.Notes.Add("Виды переключены на стадию «" + _doc.GetElement(ph)?.Name + "».");
        }

        private ElementId MaterialByName(string name)
        {
            // Also returns InvalidElementId for a name whose material failed to create, because
            // that invalid id was stored under the name.
            return name != null && _materials.TryGetValue(name, out ElementId id) ? id : ElementId.InvalidElementId;
        }

        private Level Lvl(long sourceId)
        {
            return _levels.TryGetValue(sourceId, out var l) ? l : null;
        }

        /// <summary>Ближайший уровень не выше отметки z, иначе самый нижний.</summary>
        private Level LevelAt(double z)
        {
            // Example with levels at 0, 3 and 6: z=4 gives 3, z=2.9995 also gives 3 because of the
            // 0.001 tolerance, and z=-1 gives 0, the lowest. With no levels the result is null.
            return _levels.Values.OrderBy(l => l.Elevation).LastOrDefault(l => l.Elevation <= z + 0.001)
                ?? _levels.Values.OrderBy(l => l.Elevation).FirstOrDefault();
        }

        private ElementId Mapped(long sourceId)
        {
            // Returns InvalidElementId for source ids that were never created; callers then find
            // no element and skip the item.
            return _map.TryGetValue(sourceId, out var id) ? id : ElementId.InvalidElementId;
        }

        // ---------- материалы ----------

        private void ImportMaterials()
        {
            // Template materials are grouped by name so that duplicate names cannot break
            // ToDictionary; the first id wins.
            var existing = new FilteredElementCollector(_doc).OfClass(typeof(Material)).Cast<Material>()
                .GroupBy(m => m.Name).ToDictionary(g => g.Key, g => g.First().Id);
            _matIds = new ElementId[_md.Materials.Count];
            for (int i = 0; i < _md.Materials.Count; i++)
            {
                var m = _md.Materials[i];
                ElementId id;
                // A template material with the same name is reused as it is, without changing its
                // color or transparency.
                if (!existing.TryGetValue(m.Name, out id))
                {
                    try
                    {
                        id = Material.Create(_doc, m.Name);
                        var me = (Material)_doc.GetElement(id);
                        me.Color = new Color((byte)m.R, (byte)m.G, (byte)m.B);
                        me.Transparency = m.Transparency;
                        // Adding the new id here makes a later source material with the same name
                        // reuse it instead of creating another.
                        existing[m.Name] = id;
                    }
                    catch (Exception e) { Log.Warn("Материал «" + m.Name + "»: " + e.Message); id = ElementId.InvalidElementId; }
                }
                // A failed material still takes its slot as InvalidElementId, so _matIds keeps the
                // same index order as the source list.
                _matIds[i] = id;
                _materials[m.Name] = id;
            }
            // Native is set to the number of source materials, whether each one was created,
            // reused or failed.
            _res.Row("Материалы").Native = _md.Materials.Count;
        }

        private void ImportProject()
        {
            var p = _md.Project;
            try
            {
                var loc = _doc.ActiveProjectLocation;
                var pos = new ProjectPosition(p.EastWest, p.NorthSouth, p.Elevation, p.Angle);
                // The source east-west, north-south, elevation and angle values are applied at the
                // internal origin. A failure is only logged, and the project information
                // parameters below are still applied.
                loc.SetProjectPosition(XYZ.Zero, pos);
            }
            catch (Exception e) { Log.Warn("Координаты проекта: " + e.Message); }
            _pw.Apply(_doc.ProjectInformation, p.InfoParams);
        }

        // ---------- уровни ----------

        private void ImportLevels()
        {
            // Уровни шаблона удаляются: если их оставить, копия получится с лишними уровнями, а планы в них пустыми.
            // Перед этим переименование: в исходной модели уровень может носить имя, занятое шаблоном.
            var old = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().ToList();
            // Each old level gets a placeholder name such as __rdg_old_0, __rdg_old_1, which frees
            // its name for a source level; rename failures are ignored.
            int k = 0;
            foreach (var l in old) { try { l.Name = "__rdg_old_" + (k++); } catch { } }
            // Levels are created in rising elevation order.
            foreach (var l in _md.Levels.OrderBy(x => x.Elevation))
            {
                Level lv = Level.Create(_doc, l.Elevation);
                // If the name is rejected, the level keeps the name Revit gave it and a warning is
                // logged.
                try { lv.Name = l.Name; } catch (Exception e) { Log.Warn("Уровень «" + l.Name + "»: " + e.Message); }
                _levels[l.Id] = lv;
                _map[l.Id] = lv.Id;
            }
            // Parameters are applied only after all levels exist.
            foreach (var l in _md.Levels) _pw.Apply(_levels[l.Id], l.Params);
            // Template levels are deleted only when at least one source level was created, so the
            // document is never left with no levels.
            if (_levels.Count > 0)
                foreach (var l in old) { try { _doc.Delete(l.Id); } catch { } }
            // План на каждый уровень: без этого уровни есть, а вида под ними нет
            var vft = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(v => v.ViewFamily == ViewFamily.FloorPlan);
            if (vft != null)
                foreach (var kv in _levels)
                {
                    try
                    {
                        var vp = ViewPlan.Create(_doc, vft.Id, kv.Value.Id);
                        // A rejected plan name is ignored and the plan keeps its default name.
                        try { vp.Name = kv.Value.Name; } catch { }
                        _plans[kv.Key] = vp;
                    }
                    catch (Exception e) { Log.Warn("План уровня «" + kv.Value.Name + "»: " + e.Message); }
                }
            _res.Row("Уровни").Native = _levels.Count;
        }

        // ---------- оси ----------

        private void ImportGrids()
        {
            var row = _res.Row("Оси");
            foreach (var g in _md.Grids)
            {
                try
                {
                    // Arcs become arc grids; any other curve is cast to Line, so other curve types
                    // throw and are counted as failed.
                    var c = Geo.FromData(g.Curve);
                    Grid gr;
                    if (c is Arc a) gr = Grid.Create(_doc, a);
                    else gr = Grid.Create(_doc, (Line)c);
                    try { gr.Name = g.Name; } catch { }
                    _pw.Apply(gr, g.Params);
                    _map[g.Id] = gr.Id;
                    row.Native++;
                }
                catch (Exception e) { row.Failed++; Log.Warn("Ось «" + g.Name + "»: " + e.Message); }
            }
        }

        // ---------- типы стен и перекрытий ----------

        private void ImportHostTypes()
        {
            var wallTypes = new FilteredElementCollector(_doc).OfClass(typeof(WallType)).Cast<WallType>().ToList();
            // The first Basic and the first Curtain type in the template are the bases that new
            // wall types are duplicated from.
            var basicBase = wallTypes.FirstOrDefault(t => t.Kind == WallKind.Basic);
            var curtainBase = wallTypes.FirstOrDefault(t => t.Kind == WallKind.Curtain);

            foreach (var td in _md.WallTypes)
            {
                // Any kind other than "Curtain" is treated as Basic.
                var kind = td.Kind == "Curtain" ? WallKind.Curtain : WallKind.Basic;
                // A template type with the same name and kind is reused, and its layer structure
                // and parameters are overwritten with the source values.
                var existing = wallTypes.FirstOrDefault(t => t.Name == td.Name && t.Kind == kind);
                try
                {
                    if (existing == null)
                    {
                        var baseType = kind == WallKind.Curtain ? curtainBase : basicBase;
                        // With no base type this wall type gets no _wallTypes entry, so its walls
                        // fail natively and go to the fallback.
                        if (baseType == null) { Log.Warn("Нет базового типа стены для «" + td.Name + "»"); continue; }
                        // The name is made unique because the same name may already belong to a
                        // type of the other kind.
                        existing = (WallType)baseType.Duplicate(UniqueTypeName(td.Name, wallTypes.Select(t => t.Name)));
                        wallTypes.Add(existing);
                    }
                    // Curtain wall types have no layer structure to set.
                    if (kind == WallKind.Basic) SetStructure(existing, td);
                    _pw.Apply(existing, td.Params);
                    _wallTypes[td.Id] = existing.Id;
                }
                catch (Exception e) { Log.Warn("Тип стены «" + td.Name + "»: " + e.Message); }
            }

            var floorTypes = new FilteredElementCollector(_doc).OfClass(typeof(FloorType)).Cast<FloorType>().ToList();
            foreach (var td in _md.FloorTypes)
            {
                bool foundation = td.Kind == "Foundation";
                // The foundation flag must match as well as the name, so a floor and a foundation
                // slab type with the same name stay separate.
                var existing = floorTypes.FirstOrDefault(t => t.Name == td.Name && t.IsFoundationSlab == foundation);
                try
                {
                    if (existing == null)
                    {
                        // When no type has the matching foundation flag, any floor type is used as
                        // the base.
                        var baseType = floorTypes.FirstOrDefault(t => t.IsFoundationSlab == foundation) ?? floorTypes.FirstOrDefault();
                        if (baseType == null) { Log.Warn("Нет базового типа перекрытия для «" + td.Name + "»"); continue; }
                        existing = (FloorType)baseType.Duplicate(UniqueTypeName(td.Name, floorTypes.Select(t => t.Name)));
                        floorTypes.Add(existing);
                    }
                    SetStructure(existing, td);
                    _pw.Apply(existing, td.Params);
                    _floorTypes[td.Id] = existing.Id;
                }
                catch (Exception e) { Log.Warn("Тип перекрытия «" + td.Name + "»: " + e.Message); }
            }
        }

        private static string UniqueTypeName(string name, IEnumerable<string> existing)
        {
            var set = new HashSet<string>(existing);
            if (!set.Contains(name)) return name;
            // Example: if "Wall 200" and "Wall 200 (2)" are both taken, the result is "Wall 200
            // (3)".
            for (int i = 2; ; i++) if (!set.Contains(name + " (" + i + ")")) return name + " (" + i + ")";
        }

        private void SetStructure(HostObjAttributes t, RDG.HostTypeData d)
        {
            // An empty source layer list leaves the type's current structure unchanged.
            if (d.Layers.Count == 0) return;
            try
            {
                // The function is a numeric cast to the Revit enum; a material name that was not
                // imported gives an invalid material id.
                var layers = d.Layers.Select(l => new CompoundStructureLayer(l.Width, (MaterialFunctionAssignment)l.Function, MaterialByName(l.Material))).ToList();
                var cs = t.GetCompoundStructure();
                // Reusing the type's existing structure keeps its other settings; a type with no
                // structure gets a simple one built from the layers.
                if (cs != null) cs.SetLayers(layers);
                else cs = CompoundStructure.CreateSimpleCompoundStructure(layers);
                // Shell layer counts are set after the layers. If a count does not fit the layers
                // the call throws, and the whole structure is left unset and reported in a note.
                cs.SetNumberOfShellLayers(ShellLayerType.Exterior, d.ExteriorShell);
                cs.SetNumberOfShellLayers(ShellLayerType.Interior, d.InteriorShell);
                t.SetCompoundStructure(cs);
            }
            catch (Exception e) { Log.Warn("Структура типа «" + d.Name + "»: " + e.Message); _res.Notes.Add("Структура слоёв типа «" + d.Name + "» не перенесена: " + e.Message); }
        }

        // ---------- стены ----------

        private void ImportWalls()
        {
            var row = _res.Row("Стены");
            var failed = Batch("Стены", _md.Walls, CreateWall, 12, 30);
            // Native counts the walls that succeeded; FallbackShapes adds the fallback failures to
            // Failed and returns how many were rebuilt as DirectShape.
            row.Native = _md.Walls.Count - failed.Count;
            row.Shape += FallbackShapes("Стены", failed, row);
        }

        private ElementId CreateWall(RDG.WallData d)
        {
            var level = Lvl(d.LevelId);
            ElementId typeId;
            // A missing level or wall type returns null, which Batch counts as a failure.
            if (level == null || !_wallTypes.TryGetValue(d.TypeId, out typeId)) return null;
            Wall w;
            // Walls with a profile are created from that sketch loop, and height, location line
            // and top constraint are not set for them.
            if (d.Profile != null && d.Profile.Count > 0)
            {
                var loop = d.Profile.Select(c => Geo.FromData(c)).ToList();
                w = Wall.Create(_doc, loop, typeId, level.Id, d.Structural);
            }
            else
            {
                var c = Geo.FromData(d.Curve);
                // A height of zero or nearly zero is replaced by 10.0 in Revit internal units.
                double h = d.Height > 1e-6 ? d.Height : 10.0;
                w = Wall.Create(_doc, c, typeId, level.Id, h, d.BaseOffset, d.Flipped, d.Structural);
                var ll = w.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM);
                // Changing the location line moves the wall against its curve; writing the source
                // curve back puts the new location line on the source position.
                if (ll != null && !ll.IsReadOnly && ll.AsInteger() != d.LocationLine) { ll.Set(d.LocationLine); ((LocationCurve)w.Location).Curve = c; }
                // The top constraint is set only when the source gave a top level and that level
                // was created.
                if (d.TopLevelId >= 0 && Lvl(d.TopLevelId) != null)
                {
                    w.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE)?.Set(Lvl(d.TopLevelId).Id);
                    w.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET)?.Set(d.TopOffset);
                }
            }
            // Flip is checked again because profile walls are created without a flip argument.
            if (w.Flipped != d.Flipped) w.Flip();
            // End 0 is the wall's start and end 1 its end.
            if (!d.JoinStart) WallUtils.DisallowWallJoinAtEnd(w, 0);
            if (!d.JoinEnd) WallUtils.DisallowWallJoinAtEnd(w, 1);
            // WALL_KEY_REF_PARAM is left out because it was set above, and setting it again would
            // move the wall off the curve that was just restored.
            _pw.Apply(w, d.Params.Where(p => p.BuiltIn != "WALL_KEY_REF_PARAM"));
            _map[d.Id] = w.Id;
            return w.Id;
        }

        // ---------- перекрытия ----------

        private void ImportFloors()
        {
            var row = _res.Row("Перекрытия");
            var failed = Batch("Перекрытия", _md.Floors, CreateFloor, 30, 40);
            row.Native = _md.Floors.Count - failed.Count;
            row.Shape += FallbackShapes("Перекрытия", failed, row);
        }

        private ElementId CreateFloor(RDG.FloorData d)
        {
            var level = Lvl(d.LevelId);
            ElementId typeId;
            if (level == null || !_floorTypes.TryGetValue(d.TypeId, out typeId)) return null;
            // Every curve is placed at the level's elevation before the loops are built, so the
            // floor sketch lies on its level and the source offset is set separately below.
            var loops = d.Loops.Select(l => Geo.ToLoop(l.Select(c => Geo.FromData(c, level.Elevation)).ToList())).ToList();
            var f = Floor.Create(_doc, loops, typeId, level.Id);
            f.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM)?.Set(d.Offset);
            var st = f.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
            // The structural flag is written only when the parameter exists and is writable.
            if (st != null && !st.IsReadOnly) st.Set(d.Structural ? 1 : 0);
            _pw.Apply(f, d.Params);
            _map[d.Id] = f.Id;
            return f.Id;
        }

        private static CurveArray ToCurveArray(CurveLoop loop)
        {
            var a = new CurveArray();
            // Curves are appended in the loop's own order.
            foreach (var c in loop) a.Append(c);
            return a;
        }

        private static double LoopArea(CurveLoop loop)
        {
            // Returns the area of the XY bounding box of the loop's tessellated points, not the
            // true enclosed area; a circle of radius 1 gives 4.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (var c in loop)
                foreach (var p in c.Tessellate())
                { minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); }
            return (maxX - minX) * (maxY - minY);
        }

        // ---------- проёмы и шахты ----------

        private void ImportOpenings()
        {
            var row = _res.Row("Проёмы и шахты");
            var failed = Batch("Проёмы", _md.Openings, CreateOpening, 40, 45);
            row.Native = _md.Openings.Count - failed.Count;
            // Openings have no DirectShape fallback, so every failure is counted directly.
            row.Failed = failed.Count;
        }

        private ElementId CreateOpening(RDG.OpeningData d)
        {
            Opening o = null;
            // Wall openings are rectangles between two corner points. Host openings cut a sketch
            // through a mapped host element. Shafts run between a base and a top level. Any other
            // kind returns null and counts as a failure.
            if (d.Kind == "Wall")
            {
                var w = _doc.GetElement(Mapped(d.HostId)) as Wall;
                if (w == null) return null;
                o = _doc.Create.NewOpening(w, Geo.X(d.RectMin), Geo.X(d.RectMax));
            }
            else if (d.Kind == "Host")
            {
                var h = _doc.GetElement(Mapped(d.HostId));
                if (h == null) return null;
                // The final true makes the opening perpendicular to the host face.
                o = _doc.Create.NewOpening(h, ToArray(d.Curves), true);
            }
            else if (d.Kind == "Shaft")
            {
                var bl = Lvl(d.BaseLevelId);
                // A shaft whose top level is missing ends at its base level.
                var tl = Lvl(d.TopLevelId) ?? bl;
                if (bl == null) return null;
                // The shaft outline is flattened to the base level's elevation; source parameters
                // are applied only for shafts.
                o = _doc.Create.NewOpening(bl, tl, ToArray(d.Curves, bl.Elevation));
                _pw.Apply(o, d.Params);
            }
            if (o == null) return null;
            _map[d.Id] = o.Id;
            return o.Id;
        }

        private static CurveArray ToArray(IEnumerable<RDG.CurveData> curves, double? z = null)
        {
            var a = new CurveArray();
            // With no z the curves keep their own coordinates.
            foreach (var d in curves) a.Append(Geo.FromData(d, z));
            return a;
        }

        // ---------- экземпляры семейств ----------

        private void ImportInstances()
        {
            var row = _res.Row("Экземпляры семейств");

            // библиотека семейств: рекурсивный поиск *.rfa по папке, первый файл побеждает
            if (!string.IsNullOrEmpty(_job.FamilyLibrary) && Directory.Exists(_job.FamilyLibrary))
            {
                // Library keys ignore case; when the same family name appears in several folders,
                // the first file the enumeration returns wins.
                _library = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in Directory.EnumerateFiles(_job.FamilyLibrary, "*.rfa", SearchOption.AllDirectories))
                {
                    string n = Path.GetFileNameWithoutExtension(f);
                    if (!_library.ContainsKey(n)) _library[n] = f;
                }
                Log.Info("Библиотека семейств: " + _library.Count + " файлов");
            }

            // Every family type is resolved and loaded in a single transaction before placement,
            // so CreateInstance only reads _symbols.
            Tx("Загрузка семейств", () => { foreach (var t in _md.FamilyTypes) ResolveSymbol(t); });

            int mirrored = 0;
            var failed = Batch("Семейства", _md.Instances, CreateInstance, 45, 65);
            var failedSet = new HashSet<RDG.InstanceData>(failed);
            foreach (var d in _md.Instances)
            {
                // Successful instances count as Mapped or Native depending on how their type was
                // resolved; mirrored ones are counted for the note below.
                if (!failedSet.Contains(d)) { if (d.Mirrored) mirrored++; if (_symbolStatus.TryGetValue(d.TypeId, out var st) && st == "mapped") row.Mapped++; else row.Native++; }
            }
            Log.Progress(65, "Семейства: запасной перенос " + failed.Count + " шт.");
            if (_job.UseDirectShape && failed.Count > 0)
            {
                var lost = Batch("Семейства (DirectShape)", failed, d =>
                {
                    // The fallback name is "Family : Type" for both the shape and its
                    // DirectShapeType, so fallbacks of one family type share one DirectShapeType
                    // per category.
                    RDG.FamilyTypeData td; _famTypes.TryGetValue(d.TypeId, out td);
                    string name = td != null ? td.FamilyName + " : " + td.TypeName : null;
                    var shapeId = CreateShape(d, d.Category, name, name, td?.Params);
                    // A wall-hosted shape cuts its own opening in the host wall, because the shape
                    // does not cut the wall by itself.
                    if (shapeId != null && d.Placement == "WallHosted") CutHostForShape(d);
                    return shapeId;
                }, 65, 70);
                // Shape counts the fallback successes and Failed the items lost even as
                // DirectShape; with the fallback off, every failed instance is counted as Failed.
                row.Shape = failed.Count - lost.Count;
                row.Failed = lost.Count;
            }
            else row.Failed = failed.Count;

            if (mirrored > 0) _res.Notes.Add("Зеркальных экземпляров: " + mirrored + ". Они размещены без зеркалирования — проверьте открывание дверей и окон.");

            // семейства, не найденные ни native, ни map
            var missing = _symbolStatus.Where(kv => kv.Value == "missing").Select(kv => _famTypes[kv.Key]).Select(t => t.FamilyName).Distinct().OrderBy(n => n).ToList();
            if (missing.Count > 0)
                _res.Notes.Add("Семейства не найдены в целевой версии (перенесены как DirectShape): " + string.Join("; ", missing));
        }

        /// <summary>Находит или загружает FamilySymbol для источника.</summary>
        private FamilySymbol ResolveSymbol(RDG.FamilyTypeData t)
        {
            FamilySymbol s;
            // The cache holds null for types already found missing, so they are not searched
            // again.
            if (_symbols.TryGetValue(t.Id, out s)) return s;

            string fam = t.FamilyName, type = t.TypeName;
            string how = "native";
            // The first mapping entry for the source family wins if its source type is empty, "*"
            // or equal to this type.
            var m = _mapping.FirstOrDefault(x => x.SourceFamily == t.FamilyName && (string.IsNullOrEmpty(x.SourceType) || x.SourceType == "*" || x.SourceType == t.TypeName));
            if (m != null)
            {
                fam = m.TargetFamily;
                if (!string.IsNullOrEmpty(m.TargetType)) type = m.TargetType;
                how = "mapped";
            }

            s = null;
            try
            {
                // The family is looked up in the document by exact name first and loaded from the
                // library only if absent.
                var fm = FindFamily(fam);
                if (fm == null && _library != null && _library.TryGetValue(fam, out var path))
                {
                    // When LoadFamily reports false without returning a family, the document is
                    // searched again by name.
                    try { if (_doc.LoadFamily(path, out var loaded)) fm = loaded; else fm = FindFamily(fam); }
                    catch (Exception e) { Log.Warn("Загрузка «" + path + "»: " + e.Message); }
                }
                if (fm != null)
                {
                    var all = fm.GetFamilySymbolIds().Select(id => (FamilySymbol)_doc.GetElement(id)).ToList();
                    s = all.FirstOrDefault(x => x.Name == type);
                    // типоразмера с таким именем нет: при сопоставлении с явным типом он не найден,
                    // при сопоставлении без типа берётся первый, иначе первый копируется под исходным именем
                    if (s == null && all.Count > 0)
                    {
                        if (how == "mapped" && !string.IsNullOrEmpty(m?.TargetType)) s = null;
                        else if (how == "mapped") s = all[0];
                        else { s = (FamilySymbol)all[0].Duplicate(type); _pw.Apply(s, t.Params); }
                    }
                    else if (s != null && how == "native") _pw.Apply(s, t.Params);
                }
                // A symbol must be active before instances of it can be placed.
                if (s != null && !s.IsActive) s.Activate();
            }
            catch (Exception e) { Log.Warn("Типоразмер «" + t.FamilyName + " : " + t.TypeName + "»: " + e.Message); s = null; }
            _symbols[t.Id] = s;
            _symbolStatus[t.Id] = s == null ? "missing" : how;
            return s;
        }

        private Family FindFamily(string name)
        {
            // The name match is exact and case-sensitive, and the first family found wins.
            return new FilteredElementCollector(_doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == name);
        }

        private ElementId CreateInstance(RDG.InstanceData d)
        {
            FamilySymbol sym;
            // A missing, null or no-longer-valid symbol returns null, sending the instance to the
            // fallback.
            if (!_symbols.TryGetValue(d.TypeId, out sym) || sym == null || !sym.IsValidObject) return null;
            var st = (StructuralType)d.StructuralType;
            Level level = Lvl(d.LevelId);
            // With no mapped level, the level is taken from the point's height through LevelAt.
            if (level == null && d.Point != null) level = LevelAt(d.Point[2]);

            FamilyInstance fi;
            switch (d.Placement)
            {
                case "WallHosted":
                {
                    var wall = _doc.GetElement(Mapped(d.HostId)) as Wall;
                    if (wall == null || level == null) return null;
                    // Wall-hosted instances are always created as non-structural, and they are not
                    // rotated because the host wall sets their orientation.
                    fi = _doc.Create.NewFamilyInstance(Geo.X(d.Point), sym, wall, level, StructuralType.NonStructural);
                    break;
                }
                case "Point":
                {
                    if (level == null) return null;
                    fi = _doc.Create.NewFamilyInstance(Geo.X(d.Point), sym, level, st);
                    // Only point-placed instances are rotated to the source orientation.
                    Rotate(fi, d);
                    break;
                }
                case "Curve":
                {
                    if (level == null) return null;
                    fi = _doc.Create.NewFamilyInstance(Geo.FromData(d.Curve), sym, level, st);
                    break;
                }
                default: return null;
            }
            _pw.Apply(fi, d.Params);
            // Facing and hand are flipped only where the family allows it and the state differs.
            // Mirroring itself is not reproduced, which is why the mirrored note exists.
            if (fi.CanFlipFacing && fi.FacingFlipped != d.FacingFlipped) fi.flipFacing();
            if (fi.CanFlipHand && fi.HandFlipped != d.HandFlipped) fi.flipHand();
            _map[d.Id] = fi.Id;
            return fi.Id;
        }

        private void Rotate(FamilyInstance fi, RDG.InstanceData d)
        {
            if (d.BasisX == null) return;
            // Regenerating first makes GetTransform reflect the newly placed instance.
            _doc.Regenerate();
            XYZ cur = fi.GetTransform().BasisX;
            // Angle in the XY plane from the current X axis to the source X axis. Example: a
            // source basis of (0,1) and a current basis of (1,0) give π/2, a quarter turn about
            // the vertical axis through the insertion point.
            double a = Math.Atan2(d.BasisX[1], d.BasisX[0]) - Math.Atan2(cur.Y, cur.X);
            if (Math.Abs(a) < 1e-7) return;
            var p = Geo.X(d.Point);
            ElementTransformUtils.RotateElement(_doc, fi.Id, Line.CreateBound(p, p + XYZ.BasisZ), a);
        }

        /// <summary>Проём под перенесённый DirectShape в хосте-стене.</summary>
        private void CutHostForShape(RDG.InstanceData d)
        {
            try
            {
                var w = _doc.GetElement(Mapped(d.HostId)) as Wall;
                if (w == null) return;
                // Only walls on a straight location line are cut; other walls are skipped.
                var lc = w.Location as LocationCurve; if (lc == null) return;
                var line = lc.Curve as Line; if (line == null) return;
                var mesh = _mr.Get(d.Mesh); if (mesh == null) return;
                var o = line.GetEndPoint(0); var dir = line.Direction;
                double t0 = double.MaxValue, t1 = double.MinValue, z0 = double.MaxValue, z1 = double.MinValue;
                // The mesh stores three coordinates per vertex. Each vertex is projected onto the
                // wall line to get its extent along the wall, and its height range is tracked too.
                for (int i = 0; i < mesh.Vertices.Count / 3; i++)
                {
                    var v = Geo.Vertex(mesh, i);
                    double t = (v - o).DotProduct(dir);
                    t0 = Math.Min(t0, t); t1 = Math.Max(t1, t);
                    z0 = Math.Min(z0, v.Z); z1 = Math.Max(z1, v.Z);
                }
                // Example: a wall starting at (0,0,0) along X, with mesh x from 2 to 3 and z from
                // 1 to 3, gets an opening from (2,0,1) to (3,0,3).
                var p0 = o + dir * t0; var p1 = o + dir * t1;
                _doc.Create.NewOpening(w, new XYZ(p0.X, p0.Y, z0), new XYZ(p1.X, p1.Y, z1));
            }
            catch (Exception e) { Log.Warn("Проём под DirectShape " + d.Id + ": " + e.Message); }
        }

        // ---------- помещения ----------

        private void ImportRooms()
        {
            // Separators are created before rooms so that the rooms are bounded by them. They are
            // grouped per source level and need that level's plan view.
            Tx("Разделители помещений", () =>
            {
                foreach (var g in _md.RoomSeparators.GroupBy(r => r.LevelId))
                {
                    var lv = Lvl(g.Key);
                    ViewPlan vp;
                    if (lv == null || !_plans.TryGetValue(g.Key, out vp)) continue;
                    try
                    {
                        var plane = SketchPlane.Create(_doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, lv.Elevation)));
                        var arr = new CurveArray();
                        // A bad separator curve is skipped alone; the rest of the level's
                        // separators are still created.
                        foreach (var s in g) { try { arr.Append(Geo.FromData(s.Curve, lv.Elevation)); } catch { } }
                        _doc.Create.NewRoomBoundaryLines(plane, arr, vp);
                    }
                    catch (Exception e) { Log.Warn("Разделители на уровне «" + lv.Name + "»: " + e.Message); }
                }
            });
            var row = _res.Row("Помещения");
            var failed = Batch("Помещения", _md.Rooms, CreateRoom, 70, 75);
            row.Native = _md.Rooms.Count - failed.Count;
            row.Failed = failed.Count;
        }

        /// <summary>Прочие элементы переносятся как DirectShape, если это разрешено заданием.</summary>
        private void ImportShapes()
        {
            var row = _res.Row("Прочие элементы (DirectShape)");
            // With DirectShape disabled, every other element is counted as Skipped and nothing is
            // created.
            if (!_job.UseDirectShape) { row.Skipped = _md.Shapes.Count; return; }
            var failed = Batch("Прочие элементы", _md.Shapes, s => CreateShape(s, s.Category, s.Name, s.TypeName, s.TypeParams), 75, 96);
            row.Shape = _md.Shapes.Count - failed.Count;
            row.Failed = failed.Count;
        }

        /// <summary>Запасной перенос неудавшихся элементов как DirectShape. Возвращает число перенесённых.</summary>
        private int FallbackShapes<T>(string group, List<T> failed, RDG.StatRow row) where T : RDG.ElementBase
        {
            if (failed.Count == 0) return 0;
            // With DirectShape disabled, the failed items count as Failed and none are rebuilt.
            if (!_job.UseDirectShape) { row.Failed += failed.Count; return 0; }
            // No name or type is given, so these shapes get no DirectShapeType. Passing 0 and 0
            // makes every progress report from this batch 0.
            var lost = Batch(group + " (DirectShape)", failed, d => CreateShape(d, d.Category, null, null, null), 0, 0);
            row.Failed += lost.Count;
            return failed.Count - lost.Count;
        }

        /// <summary>Категория для DirectShape: исходная, если целевая версия её принимает, иначе Generic Model.</summary>
        private ElementId CategoryFor(string bicName)
        {
            // The category name is parsed as a BuiltInCategory; names that do not parse or that
            // DirectShape rejects fall back to Generic Model.
            if (bicName != null && Enum.TryParse<BuiltInCategory>(bicName, out var bic))
            {
                var id = new ElementId(bic);
                try { if (DirectShape.IsValidCategoryId(id, _doc)) return id; } catch { }
            }
            return new ElementId(BuiltInCategory.OST_GenericModel);
        }

        private ElementId CreateShape(RDG.ElementBase d, string category, string name, string typeName, List<RDG.ParamValue> typeParams)
        {
            var m = _mr.Get(d.Mesh);
            // An element with no mesh, or an empty one, returns null and counts as lost.
            if (m == null || m.IsEmpty) return null;
            var catId = CategoryFor(category);
            // сначала с допуском в сто раз меньше обычного, затем с обычным
            var geo = BuildGeometry(m, _app.ShortCurveTolerance * 0.01) ?? BuildGeometry(m, _app.ShortCurveTolerance);
            if (geo == null || geo.Count == 0) return null;
            var ds = DirectShape.CreateElement(_doc, catId);
            ds.ApplicationId = AppId;
            // Uses the source UniqueId, or the numeric source id when there is none.
            ds.ApplicationDataId = d.UniqueId ?? d.Id.ToString();
            ds.SetShape(geo);
            if (!string.IsNullOrEmpty(name)) { try { ds.SetName(name); } catch { } }
            if (!string.IsNullOrEmpty(typeName))
            {
                var key = Compat.Val(catId) + "|" + typeName;
                ElementId typeId;
                if (!_shapeTypes.TryGetValue(key, out typeId))
                {
                    try
                    {
                        var dt = DirectShapeType.Create(_doc, typeName, catId);
                        _pw.Apply(dt, typeParams);
                        typeId = dt.Id;
                    }
                    catch { typeId = ElementId.InvalidElementId; }
                    // The result is cached even when it is invalid, so every shape with this
                    // category and type name shares the outcome.
                    _shapeTypes[key] = typeId;
                }
                if (Compat.IsValid(typeId)) { try { ds.SetTypeId(typeId); } catch { } }
            }
            _pw.Apply(ds, d.Params);
            _map[d.Id] = ds.Id;
            return ds.Id;
        }

        private IList<GeometryObject> BuildGeometry(RDG.MeshData m, double minEdge)
        {
            try
            {
                var b = new TessellatedShapeBuilder();
                // The false argument means the face set is not required to be closed.
                b.OpenConnectedFaceSet(false);
                int n = 0;
                for (int i = 0; i < m.TriangleCount; i++)
                {
                    var p0 = Geo.Vertex(m, m.Triangles[i * 3]); var p1 = Geo.Vertex(m, m.Triangles[i * 3 + 1]); var p2 = Geo.Vertex(m, m.Triangles[i * 3 + 2]);
                    // Triangles with any edge shorter than minEdge are skipped.
                    if (p0.DistanceTo(p1) < minEdge || p1.DistanceTo(p2) < minEdge || p2.DistanceTo(p0) < minEdge) continue;
                    // Triangles of near-zero area are skipped, since their cross product length is
                    // below 1e-10.
                    if ((p1 - p0).CrossProduct(p2 - p0).GetLength() < 1e-10) continue;
                    int mi = m.TriMaterials[i];
                    // The triangle's material index points into _matIds. A negative or
                    // out-of-range index, or a null slot, gives the face no material.
                    var mat = mi >= 0 && mi < _matIds.Length && _matIds[mi] != null ? _matIds[mi] : ElementId.InvalidElementId;
                    b.AddFace(new TessellatedFace(new List<XYZ> { p0, p1, p2 }, mat));
                    n++;
                }
                b.CloseConnectedFaceSet();
                if (n == 0) return null;
                // Fewer than 20000 faces ask for a solid, more ask for a mesh; Salvage makes the
                // builder fall back instead of failing outright.
                b.Target = n < 20000 ? TessellatedShapeBuilderTarget.Solid : TessellatedShapeBuilderTarget.Mesh;
                b.Fallback = TessellatedShapeBuilderFallback.Salvage;
                b.Build();
                return b.GetBuildResult().GetGeometricalObjects();
            }
            catch (Exception e) { Log.Warn("Геометрия DirectShape: " + e.Message); return null; }
        }

        private ElementId CreateRoom(RDG.RoomData d)
        {
            var lv = Lvl(d.LevelId);
            if (lv == null) return null;
            // The room is placed at the source point's X and Y on its level.
            var r = _doc.Create.NewRoom(lv, new UV(d.Point[0], d.Point[1]));
            if (d.Name != null) r.get_Parameter(BuiltInParameter.ROOM_NAME)?.Set(d.Name);
            if (d.Number != null) r.Number = d.Number;
            var ul = Lvl(d.UpperLimitId);
            // The upper limit is changed only when the source upper level was created, but both
            // offsets are always written.
            if (ul != null) r.UpperLimit = ul;
            r.LimitOffset = d.LimitOffset;
            r.BaseOffset = d.BaseOffset;
            _pw.Apply(r, d.Params);
            _map[d.Id] = r.Id;
            return r.Id;
        }
    }
}
