// Part of the stand-in for Revit's API (added for 002_DalreTor so its view jobs compile and run on
// the in-memory model): temporary/permanent isolation, category and workset visibility, view
// templates, locked 3D views and their orientation, worksets, parameter filters with string rules,
// sheets, viewports and project information, detail curves and type duplication.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public enum ViewDiscipline { Architectural = 1, Structural = 2, Mechanical = 4, Electrical = 8, Plumbing = 16, Coordination = 4095 }
    public enum TemporaryViewMode { RevealHiddenElements = 1, TemporaryHideIsolate = 2, WorksharingDisplay = 3, RevealConstraints = 4 }
    public enum WorksetKind { OtherWorkset = 0, UserWorkset = 1, FamilyWorkset = 2, StandardWorkset = 3, ViewWorkset = 4 }
    public enum WorksetVisibility { Visible = 0, Hidden = 1, UseGlobalSetting = 2 }

    public partial class View
    {
        /// <summary>Stand-in only: the temporary isolation (null when none is active).</summary>
        internal HashSet<ElementId> isolados;
        internal readonly HashSet<ElementId> categoriasOcultas = new HashSet<ElementId>();
        internal readonly Dictionary<int, WorksetVisibility> worksets = new Dictionary<int, WorksetVisibility>();
        private ElementId modelo = ElementId.InvalidElementId;

        private void Mudar(Action fazer, Action desfazer)
        {
            Document.ExigirTransacao();
            fazer();
            Document.RegistrarDesfazer(desfazer);
        }

        public ElementId ViewTemplateId
        {
            get => modelo;
            set { var antes = modelo; Mudar(() => modelo = value ?? ElementId.InvalidElementId, () => modelo = antes); }
        }

        public void IsolateElementsTemporary(ICollection<ElementId> elementIds)
        {
            var antes = isolados;
            Mudar(() => isolados = new HashSet<ElementId>(elementIds), () => isolados = antes);
        }

        public bool IsTemporaryHideIsolateActive() => isolados != null;

        public void DisableTemporaryViewMode(TemporaryViewMode mode)
        {
            if (mode != TemporaryViewMode.TemporaryHideIsolate) return;
            var antes = isolados;
            Mudar(() => isolados = null, () => isolados = antes);
        }

        /// <summary>Hides, for good, every model element the temporary isolation leaves out.</summary>
        public void ConvertTemporaryHideIsolateToPermanent()
        {
            if (isolados == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Não há isolamento temporário ativo.");
            var manter = isolados;
            var esconder = Document.Elementos.Where(e => !manter.Contains(e.Id) && e.CanBeHidden(this)).Select(e => e.Id).ToList();
            Mudar(() => { ocultos.UnionWith(esconder); isolados = null; }, () => { ocultos.ExceptWith(esconder); isolados = manter; });
        }

        public void UnhideElements(ICollection<ElementId> elementIds)
        {
            var mostrar = elementIds.Where(ocultos.Contains).ToList();
            Mudar(() => ocultos.ExceptWith(mostrar), () => ocultos.UnionWith(mostrar));
        }

        public bool CanCategoryBeHidden(ElementId categoryId) => !IsTemplate && categoryId != null && categoryId != ElementId.InvalidElementId;

        public bool GetCategoryHidden(ElementId categoryId) => categoriasOcultas.Contains(categoryId);

        public void SetCategoryHidden(ElementId categoryId, bool hide)
        {
            if (!CanCategoryBeHidden(categoryId)) throw new Autodesk.Revit.Exceptions.ArgumentException("A categoria não pode ser ocultada nesta vista.");
            bool antes = categoriasOcultas.Contains(categoryId);
            Mudar(() => { if (hide) categoriasOcultas.Add(categoryId); else categoriasOcultas.Remove(categoryId); },
                  () => { if (antes) categoriasOcultas.Add(categoryId); else categoriasOcultas.Remove(categoryId); });
        }

        public void SetWorksetVisibility(WorksetId worksetId, WorksetVisibility visible)
        {
            bool tinha = worksets.TryGetValue(worksetId.IntegerValue, out var antes);
            Mudar(() => worksets[worksetId.IntegerValue] = visible,
                  () => { if (tinha) worksets[worksetId.IntegerValue] = antes; else worksets.Remove(worksetId.IntegerValue); });
        }
    }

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
        private ViewOrientation3D orientacao;
        public bool IsLocked { get; private set; }

        public ViewOrientation3D GetOrientation() => orientacao;

        public void SetOrientation(ViewOrientation3D newViewOrientation3D)
        {
            if (IsLocked) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A vista 3D está travada.");
            var antes = orientacao;
            var view = (View)this;
            Document.ExigirTransacao();
            orientacao = newViewOrientation3D;
            Document.RegistrarDesfazer(() => orientacao = antes);
        }

        public void Unlock()
        {
            Document.ExigirTransacao();
            bool antes = IsLocked;
            IsLocked = false;
            Document.RegistrarDesfazer(() => IsLocked = antes);
        }
    }

    // ----- worksets (a model's worksets are its "Workset" elements: {"class":"WorksetDoModelo","worksetId":n,"kind":"UserWorkset"}) -----

    internal class WorksetDoModelo : Element
    {
        internal int Numero;
        internal WorksetKind Tipo = WorksetKind.UserWorkset;
        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            Numero = (int)o["worksetId"];
            Tipo = Enum.Parse<WorksetKind>((string)o["kind"] ?? "UserWorkset");
        }
        internal override void Gravar(JsonObject o) { base.Gravar(o); o["worksetId"] = Numero; o["kind"] = Tipo.ToString(); }
    }

    public partial class WorksetId
    {
        public WorksetId(int id) { IntegerValue = id; }
        public int IntegerValue { get; }
        public override bool Equals(object o) => o is WorksetId w && w.IntegerValue == IntegerValue;
        public override int GetHashCode() => IntegerValue;
    }

    public partial class Workset
    {
        internal Workset(WorksetDoModelo w) { Id = new WorksetId(w.Numero); Name = w.Name; Kind = w.Tipo; }
        public WorksetId Id { get; }
        public string Name { get; }
        public WorksetKind Kind { get; }
    }

    public partial class FilteredWorksetCollector : IEnumerable<Workset>
    {
        private IEnumerable<WorksetDoModelo> fonte;
        public FilteredWorksetCollector(Document document)
        {
            if (!document.IsWorkshared) throw new Autodesk.Revit.Exceptions.ArgumentException("O documento não é compartilhado.");
            fonte = document.Elementos.OfType<WorksetDoModelo>();
        }
        public FilteredWorksetCollector OfKind(WorksetKind worksetKind) { fonte = fonte.Where(w => w.Tipo == worksetKind); return this; }
        public IEnumerator<Workset> GetEnumerator() => fonte.Select(w => new Workset(w)).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Document
    {
        /// <summary>A model with worksets is workshared.</summary>
        public bool IsWorkshared => Elementos.OfType<WorksetDoModelo>().Any();
        public ProjectInfo ProjectInformation => Elementos.OfType<ProjectInfo>().FirstOrDefault();
    }

    public partial class ProjectInfo : Element
    {
        public string Number => LookupParameter("Número do projeto")?.AsString() ?? "";
        public string ClientName => LookupParameter("Nome do cliente")?.AsString() ?? "";
    }

    // ----- parameter filters -----

    public abstract partial class FilterRule { internal abstract bool Passa(Element e); }

    public partial class ParameterValueProvider
    {
        public ParameterValueProvider(ElementId parameter) { Parameter = parameter; }
        public ElementId Parameter { get; }
        internal Parameter De(Element e) => e.parametros.FirstOrDefault(p => p.Id == Parameter);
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

    public partial class ElementParameterFilter : ElementFilter
    {
        private readonly FilterRule regra;
        public ElementParameterFilter(FilterRule rule) { regra = rule; }
        internal override bool Testa(Element e) => regra.Passa(e);
    }

    public partial class ParameterFilterElement
    {
        internal ElementFilter filtroElementos;
        public ElementFilter GetElementFilter() => filtroElementos;

        public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
        {
            var f = Create(document, name, categories);
            f.filtroElementos = elementFilter;
            return f;
        }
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

    // ----- sheets and viewports -----

    public partial class ViewSheet : View
    {
        private string numero = "";
        public ViewSheet() { ViewType = ViewType.DrawingSheet; Category = Category.De(BuiltInCategory.OST_Sheets); }

        /// <summary>Unique among the sheets of the model, as in Revit.</summary>
        public string SheetNumber
        {
            get => numero;
            set
            {
                if (string.IsNullOrWhiteSpace(value)) throw new Autodesk.Revit.Exceptions.ArgumentException("O número da folha não pode ser vazio.");
                if (Document != null && Document.Elementos.OfType<ViewSheet>().Any(s => s != this && string.Equals(s.numero, value, StringComparison.OrdinalIgnoreCase)))
                    throw new Autodesk.Revit.Exceptions.ArgumentException($"O número de folha '{value}' já está em uso.");
                Document?.ExigirTransacao();
                string antes = numero;
                numero = value;
                Document?.RegistrarDesfazer(() => numero = antes);
            }
        }

        protected override void ValidarNome(string novo)
        {
            if (string.IsNullOrWhiteSpace(novo)) throw new Autodesk.Revit.Exceptions.ArgumentException("O nome não pode ser vazio.");
        }

        public ISet<ElementId> GetAllViewports() =>
            new HashSet<ElementId>(Document.Elementos.OfType<Viewport>().Where(v => v.OwnerViewId == Id).Select(v => v.Id));

        /// <summary>A new sheet with the next free number and its title block (the type's box, from the model's "bbox").</summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            var tipo = document.GetElement(titleBlockTypeId) as FamilySymbol;
            if (tipo == null || tipo.Category?.BuiltInCategory != BuiltInCategory.OST_TitleBlocks)
                throw new Autodesk.Revit.Exceptions.ArgumentException($"{titleBlockTypeId} não é um tipo de carimbo.");
            int n = 101;
            var usados = new HashSet<string>(document.Elementos.OfType<ViewSheet>().Select(s => s.numero), StringComparer.OrdinalIgnoreCase);
            while (usados.Contains("A" + n)) n++;
            var folha = document.Adicionar(new ViewSheet { NomeProprio = "Sem nome", numero = "A" + n });
            document.Adicionar(new FamilyInstance { tipoId = tipo.Id, OwnerViewId = folha.Id, Caixa = tipo.Caixa });
            return folha;
        }

        internal override void Ler(JsonObject o) { base.Ler(o); numero = (string)o["sheetNumber"] ?? ""; }
        internal override void Gravar(JsonObject o) { base.Gravar(o); o["sheetNumber"] = numero; }
    }

    public partial class Viewport : Element
    {
        private XYZ centro = XYZ.Zero;
        private XYZ rotulo = XYZ.Zero;
        public Viewport() { Category = Category.De(BuiltInCategory.OST_Viewports); }

        public ElementId SheetId => OwnerViewId;
        public ElementId ViewId { get; internal set; } = ElementId.InvalidElementId;
        private View Vista => Document.GetElement(ViewId) as View;

        /// <summary>False for a sheet or a template, or a view (other than a legend) already on a sheet.</summary>
        public static bool CanAddViewToSheet(Document document, ElementId sheetId, ElementId viewId)
        {
            if (!(document.GetElement(sheetId) is ViewSheet) || !(document.GetElement(viewId) is View v) || v is ViewSheet || v.IsTemplate) return false;
            return v.ViewType == ViewType.Legend || !document.Elementos.OfType<Viewport>().Any(p => p.ViewId == viewId);
        }

        public static Viewport Create(Document document, ElementId sheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, sheetId, viewId)) throw new Autodesk.Revit.Exceptions.ArgumentException("A vista não pode ser colocada nesta folha.");
            return document.Adicionar(new Viewport { OwnerViewId = sheetId, ViewId = viewId, centro = point });
        }

        public XYZ GetBoxCenter() => centro;
        public void SetBoxCenter(XYZ newCenterPoint) { Document.ExigirTransacao(); var a = centro; centro = newCenterPoint; Document.RegistrarDesfazer(() => centro = a); }

        public XYZ LabelOffset
        {
            get => rotulo;
            set { Document.ExigirTransacao(); var a = rotulo; rotulo = value; Document.RegistrarDesfazer(() => rotulo = a); }
        }

        /// <summary>The view's extent (its crop box, else what it shows or owns) at its scale, centred on the box centre.</summary>
        public Outline GetBoxOutline()
        {
            var v = Vista;
            var caixas = (v.CropBoxActive ? new List<BoundingBoxXYZ> { v.CropBox }
                : new FilteredElementCollector(Document, v.Id).Where(e => !e.IsHidden(v)).Select(e => e.get_BoundingBox(v)).Where(b => b != null).ToList());
            double w = caixas.Count == 0 ? 0 : (caixas.Max(b => b.Max.X) - caixas.Min(b => b.Min.X)) / v.Scale;
            double h = caixas.Count == 0 ? 0 : (caixas.Max(b => b.Max.Y) - caixas.Min(b => b.Min.Y)) / v.Scale;
            return new Outline(new XYZ(centro.X - w / 2, centro.Y - h / 2, 0), new XYZ(centro.X + w / 2, centro.Y + h / 2, 0));
        }

        /// <summary>The title under the box: 3 mm below it, 8 mm high, 3 mm per character of the view's name, moved by LabelOffset.</summary>
        public Outline GetLabelOutline()
        {
            const double MM = 304.8;
            var box = GetBoxOutline();
            double x0 = box.MinimumPoint.X + rotulo.X, y1 = box.MinimumPoint.Y - 3 / MM + rotulo.Y;
            return new Outline(new XYZ(x0, y1 - 8 / MM, 0), new XYZ(x0 + 3 * Vista.Name.Length / MM, y1, 0));
        }

        /// <summary>The viewport types of the model (element types of the viewport category).</summary>
        public ICollection<ElementId> GetValidTypes() =>
            Document.Elementos.OfType<ElementType>().Where(t => t.Category?.BuiltInCategory == BuiltInCategory.OST_Viewports).Select(t => t.Id).ToList();

        internal override void Ler(JsonObject o) { base.Ler(o); ViewId = Json.Id(o["viewId"]); if (o["center"] != null) centro = Json.Xyz(o["center"]); }
        internal override void Gravar(JsonObject o) { base.Gravar(o); o["viewId"] = ViewId.Value; o["center"] = Json.De(centro); }
    }

    // ----- detail curves and type duplication -----

    public partial class CurveElement : Element
    {
        public Curve GeometryCurve => (Location as LocationCurve)?.Curve;
    }

    public partial class DetailCurve : CurveElement { }

    public partial class ElementType
    {
        /// <summary>A copy of the type under a new name (unique among the types of its class).</summary>
        public ElementType Duplicate(string name)
        {
            if (Document.Elementos.OfType<ElementType>().Any(t => t.GetType() == GetType() && t.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"Já existe um tipo chamado '{name}'.");
            return (ElementType)Document.Copiar(this, o => o["name"] = name);
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        /// <summary>A detail line drawn in a view (owned by it).</summary>
        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            if (view == null || !(view.ViewType == ViewType.DraftingView || view.ViewType == ViewType.Legend || view.ViewType == ViewType.FloorPlan
                || view.ViewType == ViewType.Section || view.ViewType == ViewType.Detail || view.ViewType == ViewType.DrawingSheet))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A vista não aceita linhas de detalhe.");
            return doc.Adicionar(new DetailCurve { OwnerViewId = view.Id, Location = new LocationCurve(geometryCurve), Category = Category.De(BuiltInCategory.OST_Lines) });
        }
    }
}

namespace Autodesk.Revit.UI
{
    /// <summary>Revit's preview of a view inside a WPF window; here it only holds its document and view.</summary>
    public partial class PreviewControl : System.Windows.Controls.Grid, System.IDisposable
    {
        public PreviewControl(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.ElementId viewId) { Document = document; ViewId = viewId; }
        public Autodesk.Revit.DB.Document Document { get; }
        public Autodesk.Revit.DB.ElementId ViewId { get; }
        public void Dispose() { }
    }
}
