/*
 * Recreates shared and project parameter definitions in the target document and writes the stored
 * values back onto its elements. CreateDefinitions has to run before Apply for GUID- or name-keyed
 * values, because Find reaches those only through parameters bound to the element's category.
 * Definitions are made through a throwaway shared parameter file that is swapped into the
 * application and then restored. Element references are resolved by name through the three lookups
 * the caller supplies. Failures are handled one definition or one value at a time: they are logged
 * and the rest continue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using RevitDowngrader.Shared;

namespace RevitDowngrader.Worker
{
    /// <summary>
    /// Создание определений параметров в новом документе и запись значений. Ссылки на уровень,
    /// материал и стадию разрешаются по имени через переданные функции.
    /// </summary>
    internal sealed class ParamWriter
    {
        private readonly Document _doc;
        /// <summary>
        /// Each lookup turns an element name into an id. Apply writes the result only when
        /// Compat.IsValid accepts it.
        /// </summary>
        private readonly Func<string, ElementId> _levelByName, _materialByName, _phaseByName;

        public ParamWriter(Document doc, Func<string, ElementId> levelByName, Func<string, ElementId> materialByName, Func<string, ElementId> phaseByName)
        {
            _doc = doc;
            _levelByName = levelByName; _materialByName = materialByName; _phaseByName = phaseByName;
        }

        /// <summary>
        /// Определения создаются через временный файл общих параметров: общий параметр сохраняет свой Guid,
        /// каждый — свой тип данных. Привязка — к собственным категориям и к переданным.
        /// </summary>
        public void CreateDefinitions(Application app, List<ParamDef> defs, JobResult res, IEnumerable<string> categoryNames)
        {
            // With no definitions, nothing is done and the application's shared parameter file
            // setting is left untouched.
            if (defs == null || defs.Count == 0) return;
            var extra = categoryNames.ToList();
            var failed = new List<string>();
            // The user's shared parameter file path is saved so the finally block can put it back,
            // even if creation fails.
            string prev = app.SharedParametersFilename;
            // A fresh GUID in the file name keeps runs from reusing or clashing over the same
            // temporary file.
            string file = Path.Combine(Path.GetTempPath(), "RevitDowngrader_" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                // The file has to exist before OpenSharedParameterFile is called on it.
                File.WriteAllText(file, "");
                app.SharedParametersFilename = file;
                // This step is outside the per-definition try, so a failure here ends the whole
                // method. The finally block still restores the path and deletes the file, and the
                // exception reaches the caller.
                DefinitionGroup group = app.OpenSharedParameterFile().Groups.Create("RevitDowngrader");
                foreach (ParamDef d in defs)
                {
                    try
                    {
                        // The data type is rebuilt from the TypeId string that ParamReader stored
                        // in Spec.
                        var opt = new ExternalDefinitionCreationOptions(d.Name, new ForgeTypeId(d.Spec));
                        // Only parameters that were shared keep their GUID. Former project
                        // parameters get a new one, and since they are created as external
                        // definitions, they exist as shared parameters in the target.
                        if (d.WasShared && Guid.TryParse(d.Guid, out Guid g)) opt.GUID = g;
                        Definition def = group.Definitions.Create(opt);
                        CategorySet cats = app.Create.NewCategorySet();
                        // The definition's own categories and the extra ones are merged without
                        // duplicates. Names that do not parse as BuiltInCategory, or that the
                        // document does not resolve, are dropped.
                        foreach (string n in d.Categories.Concat(extra).Distinct())
                        {
                            Category c = Enum.TryParse(n, out BuiltInCategory bic) ? _doc.Settings.Categories.get_Item(bic) : null;
                            if (c != null) cats.Insert(c);
                        }
                        Binding b = d.IsInstance ? app.Create.NewInstanceBinding(cats) : app.Create.NewTypeBinding(cats);
                        // A rejected binding is turned into an exception, so it follows the same
                        // failure path as any other error for this definition.
                        if (!_doc.ParameterBindings.Insert(def, b)) throw new InvalidOperationException("привязка не создана");
                        // Counts one per definition that was created and bound.
                        res.Row("Параметры").Native++;
                    }
                    catch (Exception e) { failed.Add(d.Name); Log.Warn("Параметр «" + d.Name + "»: " + e.Message); }
                }
            }
            finally
            {
                app.SharedParametersFilename = prev;
                // A delete failure is ignored, which can leave the temporary file behind.
                try { File.Delete(file); } catch { }
            }
            // Names of all definitions that failed are reported once, as a single note.
            if (failed.Count > 0) res.Notes.Add("Параметры не созданы: " + string.Join(", ", failed));
        }

        /// <summary>
        /// Отсутствующий или доступный только для чтения параметр пропускается, как и ссылка, которую
        /// не удалось разрешить. Ошибка одного значения записывается в журнал, остальные применяются.
        /// </summary>
        public void Apply(Element e, IEnumerable<ParamValue> values)
        {
            // A null element or a null value list writes nothing.
            if (e == null || values == null) return;
            foreach (ParamValue v in values)
            {
                try
                {
                    Parameter p = Find(e, v);
                    // The value is also skipped when the target document has no such parameter on
                    // this element, for example a built-in that this element class lacks.
                    if (p == null || p.IsReadOnly) continue;
                    switch (v.Storage)
                    {
                        case "D": p.Set(v.D); break;
                        case "I": p.Set(v.I); break;
                        // A null string is written as an empty string.
                        case "S": p.Set(v.S ?? ""); break;
                        case "E":
                            ElementId id = Ref(v);
                            // A reference that failed to resolve, or that has an unknown RefKind
                            // (Ref returns null), leaves the parameter unchanged.
                            if (Compat.IsValid(id)) p.Set(id);
                            break;
                    }
                }
                catch (Exception ex) { Log.Warn("Параметр «" + (v.BuiltIn ?? v.Guid ?? v.Name) + "»: " + ex.Message); }
            }
        }

        private static Parameter Find(Element e, ParamValue v)
        {
            // Keys are tried in the same order ParamReader sets them. A built-in name that this
            // version's BuiltInParameter enum does not define makes Enum.TryParse fail, so the
            // value is skipped.
            if (v.BuiltIn != null) return Enum.TryParse(v.BuiltIn, out BuiltInParameter bip) ? e.get_Parameter(bip) : null;
            if (v.Guid != null) return Guid.TryParse(v.Guid, out Guid g) ? e.get_Parameter(g) : null;
            // When several parameters share a name, LookupParameter returns the first match.
            return v.Name != null ? e.LookupParameter(v.Name) : null;
        }

        private ElementId Ref(ParamValue v)
        {
            switch (v.RefKind)
            {
                case "Level": return _levelByName(v.RefName);
                case "Material": return _materialByName(v.RefName);
                case "Phase": return _phaseByName(v.RefName);
                // RefKind is null for references that ParamReader did not recognise.
                default: return null;
            }
        }
    }
}
