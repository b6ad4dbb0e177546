// Part of the stand-in for Revit's API: the JSON model form's keys this part's stand-in adds to the
// core's elements, read and written through the core's hooks (registered when the assembly loads):
//   family instance: "connectors": [{"id", "origin", "dir", "radius", "domain", "shape"}],
//                    "hand": [x,y,z], "depthParameter": "name"
//   any element:     "connections": [[connector id, other element id, other connector id]],
//                    "entities" (extensible storage), and "spec" in a parameter's object form
//   family symbol:   "instanceParameters": {...} (the parameters each new instance gets)
using System;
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

        private static void Ler(Element e, JsonObject o)
        {
            if (o["parameters"] is JsonObject ps)
                foreach (var kv in ps)
                    if (kv.Value is JsonObject po && po["spec"] != null && e.LookupParameter(kv.Key) is Parameter p)
                        p.Definition.Especie = SpecTypeId.DoNome((string)po["spec"]);
            if (e is FamilyInstance fi)
            {
                int n = 0;
                foreach (JsonObject c in o["connectors"]?.AsArray() ?? new JsonArray())
                {
                    n++;
                    fi.NovoConector((int?)c["id"] ?? n, Json.Xyz(c["origin"]), Json.Xyz(c["dir"]), (double?)c["radius"] ?? 0,
                        Enum.Parse<Domain>((string)c["domain"] ?? "DomainPiping"), Enum.Parse<ConnectorProfileType>((string)c["shape"] ?? "Round"));
                }
                if (o["hand"] != null) fi.mao = Json.Xyz(o["hand"]);
                fi.parametroProfundidade = (string)o["depthParameter"];
                if (fi.parametroProfundidade != null) fi.profundidadeBase = fi.ValorProfundidade();
            }
            if (e is FamilySymbol s && o["instanceParameters"] is JsonObject ip) s.parametrosInstancia = (JsonObject)ip.DeepClone();
            if (o["connections"] is JsonArray cs && cs.Count > 0)
            {
                e.conexoesPendentes = cs.Select(x => ((int)x[0], (long)x[1], (int)x[2])).ToList();
                if (e.Document != null) e.Document.temConexoesPendentes = true;
            }
            Element.LerEntidades(e, o);
        }

        private static void Gravar(Element e, JsonObject o)
        {
            if (o["parameters"] is JsonObject ps)
                foreach (var p in e.parametros.Where(x => x.Definition.Especie != null))
                {
                    var v = ps[p.Definition.Name];
                    if (!(v is JsonObject po)) { po = new JsonObject { ["value"] = v?.DeepClone(), ["storage"] = p.StorageType.ToString() }; ps[p.Definition.Name] = po; }
                    po["spec"] = SpecTypeId.Nome(p.Definition.Especie);
                }
            if (e is FamilyInstance fi)
            {
                if (fi.conectoresFamilia != null)
                    o["connectors"] = new JsonArray(fi.conectoresFamilia.Select(c => (JsonNode)new JsonObject
                    {
                        ["id"] = c.Id, ["origin"] = Json.De(c.Origin), ["dir"] = Json.De(c.CoordinateSystem.BasisZ),
                        ["radius"] = c.Radius, ["domain"] = c.Domain.ToString(), ["shape"] = c.Shape.ToString(),
                    }).ToArray());
                if (fi.mao != null) o["hand"] = Json.De(fi.mao);
                if (fi.parametroProfundidade != null)
                {
                    o["depthParameter"] = fi.parametroProfundidade;
                    // The bottom as it stands now, so the model reads back at its current depth.
                    var bb = fi.get_BoundingBox(null);
                    if (bb != null) o["bbox"] = new JsonArray(Json.De(bb.Min), Json.De(bb.Max));
                }
            }
            if (e is FamilySymbol s && s.parametrosInstancia != null) o["instanceParameters"] = s.parametrosInstancia.DeepClone();
            var ligs = Connector.De(e).SelectMany(c => c.AllRefs.Cast<Connector>().Select(r => (JsonNode)new JsonArray(c.Id, r.Owner.Id.Value, r.Id))).ToArray();
            if (ligs.Length > 0) o["connections"] = new JsonArray(ligs);
            Element.GravarEntidades(e, o);
        }
    }
}
