/*
 * Reads an element's writable parameters that have a value into ParamValue records, keying each
 * one by built-in parameter name, shared GUID or definition name. It also collects one ParamDef
 * for every non-built-in parameter, so those definitions can be recreated before the values are
 * written back. _seen and Defs grow across all Read calls on one instance, so each shared or
 * project parameter is defined once, from the first element that carries it. Element-id values
 * keep only the referenced element's kind and name.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using RevitDowngrader.Shared;

namespace RevitDowngrader.Worker
{
    /// <summary>
    /// Чтение параметров элемента, которые имеют значение и могут быть записаны обратно.
    /// Встроенные идут по имени BuiltInParameter, общие — по Guid, проектные — по имени.
    /// Ссылка на уровень, материал или стадию передаётся по имени этого элемента.
    /// </summary>
    internal sealed class ParamReader
    {
        private readonly Document _doc;
        /// <summary>
        /// Holds the GUID string for shared parameters and the definition name for project ones, so
        /// two project parameters with the same name produce a single ParamDef.
        /// </summary>
        private readonly HashSet<string> _seen = new HashSet<string>();

        public ParamReader(Document doc) { _doc = doc; }

        /// <summary>Определения общих и проектных параметров, встреченных в Read.</summary>
        public List<ParamDef> Defs { get; } = new List<ParamDef>();

        public List<ParamValue> Read(Element e, bool isType)
        {
            var list = new List<ParamValue>();
            // A null element gives an empty list, and no definitions are collected.
            if (e == null) return list;
            foreach (Parameter p in e.Parameters)
            {
                if (p.IsReadOnly || !p.HasValue) continue;
                var v = new ParamValue();
                // A definition that is not an InternalDefinition, or one whose BuiltInParameter is
                // INVALID, is treated as a shared or project parameter. Exactly one of BuiltIn,
                // Guid and Name is set, and ParamWriter.Find relies on that.
                var bip = (p.Definition as InternalDefinition)?.BuiltInParameter ?? BuiltInParameter.INVALID;
                if (bip != BuiltInParameter.INVALID) v.BuiltIn = bip.ToString();
                else if (p.IsShared) v.Guid = p.GUID.ToString();
                else v.Name = p.Definition.Name;
                switch (p.StorageType)
                {
                    case StorageType.Double: v.Storage = "D"; v.D = p.AsDouble(); break;
                    case StorageType.Integer: v.Storage = "I"; v.I = p.AsInteger(); break;
                    case StorageType.String: v.Storage = "S"; v.S = p.AsString(); break;
                    case StorageType.ElementId:
                        v.Storage = "E";
                        Element r = _doc.GetElement(p.AsElementId());
                        // A reference to any other kind of element, or an id that resolves to
                        // nothing, leaves RefKind and RefName null. The value is still stored with
                        // Storage "E", but ParamWriter.Ref later returns null for it, so it is
                        // never written.
                        v.RefKind = r is Level ? "Level" : r is Material ? "Material" : r is Phase ? "Phase" : null;
                        if (v.RefKind != null) v.RefName = r.Name;
                        break;
                    // Any other storage type skips the parameter entirely: continue moves on to
                    // the next parameter, so no ParamDef is added for it either.
                    default: continue;
                }
                // Built-in parameters exist in every document, so only shared and project
                // parameters need a definition.
                if (v.BuiltIn == null) AddDef(p, isType);
                list.Add(v);
            }
            return list;
        }

        private void AddDef(Parameter p, bool isType)
        {
            // HashSet.Add returns false for a key that was already seen, so later elements
            // carrying the same parameter add nothing.
            if (!_seen.Add(p.IsShared ? p.GUID.ToString() : p.Definition.Name)) return;
            // Привязка говорит, параметр экземпляра это или типа; без привязки — по тому, чей параметр прочитан.
            var binding = _doc.ParameterBindings.get_Item(p.Definition) as ElementBinding;
            var d = new ParamDef
            {
                Name = p.Definition.Name, Guid = p.IsShared ? p.GUID.ToString() : null, WasShared = p.IsShared,
                Spec = p.Definition.GetDataType()?.TypeId, IsInstance = binding != null ? binding is InstanceBinding : !isType,
            };
            if (binding != null)
                foreach (Category c in binding.Categories)
                {
                    // Categories for which Compat.BicName returns null are left out of the
                    // definition's category list.
                    string n = Compat.BicName(c);
                    if (n != null) d.Categories.Add(n);
                }
            Defs.Add(d);
        }
    }
}
