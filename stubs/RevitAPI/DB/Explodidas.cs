// Part of the stand-in for Revit's API (added for 002_DalreTor's exploded views and kit plans): the
// element a tag points at, and room tags (Creation.Document.NewRoomTag with a LinkElementId, at a
// UV point of the plan). Computed on the in-memory model.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public partial class IndependentTag
    {
        /// <summary>The element of this model the tag points at (for a linked element, the link instance).</summary>
        public ISet<ElementId> GetTaggedLocalElementIds() => new HashSet<ElementId> { Referencia.ElementId };
    }

    /// <summary>An element of this model, or of a link (then HostElementId is the link instance).</summary>
    public partial class LinkElementId
    {
        public LinkElementId(ElementId hostElementId) { HostElementId = hostElementId; }
        public ElementId HostElementId { get; }
        public ElementId LinkedElementId => ElementId.InvalidElementId;
    }

    public partial class SpatialElementTag : Element { }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class RoomTag : SpatialElementTag
    {
        internal ElementId AmbienteId { get; set; } = ElementId.InvalidElementId;
        public Room Room => Document?.GetElement(AmbienteId) as Room;
        public XYZ TagHeadPosition => (Location as LocationPoint)?.Point;
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        /// <summary>A tag of the room in the plan at the point, of the model's first room-tag type (none loaded: error).</summary>
        public RoomTag NewRoomTag(Autodesk.Revit.DB.LinkElementId roomId, Autodesk.Revit.DB.UV point, Autodesk.Revit.DB.ElementId viewId)
        {
            if (!(doc.GetElement(roomId.HostElementId) is Room)) throw new Autodesk.Revit.Exceptions.ArgumentException($"{roomId.HostElementId} não é um ambiente.");
            if (!(doc.GetElement(viewId) is Autodesk.Revit.DB.ViewPlan v)) throw new Autodesk.Revit.Exceptions.ArgumentException($"{viewId} não é uma planta.");
            var tipo = doc.Elementos.OfType<Autodesk.Revit.DB.FamilySymbol>()
                .FirstOrDefault(s => s.Category?.BuiltInCategory == Autodesk.Revit.DB.BuiltInCategory.OST_RoomTags)
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("Nenhum tipo de etiqueta de ambiente carregado.");
            double z = (doc.GetElement(v.LevelId) as Autodesk.Revit.DB.Level)?.Elevation ?? 0;
            return doc.Adicionar(new RoomTag
            {
                AmbienteId = roomId.HostElementId, OwnerViewId = viewId, tipoId = tipo.Id,
                Location = new Autodesk.Revit.DB.LocationPoint(new Autodesk.Revit.DB.XYZ(point.U, point.V, z), 0),
                Category = Autodesk.Revit.DB.Category.De(Autodesk.Revit.DB.BuiltInCategory.OST_RoomTags),
            });
        }
    }
}
