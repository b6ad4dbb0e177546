/*
 * Builds and walks a connectivity graph over Revit conduits, conduit fittings and other elements
 * for PecaCalculator. The classification helpers test category ids and match normalized family or
 * type names against pattern lists. ConstruirGrafo links listed elements whose connectors
 * reference each other, then LigarPorProximidade adds edges for free conduit or fitting ends that
 * lie near a device box or near another free end. The traversal helpers split the graph into
 * components bounded by QDC ids or seed ids, assign each element of a branch to a seed by
 * breadth-first search, and measure hop distances. Every graph method indexes adj directly, so adj
 * needs an entry for each id it reaches, as ConstruirGrafo provides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace DalreTor.Services
{
    public partial class PecaCalculator
    {
        /// <summary>
        /// Yields 0 for a null element or one without a category, so such elements fail every
        /// category test below.
        /// </summary>
        private static long CatId(Element e) => e?.Category?.Id.Value ?? 0;
        private static bool IsConduit(Element e) => CatId(e) == (long)BuiltInCategory.OST_Conduit;
        private static bool IsFitting(Element e) => CatId(e) == (long)BuiltInCategory.OST_ConduitFitting;
        /// <summary>
        /// Both the electrical equipment category and a family name matching FAMILIAS_QDC are
        /// required.
        /// </summary>
        private static bool IsQDC(Element e) => CatId(e) == (long)BuiltInCategory.OST_ElectricalEquipment && CasaPadrao(NomeFamilia(e), FAMILIAS_QDC);
        /// <summary>
        /// Only a FamilyInstance has a family name here; any other element, or an exception while
        /// reading the symbol, gives an empty string, which CasaPadrao never matches.
        /// </summary>
        private static string NomeFamilia(Element e) { try { if (e is FamilyInstance fi) return fi.Symbol?.Family?.Name ?? string.Empty; } catch { } return string.Empty; }
        private static string NomeTipo(Element e) { try { if (e is FamilyInstance fi) return fi.Symbol?.Name ?? string.Empty; } catch { } return string.Empty; }
        /// <summary>
        /// Substring test after passing both sides through Normalizar: true as soon as the
        /// normalized name contains any normalized pattern.
        /// </summary>
        private static bool CasaPadrao(string nomeCru, string[] padroes)
        {
            string n = Normalizar(nomeCru);
            // An empty normalized name is rejected before the loop, so it cannot match even a
            // pattern that normalizes to empty.
            if (n.Length == 0) return false;
            foreach (var p in padroes)
                if (n.Contains(Normalizar(p))) return true;
            return false;
        }
        private static bool IsPassagemFamilia(Element e) => CasaPadrao(NomeFamilia(e), FAMILIAS_PASSAGEM);
        private static bool IsPontoDedicado(Element e) => CasaPadrao(NomeFamilia(e), FAMILIAS_PONTO_DEDICADO);
        private static bool IsSubpecaUnica(Element e) => CasaPadrao(NomeFamilia(e), FAMILIAS_SUBPECA_UNICA);
        private static bool IsComunicacao(Element e) => CasaPadrao(NomeFamilia(e), FAMILIAS_COMUNICACAO);
        private static bool IsCaixaPassagem(Element e) => CasaPadrao(NomeFamilia(e), FAMILIAS_CAIXA_PASSAGEM);
        private static bool IsSementePeca(Element e) => IsPassagemFamilia(e) || IsPontoDedicado(e);

        private static bool IsJuntaFamilia(Element e)
        {
            // Two routes to a match: a family in FAMILIAS_JUNTA whose type is also in TIPOS_JUNTA,
            // or a family in FAMILIAS_JUNTA_DIRETA whatever its type.
            bool viaBarrinha = CasaPadrao(NomeFamilia(e), FAMILIAS_JUNTA) && CasaPadrao(NomeTipo(e), TIPOS_JUNTA);
            bool viaDireta = CasaPadrao(NomeFamilia(e), FAMILIAS_JUNTA_DIRETA);
            return viaBarrinha || viaDireta;
        }
        /// <summary>
        /// Only fittings qualify, and either the family name or the type name may carry a
        /// PADROES_LUVA pattern.
        /// </summary>
        private static bool IsLuva(Element e) => IsFitting(e) && (CasaPadrao(NomeFamilia(e), PADROES_LUVA) || CasaPadrao(NomeTipo(e), PADROES_LUVA));

        private static bool TemPontaSolta(Element e)
        {
            if (!IsConduit(e) && !IsFitting(e)) return false;
            var cs = GetConnectors(e);
            if (cs == null) return false;
            foreach (Connector c in cs)
            {
                bool conectado = true;
                // If IsConnected throws, the connector stays counted as connected, so a read error
                // does not report a loose end.
                try { conectado = c.IsConnected; }
                catch { }
                if (!conectado) return true;
            }
            return false;
        }

        /// <summary>
        /// True when a connected connector of a conduit or fitting references an owner outside
        /// escopo whose category is conduit, fitting or electrical equipment.
        /// </summary>
        private static bool TocaForaDoEscopo(Element e, Dictionary<ElementId, Element> escopo)
        {
            if (!IsConduit(e) && !IsFitting(e)) return false;
            var cs = GetConnectors(e);
            if (cs == null) return false;
            foreach (Connector c in cs)
            {
                // Here the default is false, so a connector whose IsConnected read throws is
                // skipped, not inspected.
                bool conectado = false;
                try { conectado = c.IsConnected; }
                catch { }
                if (!conectado) continue;
                ConnectorSet refs = null;
                try { refs = c.AllRefs; }
                catch { }
                if (refs == null) continue;
                foreach (Connector r in refs)
                {
                    Element o = null;
                    try { o = r.Owner; }
                    catch { }
                    if (o == null || o.Id == e.Id) continue;
                    // MEPSystem owners are skipped before the scope and category tests.
                    if (o is MEPSystem) continue;
                    if (escopo.ContainsKey(o.Id)) continue;
                    long co = CatId(o);
                    if (co == (long)BuiltInCategory.OST_Conduit || co == (long)BuiltInCategory.OST_ConduitFitting || co == (long)BuiltInCategory.OST_ElectricalEquipment)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts only neighbours that are conduits or fittings; neighbours missing from idToElem
        /// are ignored, and an id without an adj entry gives 0.
        /// </summary>
        private static int GrauConduite(ElementId id, Dictionary<ElementId, HashSet<ElementId>> adj, Dictionary<ElementId, Element> idToElem)
        {
            if (!adj.TryGetValue(id, out var vizs)) return 0;
            int g = 0;
            foreach (ElementId v in vizs)
                if (idToElem.TryGetValue(v, out Element ov))
                    if (IsConduit(ov) || IsFitting(ov)) g++;
            return g;
        }

        /// <summary>
        /// Nodes are exactly the listed elements. Each connected connector's AllRefs is scanned;
        /// self references and owners outside the list are dropped, and both directions are added,
        /// so the graph is undirected. The HashSets keep an edge single when both ends report it.
        /// </summary>
        private Dictionary<ElementId, HashSet<ElementId>> ConstruirGrafo(List<Element> elementos, ResultadoCalculo r = null)
        {
            var ids = new HashSet<ElementId>(elementos.Select(e => e.Id));
            var grafo = new Dictionary<ElementId, HashSet<ElementId>>();
            foreach (var e in elementos) grafo[e.Id] = new HashSet<ElementId>();

            foreach (var el in elementos)
            {
                var cs = GetConnectors(el); if (cs == null) continue;
                foreach (Connector c in cs)
                {
                    bool conn; try { conn = c.IsConnected; } catch { conn = false; }
                    if (!conn) continue;
                    ConnectorSet refs = null; try { refs = c.AllRefs; } catch { }
                    if (refs == null) continue;
                    foreach (Connector rc in refs)
                    {
                        Element owner; try { owner = rc.Owner; } catch { continue; }
                        if (owner == null) continue;
                        var otherId = owner.Id;
                        if (otherId == el.Id) continue;
                        if (!ids.Contains(otherId)) continue;
                        grafo[el.Id].Add(otherId);
                        grafo[otherId].Add(el.Id);
                    }
                }
            }
            // Runs after the connector edges so it can skip pairs already linked; if it throws,
            // the connector edges are still returned and a warning goes to r only when r is given.
            try { LigarPorProximidade(elementos, grafo, r); }
            catch (Exception ex) { if (r != null) r.Avisos.Add("Ligação por proximidade (eletroduto que chega sem conectar) falhou: " + ex.Message); }
            return grafo;
        }

        private static void LigarPorProximidade(List<Element> elementos, Dictionary<ElementId, HashSet<ElementId>> adj, ResultadoCalculo r)
        {
            // Revit lengths are in feet, so millimetres are divided by 304.8: 20 mm is about
            // 0.0656 ft, the largest gap between free ends of two different elements that still
            // links them.
            const double folga = 20.0 / 304.8;
            // 50 mm search radius; devices whose box is farther from a free end are not
            // candidates.
            const double janela = 50.0 / 304.8;
            // Every candidate within the nearest distance plus 5 mm is linked. Example: boxes at
            // 10, 13 and 30 mm give a limit of 15 mm, so the first two are linked.
            const double tol = 5.0 / 304.8;
            // Distance from a point to an axis-aligned box, 0 inside it. Example: a point 3 beyond
            // Max.X and 4 beyond Max.Y, within the Z range, gives 5.
            double Dist(XYZ du, BoundingBoxXYZ b)
            {
                double dx = Math.Max(0, Math.Max(b.Min.X - du.X, du.X - b.Max.X));
                double dy = Math.Max(0, Math.Max(b.Min.Y - du.Y, du.Y - b.Max.Y));
                double dz = Math.Max(0, Math.Max(b.Min.Z - du.Z, du.Z - b.Max.Z));
                return Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }

            // Panel boxes come from CaixaDispositivo; elements for which it returns null are dropped. With no
            // panels, the panel tests below all pass through.
            var quadros = elementos.Where(IsQDC).Select(CaixaDispositivo).Where(b => b != null).ToList();
            // Inclusive bounds, so a point on a QDC box face counts as inside.
            bool dentroQuadro(XYZ p) { foreach (var q in quadros) if (p.X >= q.Min.X && p.X <= q.Max.X && p.Y >= q.Min.Y && p.Y <= q.Max.Y && p.Z >= q.Min.Z && p.Z <= q.Max.Z) return true; return false; }
            // A box counts as inside a QDC when its centre lies in a QDC box.
            bool caixaRefsQuadro(BoundingBoxXYZ b) => dentroQuadro((b.Min + b.Max) * 0.5);
            void LigarBidirecional(ElementId x, ElementId y) { adj[x].Add(y); adj[y].Add(x); }

            var pontas = new List<(XYZ p, ElementId own)>();
            foreach (var el in elementos)
            {
                if (!IsConduit(el) && !IsFitting(el)) continue;
                var cs = GetConnectors(el); if (cs == null) continue;
                var conns = new List<XYZ>(); var livres = new List<XYZ>();
                foreach (Connector c in cs)
                {
                    try
                    {
                        // Reference connectors are skipped altogether; an exception on one
                        // connector drops only that connector.
                        if (c.ConnectorType == ConnectorType.Reference) continue;
                        conns.Add(c.Origin);
                        if (!c.IsConnected) livres.Add(c.Origin);
                    }
                    catch { }
                }
                // Elements with every connector connected contribute no free ends.
                if (livres.Count == 0) continue;
                // corpo já cruza quadro (todos os pontos) => ignora como origem interna
                if (quadros.Count > 0 && conns.Count > 0 && conns.All(dentroQuadro)) continue;
                foreach (var p in livres) pontas.Add((p, el.Id));
            }
            if (pontas.Count == 0) return;

            var dispositivos = new List<(ElementId id, BoundingBoxXYZ b)>();
            foreach (var el in elementos)
            {
                if (IsConduit(el) || IsFitting(el)) continue;
                var b = CaixaDispositivo(el); if (b == null) continue;
                // QDC boxes themselves are always kept; other device boxes are dropped when their
                // centre lies inside a QDC box, and all are kept when there are no QDC boxes.
                if (IsQDC(el) || quadros.Count == 0 || !caixaRefsQuadro(b)) dispositivos.Add((el.Id, b));
            }

            foreach (var pt in pontas)
            {
                var p = pt.p; var own = pt.own;
                double melhor = double.MaxValue;
                var cand = new List<(ElementId id, double dist)>();
                foreach (var d in dispositivos)
                {
                    double dd = Dist(p, d.b);
                    if (dd > janela) continue;
                    cand.Add((d.id, dd));
                    if (dd < melhor) melhor = dd;
                }
                bool feitoAlgum = false;
                foreach (var cd in cand)
                {
                    // An end with no device within janela leaves cand empty and gets no edge.
                    if (cd.dist <= melhor + tol)
                    {
                        // Pairs already linked are not added again.
                        if (!adj[own].Contains(cd.id)) { LigarBidirecional(own, cd.id); feitoAlgum = true; }
                    }
                }
                // Counts once per free end that gained at least one new edge, not once per edge.
                if (feitoAlgum && r != null) r.LigacoesPorCaixa++;
            }

            // Compares every pair of free ends; ends on the same element are skipped.
            for (int i = 0; i < pontas.Count; i++)
                for (int j = i + 1; j < pontas.Count; j++)
                {
                    if (pontas[i].own == pontas[j].own) continue;
                    double dist = pontas[i].p.DistanceTo(pontas[j].p);
                    if (dist > folga) continue;
                    // The Contains check means several close end pairs between the same two
                    // elements add and count one edge.
                    if (!adj[pontas[i].own].Contains(pontas[j].own)) { LigarBidirecional(pontas[i].own, pontas[j].own); if (r != null) r.LigacoesPorPonta++; }
                }
        }

        private static Autodesk.Revit.DB.ConnectorSet GetConnectors(Element e)
        {
            // MEPCurve connectors come from its ConnectorManager, family instances from MEPModel;
            // other element types or an exception give null, which every caller skips.
            try { if (e is MEPCurve c) return c.ConnectorManager?.Connectors; if (e is FamilyInstance f) return f.MEPModel?.ConnectorManager?.Connectors; }
            catch { }
            return null;
        }

        /// <summary>
        /// Breadth-first components over all elements with qdcIds preloaded as visited, so QDC ids
        /// neither start nor join a component. Example: A–Q–B with Q a QDC gives [A] and [B].
        /// </summary>
        private static List<List<ElementId>> ComponentesSemQdc(List<Element> elementos, Dictionary<ElementId, HashSet<ElementId>> adj, HashSet<ElementId> qdcIds)
        {
            var comps = new List<List<ElementId>>();
            var visitados = new HashSet<ElementId>(qdcIds);
            foreach (var el in elementos)
            {
                if (visitados.Contains(el.Id)) continue;
                var comp = new List<ElementId>();
                var fila = new Queue<ElementId>();
                fila.Enqueue(el.Id); visitados.Add(el.Id);
                while (fila.Count > 0)
                {
                    var cur = fila.Dequeue(); comp.Add(cur);
                    foreach (var v in adj[cur])
                    {
                        if (qdcIds.Contains(v)) continue;
                        if (visitados.Add(v)) fila.Enqueue(v);
                    }
                }
                comps.Add(comp);
            }
            return comps;
        }

        private static bool TocaQdc(List<ElementId> comp, Dictionary<ElementId, HashSet<ElementId>> adj, HashSet<ElementId> qdcIds)
        {
            // True when any member has a QDC id among its neighbours.
            return comp.Any(id => adj[id].Any(v => qdcIds.Contains(v)));
        }

        /// <summary>
        /// Assignment in three passes: dedicated-point seeds spread first and may not claim other
        /// seeds, the remaining seeds then spread into what is still unclaimed, and
        /// ConsolidarTrechosPorSemente finally overwrites whole runs. idToElem must hold every
        /// seed, since it is indexed directly.
        /// </summary>
        private static Dictionary<ElementId, ElementId> AtribuirNearestSemente(List<ElementId> ramal, Dictionary<ElementId, HashSet<ElementId>> adj, HashSet<ElementId> qdcIds, List<ElementId> sementes, Dictionary<ElementId, int> distEntrada, Dictionary<ElementId, Element> idToElem)
        {
            var ramalSet = new HashSet<ElementId>(ramal);
            var nearest = new Dictionary<ElementId, ElementId>();
            var dist = new Dictionary<ElementId, int>();
            var nao = new HashSet<ElementId>(sementes.Where(id => !IsPontoDedicado(idToElem[id])));
            BfsSementes(sementes.Where(id => IsPontoDedicado(idToElem[id])), adj, ramalSet, qdcIds, distEntrada, nearest, dist, nao);
            BfsSementes(nao, adj, ramalSet, qdcIds, distEntrada, nearest, dist, null);
            ConsolidarTrechosPorSemente(ramal, adj, sementes, distEntrada, nearest, idToElem);
            return nearest;
        }

        private static void ConsolidarTrechosPorSemente(List<ElementId> ramal, Dictionary<ElementId, HashSet<ElementId>> adj, List<ElementId> sementes, Dictionary<ElementId, int> distEntrada, Dictionary<ElementId, ElementId> nearest, Dictionary<ElementId, Element> idToElem)
        {
            var semSet = new HashSet<ElementId>(sementes);
            // With no seeds the BFS result is returned unchanged.
            if (semSet.Count == 0) return;
            // Seeds act as dividers, so each run excludes seeds and the seeds keep their own
            // assignment.
            var comps = ComponentesSemDivisores(ramal, adj, semSet);
            foreach (var comp in comps)
            {
                var tocadas = new HashSet<ElementId>();
                foreach (var tid in comp)
                    foreach (var v in adj[tid])
                        if (semSet.Contains(v)) tocadas.Add(v);
                // Runs touching no seed keep what the BFS gave them.
                if (tocadas.Count == 0) continue;
                var pt = tocadas.Where(id => idToElem.TryGetValue(id, out var e) && IsPontoDedicado(e)).ToList();
                var pool = pt.Count > 0 ? pt : tocadas.ToList();
                // Prefers dedicated-point seeds when the run touches any, then the largest
                // distEntrada, then the lowest id Value; seeds absent from distEntrada rank last.
                // Example: two plain seeds with distEntrada 2 and 5 give the one with 5.
                var rep = pool.OrderByDescending(id => distEntrada.TryGetValue(id, out var d) ? d : int.MinValue).ThenBy(id => id.Value).First();
                foreach (var tid in comp) nearest[tid] = rep;
            }
        }

        private static void BfsSementes(IEnumerable<ElementId> sementes, Dictionary<ElementId, HashSet<ElementId>> adj, HashSet<ElementId> ramalSet, HashSet<ElementId> qdcIds, Dictionary<ElementId, int> distEntrada, Dictionary<ElementId, ElementId> nearest, Dictionary<ElementId, int> dist, HashSet<ElementId> bloqueio)
        {
            var fila = new Queue<ElementId>();
            // Seeds are queued by ascending distEntrada (missing ones last), then id Value; with a
            // FIFO queue, a seed earlier in this order wins elements at equal hop distance.
            foreach (var s in sementes.OrderBy(id => distEntrada.TryGetValue(id, out var d) ? d : int.MaxValue).ThenBy(id => id.Value))
                if (ramalSet.Contains(s) && !nearest.ContainsKey(s)) { nearest[s] = s; dist[s] = 0; fila.Enqueue(s); }
            while (fila.Count > 0)
            {
                var cur = fila.Dequeue();
                // Every queued id had dist set when queued, so this lookup cannot miss.
                int dcur = dist[cur];
                foreach (var v in adj[cur])
                {
                    if (!ramalSet.Contains(v)) continue;
                    if (qdcIds.Contains(v)) continue;
                    if (nearest.ContainsKey(v)) continue;
                    // bloqueio is the non-dedicated seed set in the first call and null in the
                    // second.
                    if (bloqueio != null && bloqueio.Contains(v)) continue;
                    dist[v] = dcur + 1;
                    nearest[v] = nearest[cur];
                    fila.Enqueue(v);
                }
            }
        }

        /// <summary>
        /// Components of comp after removing divisores; edges leaving comp are ignored and divisor
        /// ids appear in no component.
        /// </summary>
        private static List<List<ElementId>> ComponentesSemDivisores(List<ElementId> comp, Dictionary<ElementId, HashSet<ElementId>> adj, HashSet<ElementId> divisores)
        {
            var compSet = new HashSet<ElementId>(comp);
            // Copied so it can double as the visited set without changing the caller's set.
            var divSet = new HashSet<ElementId>(divisores);
            var comps = new List<List<ElementId>>();
            foreach (var el in comp)
            {
                if (divSet.Contains(el)) continue;
                var sub = new List<ElementId>();
                var fila = new Queue<ElementId>();
                fila.Enqueue(el); divSet.Add(el);
                while (fila.Count > 0)
                {
                    var cur = fila.Dequeue(); sub.Add(cur);
                    foreach (var v in adj[cur])
                    {
                        if (!compSet.Contains(v)) continue;
                        if (divisores.Contains(v)) continue;
                        if (divSet.Add(v)) fila.Enqueue(v);
                    }
                }
                comps.Add(sub);
            }
            return comps;
        }

        /// <summary>
        /// Hop distances from origins inside comp, never stepping onto a QDC id; origins outside
        /// comp are ignored, repeated origins are counted once, and unreachable ids are absent from
        /// the result.
        /// </summary>
        private static Dictionary<ElementId, int> BfsDist(List<ElementId> origens, List<ElementId> comp, Dictionary<ElementId, HashSet<ElementId>> adj, HashSet<ElementId> qdcIds)
        {
            var compSet = new HashSet<ElementId>(comp);
            var dist = new Dictionary<ElementId, int>();
            var fila = new Queue<ElementId>();
            foreach (var o in origens)
            {
                if (!compSet.Contains(o)) continue;
                if (!dist.ContainsKey(o)) { dist[o] = 0; fila.Enqueue(o); }
            }
            while (fila.Count > 0)
            {
                var cur = fila.Dequeue(); int d = dist[cur];
                foreach (var v in adj[cur])
                {
                    if (!compSet.Contains(v)) continue;
                    if (qdcIds.Contains(v)) continue;
                    if (dist.ContainsKey(v)) continue;
                    dist[v] = d + 1; fila.Enqueue(v);
                }
            }
            return dist;
        }
    }
}
