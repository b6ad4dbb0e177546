// Part of the stand-in for Revit's API (added for 002_DalreTor's exploded views and kit plans): a
// view's discipline and category overrides, a plan's view range set back, a 3D view's saved and
// locked orientation with its right/up directions, the element a tag points at, and room tags
// (Creation.Document.NewRoomTag with LinkElementId and UV). Computed on the in-memory model.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.DB
{
    public partial class View
    {
        private ViewDiscipline disciplina = ViewDiscipline.Coordination;
        private readonly Dictionary<ElementId, OverrideGraphicSettings> sobreposicoesCategoria = new Dictionary<ElementId, OverrideGraphicSettings>();

        public ViewDiscipline Discipline
        {
            get => disciplina;
            set
            {
                if (ViewType == ViewType.DrawingSheet || ViewType == ViewType.Schedule || ViewType == ViewType.DraftingView)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException($"A vista '{Name}' não tem disciplina.");
                var antes = disciplina;
                Mudar(() => disciplina = value, () => disciplina = antes);
            }
        }

        /// <summary>A category of the model (a BuiltInCategory) in a view that shows the model.</summary>
        public bool IsCategoryOverridable(ElementId elementId) =>
            CanCategoryBeHidden(elementId) && Enum.IsDefined(typeof(BuiltInCategory), elementId.Value) && MostraModelo;

        public OverrideGraphicSettings GetCategoryOverrides(ElementId categoryId) =>
            sobreposicoesCategoria.TryGetValue(categoryId, out var o) ? new OverrideGraphicSettings(o) : new OverrideGraphicSettings();

        public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings overrideGraphicSettings)
        {
            if (!IsCategoryOverridable(categoryId)) throw new Autodesk.Revit.Exceptions.ArgumentException($"A categoria {categoryId} não aceita sobreposição na vista '{Name}'.");
            bool tinha = sobreposicoesCategoria.TryGetValue(categoryId, out var antes);
            Mudar(() => sobreposicoesCategoria[categoryId] = new OverrideGraphicSettings(overrideGraphicSettings),
                  () => { if (tinha) sobreposicoesCategoria[categoryId] = antes; else sobreposicoesCategoria.Remove(categoryId); });
        }
    }

    public partial class PlanViewRange
    {
        public void SetOffset(PlanViewPlane plane, double offset) => planos[plane] = (planos[plane].Nivel, offset);
        internal Dictionary<PlanViewPlane, (ElementId, double)> Planos() => planos.ToDictionary(k => k.Key, k => k.Value);
    }

    public partial class ViewPlan
    {
        /// <summary>Stand-in only: the range set with SetViewRange (null: the default one from the cut offset).</summary>
        private Dictionary<PlanViewPlane, (ElementId, double)> faixa;

        /// <summary>As in Revit, the planes must keep their order: top ≥ cut ≥ bottom ≥ view depth.</summary>
        public void SetViewRange(PlanViewRange newViewRange)
        {
            double topo = newViewRange.GetOffset(PlanViewPlane.TopClipPlane), corteNovo = newViewRange.GetOffset(PlanViewPlane.CutPlane);
            double fundo = newViewRange.GetOffset(PlanViewPlane.BottomClipPlane), prof = newViewRange.GetOffset(PlanViewPlane.ViewDepthPlane);
            if (topo < corteNovo || corteNovo < fundo || fundo < prof)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A faixa da vista precisa ter topo ≥ corte ≥ fundo ≥ profundidade.");
            Document.ExigirTransacao();
            var (f, c) = (faixa, corte);
            faixa = newViewRange.Planos();
            corte = corteNovo;
            Document.RegistrarDesfazer(() => { faixa = f; corte = c; });
        }
    }

    public partial class View3D
    {
        /// <summary>Revit's default isometric looks from the south-east corner down to the north-west.</summary>
        private ViewOrientation3D Orientacao => orientacao ?? Iso(new XYZ(-1, 1, -1));

        private static ViewOrientation3D Iso(XYZ frente)
        {
            var f = frente.Normalize();
            return new ViewOrientation3D(f * -100, (XYZ.BasisZ - f * XYZ.BasisZ.DotProduct(f)).Normalize(), f);
        }

        public override XYZ UpDirection => Orientacao.UpDirection;
        public override XYZ RightDirection => Orientacao.ForwardDirection.CrossProduct(Orientacao.UpDirection).Normalize();

        public void SaveOrientationAndLock()
        {
            if (IsTemplate) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Um modelo de vista não pode ser travado.");
            Document.ExigirTransacao();
            bool antes = IsLocked;
            IsLocked = true;
            Document.RegistrarDesfazer(() => IsLocked = antes);
        }
    }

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

    public partial class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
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
