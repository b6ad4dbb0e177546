// Part of the stand-in for Revit's API (added for 002_DalreTor so its view jobs compile and run on
// the in-memory model, beside 006's sheets and worksets, 008's annotations and 012's templates):
// a 3D view's orientation, parameter filters with string rules, a sheet's viewports, viewport types
// and title offset, and the client's name. Hide/isolate, category and workset visibility, the 3D
// lock and the preview control are in DB/VistasVisibilidade.cs and UI/Previa.cs (one copy for both parts).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }
    public enum TemporaryViewMode { RevealHiddenElements = 1, TemporaryHideIsolate = 2, WorksharingDisplay = 3, RevealConstraints = 4 }
    public enum WorksetVisibility { Visible = 0, Hidden = 1, UseGlobalSetting = 2 }

    public partial class ViewOrientation3D
    {
        public ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection)
        {
            if (Math.Abs(upDirection.Normalize().DotProduct(forwardDirection.Normalize())) > 1e-6)
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("As direções para cima e para frente não são perpendiculares.");
            EyePosition = eyePosition; UpDirection = upDirection.Normalize(); ForwardDirection = forwardDirection.Normalize();
        }
        public XYZ EyePosition { get; }
        public XYZ UpDirection { get; }
        public XYZ ForwardDirection { get; }
    }

    public partial class View3D
    {
        public ViewOrientation3D GetOrientation() => orientacao;
    }

    public partial class ProjectInfo
    {
        public string ClientName => LookupParameter("Nome do cliente")?.AsString() ?? "";
    }

    // ----- parameter filters -----

    public abstract partial class FilterRule { internal abstract bool Passa(Element e); }

    public partial class ParameterValueProvider
    {
        public ParameterValueProvider(ElementId parameter) { Parameter = parameter; }
        public ElementId Parameter { get; }
        internal Parameter De(Element e) => e.parametros.FirstOrDefault(p => p.Id == Parameter) ?? DoTipo(e);

        /// <summary>A parameter of the element's type; the type's name for SYMBOL_NAME_PARAM.</summary>
        private Parameter DoTipo(Element e)
        {
            if (!(e.Document?.GetElement(e.GetTypeId()) is Element t)) return null;
            if (Parameter.Value == (long)BuiltInParameter.SYMBOL_NAME_PARAM) return new Parameter(t, "Nome do tipo", StorageType.String, t.Name);
            return t.parametros.FirstOrDefault(p => p.Id == Parameter);
        }
    }

    public abstract partial class FilterStringRuleEvaluator { internal abstract bool Avalia(string valor, string regra); }

    public partial class FilterStringEquals : FilterStringRuleEvaluator
    {
        public FilterStringEquals() { }
        internal override bool Avalia(string valor, string regra) => string.Equals(valor ?? "", regra ?? "", StringComparison.OrdinalIgnoreCase);
    }

    public partial class FilterStringRule : FilterRule
    {
        private readonly ParameterValueProvider provedor;
        private readonly FilterStringRuleEvaluator avaliador;
        public FilterStringRule(ParameterValueProvider valueProvider, FilterStringRuleEvaluator evaluator, string ruleString)
        { provedor = valueProvider; avaliador = evaluator; RuleString = ruleString; }
        public string RuleString { get; }
        internal override bool Passa(Element e) { var p = provedor.De(e); return p != null && avaliador.Avalia(p.AsString(), RuleString); }
    }

    public static partial class ParameterFilterUtilities
    {
        /// <summary>The parameters every element of all the categories carries (elements of the model, by parameter id).</summary>
        public static ICollection<ElementId> GetFilterableParametersInCommon(Document aDoc, ICollection<ElementId> categories)
        {
            HashSet<ElementId> comuns = null;
            foreach (var cat in categories)
            {
                var ids = new HashSet<ElementId>(aDoc.Elementos.Where(e => !(e is ElementType) && e.Category?.Id == cat)
                    .SelectMany(e => e.parametros.Select(p => p.Id)));
                if (comuns == null) comuns = ids; else comuns.IntersectWith(ids);
            }
            return (comuns ?? new HashSet<ElementId>()).ToList();
        }
    }

    // ----- sheets and viewports (beside 006's) -----

    public partial class ViewSheet
    {
        public ISet<ElementId> GetAllViewports() =>
            new HashSet<ElementId>(Document.Elementos.OfType<Viewport>().Where(v => v.OwnerViewId == Id).Select(v => v.Id));
    }

    public partial class Viewport
    {
        private XYZ rotulo = XYZ.Zero;

        /// <summary>Where the title sits, relative to its place under the box.</summary>
        public XYZ LabelOffset
        {
            get => rotulo;
            set { Document.ExigirTransacao(); var a = rotulo; rotulo = value; Document.RegistrarDesfazer(() => rotulo = a); }
        }

        /// <summary>The viewport types of the model (element types of the viewport category).</summary>
        public ICollection<ElementId> GetValidTypes() =>
            Document.Elementos.OfType<ElementType>().Where(t => t.Category?.BuiltInCategory == BuiltInCategory.OST_Viewports).Select(t => t.Id).ToList();
    }
}

