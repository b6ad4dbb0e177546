// Stand-in for Revit's API (what is drawn in a view: annotation symbols with leaders, tags, detail
// lines; element type duplication; a family's instance parameters). A family's instance parameters
// come from its JSON "instanceParameters" (same form as "parameters") and every new instance gets them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        private readonly Autodesk.Revit.DB.Document doc;
        internal Document(Autodesk.Revit.DB.Document d) { doc = d; }

        /// <summary>A view-specific instance (annotation symbol or detail item) of the symbol at the point.</summary>
        public Autodesk.Revit.DB.FamilyInstance NewFamilyInstance(Autodesk.Revit.DB.XYZ location, Autodesk.Revit.DB.FamilySymbol symbol, Autodesk.Revit.DB.View specView)
        {
            if (symbol == null || !symbol.IsValidObject) throw new Autodesk.Revit.Exceptions.ArgumentException("O tipo não é válido.");
            if (!symbol.IsActive) throw new Autodesk.Revit.Exceptions.ArgumentException("O tipo não está ativo.");
            if (specView == null || doc.GetElement(specView.Id) != specView) throw new Autodesk.Revit.Exceptions.ArgumentException("A vista não é deste documento.");
            var anotacao = symbol.Category?.BuiltInCategory == Autodesk.Revit.DB.BuiltInCategory.OST_GenericAnnotation;
            var fi = anotacao ? new Autodesk.Revit.DB.AnnotationSymbol() : new Autodesk.Revit.DB.FamilyInstance();
            fi.tipoId = symbol.Id;
            fi.OwnerViewId = specView.Id;
            fi.Location = new Autodesk.Revit.DB.LocationPoint(location, 0);
            doc.Adicionar(fi);
            symbol.Family?.DarParametros(fi);
            return fi;
        }

        public Autodesk.Revit.DB.DetailCurve NewDetailCurve(Autodesk.Revit.DB.View view, Autodesk.Revit.DB.Curve geometryCurve)
        {
            if (view == null || !view.MostraModelo && view.ViewType != Autodesk.Revit.DB.ViewType.DraftingView)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A vista não aceita linhas de detalhe.");
            return doc.Adicionar(new Autodesk.Revit.DB.DetailLine
            {
                OwnerViewId = view.Id,
                Location = new Autodesk.Revit.DB.LocationCurve(geometryCurve),
                Category = Autodesk.Revit.DB.Category.De(Autodesk.Revit.DB.BuiltInCategory.OST_Lines),
            });
        }
    }
}

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        public Autodesk.Revit.Creation.Document Create => new Autodesk.Revit.Creation.Document(this);
    }

    public partial class Family
    {
        private JsonObject parametrosInstancia;

        /// <summary>Gives a new instance the family's instance parameters with their defaults.</summary>
        internal void DarParametros(Element e)
        {
            foreach (var kv in parametrosInstancia ?? new JsonObject())
                Json.LerParametro(e, kv.Key, kv.Value?.DeepClone());
        }

        internal IEnumerable<Parameter> ParametrosDeInstancia()
        {
            var modelo = new Element();
            DarParametros(modelo);
            return modelo.parametros;
        }

        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            parametrosInstancia = o["instanceParameters"]?.DeepClone() as JsonObject;
        }
        internal override void Gravar(JsonObject o)
        {
            base.Gravar(o);
            if (parametrosInstancia != null) o["instanceParameters"] = parametrosInstancia.DeepClone();
        }
    }

    public partial class ElementType
    {
        public ElementType Duplicate(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || Document.Elementos.OfType<ElementType>().Any(t => t.GetType() == GetType() && t.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"O nome '{name}' não é válido ou já é usado.");
            return (ElementType)Document.Copiar(this, o => o["name"] = name);
        }
    }

    public partial class FilledRegionType
    {
        public Color ForegroundPatternColor { get; set; } = new Color(0, 0, 0);
        /// <summary>
        /// These setters need no open transaction here, unlike Revit, which throws when an element
        /// is modified outside one.
        /// </summary>
        public bool IsMasking { get; set; }
    }

    public partial class Leader
    {
        internal Leader(XYZ ancora, XYZ cotovelo, XYZ fim) { Anchor = ancora; Elbow = cotovelo; End = fim; }
        public XYZ Anchor { get; }
        /// <summary>
        /// Elbow and End change without a transaction check here, unlike Revit, which requires a
        /// transaction for model changes.
        /// </summary>
        public XYZ Elbow { get; set; }
        public XYZ End { get; set; }
    }

    public partial class AnnotationSymbol : FamilyInstance
    {
        private readonly List<Leader> chamadas = new List<Leader>();

        /// <summary>A new leader from the symbol's point, ending one foot to its left until it is moved.</summary>
        public void addLeader()
        {
            Document.ExigirTransacao();
            var p = (Location as LocationPoint)?.Point ?? XYZ.Zero;
            var l = new Leader(p, p - XYZ.BasisX * 0.5, p - XYZ.BasisX);
            chamadas.Add(l);
            Document.RegistrarDesfazer(() => chamadas.Remove(l));
        }

        public IList<Leader> GetLeaders() => chamadas.ToList();
    }

    public enum TagOrientation { Horizontal = 0, Vertical = 1, AnyModelDirection = 2 }

    public partial class IndependentTag : Element
    {
        internal Reference Referencia { get; private set; }
        private XYZ cabeca;
        private bool chamada;
        public XYZ TagHeadPosition { get => cabeca; set { var a = cabeca; Document?.ExigirTransacao(); cabeca = value; Document?.RegistrarDesfazer(() => cabeca = a); } }
        public bool HasLeader { get => chamada; set { var a = chamada; Document?.ExigirTransacao(); chamada = value; Document?.RegistrarDesfazer(() => chamada = a); } }
        /// <summary>
        /// TagOrientation is set without any transaction check, unlike the other tag properties
        /// here and unlike Revit, which throws outside a transaction.
        /// </summary>
        public TagOrientation TagOrientation { get; set; }

        /// <summary>A tag of the referenced element (of this model, or of a linked one through its link instance).</summary>
        public static IndependentTag Create(Document document, ElementId symbolId, ElementId ownerDBViewId, Reference referenceToTag,
            bool addLeader, TagOrientation tagOrientation, XYZ pnt)
        {
            if (!(document.GetElement(symbolId) is FamilySymbol s) || s.Category == null || !s.Category.BuiltInCategory.ToString().EndsWith("Tags"))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"{symbolId} não é um tipo de etiqueta.");
            if (!(document.GetElement(ownerDBViewId) is View v) || !v.MostraModelo)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"{ownerDBViewId} não é uma vista que aceite etiquetas.");
            var alvo = document.GetElement(referenceToTag.ElementId);
            if (alvo is RevitLinkInstance li) alvo = li.GetLinkDocument()?.GetElement(referenceToTag.LinkedElementId);
            if (alvo == null) throw new Autodesk.Revit.Exceptions.ArgumentException("A referência não aponta para um elemento.");
            return document.Adicionar(new IndependentTag
            {
                tipoId = symbolId, OwnerViewId = ownerDBViewId, Referencia = referenceToTag,
                HasLeader = addLeader, TagOrientation = tagOrientation, TagHeadPosition = pnt,
            });
        }

        public override Category Category => (Document?.GetElement(tipoId) as FamilySymbol)?.Category;
    }

    public partial class CurveElement : Element
    {
        public Curve GeometryCurve => (Location as LocationCurve)?.Curve;
    }

    public partial class DetailCurve : CurveElement { }

    public partial class DetailLine : DetailCurve { }
}
