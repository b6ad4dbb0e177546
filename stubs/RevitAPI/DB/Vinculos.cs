// Stand-in for Revit's API (links, references, transforms, view planes): RevitLinkInstance opens its
// linked model (a JSON model file, "path" relative to the host model) once and keeps that Document;
// its transform is "origin" plus a rotation about Z ("rotation", radians), also read from a "transform" object; "hiddenInViews" lists the
// views that hide it. ViewSection reads its plane from "origin", "right" and "up".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public partial class Reference
    {
        public Reference(Element element)
        {
            ElementId = element.Id;
            Documento = element.Document;
        }

        public ElementId ElementId { get; }
    }

    public partial class Element
    {
        public bool IsHidden(View view) => EscondidoEm(view);
        internal virtual bool EscondidoEm(View view) => view != null && view.ocultos.Contains(Id);
    }

    public partial class RevitLinkInstance : Instance
    {
        private string caminho;
        private Document vinculado;
        private XYZ origem = XYZ.Zero;
        private double rotacao;
        private HashSet<long> ocultoEm = new HashSet<long>();

        internal RevitLinkInstance() { }

        /// <summary>The linked model, loaded once; null when its file is not there (an unloaded link).</summary>
        public Document GetLinkDocument()
        {
            if (vinculado != null || string.IsNullOrEmpty(caminho)) return vinculado;
            string pasta = Path.GetDirectoryName(Document.PathName) ?? "";
            string arquivo = Path.IsPathRooted(caminho) ? caminho : Path.Combine(pasta, caminho);
            if (!File.Exists(arquivo)) return null;
            vinculado = Document.Ler(Document.Application, arquivo);
            vinculado.IsLinked = true;
            return vinculado;
        }

        public Transform GetTotalTransform() => Transform.RotacaoZ(rotacao, origem);
        internal override Transform TransformacaoPropria() => GetTotalTransform();

        internal override bool EscondidoEm(View view) => view != null && (ocultoEm.Contains(view.Id.Value) || base.EscondidoEm(view));

        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            caminho = (string)o["path"];
            var t = o["transform"] as JsonObject ?? o;
            if (t["origin"] != null) origem = Json.Xyz(t["origin"]);
            rotacao = (double?)t["rotation"] ?? 0;
            ocultoEm = new HashSet<long>((o["hiddenInViews"]?.AsArray() ?? new JsonArray()).Select(n => (long)n));
        }

        internal override void Gravar(JsonObject o)
        {
            base.Gravar(o);
            if (caminho != null) o["path"] = caminho;
            o["origin"] = Json.De(origem);
            if (rotacao != 0) o["rotation"] = rotacao;
            if (ocultoEm.Count > 0) o["hiddenInViews"] = new JsonArray(ocultoEm.Select(i => (JsonNode)i).ToArray());
        }
    }

    public partial class FilteredElementCollector
    {
        /// <summary>The elements of a linked model that the host view shows (none while the link is hidden or unloaded).</summary>
        public FilteredElementCollector(Document hostDocument, ElementId viewId, ElementId linkId)
        {
            var v = hostDocument.GetElement(viewId) as View
                    ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"{viewId} não é uma vista.");
            var li = hostDocument.GetElement(linkId) as RevitLinkInstance
                     ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"{linkId} não é uma instância de vínculo.");
            var ld = li.GetLinkDocument();
            fonte = ld == null || li.IsHidden(v) || !v.MostraModelo ? Enumerable.Empty<Element>()
                : ld.Elementos.Where(e => !e.ViewSpecific && !(e is ElementType) && !(e is View) && e.Category != null && v.Mostra(e));
        }

        public FilteredElementCollector OwnedByView(ElementId viewId) => Onde(e => e.OwnerViewId == viewId);
    }

    public partial class View
    {
        /// <summary>The view plane: a plan looks down the model's Z with X right and Y up.</summary>
        public virtual XYZ Origin => XYZ.Zero;
        public virtual XYZ RightDirection => XYZ.BasisX;
        public virtual XYZ UpDirection => XYZ.BasisY;
        public XYZ ViewDirection => RightDirection.CrossProduct(UpDirection);
    }

    public partial class ViewSection : View
    {
        private XYZ origem = XYZ.Zero, direita = XYZ.BasisX, cima = XYZ.BasisZ;

        internal ViewSection() { ViewType = ViewType.Section; }

        public override XYZ Origin => origem;
        public override XYZ RightDirection => direita;
        public override XYZ UpDirection => cima;

        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            if (o["origin"] != null) origem = Json.Xyz(o["origin"]);
            if (o["right"] != null) direita = Json.Xyz(o["right"]);
            if (o["up"] != null) cima = Json.Xyz(o["up"]);
        }

        internal override void Gravar(JsonObject o)
        {
            base.Gravar(o);
            o["origin"] = Json.De(origem);
            o["right"] = Json.De(direita);
            o["up"] = Json.De(cima);
        }
    }
}
