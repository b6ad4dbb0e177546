// Part of the stand-in for Revit's API (added for part 004): parameter rules for view filters
// (a "contains" rule on a parameter of the element or of its type), filters that carry an element
// filter, view templates that control filters, the surface pattern visibility of an override, and
// section views.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public abstract partial class FilterRule
    {
        internal abstract bool Passa(Element e);
    }

    public partial class FilterStringRule : FilterRule
    {
        private readonly ElementId parametro;
        private readonly string valor;
        private readonly bool maiusculas;
        internal FilterStringRule(ElementId p, string v, bool caseSensitive) { parametro = p; valor = v ?? ""; maiusculas = caseSensitive; }
        public string RuleString => valor;

        /// <summary>The text of the rule's parameter on the element, or on its type (the type's name for SYMBOL_NAME_PARAM).</summary>
        internal override bool Passa(Element e)
        {
            var tipo = e.Document?.GetElement(e.GetTypeId());
            string texto = parametro.Value == (long)BuiltInParameter.SYMBOL_NAME_PARAM ? (e is ElementType ? e.Name : tipo?.Name)
                : (e.Parameters.Cast<Parameter>().Concat(tipo?.Parameters.Cast<Parameter>() ?? Enumerable.Empty<Parameter>())
                    .FirstOrDefault(p => p.Id == parametro) is Parameter p ? p.AsString() ?? p.AsValueString() : null);
            if (texto == null) return false;
            return texto.IndexOf(valor, maiusculas ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }

    public static partial class ParameterFilterRuleFactory
    {
        public static FilterRule CreateContainsRule(ElementId parameter, string value) => new FilterStringRule(parameter, value, false);
        public static FilterRule CreateContainsRule(ElementId parameter, string value, bool caseSensitive) => new FilterStringRule(parameter, value, caseSensitive);
    }

    public partial class ElementParameterFilter : ElementFilter
    {
        private readonly List<FilterRule> regras;
        public ElementParameterFilter(FilterRule rule) : this(rule, false) { }
        public ElementParameterFilter(FilterRule rule, bool inverted) : base(inverted) { regras = new List<FilterRule> { rule }; }
        public ElementParameterFilter(IList<FilterRule> rules) : base(false) { regras = rules.ToList(); }
        public IList<FilterRule> GetRules() => regras.ToList();
        internal override bool Testa(Element e) => regras.All(r => r.Passa(e));
    }

    public partial class ParameterFilterElement
    {
        private ElementFilter filtro;
        public ElementFilter GetElementFilter() => filtro;

        public void SetElementFilter(ElementFilter elementFilter)
        {
            Document.ExigirTransacao();
            var antes = filtro;
            filtro = elementFilter;
            Document.RegistrarDesfazer(() => filtro = antes);
        }

        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
        {
            var f = Create(document, name, categories);
            f.filtro = elementFilter;
            return f;
        }
    }

    public partial class View
    {
        public bool AreGraphicsOverridesAllowed() => !IsTemplate || ViewType != ViewType.Schedule;

        /// <summary>The parameters of a template that do not control its views (the model's "nonControlled" built-in names).</summary>
        public ICollection<ElementId> GetNonControlledTemplateParameterIds() =>
            (Dados?["nonControlled"]?.AsArray() ?? new JsonArray())
                .Select(n => new ElementId(Enum.Parse<BuiltInParameter>((string)n))).ToList();
    }

    public partial class ViewSection : View { }

    public partial class OverrideGraphicSettings
    {
        public bool IsSurfaceForegroundPatternVisible { get; private set; } = true;
        public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool visible) { IsSurfaceForegroundPatternVisible = visible; return this; }
    }
}
