/*
 * Finds the horizontal free pipe ends at the base of each vertical riser in every loaded Revit
 * link and returns them in host-project coordinates. Coletar walks the link instances, skips
 * unloaded or untransformable ones, and gives each one a tower label. It then hands the link's
 * document, transform and pipes to PontosDoVinculo. That method builds a connectivity graph,
 * groups vertical pipes into risers by XY, and runs a bounded breadth-first search from each
 * riser's lowest pipe. The helpers Conectores, Sistema and ZMin swallow API exceptions and return
 * null, "" or double.MaxValue, so a single bad element never aborts the scan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

// Lê os pontos de ligação das prumadas de TODOS os vínculos carregados — cada
// vínculo é uma torre, o nome da instância "<nome> : <arquivo> - <TORRE>:<id>"
// dá o número da torre. Percorre a tubagem de cada prumada a partir do trecho
// mais baixo e registra cada conector livre horizontal: posição, direção,
// diâmetro do tubo, sistema e tipo de tubo.
// Coordenadas na forma final: a do vínculo × transform da instância, no
// sistema único do projeto.
namespace DalreTor.Services
{
    public static class LeitorPrumadas
    {
        /// <summary>
        /// Feet-to-metres factor: Revit internal lengths are in feet, so metre thresholds below are
        /// divided by FT and feet lengths are multiplied by it.
        /// </summary>
        private const double FT = 0.3048;

        /// <summary>
        /// Returns every point found across all links, and through resumo one line per tower with
        /// counts grouped by system code and diameter.
        /// </summary>
        public static List<PontoLigacao> Coletar(Document doc, out string resumo)
        {
            var pontos = new List<PontoLigacao>();
            var porTorre = new List<string>();

            // ordem estável de inserção → prumada 1..N de cada torre
            var instancias = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>()
                .OrderBy(li => li.Id.Value)
                .ToList();
            // Case-insensitive per-tag counter, so two instances whose names yield the same tag
            // become "3 #1" and "3 #2" in Id order.
            var contadorTorre = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var inst in instancias)
            {
                Document ld = null;
                // GetLinkDocument failing or returning null both mean the link cannot be read and
                // is skipped.
                try { ld = inst.GetLinkDocument(); } catch { }
                if (ld == null) continue; // vínculo descarregado

                Transform t;
                try { t = inst.GetTotalTransform(); }
                catch { continue; } // link à espera de transform — re-rodar

                var tubos = new FilteredElementCollector(ld)
                    .OfClass(typeof(Pipe)).Cast<Pipe>().ToList();
                // A link without pipes is skipped before its tag is counted, so it does not
                // consume a sequence number.
                if (tubos.Count == 0) continue;

                var torreTag = NomeTorre(inst.Name);
                // TryGetValue leaves seq at 0 for a new tag, so the first instance gets #1.
                contadorTorre.TryGetValue(torreTag, out int seq);
                seq += 1;
                contadorTorre[torreTag] = seq;
                var torre = $"{torreTag} #{seq}";

                // The transform t is passed down so that all Z comparisons and stored positions
                // are in host coordinates, not link coordinates.
                var novos = PontosDoVinculo(ld, t, tubos, torre);
                pontos.AddRange(novos);
                // Towers that yield no points are left out of the summary, although they still
                // used up their sequence number.
                if (novos.Count > 0)
                    porTorre.Add($"{torre}: {novos.Count} (" +
                        string.Join(" · ", novos
                            .GroupBy(p => $"{p.Sigla} Ø{p.DiamMm}")
                            .OrderBy(g => g.Key).Select(g => g.Key + "=" + g.Count()))
                        + ")");
            }

            // The summary is built only from towers with points, so an empty list means that no
            // link produced any point.
            resumo = porTorre.Count == 0
                ? "nenhum ponto de ligação nos vínculos carregados"
                : string.Join("\n", porTorre);
            return pontos;
        }

        // "BE-Blocos-Casa de Maquinas-3" → "3"
        private static string NomeTorre(string nomeInstancia)
        {
            // Keeps the text before the first " : ", so "A-B.rvt : x : y" becomes "A-B.rvt"; a
            // null name becomes "" and yields "".
            var nome = (nomeInstancia ?? "").Split(new[] { " : " }, StringSplitOptions.None)[0];
            if (nome.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
                nome = nome.Substring(0, nome.Length - 4);
            // Takes the text after the last hyphen only if something follows it; "Torre-" has
            // nothing after the hyphen and is returned whole.
            int i = nome.LastIndexOf('-');
            return (i >= 0 && i < nome.Length - 1 ? nome.Substring(i + 1) : nome).Trim();
        }

        // --- núcleo: roda dentro do doc do vínculo (sem fase/view) -------

        private static ConnectorSet Conectores(Element e)
        {
            try
            {
                // Only MEP curves and family instances with an MEP model have connectors; any
                // other element returns null.
                if (e is MEPCurve mc) return mc.ConnectorManager?.Connectors;
                if (e is FamilyInstance fi) return fi.MEPModel?.ConnectorManager?.Connectors;
            }
            catch { }
            return null;
        }

        private static string Sistema(Element e)
        {
            try
            {
                // Uses the displayed value of the system name; a blank or missing value falls
                // through to "".
                var p = e.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM);
                var s = p?.AsValueString();
                if (!string.IsNullOrWhiteSpace(s)) return s;
            }
            catch { }
            return "";
        }

        private static double ZMin(Element e, Transform t)
        {
            try
            {
                // For curve-based elements, takes the lower of the two transformed endpoints.
                if (e.Location is LocationCurve lc)
                    return Math.Min(t.OfPoint(lc.Curve.GetEndPoint(0)).Z,
                                    t.OfPoint(lc.Curve.GetEndPoint(1)).Z);
                var bb = e.get_BoundingBox(null);
                if (bb != null)
                    return Math.Min(t.OfPoint(bb.Min).Z, t.OfPoint(bb.Max).Z);
            }
            catch { }
            // MaxValue makes any threshold test in the search treat the element as too high, so
            // unreadable elements are never entered.
            return double.MaxValue;
        }

        private static List<PontoLigacao> PontosDoVinculo(
            Document ld, Transform t, List<Pipe> tubos, string torre)
        {
            var pontos = new List<PontoLigacao>();

            // --- grafo de conectividade por índice (IDs do próprio vínculo) ---
            var todos = new List<Element>(tubos);
            // Fittings, accessories and fixtures join the graph so the search can pass through
            // elbows, tees and devices between pipe segments.
            todos.AddRange(new FilteredElementCollector(ld)
                .OfCategory(BuiltInCategory.OST_PipeFitting).WhereElementIsNotElementType());
            todos.AddRange(new FilteredElementCollector(ld)
                .OfCategory(BuiltInCategory.OST_PipeAccessory).WhereElementIsNotElementType());
            todos.AddRange(new FilteredElementCollector(ld)
                .OfCategory(BuiltInCategory.OST_PlumbingFixtures)
                .WhereElementIsNotElementType());

            // porId limits the graph to these four kinds; connections to anything else are
            // ignored.
            var porId = new Dictionary<ElementId, Element>();
            foreach (var e in todos) porId[e.Id] = e;

            // Adjacency is built from both sides' connectors, and self-references are dropped.
            var viz = new Dictionary<ElementId, HashSet<ElementId>>();
            foreach (var e in todos)
            {
                var n = new HashSet<ElementId>();
                var conns = Conectores(e);
                if (conns != null)
                    foreach (Connector c in conns)
                    {
                        ConnectorSet refs = null;
                        // Only connected connectors have meaningful AllRefs; an exception counts
                        // as "no links".
                        try { if (c.IsConnected) refs = c.AllRefs; } catch { }
                        if (refs == null) continue;
                        foreach (Connector r in refs)
                        {
                            try
                            {
                                var o = r.Owner;
                                if (o != null && o.Id != e.Id && porId.ContainsKey(o.Id)) n.Add(o.Id);
                            }
                            catch { }
                        }
                    }
                viz[e.Id] = n;
            }

            // --- agrupa as prumadas por XY ---
            var verticais = new List<(Pipe tubo, XYZ baixo)>();
            foreach (var p in tubos)
            {
                // Only straight pipes can be risers; arcs and non-curve locations are skipped.
                if (!(p.Location is LocationCurve lc) || !(lc.Curve is Line l)) continue;
                var a = t.OfPoint(l.GetEndPoint(0));
                var b = t.OfPoint(l.GetEndPoint(1));
                var d = (b - a).GetLength();
                if (d * FT < 0.5) continue; // >=0,5 m
                // A Z component of 0.95 or more means the pipe is within about 18° of vertical.
                if (Math.Abs(d == 0 ? 0 : (b - a).Normalize().Z) < 0.95) continue; // vertical
                // The lower endpoint anchors grouping and ordering, whichever end the curve starts
                // at.
                verticais.Add((p, a.Z <= b.Z ? a : b));
            }
            // 0.05 / 0.3048 ≈ 0.164 ft is the XY tolerance for placing a segment in the same
            // riser.
            const double tolXY = 0.05 / FT; // 50 mm
            var prumadas = new List<List<(Pipe tubo, XYZ baixo)>>();
            foreach (var v in verticais.OrderBy(v => v.baixo.X).ThenBy(v => v.baixo.Y))
            {
                // A segment joins the first group that has any member within tolerance in both X
                // and Y, so a riser can extend along a chain of slightly offset segments.
                var g = prumadas.FirstOrDefault(gr => gr.Any(o =>
                    Math.Abs(o.baixo.X - v.baixo.X) < tolXY &&
                    Math.Abs(o.baixo.Y - v.baixo.Y) < tolXY));
                if (g == null) prumadas.Add(new List<(Pipe, XYZ)> { v });
                else g.Add(v);
            }

            // prumadas ordenadas por X, Y → id de cada tubo vertical ↔ nº da prumada
            var marca = new Dictionary<ElementId, int>();
            // Risers are numbered 1..N by their smallest X, then their smallest Y, in host
            // coordinates.
            var ordenadas = prumadas.OrderBy(g => g.Min(v => v.baixo.X)).ThenBy(g => g.Min(v => v.baixo.Y)).ToList();
            for (int i = 0; i < ordenadas.Count; i++)
                foreach (var v in ordenadas[i]) marca[v.tubo.Id] = i + 1;

            // --- percorre cada prumada a partir do trecho mais baixo,
            //     sem invadir as outras prumadas (até 25 saltos) ---
            const double margemLivre = 0.3 / FT;
             // Shared across all risers of this link, so a free end reachable from two risers is
             // credited only to the first one searched.
             var pontasContadas = new HashSet<string>();  // chave: tubo + conector
            for (int pi = 0; pi < ordenadas.Count; pi++)
            {
                int prumada = pi + 1;
                // tuboLig: trecho mais baixo da prumada — a busca começa aqui
                var tuboLig = ordenadas[pi].OrderBy(v => v.baixo.Z).First();
                double zLig = tuboLig.baixo.Z;

                var visit = new HashSet<ElementId> { tuboLig.tubo.Id };
                var fila = new Queue<(ElementId id, int d)>();
                fila.Enqueue((tuboLig.tubo.Id, 0));

                while (fila.Count > 0)
                {
                    // visit is reset per riser, so elements below the limit can be walked again by
                    // a later riser; only pontasContadas prevents double counting.
                    var (idAtual, d) = fila.Dequeue();
                    var atual = porId[idAtual];

                    // conector livre (sem conectar) do tubo atual, até a margem
                    // acima do tubo de ligação; cada par [elemento, conector]
                    // conta um ponto uma única vez.
                    if (atual is Pipe trecho)
                    {
                        var conns = Conectores(atual);
                        if (conns != null)
                            foreach (Connector c in conns)
                            {
                                bool pend;
                                // A pending point is an unconnected end connector of the piping
                                // domain; read errors simply exclude it.
                                try { pend = c.ConnectorType == ConnectorType.End &&
                                             c.Domain == Domain.DomainPiping && !c.IsConnected; }
                                catch { pend = false; }
                                if (!pend) continue;
                                XYZ orig, zb;
                                try { orig = t.OfPoint(c.Origin); zb = t.OfVector(c.CoordinateSystem.BasisZ); }
                                catch { continue; }
                                if (orig.Z > zLig + margemLivre) continue; // acima do tubo de ligação
                                // The connector's outward Z axis must have |Z| ≤ 0.3, so the
                                // stored direction, flattened to XY, is never zero-length.
                                if (Math.Abs(zb.Z) > 0.3) continue;        // horizontal
                                // The key combines the pipe's Id value and the connector's Id
                                // within that pipe.
                                var chave = $"{idAtual.Value}:{c.Id}";
                                if (!pontasContadas.Add(chave)) continue;
                                pontos.Add(new PontoLigacao
                                {
                                    Pos = orig,
                                    Dir = new XYZ(zb.X, zb.Y, 0).Normalize(),
                                    DiamFt = trecho.Diameter,
                                    Sistema = Sistema(atual),
                                    TipoTubo = trecho.PipeType?.Name ?? "",
                                    Torre = torre, Prumada = prumada
                                });
                            }
                    }

                    // Elements at depth 25 are still inspected for free ends but their neighbours
                    // are not queued.
                    if (d >= 25) continue;
                    foreach (var vId in viz[idAtual])
                    {
                        if (visit.Contains(vId)) continue;
                        var el = porId[vId];
                        // A neighbour whose lowest point is above the limit is skipped, which
                        // keeps the search near the riser base.
                        if (ZMin(el, t) > zLig + margemLivre) continue;
                        // Vertical pipes assigned to another riser block the walk, so neighbouring
                        // risers joined by fittings are not invaded; unmarked elements pass.
                        if (marca.TryGetValue(vId, out int m) && m != prumada) continue;
                        visit.Add(vId);
                        fila.Enqueue((vId, d + 1));
                    }
                }
            }
            return pontos;
        }
    }
}
