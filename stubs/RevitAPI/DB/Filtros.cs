// Part of the stand-in for Revit's API (added for part 004, on 002's parameter filters): the
// "contains" rule, setting a filter's element filter, view templates that control filters, the
// surface pattern visibility of an override, and section views.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public partial class FilterStringContains : FilterStringRuleEvaluator
    {
        public FilterStringContains() { }
        internal override bool Avalia(string valor, string regra) => (valor ?? "").IndexOf(regra ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static partial class ParameterFilterRuleFactory
    {
        public static FilterRule CreateContainsRule(ElementId parameter, string value) =>
            new FilterStringRule(new ParameterValueProvider(parameter), new FilterStringContains(), value);
    }

    public partial class ParameterFilterElement
    {
        public void SetElementFilter(ElementFilter elementFilter)
        {
            Document.ExigirTransacao();
            var antes = filtroElementos;
            filtroElementos = elementFilter;
            Document.RegistrarDesfazer(() => filtroElementos = antes);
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
