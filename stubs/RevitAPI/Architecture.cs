// Заглушка Revit (stand-in): помещение и вид несущей функции экземпляра.
using System;

namespace Autodesk.Revit.DB.Structure
{
    public enum StructuralType { NonStructural, Beam, Brace, Column, Footing, UnknownFraming }
}

namespace Autodesk.Revit.DB.Architecture
{
    [Serializable]
    public class Room : SpatialElement
    {
        internal long UpperRef = -1;
        internal Room(Document doc) : base(doc, BuiltInCategory.OST_Rooms) { }
        public string Number { get; set; } = "";
        public Level UpperLimit
        {
            get => Ref(UpperRef) as Level;
            set => UpperRef = value?.IdValue ?? -1;
        }
        public double LimitOffset { get; set; }
        public double BaseOffset { get; set; }
        // Собственное средство заглушки: снять помещение с плана (оно становится неразмещённым).
        public void Unplace() => Loc = null;
    }
}
