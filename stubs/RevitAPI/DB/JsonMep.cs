// Part of the stand-in for Revit's API (added for part 007): JSON model keys read and written through
// the core's element hooks (registered when the assembly loads):
//   a parameter's object form may give "spec" ("Length" or a spec id): its GetDataType();
//   a family instance may give "depthParameter": the parameter its bottom follows.
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
#pragma warning disable CA2255 // the stand-in registers its JSON keys when the assembly loads
    internal static class JsonMep
    {
        [ModuleInitializer]
        internal static void Registrar()
        {
            Element.LeitoresExtras.Add(Ler);
            Element.GravadoresExtras.Add(Gravar);
        }

        private static string Spec(string n) => n == "Length" ? SpecTypeId.Length.TypeId : n;

        private static void Ler(Element e, JsonObject o)
        {
            if (o["parameters"] is JsonObject ps)
                foreach (var kv in ps)
                    if (kv.Value is JsonObject po && po["spec"] != null && e.LookupParameter(kv.Key) is Parameter p)
                        p.Definition.TipoDeDado = new ForgeTypeId(Spec((string)po["spec"]));
            if (e is FamilyInstance fi && o["depthParameter"] != null)
            {
                fi.parametroProfundidade = (string)o["depthParameter"];
                fi.profundidadeBase = fi.ValorProfundidade();
            }
        }

        private static void Gravar(Element e, JsonObject o)
        {
            if (o["parameters"] is JsonObject ps)
                foreach (var p in e.parametros.Where(x => x.Definition.TipoDeDado != null && x.Definition.TipoDeDado == SpecTypeId.Length))
                {
                    var v = ps[p.Definition.Name];
                    if (!(v is JsonObject po)) { po = new JsonObject { ["value"] = v?.DeepClone(), ["storage"] = p.StorageType.ToString() }; ps[p.Definition.Name] = po; }
                    po["spec"] = "Length";
                }
            if (e is FamilyInstance fi && fi.parametroProfundidade != null)
            {
                o["depthParameter"] = fi.parametroProfundidade;
                // The bottom as it stands now, so the model reads back at its current depth.
                var bb = fi.get_BoundingBox(null);
                if (bb != null) o["bbox"] = new JsonArray(Json.De(bb.Min), Json.De(bb.Max));
            }
        }
    }
}
