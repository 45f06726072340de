using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace RevitDowngrader.Shared {
    // ---------------------------------------------------------------------------------
    // Промежуточное описание модели: извлекается из исходного файла и воссоздаётся
    // в версии Revit, в которую переводится проект. Ссылки между элементами — числовые Id.
    // ---------------------------------------------------------------------------------

    [DataContract]
    public class ModelData {
        /// <summary>
        /// Elements refer to each other by numeric Id, not by object references. DataContract
        /// deserialization runs no field initializers, so any member missing from the JSON reads as
        /// null or 0 rather than the defaults shown here.
        /// </summary>
        public const int CurrentFormat = 1;

        [DataMember] public string SourceFile;       // имя файла-источника (без пути)
        [DataMember] public string SourceVersion;    // версия Revit-источника
        [DataMember] public string ExportedAt;       // "yyyy-MM-dd"
        /// <summary>
        /// This must stay the same across exports of one project, because the trial check compares
        /// ids by exact string equality.
        /// </summary>
        [DataMember] public string ProjectId;        // стабильный id проекта для пробной версии
        /// <summary>
        /// A JSON file without this member deserializes it as 0, not CurrentFormat.
        /// </summary>
        [DataMember] public int Format = CurrentFormat; // версия формата JSON

        [DataMember] public ProjectData Project = new ProjectData();
        [DataMember] public List<string> Phases = new List<string>();       // фазы проекта по порядку
        [DataMember] public List<MaterialData> Materials = new List<MaterialData>(); // слои compound-конструкций ссылаются на материалы
        [DataMember] public List<ParamDef> ParamDefs = new List<ParamDef>(); // определения параметров
        [DataMember] public List<LevelData> Levels = new List<LevelData>();
        [DataMember] public List<GridData> Grids = new List<GridData>();
        [DataMember] public List<HostTypeData> WallTypes = new List<HostTypeData>();
        [DataMember] public List<HostTypeData> FloorTypes = new List<HostTypeData>();
        [DataMember] public List<WallData> Walls = new List<WallData>();
        [DataMember] public List<FloorData> Floors = new List<FloorData>();
        [DataMember] public List<OpeningData> Openings = new List<OpeningData>();
        [DataMember] public List<FamilyTypeData> FamilyTypes = new List<FamilyTypeData>();
        [DataMember] public List<InstanceData> Instances = new List<InstanceData>();   // экземпляры семейств
        [DataMember] public List<RoomData> Rooms = new List<RoomData>();
        [DataMember] public List<RoomSeparatorData> RoomSeparators = new List<RoomSeparatorData>();
        [DataMember] public List<ShapeData> Shapes = new List<ShapeData>();   // direct shapes: пересобираются из геометрии
        [DataMember] public List<string> ExportWarnings = new List<string>();
    }

    /// <summary>Положение проекта и параметры сведений о проекте.</summary>
    [DataContract]
    public class ProjectData {
        [DataMember] public double EastWest;    // футы
        [DataMember] public double NorthSouth;
        [DataMember] public double Elevation;
        [DataMember] public double Angle;       // рад, угол к истинному северу
        [DataMember] public List<ParamValue> InfoParams = new List<ParamValue>(); // параметры свойств проекта
    }

    /// <summary>Материал: имя, прозрачность и цвет (RGB).</summary>
    [DataContract]
    public class MaterialData {
        [DataMember] public string Name;
        [DataMember] public int Transparency;
        /// <summary>
        /// Mid-grey 128 applies only to objects created in code. A deserialized material without
        /// these members gets 0.
        /// </summary>
        [DataMember] public int R = 128, G = 128, B = 128;
    }

    /// <summary>Определение параметра (общего или проектного).</summary>
    [DataContract]
    public class ParamDef {
        [DataMember] public string Name;
        [DataMember] public string Guid;          // для общих параметров
        [DataMember] public bool WasShared;       // был ли параметр общим
        [DataMember] public string Spec;          // ForgeTypeId.TypeId для SpecType (Revit 2022+)
        [DataMember] public bool IsInstance;      // false = параметр типа
        [DataMember] public List<string> Categories = new List<string>(); // имена категорий привязки
    }

    /// <summary>Значение параметра. <see cref="Storage"/> — тип хранения: E=ElementId, D=Double, I=Integer, S=String, N=None.</summary>
    [DataContract]
    public class ParamValue {
        [DataMember] public string Name;          // для проектных параметров
        [DataMember] public string BuiltIn;       // для встроенных (BuiltInParameter.Name)
        [DataMember] public string Guid;          // для общих
        /// <summary>
        /// Storage selects which of D, I, S or RefKind and RefName carries the value. The other
        /// members keep their defaults.
        /// </summary>
        [DataMember] public string Storage;       // "E","D","I","S","N"
        [DataMember] public double D;
        [DataMember] public int I;
        [DataMember] public string S;
        // Ссылка на элемент (ElementId) по имени: RefKind — вид ссылки, RefName — имя; null — не разыменовано.
        [DataMember] public string RefKind;
        [DataMember] public string RefName;
    }

    /// <summary>
    /// Кривая: Line (P0, P1), Arc (P0, PM, P1), Nurbs (Pts — точки подряд).
    /// </summary>
    [DataContract]
    public class CurveData {
        [DataMember] public string Kind;     // "Line" | "Arc" | "Nurbs" | "Hermite"
        [DataMember] public double[] P0;
        [DataMember] public double[] P1;
        [DataMember] public double[] PM;     // только для Arc
        [DataMember] public double[] Pts;    // только для Nurbs
    }

    // ---- базовая обвязка элемента ----

    [DataContract]
    public class ElementBase {
        /// <summary>
        /// This is the value that TypeId, LevelId, HostId and the other long references in this
        /// model point to.
        /// </summary>
        [DataMember] public long Id;
        [DataMember] public string UniqueId;
        [DataMember] public string Category;     // имя категории
        [DataMember] public List<ParamValue> Params = new List<ParamValue>();
        /// <summary>
        /// -1 means no mesh. MeshWriter.Add returns 0 for the first mesh, so an absent member,
        /// which deserializes as 0, points at that first mesh.
        /// </summary>
        [DataMember] public int Mesh = -1;       // id меша в meshes.bin (геометрия семейств и direct shapes)
    }

    // ---- уровни и сетки ----

    [DataContract]
    public class LevelData : ElementBase {
        [DataMember] public string Name;
        [DataMember] public double Elevation;
    }

    [DataContract]
    public class GridData : ElementBase {     // сетка: имя + линия
        [DataMember] public string Name;
        [DataMember] public CurveData Curve;      // линия сетки
    }

    // ---- типы стен и перекрытий ----

    [DataContract]
    public class LayerData {
        /// <summary>
        /// Stored as the enum's integer value, so the JSON depends on the numbering, not on names.
        /// The same holds for LocationLine and StructuralType.
        /// </summary>
        [DataMember] public int Function;    // MaterialFunctionAssignment
        [DataMember] public double Width;
        [DataMember] public string Material; // имя материала
    }

    [DataContract]
    public class HostTypeData : ElementBase {
        [DataMember] public string Name;
        [DataMember] public string Kind;             // WallKind: "Basic"|"Stacked"|"Core"|"Curtain"|"Unknown"
        [DataMember] public int ExteriorShell;
        [DataMember] public int InteriorShell;
        [DataMember] public List<LayerData> Layers = new List<LayerData>();
    }

    // ---- стены ----

    [DataContract]
    public class WallData : ElementBase {
        [DataMember] public long TypeId;
        [DataMember] public CurveData Curve;        // линия привязки
        /// <summary>
        /// Null when the wall has no profile, since unlike Loops in FloorData this member has no
        /// initializer.
        /// </summary>
        [DataMember] public List<CurveData> Profile; // контур профиля, если задан
        // уровень и смещения
        [DataMember] public long LevelId;
        [DataMember] public double BaseOffset;
        [DataMember] public double TopOffset;
        [DataMember] public double Height;          // высота стены без верхнего уровня
        [DataMember] public bool Flipped;
        [DataMember] public bool Structural;
        [DataMember] public int LocationLine;       // WallLocationLine
        /// <summary>
        /// When this is -1, Height sets the wall height instead of a top level.
        /// </summary>
        [DataMember] public long TopLevelId = -1;   // -1 = без верхнего уровня
        [DataMember] public bool JoinStart = true;
        [DataMember] public bool JoinEnd = true;
    }

    // ---- перекрытия ----

    [DataContract]
    public class FloorData : ElementBase {
        [DataMember] public long TypeId;
        [DataMember] public long LevelId;
        [DataMember] public double Offset;
        [DataMember] public bool Structural;
        /// <summary>
        /// Each inner list is one closed loop of the floor outline.
        /// </summary>
        [DataMember] public List<List<CurveData>> Loops = new List<List<CurveData>>(); // контуры перекрытия
    }

    // ---- проёмы ----

    [DataContract]
    public class OpeningData : ElementBase {
        [DataMember] public string Kind;            // "Wall" | "Shaft"
        [DataMember] public double[] RectMin;
        [DataMember] public double[] RectMax;       // null, если проём задан кривыми
        [DataMember] public List<CurveData> Curves;
        // основа проёма; для шахты — базовый и верхний уровни
        [DataMember] public long HostId = -1;
        [DataMember] public long BaseLevelId = -1;
        [DataMember] public long TopLevelId = -1;
    }

    // ---- типы семейств ----

    [DataContract]
    public class FamilyTypeData : ElementBase {
        [DataMember] public string FamilyName;
        [DataMember] public string TypeName;
    }

    // ---- экземпляры семейств ----

    [DataContract]
    public class InstanceData : ElementBase {
        [DataMember] public long TypeId;
        [DataMember] public string Placement;     // "point" | "oriented" | "based" | "line" | "view"
        [DataMember] public int StructuralType;   // StructuralType как число
        [DataMember] public double[] Point;
        [DataMember] public double[] BasisX;
        [DataMember] public CurveData Curve;      // кривая для экземпляров, размещаемых по линии
        [DataMember] public bool FacingFlipped, HandFlipped, Mirrored;
        /// <summary>
        /// -1 means no host or level. After deserialization, an absent member reads as 0 instead.
        /// </summary>
        [DataMember] public long HostId = -1;
        [DataMember] public long LevelId = -1;
    }

    // ---- помещения и разделители ----

    [DataContract]
    public class RoomData : ElementBase {
        [DataMember] public long LevelId;
        [DataMember] public double[] Point;
        [DataMember] public string Name, Number;
        [DataMember] public double LimitOffset;   // смещение верхней границы
        [DataMember] public double BaseOffset;
        [DataMember] public long UpperLimitId = -1;
    }

    /// <summary>
    /// This is not an ElementBase, so separators carry no Id, parameters or mesh.
    /// </summary>
    [DataContract]
    public class RoomSeparatorData {
        [DataMember] public long LevelId;
        [DataMember] public CurveData Curve;
    }

    // ---- direct shapes: элементы, переносимые геометрией ----

    [DataContract]
    public class ShapeData : ElementBase {
        [DataMember] public string Name;
        [DataMember] public string TypeName;
        [DataMember] public string Reason;          // почему элемент не перенесён нативно
        [DataMember] public List<ParamValue> TypeParams = new List<ParamValue>();
    }

    // ---------------------------------------------------------------------------------
    // Задание для процесса Revit; передаётся через переменную окружения EnvVar.
    // ---------------------------------------------------------------------------------

    [DataContract]
    public class JobData {
        /// <summary>
        /// The job travels as the value of this environment variable, so both processes must use
        /// this same name.
        /// </summary>
        public const string EnvVar = "RVTDG_JOB";
        [DataMember] public string Mode;        // "extract" | "place" | "merge"
        [DataMember] public string SourcePath;  // исходный файл
        [DataMember] public string DataDir;     // папка с данными модели
        [DataMember] public string OutputPath;  // файл-результат
        [DataMember] public string TemplatePath;
        [DataMember] public string FamilyLibrary;
        [DataMember] public string MappingPath;
        [DataMember] public string LogPath;         // журнал процесса
        [DataMember] public string ResultPath;
        /// <summary>
        /// True for jobs built in code. A deserialized job missing this member reads as false.
        /// </summary>
        [DataMember] public bool UseDirectShape = true;
    }

    [DataContract]
    public class StatRow {
        [DataMember] public string Group;
        [DataMember] public int Native, Mapped, Shape, Failed, Skipped;
    }

    /// <summary>
    /// Итог задания: Success, при ошибке — Error; статистика по группам и заметки.
    /// </summary>
    [DataContract]
    public class JobResult {
        [DataMember] public bool Success;
        [DataMember] public string Error;
        [DataMember] public string RevitVersion;
        [DataMember] public double Seconds;          // общее время процесса
        [DataMember] public List<StatRow> Stats = new List<StatRow>();
        [DataMember] public List<string> Notes = new List<string>();

        /// <summary>
        /// Returns the existing row for the group, or appends a new zeroed one, so repeated calls
        /// add to the same counters. The search is linear and matches the group name by exact,
        /// case-sensitive equality.
        /// </summary>
        public StatRow Row(string group) {
            foreach (StatRow row in Stats) if (row.Group == group) return row;
            var r = new StatRow { Group = group };
            Stats.Add(r);
            return r;
        }
    }

    // ---- правила сопоставления семейств ------------------------------

    [DataContract]
    public class FamilyMapEntry {
        [DataMember] public string SourceFamily, SourceType; // исходные семейство/тип
        [DataMember] public string TargetFamily, TargetType; // целевые семейство/тип
    }
}
