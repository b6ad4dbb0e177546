// Part of the stand-in for Revit's API (added for part 006): sheets, viewports and their outlines,
// sheet sets and the project information, on the in-memory model. A viewport's box is the view's
// extent (its crop box, or what it owns) divided by the view's scale, in feet on the sheet.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public partial class ProjectInfo : Element
    {
        private string numero;
        public ProjectInfo() { Category = Category.De(BuiltInCategory.OST_ProjectInformation); }
        public string Number => numero ?? "";
        internal override void Ler(JsonObject o) { base.Ler(o); numero = (string)o["number"]; }
        internal override void Gravar(JsonObject o) { base.Gravar(o); if (numero != null) o["number"] = numero; }
    }

    public partial class Document
    {
        public ProjectInfo ProjectInformation => Elementos.OfType<ProjectInfo>().FirstOrDefault();
    }

    public partial class ViewSheet : View
    {
        private string numero = "";

        public ViewSheet() { ViewType = ViewType.DrawingSheet; Category = Category.De(BuiltInCategory.OST_Sheets); }

        public bool IsPlaceholder { get; internal set; }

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

        // Sheet names may repeat; only an empty name is refused.
        protected override void ValidarNome(string novo)
        {
            if (string.IsNullOrWhiteSpace(novo)) throw new Autodesk.Revit.Exceptions.ArgumentException("O nome não pode ser vazio.");
        }

        /// <summary>
        /// A new sheet with the next free number ("A101", "A102"…) and, for a title-block type, its
        /// title block owned by the sheet, sized by the type's SHEET_WIDTH/SHEET_HEIGHT.
        /// </summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            FamilySymbol tipo = null;
            if (titleBlockTypeId != ElementId.InvalidElementId)
            {
                tipo = document.GetElement(titleBlockTypeId) as FamilySymbol;
                if (tipo == null || tipo.Category?.BuiltInCategory != BuiltInCategory.OST_TitleBlocks)
                    throw new Autodesk.Revit.Exceptions.ArgumentException($"{titleBlockTypeId} não é um tipo de carimbo.");
            }
            int n = 101;
            var usados = new HashSet<string>(document.Elementos.OfType<ViewSheet>().Select(s => s.numero), StringComparer.OrdinalIgnoreCase);
            while (usados.Contains("A" + n)) n++;
            var folha = document.Adicionar(new ViewSheet { NomeProprio = "Sem nome", numero = "A" + n });
            if (tipo != null)
            {
                double w = tipo.get_Parameter(BuiltInParameter.SHEET_WIDTH)?.AsDouble() ?? 0;
                double h = tipo.get_Parameter(BuiltInParameter.SHEET_HEIGHT)?.AsDouble() ?? 0;
                var cb = new FamilyInstance { tipoId = tipo.Id, OwnerViewId = folha.Id, Caixa = new BoundingBoxXYZ { Min = XYZ.Zero, Max = new XYZ(w, h, 0) } };
                cb.AdicionarParametro("Largura da folha", StorageType.Double, w, true, BuiltInParameter.SHEET_WIDTH);
                cb.AdicionarParametro("Altura da folha", StorageType.Double, h, true, BuiltInParameter.SHEET_HEIGHT);
                document.Adicionar(cb);
            }
            return folha;
        }

        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            numero = (string)o["sheetNumber"] ?? "";
            IsPlaceholder = (bool?)o["placeholder"] ?? false;
        }

        internal override void Gravar(JsonObject o)
        {
            base.Gravar(o);
            o["sheetNumber"] = numero;
            if (IsPlaceholder) o["placeholder"] = true;
        }
    }

    public partial class View
    {
        /// <summary>Stand-in only: the view's extent in model feet (its crop box, else what it owns), or null.</summary>
        internal BoundingBoxXYZ Extensao()
        {
            if (ExtensaoDaVista() is BoundingBoxXYZ propria) return propria;
            if (Caixa != null) return Caixa;
            var caixas = Document.Elementos.Where(e => e.OwnerViewId == Id).Select(e => e.get_BoundingBox(this)).Where(b => b != null).ToList();
            if (caixas.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(caixas.Min(b => b.Min.X), caixas.Min(b => b.Min.Y), 0),
                Max = new XYZ(caixas.Max(b => b.Max.X), caixas.Max(b => b.Max.Y), 0),
            };
        }
    }

    public partial class Outline
    {
        public bool IsEmpty => MaximumPoint.X < MinimumPoint.X || MaximumPoint.Y < MinimumPoint.Y || MaximumPoint.Z < MinimumPoint.Z;
    }

    public partial class Viewport : Element
    {
        private const double MM = 304.8;
        private XYZ centro = XYZ.Zero;

        public Viewport() { Category = Category.De(BuiltInCategory.OST_Viewports); }

        public ElementId SheetId => OwnerViewId;
        public ElementId ViewId { get; internal set; } = ElementId.InvalidElementId;

        /// <summary>
        /// False for a sheet, a template, a view that is not placeable, or a view (other than a
        /// legend) already on a sheet.
        /// </summary>
        public static bool CanAddViewToSheet(Document document, ElementId sheetId, ElementId viewId)
        {
            if (!(document.GetElement(sheetId) is ViewSheet) || !(document.GetElement(viewId) is View v)) return false;
            if (v is ViewSheet || v.IsTemplate || v.ViewType == ViewType.Schedule || v.ViewType == ViewType.ProjectBrowser
                || v.ViewType == ViewType.SystemBrowser || v.ViewType == ViewType.Undefined) return false;
            return v.ViewType == ViewType.Legend || !document.Elementos.OfType<Viewport>().Any(p => p.ViewId == viewId);
        }

        /// <summary>Places the view on the sheet with its box centred at the point.</summary>
        public static Viewport Create(Document document, ElementId sheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, sheetId, viewId))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A vista não pode ser colocada nesta folha.");
            return document.Adicionar(new Viewport { OwnerViewId = sheetId, ViewId = viewId, centro = point });
        }

        private View Vista => Document.GetElement(ViewId) as View;

        public XYZ GetBoxCenter() => centro;

        public void SetBoxCenter(XYZ newCenterPoint)
        {
            Document.ExigirTransacao();
            var antes = centro;
            centro = newCenterPoint;
            Document.RegistrarDesfazer(() => centro = antes);
        }

        /// <summary>The view's extent at its scale, centred on the box centre, in feet on the sheet.</summary>
        public Outline GetBoxOutline()
        {
            var ext = Vista.Extensao();
            double w = ext == null ? 0 : (ext.Max.X - ext.Min.X) / Vista.Scale;
            double h = ext == null ? 0 : (ext.Max.Y - ext.Min.Y) / Vista.Scale;
            return new Outline(new XYZ(centro.X - w / 2, centro.Y - h / 2, 0), new XYZ(centro.X + w / 2, centro.Y + h / 2, 0));
        }

        /// <summary>
        /// The title under the box, from its left edge: 3 mm below it, 8 mm high, 3 mm of line per
        /// character of the view's name.
        /// </summary>
        public Outline GetLabelOutline()
        {
            var box = GetBoxOutline();
            double x0 = box.MinimumPoint.X + LabelOffset.X, y1 = box.MinimumPoint.Y - 3 / MM + LabelOffset.Y;
            return new Outline(new XYZ(x0, y1 - 8 / MM, 0), new XYZ(x0 + 3 * Vista.Name.Length / MM, y1, 0));
        }

        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            ViewId = Json.Id(o["viewId"]);
            if (o["center"] != null) centro = Json.Xyz(o["center"]);
        }

        internal override void Gravar(JsonObject o)
        {
            base.Gravar(o);
            o["viewId"] = ViewId.Value;
            o["center"] = Json.De(centro);
        }
    }

    public partial class ViewSet : IEnumerable
    {
        private readonly List<View> lista = new List<View>();
        public ViewSet() { }
        public bool Insert(View item) { if (lista.Contains(item)) return false; lista.Add(item); return true; }
        public int Size => lista.Count;
        public bool IsEmpty => lista.Count == 0;
        public IEnumerator GetEnumerator() => lista.GetEnumerator();
    }

    /// <summary>A named set of views and sheets (Revit's print/export sets).</summary>
    public partial class ViewSheetSet : Element
    {
        private List<ElementId> ids = new List<ElementId>();

        public ViewSet Views
        {
            get
            {
                var s = new ViewSet();
                foreach (var id in ids) if (Document.GetElement(id) is View v) s.Insert(v);
                return s;
            }
        }

        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            ids = (o["views"]?.AsArray() ?? new JsonArray()).Select(Json.Id).ToList();
        }

        internal override void Gravar(JsonObject o)
        {
            base.Gravar(o);
            o["views"] = new JsonArray(ids.Select(i => (JsonNode)i.Value).ToArray());
        }
    }
}
