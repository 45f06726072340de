/*
 * Runs the downgrader's worker inside the Revit executables from TestEnv: one 2024 extraction of
 * SourceModel shared through the class fixture, then 2022 placements into a blank project or a
 * template. The tests check the written model.json and meshes.bin, reopen the output with a 2022
 * application, and read the per-category rows and notes of JobResult. Each run takes a job
 * description and a home directory, and the home keeps state between runs: the trial test shows a
 * second distinct project is refused in the same home but accepted in a fresh one. Place derives
 * log and result paths from the output path and lets callers override fields through a callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using RevitDowngrader.Shared;
using Xunit;

namespace RevitDowngrader.Tests
{
    /// <summary>Задания модуля через Revit.exe заглушки: манифест в Addins, задание в RVTDG_JOB, свой HOME.</summary>
    public class WorkerTests : IClassFixture<WorkerTests.Extracted>
    {
        /// <summary>Исходная модель 2024 и её выгрузка — общие для тестов класса.</summary>
        public class Extracted
        {
            /// <summary>
            /// Field initializers run before the constructor body, so Dir already exists when
            /// Source is built into it.
            /// </summary>
            public readonly string Dir = TestEnv.NewDir(), Home = TestEnv.NewDir(), Source, Data;
            public readonly JobResult Result;
            public Extracted()
            {
                Source = SourceModel.Build(Dir);
                Data = Path.Combine(Dir, "data");
                // A failed extraction does not throw here; each test asserts Result.Success itself
                // and gets Result.Error as the message.
                Result = TestEnv.RunRevit(TestEnv.RevitExe(2024), new JobData { Mode = "extract", SourcePath = Source, DataDir = Data }, Home);
            }
        }

        private readonly Extracted _x;
        /// <summary>
        /// xUnit hands every test the same Extracted instance, so the 2024 extraction runs once per
        /// class.
        /// </summary>
        public WorkerTests(Extracted x) { _x = x; }

        private JobResult Place(string output, string home, string data = null, Action<JobData> set = null)
        {
            // Log and result files sit beside the output; data defaults to the fixture's
            // extraction.
            var job = new JobData { Mode = "place", DataDir = data ?? _x.Data, OutputPath = output, LogPath = output + ".log", ResultPath = output + ".json" };
            // Runs after the defaults, so callers may replace any of them, including DataDir.
            set?.Invoke(job);
            return TestEnv.RunRevit(TestEnv.RevitExe(2022), job, home);
        }

        private static Document Open(string path) =>
            new Application("2022").OpenDocumentFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(path), new OpenOptions());

        /// <summary>
        /// Keeps collector order; tests index walls and instances by position.
        /// </summary>
        private static List<T> All<T>(Document doc) => new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();

        [Fact]
        public void Extract_WritesElementsReferencesParametersAndMeshes()
        {
            Assert.True(_x.Result.Success, _x.Result.Error);
            var md = Json.Load<ModelData>(Path.Combine(_x.Data, "model.json"));
            Assert.Equal(new[] { "Этаж 1", "Этаж 2" }, md.Levels.Select(l => l.Name));
            Assert.Equal(new[] { "Line", "Arc" }, md.Grids.Select(g => g.Curve.Kind));
            var outer = md.WallTypes.Single(t => t.Name == "Наружная 380");
            Assert.Equal(new[] { "Кирпич", "Утеплитель", "Кирпич" }, outer.Layers.Select(l => l.Material));
            Assert.Equal((1, 0), (outer.ExteriorShell, outer.InteriorShell));
            Assert.Contains(md.WallTypes, t => t.Kind == "Curtain");

            // Six walls are extracted; the profile wall is the only one with a Profile.
            Assert.Equal(6, md.Walls.Count);
            WallData w0 = md.Walls[0];
            // Type, base level, level-2 top and structural flag all come from wall 0's creation in
            // SourceModel.
            Assert.Equal((outer.Id, md.Levels[0].Id, md.Levels[1].Id, true), (w0.TypeId, w0.LevelId, w0.TopLevelId, w0.Structural));
            Assert.True(md.Walls[2].Flipped);
            Assert.Equal(4, md.Walls.Single(w => w.Profile != null).Profile.Count);
            Assert.Equal(2, md.Floors.Single().Loops.Count);
            // Order follows creation: the wall opening in walls[1], then the shaft from level 1 to
            // level 2.
            Assert.Equal(new[] { "Wall", "Shaft" }, md.Openings.Select(o => o.Kind));
            Assert.Equal(md.Walls[1].Id, md.Openings[0].HostId);
            Assert.Equal((md.Levels[0].Id, md.Levels[1].Id), (md.Openings[1].BaseLevelId, md.Openings[1].TopLevelId));

            // Door and window are wall-hosted, the table is point-based, the beam is curve-based;
            // the in-place canopy is absent because it is extracted as a shape.
            Assert.Equal(new[] { "WallHosted", "WallHosted", "Point", "Curve" }, md.Instances.Select(i => i.Placement));
            Assert.Equal((w0.Id, true), (md.Instances[0].HostId, md.Instances[0].FacingFlipped));
            // The table's 90° turn gives BasisX (0,1,0); the Y component is compared to 6 decimal
            // places.
            Assert.Equal(1, md.Instances[2].BasisX[1], 6);
            Assert.Equal(md.Instances.Select(i => i.TypeId), md.FamilyTypes.Select(t => t.Id));
            // Two stacked members, the in-place canopy and the generic-model DirectShape, in that
            // order.
            Assert.Equal(new[] { "часть составной стены", "часть составной стены", "семейство на месте", "категория без нативного переноса" },
                md.Shapes.Select(s => s.Reason));
            var room = md.Rooms.Single();
            Assert.Equal(("Гостиная", "101", md.Levels[0].Id), (room.Name, room.Number, room.LevelId));
            // The unplaced room is left out of Rooms and counted in the export warnings.
            Assert.Contains("Неразмещённых помещений пропущено: 1", md.ExportWarnings);
            Assert.Equal(md.Levels[0].Id, md.RoomSeparators.Single().LevelId);

            var shared = md.ParamDefs.Single(d => d.WasShared);
            Assert.Equal((SourceModel.SharedGuid.ToString(), true, "OST_Walls"), (shared.Guid, shared.IsInstance, shared.Categories.Single()));
            Assert.False(md.ParamDefs.Single(d => d.Name == SourceModel.ProjectParam).IsInstance);
            Assert.Contains(w0.Params, p => p.Guid == shared.Guid && p.S == "REI 60");
            Assert.Contains(w0.Params, p => p.BuiltIn == "WALL_BASE_CONSTRAINT" && p.RefKind == "Level" && p.RefName == "Этаж 1");
            Assert.Contains(w0.Params, p => p.BuiltIn == "PHASE_CREATED" && p.RefKind == "Phase");
            Assert.DoesNotContain(w0.Params, p => p.BuiltIn == "WALL_USER_HEIGHT_PARAM");      // вычисляется по верхнему уровню
            Assert.Contains(outer.Params, p => p.Name == SourceModel.ProjectParam && p.S == "НС-1");
            Assert.Contains(md.Floors[0].Params, p => p.Name == SourceModel.MaterialParam && p.RefKind == "Material" && p.RefName == "Кирпич");

            using (var mr = new MeshReader(Path.Combine(_x.Data, "meshes.bin")))
            {
                // Instances whose Mesh is negative have no mesh, so the file holds one mesh per
                // meshed instance plus one per shape.
                Assert.Equal(md.Instances.Count(i => i.Mesh >= 0) + md.Shapes.Count, mr.Count);
                // Shapes[3] is the DirectShape box: six quads give 12 triangles, each mapped to
                // the insulation material.
                MeshData ds = mr.Get(md.Shapes[3].Mesh);
                Assert.Equal(12, ds.TriangleCount);
                Assert.All(ds.TriMaterials, m => Assert.Equal("Утеплитель", md.Materials[m].Name));
            }
            // Levels and grids are native two each; the walls row reports the two stacked members
            // as shapes.
            Assert.Equal((2, 2, 2), (_x.Result.Row("Уровни").Native, _x.Result.Row("Оси").Native, _x.Result.Row("Стены").Shape));
        }

        [Fact]
        public void Place_IntoABlankProjectWithLibraryAndMapping()
        {
            string dir = TestEnv.NewDir(), lib = Path.Combine(dir, "lib"), map = Path.Combine(dir, "map.json"), output = Path.Combine(dir, "house_R2022.rvt");
            // The library door family holds both types, so the door's 900x2100 type can be kept
            // under the new family.
            SourceModel.Rfa(lib, "М_Дверь_Однопольная", "OST_Doors", "OneLevelBasedHosted", "800x2000", "900x2100");
            SourceModel.Rfa(lib, "М_Окно_Одностворчатое", "OST_Windows", "OneLevelBasedHosted", "1200 x 1200 мм");
            SourceModel.Rfa(Path.Combine(lib, "мебель"), "Стол", "OST_Furniture", "OneLevelBased", "Стол 900");
            // Как пишет образец окна; третья запись для двери не действует — побеждает первая.
            Json.Save(map, new List<FamilyMapEntry>
            {
                new FamilyMapEntry { SourceFamily = "Дверь_Однопольная_Пример", SourceType = "*", TargetFamily = "М_Дверь_Однопольная", TargetType = "" },
                new FamilyMapEntry { SourceFamily = "Окно_ПВХ", SourceType = "1500x1500", TargetFamily = "М_Окно_Одностворчатое", TargetType = "1500 x 1500 мм" },
                new FamilyMapEntry { SourceFamily = "Дверь_Однопольная_Пример", SourceType = "900x2100", TargetFamily = "Нет_такого" },
            });
            // Library, mapping file and DirectShape fallback are switched on together.
            JobResult r = Place(output, _x.Home, set: j => { j.FamilyLibrary = lib; j.MappingPath = map; j.UseDirectShape = true; });
            Assert.True(r.Success, r.Error);

            Document doc = Open(output);
            Assert.Equal(UnitSystem.Metric, doc.DisplayUnitSystem);
            Assert.Equal(new[] { "Этаж 1", "Этаж 2" }, All<Level>(doc).Select(l => l.Name));
            // One plan view per placed level.
            Assert.Equal(new[] { "Этаж 1", "Этаж 2" }, All<ViewPlan>(doc).Select(v => v.GenLevel.Name));
            Assert.Single(All<Grid>(doc), g => g.Curve is Arc);
            var outer = All<WallType>(doc).Single(t => t.Name == "Наружная 380");
            Assert.Equal(new[] { "Кирпич", "Утеплитель", "Кирпич" }, outer.GetCompoundStructure().GetLayers().Select(l => doc.GetElement(l.MaterialId).Name));
            Assert.Equal("НС-1", outer.LookupParameter(SourceModel.ProjectParam).AsString());
            var walls = All<Wall>(doc);
            Assert.Equal(6, walls.Count);
            Assert.Equal("Этаж 2", doc.GetElement(walls[0].get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsElementId()).Name);
            Assert.Equal("REI 60", walls[0].get_Parameter(SourceModel.SharedGuid).AsString());
            Assert.Equal(new[] { false, false, true, false, false, false }, walls.Select(w => w.Flipped));
            var floor = All<Floor>(doc).Single();
            Assert.Equal(2, ((Sketch)doc.GetElement(floor.SketchId)).Profile.Count());
            Assert.Equal("Кирпич", doc.GetElement(floor.LookupParameter(SourceModel.MaterialParam).AsElementId()).Name);

            var inst = All<FamilyInstance>(doc);
            // The mapped door keeps its source type name because the mapping's target type is
            // empty; the table keeps Стол 1200 under family Стол.
            Assert.Equal(new[] { "М_Дверь_Однопольная : 900x2100", "Стол : Стол 1200" }, inst.Select(i => i.Symbol.FamilyName + " : " + i.Symbol.Name));
            Assert.True(inst[0].Host is Wall && inst[0].FacingFlipped);
            Assert.Equal(1, inst[1].GetTransform().BasisX.Y, 6);
            // Окно (тип не найден) и балка (семейства нигде нет) — фигурами; под окно прорезан проём в стене.
            Assert.Equal(6, All<DirectShape>(doc).Count);
            // Two wall openings (the source one in walls[1] and the one cut for the window) and
            // one shaft.
            Assert.Equal(new[] { 2, 1 }, new[] { BuiltInCategory.OST_SWallRectOpening, BuiltInCategory.OST_ShaftOpening }
                .Select(c => new FilteredElementCollector(doc).OfCategory(c).Count()));
            var room = All<Room>(doc).Single();
            Assert.Equal(("Гостиная", "101"), (room.get_Parameter(BuiltInParameter.ROOM_NAME).AsString(), room.Number));
            Assert.Single(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_RoomSeparationLines));
            // The placed document's project information carries an extensible-storage entity whose
            // LicenseId is TRIAL.
            var stamp = doc.ProjectInformation.GetEntity(Schema.Lookup(new Guid("8b0f5d7e-3c1a-4e2b-9f6d-5a7c2e1b4d90")));
            Assert.Equal("TRIAL", stamp.Get<string>("LicenseId"));

            StatRow fam = r.Row("Экземпляры семейств");
            // The four instances split as door mapped, table native, window and beam as shapes.
            Assert.Equal((1, 1, 2, 0), (fam.Native, fam.Mapped, fam.Shape, fam.Failed));
            // Three parameters placed natively: shared, project and material.
            Assert.Equal((6, 2, 4, 3), (r.Row("Стены").Native, r.Row("Проёмы и шахты").Native, r.Row("Прочие элементы (DirectShape)").Shape, r.Row("Параметры").Native));
            Assert.Contains("Семейства не найдены в целевой версии (перенесены как DirectShape): Балка; Окно_ПВХ", r.Notes);
        }

        [Fact]
        public void Place_IntoATemplateWithoutDirectShapes()
        {
            string dir = TestEnv.NewDir(), template = Path.Combine(dir, "шаблон.rte"), output = Path.Combine(dir, "house_R2022.rvt");
            var tapp = new Application("2022");
            // The template is imperial, has its own brick material with colour (1,2,3), an extra
            // level at 100 and a same-named project parameter with a different spec id.
            var tdoc = tapp.NewProjectDocument(UnitSystem.Imperial);
            using (var t = new Transaction(tdoc, "шаблон"))
            {
                t.Start();
                ((Material)tdoc.GetElement(Material.Create(tdoc, "Кирпич"))).Color = new Color(1, 2, 3);
                Level.Create(tdoc, 100).Name = "Старый";
                var cats = tapp.Create.NewCategorySet();
                cats.Insert(tdoc.Settings.Categories.get_Item(BuiltInCategory.OST_Walls));
                tdoc.ParameterBindings.Insert(new InternalDefinition(SourceModel.ProjectParam, new ForgeTypeId("spec:text")), tapp.Create.NewTypeBinding(cats));
                t.Commit();
            }
            tdoc.SaveAs(template, new SaveAsOptions());
            // No library or mapping, and DirectShape fallback off.
            JobResult r = Place(output, _x.Home, set: j => { j.TemplatePath = template; j.UseDirectShape = false; });
            Assert.True(r.Success, r.Error);

            Document doc = Open(output);
            // Units follow the template, and only the source's two levels remain; the template's
            // Старый is not among them.
            Assert.Equal(UnitSystem.Imperial, doc.DisplayUnitSystem);
            Assert.Equal(new[] { "Этаж 1", "Этаж 2" }, All<Level>(doc).Select(l => l.Name));
            // The existing brick keeps the template colour instead of the source's (200,80,60).
            Assert.Equal(1, All<Material>(doc).Single(m => m.Name == "Кирпич").Color.Red);
            Assert.Empty(All<DirectShape>(doc));
            Assert.Empty(All<FamilyInstance>(doc));
            // With the fallback off, all four instances fail and all four other shapes are
            // skipped.
            Assert.Equal((4, 4), (r.Row("Экземпляры семейств").Failed, r.Row("Прочие элементы (DirectShape)").Skipped));
            // Only two of the three parameters are placed; the notes name the project parameter
            // the template already defines.
            Assert.Equal(2, r.Row("Параметры").Native);
            Assert.Contains("Параметры не созданы: " + SourceModel.ProjectParam, r.Notes);
        }

        [Fact]
        public void Trial_RefusesASecondProjectAndAllowsTheFirstAgain()
        {
            string home = TestEnv.NewDir(), dir = TestEnv.NewDir();
            // The first placement in this home succeeds with the fixture's data.
            Assert.True(Place(Path.Combine(dir, "house.rvt"), home).Success);
            string other = SourceModel.Build(dir, "other");
            JobResult Extract(string h, string data) => TestEnv.RunRevit(TestEnv.RevitExe(2024), new JobData { Mode = "extract", SourcePath = other, DataDir = data }, h);

            // Extracting a second project in the same home is refused with a message starting
            // Пробная версия, and no model.json is written.
            JobResult refused = Extract(home, Path.Combine(dir, "refused"));
            Assert.False(refused.Success);
            Assert.StartsWith("Пробная версия", refused.Error);
            Assert.False(File.Exists(Path.Combine(dir, "refused", "model.json")));

            string data = Path.Combine(dir, "other-data");
            // The same project extracts fine in a fresh home, producing data for the next step.
            Assert.True(Extract(TestEnv.NewDir(), data).Success);
            // Placing that second project in the original home is refused too, and no output file
            // appears.
            JobResult placed = Place(Path.Combine(dir, "other_R2022.rvt"), home, data);
            Assert.False(placed.Success);
            Assert.StartsWith("Пробная версия", placed.Error);
            Assert.False(File.Exists(Path.Combine(dir, "other_R2022.rvt")));

            // The first project can still be placed again in the same home.
            Assert.True(Place(Path.Combine(dir, "house2.rvt"), home).Success);
        }
    }
}
