/*
 * Builds, in one transaction, a Revit 2024 project holding levels, a line and an arc grid,
 * layered, curtain, stacked and profile walls, a floor with a hole, a wall opening and a shaft,
 * hosted, point and curve family instances, rooms, a room separator, a DirectShape and shared,
 * project and material parameters, then saves it as an .rvt. Rfa writes family files as plain text
 * lines, and Symbol loads and activates them. Box supplies closed tessellated solids used as wall,
 * family and DirectShape geometry. The public names and SharedGuid let WorkerTests find the same
 * parameters after extraction and placement.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

namespace RevitDowngrader.Tests
{
    /// <summary>Исходная модель Revit 2024, построенная через заглушку RevitAPI.</summary>
    internal static class SourceModel
    {
        /// <summary>
        /// WorkerTests looks these names up in the extracted data and in the placed 2022 document,
        /// so renaming one here breaks those assertions.
        /// </summary>
        public const string SharedParam = "Огнестойкость", ProjectParam = "Марка_проекта", MaterialParam = "Материал_отделки";
        /// <summary>
        /// Fixed so tests can compare the extracted Guid string and read the placed wall's value
        /// through get_Parameter(SharedGuid).
        /// </summary>
        public static readonly Guid SharedGuid = new Guid("2f1b7c1e-54a4-4c1d-9b3e-7d0a1c2e3f40");

        /// <summary>
        /// Writes dir\family.rfa as text: the first line is the category, the second the placement,
        /// then one line per type name; the directory is created first so nested library folders
        /// work.
        /// </summary>
        public static void Rfa(string dir, string family, string category, string placement, params string[] types)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllLines(Path.Combine(dir, family + ".rfa"), new[] { category, placement }.Concat(types));
        }

        /// <summary>Ящик из 12 треугольников.</summary>
        public static Solid Box(double x0, double y0, double z0, double x1, double y1, double z1, ElementId material = null)
        {
            var b = new TessellatedShapeBuilder();
            b.OpenConnectedFaceSet(true);
            // Corner index bits pick each coordinate: bit 0 picks x, bit 1 picks y, bit 2 picks z,
            // so 5 (binary 101) gives (x1, y0, z1).
            XYZ P(int i) => new XYZ((i & 1) == 0 ? x0 : x1, (i & 2) == 0 ? y0 : y1, (i & 4) == 0 ? z0 : z1);
            // Six quads from those corners: bottom z0, top z1, the y0 side, the y1 side, the x0
            // side, the x1 side.
            foreach (int[] f in new[] { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 } })
                b.AddFace(new TessellatedFace(f.Select(P).ToList(), material ?? ElementId.InvalidElementId));
            b.CloseConnectedFaceSet();
            // The target is a solid, so the first built object can be cast to Solid below.
            b.Target = TessellatedShapeBuilderTarget.Solid;
            b.Build();
            return (Solid)b.GetBuildResult().GetGeometricalObjects()[0];
        }

        private static Line L(double x0, double y0, double z0, double x1, double y1, double z1) => Line.CreateBound(new XYZ(x0, y0, z0), new XYZ(x1, y1, z1));

        /// <summary>
        /// Writes a one-type family file, loads it, takes its first symbol and activates it before
        /// any instance is placed.
        /// </summary>
        private static FamilySymbol Symbol(Document doc, string dir, string family, string category, string placement, string type)
        {
            Rfa(dir, family, category, placement, type);
            doc.LoadFamily(Path.Combine(dir, family + ".rfa"), out Family fam);
            var s = (FamilySymbol)doc.GetElement(fam.GetFamilySymbolIds().First());
            s.Activate();
            return s;
        }

        /// <summary>Модель из всего, что переносит модуль; сохраняется как dir\name.rvt.</summary>
        public static string Build(string dir, string name = "house")
        {
            // The source side uses the 2024 application; WorkerTests reopens outputs with a 2022
            // one.
            var app = new Application("2024");
            Document doc = app.NewProjectDocument(UnitSystem.Metric);
            string fam = Path.Combine(dir, "families");
            using (var t = new Transaction(doc, "модель"))
            {
                t.Start();
                // The existing first level becomes the base of every element; the second level at
                // elevation 10 is the top for wall 0, the beam and the shaft.
                var l1 = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().First();
                l1.Name = "Этаж 1";
                var l2 = Level.Create(doc, 10);
                l2.Name = "Этаж 2";
                Grid.Create(doc, L(0, -5, 0, 0, 35, 0)).Name = "А";
                // Start (50,0), end (0,50) and the point (35.355,35.355), about 50·cos 45°, give a
                // quarter circle of radius 50 around the origin.
                Grid.Create(doc, Arc.Create(new XYZ(50, 0, 0), new XYZ(0, 50, 0), new XYZ(35.355, 35.355, 0))).Name = "1";

                ElementId brick = Material.Create(doc, "Кирпич"), wool = Material.Create(doc, "Утеплитель");
                ((Material)doc.GetElement(brick)).Color = new Color(200, 80, 60);
                var types = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().ToList();
                // The layered type is a copy of the first basic wall type, so the template's own
                // types stay untouched.
                var outer = (WallType)types.First(x => x.Kind == WallKind.Basic).Duplicate("Наружная 380");
                // Layers are 0.4 structure, 0.3 insulation and 0.05 finish, 0.75 in total; brick
                // appears twice, so extraction lists materials Кирпич, Утеплитель, Кирпич.
                var cs = CompoundStructure.CreateSimpleCompoundStructure(new[]
                {
                    new CompoundStructureLayer(0.4, MaterialFunctionAssignment.Structure, brick),
                    new CompoundStructureLayer(0.3, MaterialFunctionAssignment.Insulation, wool),
                    new CompoundStructureLayer(0.05, MaterialFunctionAssignment.Finish1, brick),
                });
                // One exterior shell layer and none interior, extracted as (1, 0).
                cs.SetNumberOfShellLayers(ShellLayerType.Exterior, 1);
                outer.SetCompoundStructure(cs);
                // Four walls around a 40 by 30 rectangle at height 10; only the third wall (i ==
                // 2) is flipped and only the first (i == 0) is structural, which both tests
                // assert.
                var walls = new[] { L(0, 0, 0, 40, 0, 0), L(40, 0, 0, 40, 30, 0), L(40, 30, 0, 0, 30, 0), L(0, 30, 0, 0, 0, 0) }
                    .Select((c, i) => Wall.Create(doc, c, outer.Id, l1.Id, 10, 0, i == 2, i == 0)).ToArray();
                // Ties wall 0's top to level 2, so its height comes from that level rather than a
                // stored user height.
                walls[0].get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(l2.Id);
                Wall.Create(doc, L(50, 0, 0, 60, 0, 0), types.First(x => x.Kind == WallKind.Curtain).Id, l1.Id, 10, 0, false, false);
                // Copies the layered type and switches its kind to Stacked for the stacked wall at
                // x 70 to 80.
                var stacked = (WallType)outer.Duplicate("Составная");
                stacked.Kind = WallKind.Stacked;
                Wall.Create(doc, L(70, 0, 0, 80, 0, 0), stacked.Id, l1.Id, 10, 0, false, false);
                // Two 5-high member walls on the same line at offsets 0 and 5, flagged as stacked
                // members with box geometry; extraction reports them as shapes.
                for (int i = 0; i < 2; i++)
                {
                    var m = Wall.Create(doc, L(70, 0, 0, 80, 0, 0), outer.Id, l1.Id, 5, 5 * i, false, false);
                    m.IsStackedWallMember = true;
                    m.SetGeometry(Box(70, -0.2, 5 * i, 80, 0.2, 5 * i + 5, brick));
                }
                // A profile wall drawn in the vertical plane y = 50 from four curves, 10 wide and
                // 8 high.
                Wall.Create(doc, new Curve[] { L(0, 50, 0, 10, 50, 0), L(10, 50, 0, 10, 50, 8), L(10, 50, 8, 0, 50, 8), L(0, 50, 8, 0, 50, 0) }, outer.Id, l1.Id, false);

                // Each row is x0, y0, x1, y1: an outer 40 by 30 loop and an inner 10..15 square
                // that becomes the floor's hole.
                var loops = new[] { new[] { 0.0, 0, 40, 30 }, new[] { 10.0, 10, 15, 15 } }.Select(r => CurveLoop.Create(new Curve[]
                    { L(r[0], r[1], 0, r[2], r[1], 0), L(r[2], r[1], 0, r[2], r[3], 0), L(r[2], r[3], 0, r[0], r[3], 0), L(r[0], r[3], 0, r[0], r[1], 0) })).ToList();
                var floorType = new FilteredElementCollector(doc).OfClass(typeof(FloorType)).Cast<FloorType>().First(x => !x.IsFoundationSlab);
                var floor = Floor.Create(doc, loops, floorType.Id, l1.Id);
                // Wall opening in walls[1] (x = 40), spanning y 5 to 8 and z 1 to 6.
                doc.Create.NewOpening(walls[1], new XYZ(40, 5, 1), new XYZ(40, 8, 6));
                // The shaft reuses the inner loop's curves and spans level 1 to level 2, matching
                // the floor hole.
                var shaft = new CurveArray();
                foreach (Curve c in loops[1]) shaft.Append(c);
                doc.Create.NewOpening(l1, l2, shaft);

                var door = Symbol(doc, fam, "Дверь_Однопольная_Пример", "OST_Doors", "OneLevelBasedHosted", "900x2100");
                door.SetGeometry(Box(-1.5, -0.2, 0, 1.5, 0.2, 7));
                // flipFacing makes the door extract with FacingFlipped true.
                doc.Create.NewFamilyInstance(new XYZ(10, 0, 0), door, walls[0], l1, StructuralType.NonStructural).flipFacing();
                var window = Symbol(doc, fam, "Окно_ПВХ", "OST_Windows", "OneLevelBasedHosted", "1500x1500");
                window.SetGeometry(Box(-2.5, -0.2, 3, 2.5, 0.2, 8));
                doc.Create.NewFamilyInstance(new XYZ(0, 15, 0), window, walls[3], l1, StructuralType.NonStructural);
                var table = doc.Create.NewFamilyInstance(new XYZ(20, 15, 0), Symbol(doc, fam, "Стол", "OST_Furniture", "OneLevelBased", "Стол 1200"), l1, StructuralType.NonStructural);
                // A 90° turn about the vertical axis through the table's point turns BasisX from
                // (1,0,0) into (0,1,0).
                ElementTransformUtils.RotateElement(doc, table.Id, L(20, 15, 0, 20, 15, 1), Math.PI / 2);
                doc.Create.NewFamilyInstance(L(0, 0, 10, 40, 0, 10), Symbol(doc, fam, "Балка", "OST_StructuralFraming", "CurveBased", "Балка 200"), l2, StructuralType.Beam)
                    .SetGeometry(Box(0, -0.3, 9, 40, 0.3, 10));
                var canopy = Symbol(doc, fam, "Козырёк", "OST_GenericModel", "OneLevelBased", "Козырёк");
                // Marking the family in-place makes extraction treat the canopy as a shape.
                canopy.Family.IsInPlace = true;
                doc.Create.NewFamilyInstance(new XYZ(5, -2, 8), canopy, l1, StructuralType.NonStructural).SetGeometry(Box(0, -4, 8, 10, 0, 8.5));

                var room = doc.Create.NewRoom(l1, new UV(20, 15));
                room.get_Parameter(BuiltInParameter.ROOM_NAME).Set("Гостиная");
                room.Number = "101";
                // The second room is unplaced at once, so extraction skips it and reports one
                // skipped room.
                doc.Create.NewRoom(l1, new UV(5, 5)).Unplace();
                var plan = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().First();
                var sep = new CurveArray();
                sep.Append(L(20, 0, 0, 20, 30, 0));
                // A single separator along x = 20 on the z = 0 plane, drawn in the first plan
                // view.
                doc.Create.NewRoomBoundaryLines(SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero)), sep, plan);
                // The generic-model DirectShape holds one box fully in insulation, later extracted
                // as Shapes[3].
                var ds = DirectShape.CreateElement(doc, new ElementId(BuiltInCategory.OST_GenericModel));
                ds.SetShape(new GeometryObject[] { Box(60, 20, 0, 62, 22, 3, wool) });

                CategorySet Cats(params BuiltInCategory[] bics)
                {
                    var set = app.Create.NewCategorySet();
                    foreach (var b in bics) set.Insert(doc.Settings.Categories.get_Item(b));
                    return set;
                }
                // The shared parameter file is written empty before it is opened, so the group and
                // definition below are the only ones in it.
                app.SharedParametersFilename = Path.Combine(dir, "shared.txt");
                File.WriteAllText(app.SharedParametersFilename, "");
                var shared = app.OpenSharedParameterFile().Groups.Create("Модель").Definitions.Create(
                    new ExternalDefinitionCreationOptions(SharedParam, new ForgeTypeId("autodesk.spec:spec.string-2.0.0")) { GUID = SharedGuid });
                // The shared text parameter is bound per instance to walls; the project parameter
                // is bound per type to walls, and the material parameter per instance to floors.
                doc.ParameterBindings.Insert(shared, app.Create.NewInstanceBinding(Cats(BuiltInCategory.OST_Walls)));
                var project = new InternalDefinition(ProjectParam, new ForgeTypeId("autodesk.spec:spec.string-2.0.0"));
                doc.ParameterBindings.Insert(project, app.Create.NewTypeBinding(Cats(BuiltInCategory.OST_Walls)));
                var finish = new InternalDefinition(MaterialParam, new ForgeTypeId("autodesk.spec.aec:material-1.0.0"));
                doc.ParameterBindings.Insert(finish, app.Create.NewInstanceBinding(Cats(BuiltInCategory.OST_Floors)));
                // The shared value goes on wall 0, the project value on the layered type, and the
                // material value on the floor as brick's id.
                walls[0].get_Parameter(SharedGuid).Set("REI 60");
                outer.LookupParameter(ProjectParam).Set("НС-1");
                floor.LookupParameter(MaterialParam).Set(brick);
                t.Commit();
            }
            string path = Path.Combine(dir, name + ".rvt");
            // Saved after the commit, so the file contains every element above.
            doc.SaveAs(path, new SaveAsOptions());
            return path;
        }
    }
}
