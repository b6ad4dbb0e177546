// Part of the stand-in for Revit's API (views cut per room, added for 014_DalreTor): ViewPlan.Create,
// View3D.CreateIsometric with its section box, the crop box, detail level and display style of a
// view, hiding elements in a view, and the bounding-box intersection filter with its Outline.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class View
    {
        private BoundingBoxXYZ cropBox = new BoundingBoxXYZ();
        private bool cropBoxActive, cropBoxVisible;
        private ViewDetailLevel detailLevel = ViewDetailLevel.Coarse;
        private DisplayStyle displayStyle = DisplayStyle.HLR;
        internal readonly HashSet<ElementId> ocultos = new HashSet<ElementId>();

        public BoundingBoxXYZ CropBox
        {
            get => new BoundingBoxXYZ { Min = cropBox.Min, Max = cropBox.Max };
            set
            {
                Document?.ExigirTransacao();
                var antes = cropBox;
                cropBox = new BoundingBoxXYZ { Min = value.Min, Max = value.Max };
                Document?.RegistrarDesfazer(() => cropBox = antes);
            }
        }

        public bool CropBoxActive
        {
            get => cropBoxActive;
            set { Document?.ExigirTransacao(); bool antes = cropBoxActive; cropBoxActive = value; Document?.RegistrarDesfazer(() => cropBoxActive = antes); }
        }

        public bool CropBoxVisible
        {
            get => cropBoxVisible;
            set { Document?.ExigirTransacao(); bool antes = cropBoxVisible; cropBoxVisible = value; Document?.RegistrarDesfazer(() => cropBoxVisible = antes); }
        }

        public ViewDetailLevel DetailLevel
        {
            get => detailLevel;
            set { Document?.ExigirTransacao(); var antes = detailLevel; detailLevel = value; Document?.RegistrarDesfazer(() => detailLevel = antes); }
        }

        public DisplayStyle DisplayStyle
        {
            get => displayStyle;
            set { Document?.ExigirTransacao(); var antes = displayStyle; displayStyle = value; Document?.RegistrarDesfazer(() => displayStyle = antes); }
        }

        /// <summary>As in Revit, every element must be hideable in this view, or nothing is hidden.</summary>
        public void HideElements(ICollection<ElementId> elementIds)
        {
            foreach (var id in elementIds)
                if (!(Document.GetElement(id) is Element e) || !e.CanBeHidden(this))
                    throw new Autodesk.Revit.Exceptions.ArgumentException($"O elemento {id} não pode ser ocultado na vista '{Name}'.");
            Document.ExigirTransacao();
            var novos = elementIds.Where(id => ocultos.Add(id)).ToList();
            Document.RegistrarDesfazer(() => { foreach (var id in novos) ocultos.Remove(id); });
        }
    }

    public partial class Element
    {
        /// <summary>A model element (not a type, not a view, with a category, not another view's own) in a non-template view.</summary>
        public bool CanBeHidden(View view) =>
            !(this is ElementType) && !(this is View) && Category != null && !view.IsTemplate
            && (!ViewSpecific || OwnerViewId == view.Id) && !view.ocultos.Contains(Id);

    }

    public partial class ViewPlan
    {
        public static ViewPlan Create(Document document, ElementId viewFamilyTypeId, ElementId levelId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType t))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"{viewFamilyTypeId} não é um tipo de vista.");
            ViewType tipo = t.ViewFamily == ViewFamily.FloorPlan ? ViewType.FloorPlan
                : t.ViewFamily == ViewFamily.CeilingPlan ? ViewType.CeilingPlan
                : t.ViewFamily == ViewFamily.StructuralPlan ? ViewType.EngineeringPlan
                : throw new Autodesk.Revit.Exceptions.ArgumentException("O tipo de vista não é de planta.");
            if (!(document.GetElement(levelId) is Level nivel))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"{levelId} não é um nível.");
            // Revit names a new plan after its level, numbered when that name is taken.
            string nome = document.Elementos.OfType<View>().Any(v => v.ViewType == tipo && v.Name == nivel.Name)
                ? NomeLivre(document, tipo, nivel.Name + " ") : nivel.Name;
            return document.Adicionar(new ViewPlan { ViewType = tipo, NomeProprio = nome, tipoId = viewFamilyTypeId, LevelId = levelId });
        }
    }

    public partial class View3D : View
    {
        private BoundingBoxXYZ sectionBox = new BoundingBoxXYZ();
        private bool sectionBoxActive;

        internal View3D() { ViewType = ViewType.ThreeD; }

        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if (!(document.GetElement(viewFamilyTypeId) is ViewFamilyType t) || t.ViewFamily != ViewFamily.ThreeDimensional)
                throw new Autodesk.Revit.Exceptions.ArgumentException("O tipo não é um tipo de vista 3D.");
            return document.Adicionar(new View3D { NomeProprio = NomeLivre(document, ViewType.ThreeD, "Vista 3D "), tipoId = viewFamilyTypeId });
        }

        public bool IsSectionBoxActive
        {
            get => sectionBoxActive;
            set { Document?.ExigirTransacao(); bool antes = sectionBoxActive; sectionBoxActive = value; Document?.RegistrarDesfazer(() => sectionBoxActive = antes); }
        }

        public BoundingBoxXYZ GetSectionBox() => new BoundingBoxXYZ { Min = sectionBox.Min, Max = sectionBox.Max };

        public void SetSectionBox(BoundingBoxXYZ boundingBoxXYZ)
        {
            var b = boundingBoxXYZ;
            if (b.Max.X <= b.Min.X || b.Max.Y <= b.Min.Y || b.Max.Z <= b.Min.Z)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A caixa de corte precisa ter volume.");
            Document.ExigirTransacao();
            var antes = sectionBox;
            sectionBox = new BoundingBoxXYZ { Min = b.Min, Max = b.Max };
            Document.RegistrarDesfazer(() => sectionBox = antes);
        }
    }

    public partial class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
    }

    /// <summary>Passes the elements whose bounding box meets the outline (touching counts).</summary>
    public partial class BoundingBoxIntersectsFilter : ElementFilter
    {
        private readonly Outline contorno;
        public BoundingBoxIntersectsFilter(Outline outline) { contorno = outline; }

        internal override bool Testa(Element e)
        {
            var b = e.get_BoundingBox(null);
            XYZ mn = contorno.MinimumPoint, mx = contorno.MaximumPoint;
            return b != null && b.Min.X <= mx.X && b.Max.X >= mn.X && b.Min.Y <= mx.Y && b.Max.Y >= mn.Y
                && b.Min.Z <= mx.Z && b.Max.Z >= mn.Z;
        }
    }
}
