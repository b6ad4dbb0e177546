// Part of the stand-in for Revit's API (added for part 012): linked models. A link instance loads
// another JSON model ("path", relative to the host's file) and places it by "transform"
// ({"origin": [x,y,z], "rotation": radians about Z}); collectors can read a link through a view.
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public partial class RevitLinkInstance
    {
        private Document ligado;
        private string caminho;
        private XYZ origem = XYZ.Zero;
        private double rotacao;

        public Document GetLinkDocument() => ligado;
        public Transform GetTotalTransform() => Transform.RotacaoZ(rotacao, origem);
        public Transform GetTransform() => GetTotalTransform();

        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            caminho = (string)o["path"];
            if (o["transform"] is JsonObject t)
            {
                if (t["origin"] != null) origem = Json.Xyz(t["origin"]);
                rotacao = (double?)t["rotation"] ?? 0;
            }
        }

        internal override void Gravar(JsonObject o)
        {
            base.Gravar(o);
            if (caminho != null) o["path"] = caminho;
            o["transform"] = new JsonObject { ["origin"] = Json.De(origem), ["rotation"] = rotacao };
        }

        /// <summary>Loads the linked model; a missing file leaves the link unloaded.</summary>
        internal override void Resolver()
        {
            if (caminho == null) return;
            string pasta = string.IsNullOrEmpty(Document.PathName) ? "" : Path.GetDirectoryName(Document.PathName);
            string arquivo = Path.Combine(pasta, caminho);
            if (!File.Exists(arquivo)) return;
            ligado = Document.Ler(Document.Application, arquivo);
            ligado.IsLinked = true;
        }
    }

    public partial class FilteredElementCollector
    {
        /// <summary>The linked model's elements as seen in a host view.</summary>
        public FilteredElementCollector(Document document, ElementId viewId, ElementId linkId)
        {
            var v = document.GetElement(viewId) as View
                    ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"{viewId} não é uma vista.");
            var ld = (document.GetElement(linkId) as RevitLinkInstance
                      ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"{linkId} não é um vínculo.")).GetLinkDocument()
                     ?? throw new Autodesk.Revit.Exceptions.ArgumentException("O vínculo não está carregado.");
            fonte = ld.Elementos.Where(e => v.MostraModelo && !e.ViewSpecific && !(e is ElementType) && !(e is View) && e.Category != null);
        }
    }
}
