// Stand-in for Revit's API (FilteredElementCollector and element filters): queries over the
// in-memory model, computed from the elements themselves.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> fonte;

        /// <summary>
        /// Enumerating or calling ToElements with no filter applied yields every element here,
        /// while Revit throws an InvalidOperationException until at least one filter has been
        /// applied.
        /// </summary>
        public FilteredElementCollector(Document document) { fonte = document.Elementos; }

        /// <summary>What a view shows: what it owns and, in a model view, the model's elements.</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            var v = document.GetElement(viewId) as View
                    ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"{viewId} não é uma vista.");
            fonte = document.Elementos.Where(e => e.OwnerViewId == viewId
                || (v.MostraModelo && !e.ViewSpecific && !(e is ElementType) && !(e is View) && e.Category != null && v.Mostra(e)));
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            var ids = new HashSet<ElementId>(elementIds);
            fonte = document.Elementos.Where(e => ids.Contains(e.Id));
        }

        private FilteredElementCollector Onde(Func<Element, bool> f) { fonte = fonte.Where(f); return this; }

        /// <summary>
        /// Any Type is accepted and matched with IsInstanceOfType; Revit's class filter throws an
        /// ArgumentException for a type that is not an Element subclass or is one of the API-only
        /// subclasses such as Room.
        /// </summary>
        public FilteredElementCollector OfClass(Type type) => Onde(e => type.IsInstanceOfType(e));
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Onde(e => e.Category?.BuiltInCategory == category);
        public FilteredElementCollector OfCategoryId(ElementId categoryId) => Onde(e => e.Category != null && e.Category.Id == categoryId);
        public FilteredElementCollector WhereElementIsNotElementType() => Onde(e => !(e is ElementType));
        public FilteredElementCollector WhereElementIsElementType() => Onde(e => e is ElementType);
        public FilteredElementCollector WhereElementIsViewIndependent() => Onde(e => !e.ViewSpecific);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Onde(filter.Passa);
        public FilteredElementCollector Excluding(ICollection<ElementId> ids)
        {
            var fora = new HashSet<ElementId>(ids);
            return Onde(e => !fora.Contains(e.Id));
        }

        public IList<Element> ToElements() => fonte.ToList();
        public ICollection<ElementId> ToElementIds() => fonte.Select(e => e.Id).ToList();
        public Element FirstElement() => fonte.FirstOrDefault();
        public ElementId FirstElementId() => fonte.FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
        public int GetElementCount() => fonte.Count();
        public IEnumerator<Element> GetEnumerator() => fonte.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class ElementFilter
    {
        protected ElementFilter(bool inverted = false) { Inverted = inverted; }
        public bool Inverted { get; }
        internal bool Passa(Element e) => Testa(e) != Inverted;
        internal abstract bool Testa(Element e);
        public bool PassesFilter(Element element) => Passa(element);
        public bool PassesFilter(Document document, ElementId id) => document.GetElement(id) is Element e && Passa(e);
    }

    public partial class ElementCategoryFilter : ElementFilter
    {
        private readonly long cat;
        public ElementCategoryFilter(BuiltInCategory category) : this(category, false) { }
        public ElementCategoryFilter(BuiltInCategory category, bool inverted) : base(inverted) { cat = (long)category; }
        public ElementCategoryFilter(ElementId categoryId) : this(categoryId, false) { }
        public ElementCategoryFilter(ElementId categoryId, bool inverted) : base(inverted) { cat = categoryId.Value; }
        internal override bool Testa(Element e) => e.Category != null && e.Category.Id.Value == cat;
    }

    public partial class ElementMulticategoryFilter : ElementFilter
    {
        private readonly HashSet<long> cats;
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories) : this(categories, false) { }
        public ElementMulticategoryFilter(ICollection<BuiltInCategory> categories, bool inverted) : base(inverted)
        { cats = new HashSet<long>(categories.Select(c => (long)c)); }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds) : this(categoryIds, false) { }
        public ElementMulticategoryFilter(ICollection<ElementId> categoryIds, bool inverted) : base(inverted)
        { cats = new HashSet<long>(categoryIds.Select(c => c.Value)); }
        internal override bool Testa(Element e) => e.Category != null && cats.Contains(e.Category.Id.Value);
    }

    public partial class ElementClassFilter : ElementFilter
    {
        private readonly Type tipo;
        public ElementClassFilter(Type type) : this(type, false) { }
        public ElementClassFilter(Type type, bool inverted) : base(inverted) { tipo = type; }
        internal override bool Testa(Element e) => tipo.IsInstanceOfType(e);
    }

    public partial class ElementIsElementTypeFilter : ElementFilter
    {
        public ElementIsElementTypeFilter() : this(false) { }
        public ElementIsElementTypeFilter(bool inverted) : base(inverted) { }
        internal override bool Testa(Element e) => e is ElementType;
    }

    public partial class LogicalOrFilter : ElementFilter
    {
        private readonly List<ElementFilter> filtros;
        public LogicalOrFilter(ElementFilter a, ElementFilter b) { filtros = new List<ElementFilter> { a, b }; }
        public LogicalOrFilter(IList<ElementFilter> filters) { filtros = filters.ToList(); }
        internal override bool Testa(Element e) => filtros.Any(f => f.Passa(e));
    }

    public partial class LogicalAndFilter : ElementFilter
    {
        private readonly List<ElementFilter> filtros;
        public LogicalAndFilter(ElementFilter a, ElementFilter b) { filtros = new List<ElementFilter> { a, b }; }
        public LogicalAndFilter(IList<ElementFilter> filters) { filtros = filters.ToList(); }
        internal override bool Testa(Element e) => filtros.All(f => f.Passa(e));
    }
}
