using System;
using Autodesk.Revit.DB;

namespace RevitDowngrader.Worker
{
    /// <summary>Обращения к API Revit, которые различаются между версиями, в одном месте.</summary>
    internal static class Compat
    {
        public static long Val(ElementId id) => id.Value;

        public static bool IsValid(ElementId id) => id != null && id.Value != ElementId.InvalidElementId.Value;

        public static ElementId ToId(long value) => new ElementId(value);

        /// <summary>Имя BuiltInCategory категории ("OST_Walls"); null, если категория не встроенная.</summary>
        public static string BicName(Category c)
        {
            if (c == null) return null;
            long v = Val(c.Id);
            return v >= int.MinValue && v < 0 && Enum.IsDefined(typeof(BuiltInCategory), (int)v) ? ((BuiltInCategory)(int)v).ToString() : null;
        }

        public static bool Is(Element e, BuiltInCategory bic) => e.Category != null && Val(e.Category.Id) == (long)bic;

        /// <summary>Эскиз стены или перекрытия; null, если его нет.</summary>
        public static Sketch GetSketch(Document doc, Element e)
        {
            ElementId id = e is Wall w ? w.SketchId : e is Floor f ? f.SketchId : null;
            return IsValid(id) ? doc.GetElement(id) as Sketch : null;
        }
    }
}
