// Part of the stand-in for Revit's API (rooms and spaces, added for 014_DalreTor): SpatialElement,
// Architecture.Room and Mechanical.Space with their name and number parameters, level and bounding
// box (the JSON "levelId" and "bbox"; a room with no "bbox" is unplaced and has no box).
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public partial class SpatialElement : Element
    {
        internal SpatialElement() { }

        /// <summary>As in Revit: the name parameter followed by the number ("Banheiro 3").</summary>
        public override string Name
        {
            get
            {
                string nome = get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString() ?? "";
                string numero = get_Parameter(BuiltInParameter.ROOM_NUMBER)?.AsString() ?? "";
                return numero.Length > 0 ? (nome + " " + numero).Trim() : nome;
            }
        }

        /// <summary>The JSON "name" and "number" become the ROOM_NAME / ROOM_NUMBER parameters, unless given as parameters.</summary>
        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            if (get_Parameter(BuiltInParameter.ROOM_NAME) == null)
                AdicionarParametro("Nome", StorageType.String, NomeProprio ?? "", bip: BuiltInParameter.ROOM_NAME);
            if (get_Parameter(BuiltInParameter.ROOM_NUMBER) == null)
                AdicionarParametro("Número", StorageType.String, (string)o["number"] ?? "", bip: BuiltInParameter.ROOM_NUMBER);
        }
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room : SpatialElement
    {
        internal Room() { Category = Category.De(BuiltInCategory.OST_Rooms); }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Space : SpatialElement
    {
        internal Space() { Category = Category.De(BuiltInCategory.OST_MEPSpaces); }
    }
}
