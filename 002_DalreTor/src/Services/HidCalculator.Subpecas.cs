/*
 * Splits a set of plumbing elements into numbered sub-kits and returns a map from element id to a
 * code "SUB " + piece code + "." + n. Each link between two keyed elements is first judged cut or
 * kept. The connected parts of the kept links become segments, held in the lists segs and segDe.
 * Later steps then re-split or merge these segments in a fixed order (column, slab passage, valve,
 * meter/hall, cleanup) before numbering. Segments made by those steps are marked protected so
 * cleanup leaves them alone, and a merge empties a segment instead of removing it, so segment
 * indices stay valid throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using DalreTor.Models;

namespace DalreTor.Services
{

    public partial class HidCalculator
    {
        /// <summary>Caixa com dois cantos (mínimo e máximo), lida por DentroDoLimite.</summary>
        private struct Limite { public XYZ mn, mx; }

        /// <summary>Diâmetro nominal do elemento, em pés: o do tubo ou o maior conector redondo.</summary>
        private static double DiametroNominal(Element e)
        {
            // The pipe diameter parameter wins when it is present and positive. Any exception
            // reading it falls through to the connector scan instead of failing.
            try
            {
                Parameter p = e?.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                if (p != null && p.HasValue && p.AsDouble() > 0) return p.AsDouble();
            }
            catch { }
            // Fallback: twice the largest radius among round connectors, so a fitting with 0.05 ft
            // and 0.0833 ft round connectors yields 0.1667 ft. Non-round connectors and connectors
            // that throw are skipped, and an element with no round connector yields 0.
            double d = 0;
            ConnectorSet cs = Conectores(e);
            if (cs != null) foreach (Connector c in cs) { try { if (c.Shape == ConnectorProfileType.Round && c.Radius * 2 > d) d = c.Radius * 2; } catch { } }
            return d;
        }

        /// <summary>Textos que identificam o elemento: nome da família e nome do tipo.</summary>
        internal IEnumerable<string> TextosDeIdentificacao(Element e)
        {
            // A type lookup that throws leaves the type name empty, and empty names are filtered
            // out, so the result may hold zero, one or two strings.
            string tipo = "";
            try { tipo = _doc.GetElement(e.GetTypeId())?.Name ?? ""; } catch { }
            return new[] { NomeFamilia(e), tipo }.Where(t => t.Length > 0).ToList();
        }

        // =================================================================
        //  SUBPEÇAS (kits de fábrica)
        // =================================================================
        /// <summary>
        /// Divide as peças em subpeças. Cada ligação entre dois elementos é cortada ou mantida
        /// (tabela aprendida, troca de sistema, família de fronteira, derivação de tê/junção/caixa,
        /// união); os trechos são as partes conexas do que ficou ligado. Sobre eles agem, em ordem,
        /// a prumada, a coifa, o registro, o hidrômetro/hall, as juntas órfãs, os ramos terminais e
        /// os soltos; por fim cada trecho ganha o código "SUB " + peça + "." + n, n pelos metros de
        /// tubo (no hall, o kit do hidrômetro e depois os tubos de apartamento).
        /// </summary>
        private Dictionary<ElementId, string> ParticionarEmTrechos(
            List<Element> elems,
            Dictionary<ElementId, string> chaves,
            Dictionary<string, string> codigo,
            Dictionary<ElementId, HashSet<ElementId>> adj,
            Dictionary<ElementId, Element> porId,
            Dictionary<ElementId, string> sistema,
            List<string> logNos,
            Dictionary<string, string> motivos,
            Dictionary<ElementId, List<ElementId>> kitsCoifa,
            Dictionary<string, List<string>> votosDetalhe,
            Dictionary<string, int[]> tabelaAprendida)
        {
            // res is the final id-to-code map and is shared with ctx. Only elements whose
            // segment's predominant key has an entry in codigo end up in it.
            var res = new Dictionary<ElementId, string>();
            // Category ids are compared through their long Value, so the built-in category enums
            // are cast once here.
            long CAT_LOUCA = (long)BuiltInCategory.OST_PlumbingFixtures;
            long CAT_ACESS = (long)BuiltInCategory.OST_PipeAccessory;
            // Snapshot of each element's neighbour count from adj. Later "degree" tests (gateway,
            // tee, loose element) read this and not adj.
            var grau = adj.ToDictionary(kv => kv.Key, kv => kv.Value.Count);
            var segs = new List<List<ElementId>>();
            var segDe = new Dictionary<ElementId, int>();
            // Until meters are found the vertical band is unbounded, so NaZonaPredial accepts
            // every element. Step 7 narrows it to the meters' heights.
            double ZMin = double.MinValue, ZMax = double.MaxValue;
            var medidores = new List<Element>();
            var idsMed = new HashSet<ElementId>();

            // The context receives the same collection objects used below (segs, res, adj and so
            // on), so segments built or merged here are visible to its column and boundary
            // methods.
            var ctx = new ContextoPrumada
            {
                porId = porId, adj = adj, calc = this, grau = grau, sistema = sistema, chaves = chaves,
                CAT_LOUCA = CAT_LOUCA, motivos = motivos, segs = segs, res = res,
                candidatos = new HashSet<ElementId>(), alturaDe = new Dictionary<ElementId, double>(),
                naPrumada = new HashSet<ElementId>(), segsHidro = new HashSet<int>(),
                ordemSeg = new Dictionary<List<ElementId>, int>(), compSeg = new List<double>(),
                niveisOrd = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>()
                    .Select(l => l.Elevation).OrderBy(z => z).ToList(),
            };
            // For every element, its direct links as tuples: connector number (Item1), neighbour
            // id (Item2) and the value the log doubles and prints as a diameter (Item3).
            var ligDe = elems.ToDictionary(e => e.Id, e => ctx.LigacoesDiretas(e));
            ctx.ligDe = ligDe;
            var passantes = new Dictionary<ElementId, HashSet<int>>();
            // Memoised ConectoresPassantes per element; a null result is cached too, because
            // TryGetValue then finds the stored null.
            HashSet<int> PasDe(Element e)
            {
                if (!passantes.TryGetValue(e.Id, out var p)) passantes[e.Id] = p = ConectoresPassantes(e);
                return p;
            }
            // Family name plus symbol or type name, space-joined, used for the "registro",
            // "hidrometro" and "joelho" name tests and for log text.
            string NomeFamSimb(Element e)
            {
                string fam = NomeFamilia(e), typ = "";
                try { typ = (e as FamilyInstance)?.Symbol?.Name ?? _doc.GetElement(e.GetTypeId())?.Name ?? ""; } catch { }
                return fam + " " + typ;
            }

            // ---- 1. Tabela aprendida: aprende com o gabarito e carrega os votos ----
            var gab = LerGabarito(elems);
            // Learning runs only when enabled and the template read from the elements is
            // non-empty. The votes are loaded afterwards either way.
            if (AprenderTabela && gab.Count > 0)
                AprenderRegras(elems, adj, porId, gab, logNos, detalhe: votosDetalhe, tabelaFora: tabelaAprendida);
            var votosTab = CarregarVotos();
            ctx.votosTab = votosTab;
            logNos.Add("TABELA APRENDIDA: " + _origemTabela + " (" + votosTab.Count + " assinaturas)");

            // True when the link to vizId continues the main run, so it must not be cut as a
            // branch. Elements with fewer than three neighbours, or no recorded link to vizId,
            // count as continuing. A plumbing fixture continues only through its largest connector
            // (within 1e-6). Any other element continues only through a pass-through connector,
            // and when pass-through data is missing the link is treated as continuing.
            bool IsGateway(Element x, ElementId vizId)
            {
                if (grau[x.Id] < 3) return true;
                var lordem = ligDe[x.Id].Where(l => l.Item2 == vizId).ToList();
                if (lordem.Count == 0) return true;
                if ((x.Category?.Id.Value ?? 0) == CAT_LOUCA)
                {
                    var maior = ligDe[x.Id].Max(l => l.Item3);
                    return lordem.Any(l => l.Item3 >= maior - 1e-6);
                }
                var pas = PasDe(x);
                if (pas == null) return true;
                return lordem.Any(l => pas.Contains(l.Item1));
            }

            // For each link to vizId, the most specific signature is tried first: extra (when
            // enabled), then fine (when enabled), then the basic signature. The first table entry
            // that Opcoes.Decidir turns into a definite answer is returned. Null means no decisive
            // vote on any of those links.
            bool? SegueVoto(Element x, ElementId vizId)
            {
                Element elV = porId.TryGetValue(vizId, out var t) ? t : null;
                foreach (var l in ligDe[x.Id])
                {
                    if (l.Item2 != vizId) continue;
                    if (Opcoes.NivelExtra
                        && votosTab.TryGetValue(AssinaturaExtra(x, l.Item1, l.Item3, elV, adj, porId), out var vx))
                    {
                        var d = Opcoes.Decidir(vx);
                        if (d.HasValue) return d;
                    }
                    if (Opcoes.NivelFino
                        && votosTab.TryGetValue(AssinaturaFina(x, l.Item1, l.Item3, elV), out var vf))
                    {
                        var d = Opcoes.Decidir(vf);
                        if (d.HasValue) return d;
                    }
                    if (votosTab.TryGetValue(Assinatura(x, l.Item1, l.Item3), out var v))
                    {
                        var d = Opcoes.Decidir(v);
                        if (d.HasValue) return d;
                    }
                }
                return null;
            }

            void AnotaMotivo(string porque, Element e, ElementId vId)
            {
                // Nothing is recorded when motivos is null.
                if (motivos != null) motivos[ChaveAresta(e.Id, vId)] = porque;
            }

            double ComprimentoSeg(List<ElementId> sg) => sg.Sum(id => ComprimentoM(porId[id]));

            // Most frequent non-empty system in the segment. LINQ ordering is stable, so on a tie
            // the system met first wins. For example, RE, AF, AF, RE gives RE.
            string SistemaPredominante(List<ElementId> sg) =>
                sg.Select(id => sistema.TryGetValue(id, out var s) ? s : "")
                  .Where(v => v.Length > 0)
                  .GroupBy(v => v)
                  .OrderByDescending(g => g.Count())
                  .Select(g => g.Key)
                  .FirstOrDefault() ?? "";

            // Most frequent key among the segment's keyed elements, with ties going to the first
            // met; this key decides which piece code the segment is numbered under.
            string ChavePredominante(List<ElementId> sg) =>
                sg.Where(chaves.ContainsKey)
                  .GroupBy(id => chaves[id])
                  .OrderByDescending(g => g.Count())
                  .Select(g => g.Key)
                  .FirstOrDefault() ?? "";

            bool EhPluvial(int i) =>
                segs[i].Count > 0 && string.Equals(SistemaPredominante(segs[i]), "RP", StringComparison.OrdinalIgnoreCase);

            // Procura um registro a até 4 peças do medidor, seguindo apenas peças de passagem.
            bool LigaPorRegistro(ElementId medidor, ElementId inicio)
            {
                // Walks outward from the meter through elements with exactly two neighbours,
                // looking at most four elements ahead. It stops with false at a missing element, a
                // branch, or a dead end.
                var anterior = medidor;
                var atual = inicio;
                for (int i = 0; i < 4; i++)
                {
                    if (!porId.TryGetValue(atual, out var el)) return false;
                    if (HidConfig.Norm(NomeFamSimb(el)).Contains(HidConfig.Norm("registro"))) return true;
                    if (!adj.TryGetValue(atual, out var viz) || viz.Count != 2) return false;
                    var prox = viz.FirstOrDefault(v => v != anterior);
                    if (prox == null) return false;
                    anterior = atual;
                    atual = prox;
                }
                return false;
            }

            bool ElEhMedidor(Element e) =>
                (e.Category?.Id.Value ?? 0) == CAT_ACESS
                && HidConfig.Norm(NomeFamSimb(e)).Contains(HidConfig.Norm("hidrometro"));

            // Elements without a point are counted as inside the band.
            bool NaZonaPredial(ElementId id)
            {
                var z = PontoDe(porId[id])?.Z;
                return !z.HasValue || z.Value >= ZMin && z.Value <= ZMax;
            }

            // Breadth-first flood from inicio that never enters a meter or leaves the height band.
            // If inicio itself is a meter or is out of band, the result is empty.
            HashSet<ElementId> VizinhancaRede(ElementId inicio)
            {
                var comp = new HashSet<ElementId>();
                if (idsMed.Contains(inicio) || !NaZonaPredial(inicio)) return comp;
                var q = new Queue<ElementId>();
                comp.Add(inicio); q.Enqueue(inicio);
                while (q.Count > 0)
                {
                    var c = q.Dequeue();
                    if (adj.TryGetValue(c, out var dd))
                        foreach (var n in dd)
                            if (!idsMed.Contains(n) && NaZonaPredial(n) && comp.Add(n)) q.Enqueue(n);
                }
                return comp;
            }

            (ElementId id, HashSet<ElementId> rede, int alc, bool gateway) AlimentacaoDe(Element m, ElementId v)
            {
                // alc counts the other meters that touch this side's network; a side reaching
                // other meters is taken as the shared feed. The last field tells whether a valve
                // lies within four pieces on that side.
                var rede = VizinhancaRede(v);
                int outros = medidores.Count(o => o.Id != m.Id
                    && adj.TryGetValue(o.Id, out var viz) && viz.Any(rede.Contains));
                return (v, rede, outros, LigaPorRegistro(m.Id, v));
            }

            string SistemaDe(ElementId id)
            {
                if (sistema == null || !sistema.TryGetValue(id, out var s) || s == null) return "";
                return s;
            }

            bool MesmoSistema(ElementId a, ElementId b)
            {
                // An empty or unknown system on either side matches anything, so only two known,
                // different systems count as a system change.
                var sa = SistemaDe(a);
                var sb = SistemaDe(b);
                return sa.Length == 0 || sb.Length == 0 || sa == sb;
            }

            string ResultadoDe(ElementId id)
            {
                if (!res.TryGetValue(id, out var r) || r == null) return "";
                return r;
            }

            // Anything that is not a pipe-like curve (fittings, accessories, fixtures) is a node
            // whose connectors can decide cuts.
            bool NoDeLigacao(Element e) => !(e is MEPCurve);
            // Marked only when the element carries the column mark and its system is not one that
            // ElementoTemMarcaPrumada's companion test excludes from columns.
            bool Marcado(ElementId id) => porId.TryGetValue(id, out var m) && ElementoTemMarcaPrumada(m)
                && !EhSistemaForaDaPrumada(HidConfig.NomeDoSistema(SistemaDe(id)));
            bool EhUniao(Element e) => HidConfig.Norm(NomeFamilia(e)).Contains(HidConfig.Norm("Conector_Simples"));
            string Mm(double ft) => UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Millimeters).ToString("0");

            // Metros de tubo da "espinha" que sai do nó x pelo vizinho v até o próximo nó (grau ≠ 2).
            double Espinha(ElementId x, ElementId v)
            {
                // Adds up lengths from v onward until it reaches an element whose degree is not 2,
                // a union, an unknown element, or one already visited. That stopping element's own
                // length is included before stopping.
                double m = 0; var ant = x; var at = v; var vistos = new HashSet<ElementId> { x };
                while (at != null && porId.ContainsKey(at) && vistos.Add(at))
                {
                    m += ComprimentoM(porId[at]);
                    if (!grau.TryGetValue(at, out int g) || g != 2 || EhUniao(porId[at])) break;
                    var prox = adj[at].FirstOrDefault(n => n != ant);
                    ant = at; at = prox;
                }
                return m;
            }

            // ---- 2. Corta ou une cada ligação ----
            // Ordem: a tabela aprendida decide primeiro (de qualquer dos dois lados, o corte vence);
            // sem voto, corta a troca de sistema, a família de fronteira, o tê ascendente, a
            // derivação (o ramal que sai de lado do tê/junção, ou cada entrada da caixa/louça — a
            // marca de prumada no elemento tira esse corte) e a união, que fica com a espinha curta.
            string DecidirCorte(Element a, Element b)
            {
                // The votes from both ends are merged so that a cut wins. Once either end votes
                // true it stays true; otherwise the later end's decision replaces the earlier. For
                // example, a says keep and b says cut, so the link is cut.
                bool? voto = null;
                foreach (var (x, v) in new[] { (a, b), (b, a) })
                {
                    if (!NoDeLigacao(x)) continue;
                    var d = SegueVoto(x, v.Id);
                    if (d.HasValue) voto = voto == true ? true : d;
                }
                if (voto == true) return "TABELA APRENDIDA: a assinatura do conector manda cortar";
                if (voto == false) return null;
                // Without a decisive vote, the fixed rules apply in order and the first that
                // matches gives the reason. A null return keeps the link.
                if (!MesmoSistema(a.Id, b.Id))
                    return "troca de SISTEMA (" + SistemaDe(a.Id) + " → " + SistemaDe(b.Id) + ")";
                foreach (var x in new[] { a, b })
                    if (NoDeLigacao(x) && ctx.EhFronteira(x))
                        return "FRONTEIRA: família '" + NomeFamSimb(x).Trim() + "' em ambiente de fronteira";
                foreach (var (x, v) in new[] { (a, b), (b, a) })
                {
                    // Only nodes with three or more neighbours can split off a branch. An
                    // ascending tee cuts even on its main run, and the checks that follow cut only
                    // non-gateway (side) links.
                    if (!NoDeLigacao(x) || grau[x.Id] < 3) continue;
                    if (ctx.EhTeAscendente(x, v.Id)) return "tê ascendente (descida de laje) em '" + NomeFamSimb(x).Trim() + "'";
                    if (IsGateway(x, v.Id)) continue;
                    // With the full-branch option on, a marked element on either end keeps its
                    // side branch attached, and this is only logged.
                    if (HidConfig.TERREO_RAMAL_COMPLETO && (Marcado(x.Id) || Marcado(v.Id)))
                    {
                        logNos.Add("RAMAL COMPLETO: id " + x.Id + " ↔ id " + v.Id + " não corta na derivação (elemento marcado).");
                        continue;
                    }
                    return (x.Category?.Id.Value ?? 0) == CAT_LOUCA
                        ? "derivação: entrada da caixa/louça '" + NomeFamSimb(x).Trim() + "' (a saída maior fica no kit dela)"
                        : "derivação: ramal lateral de '" + NomeFamSimb(x).Trim() + "'";
                }
                foreach (var (x, v) in new[] { (a, b), (b, a) })
                {
                    // A two-neighbour union stays with its shorter spine, so the link toward the
                    // longer one is cut. For example, ev 3.20 and eo 0.40 cut the link to v; on
                    // equal lengths, the neighbour with the larger id value is cut.
                    if (!EhUniao(x) || grau[x.Id] != 2) continue;
                    var outro = adj[x.Id].First(n => n != v.Id);
                    double ev = Espinha(x.Id, v.Id), eo = Espinha(x.Id, outro);
                    if (ev > eo || (ev == eo && v.Id.Value > outro.Value))
                        return "união (Conector_Simples): o nó fica com a espinha curta (" + eo.ToString("0.00") + " m x " + ev.ToString("0.00") + " m)";
                }
                return null;
            }

            // Only elements with a key take part in cutting, segmenting and numbering.
            var comChave = elems.Where(e => chaves.ContainsKey(e.Id)).ToList();
            var cortadas = new HashSet<string>();
            foreach (var a in comChave)
                foreach (var bId in adj[a.Id])
                {
                    // Each link is judged once, from its lower-id end, and only when both ends
                    // have a key.
                    if (a.Id.Value > bId.Value || !chaves.ContainsKey(bId)) continue;
                    string porque = DecidirCorte(a, porId[bId]);
                    if (porque == null) continue;
                    cortadas.Add(ChaveAresta(a.Id, bId));
                    AnotaMotivo(porque, a, bId);
                }

            // Diagnostic only: lists every connector of each branching node with its cut reason.
            // It reads motivos by the same edge key set when the cut was recorded.
            var nos3 = comChave.Where(e => NoDeLigacao(e) && grau[e.Id] >= 3).ToList();
            if (nos3.Count > 0) logNos.Add("NÓS grau 3+: " + nos3.Count + " nó(s) de derivação");
            foreach (var no in nos3)
            {
                logNos.Add("FRONTEIRA? nó id " + no.Id + " '" + NomeFamSimb(no).Trim() + "' (grau " + grau[no.Id] + ")");
                foreach (var l in ligDe[no.Id])
                    logNos.Add("   conector " + l.Item1 + " Ø" + Mm(l.Item3 * 2) + " → id " + l.Item2 + ": "
                        + (cortadas.Contains(ChaveAresta(no.Id, l.Item2)) ? "CORTA — " + motivos[ChaveAresta(no.Id, l.Item2)] : "une"));
            }

            // ---- 3. Trechos: partes conexas do que ficou ligado ----
            foreach (var e in comChave)
            {
                // Flood fill over keyed neighbours that does not cross cut links. Every keyed
                // element lands in exactly one segment, and segDe records its segment index.
                if (segDe.ContainsKey(e.Id)) continue;
                var seg = new List<ElementId>();
                var fila = new Queue<ElementId>();
                segDe[e.Id] = segs.Count; seg.Add(e.Id); fila.Enqueue(e.Id);
                while (fila.Count > 0)
                {
                    var c = fila.Dequeue();
                    foreach (var n in adj[c])
                        if (chaves.ContainsKey(n) && !segDe.ContainsKey(n) && !cortadas.Contains(ChaveAresta(c, n)))
                        { segDe[n] = segs.Count; seg.Add(n); fila.Enqueue(n); }
                }
                segs.Add(seg);
            }
            // Indices of segments created by later steps; cleanup and the valve merge leave these
            // untouched.
            var protegidos = new HashSet<int>();
            // Moves the given ids out of whatever segments held them into a new segment, possibly
            // leaving those old segments empty. When a reason is given, it is written on every
            // link from the new segment to a keyed element outside it.
            int NovoTrecho(IEnumerable<ElementId> ids, string porque)
            {
                int novo = segs.Count;
                var lista = ids.Distinct().ToList();
                segs.Add(new List<ElementId>());
                foreach (var id in lista)
                {
                    if (segDe.TryGetValue(id, out int velho)) segs[velho].Remove(id);
                    segDe[id] = novo; segs[novo].Add(id);
                }
                if (porque != null)
                    foreach (var id in lista)
                        foreach (var n in adj[id])
                            if (!lista.Contains(n) && chaves.ContainsKey(n)) motivos[ChaveAresta(id, n)] = porque;
                protegidos.Add(novo);
                return novo;
            }
            // Moves every id of one segment into another and clears the source. The emptied index
            // stays in segs and is skipped from then on.
            void Juntar(int de, int para)
            {
                foreach (var id in segs[de]) { segDe[id] = para; segs[para].Add(id); }
                segs[de].Clear();
            }
            // Indices of the other segments touched by any member's neighbour.
            HashSet<int> Vizinhos(int i) => new HashSet<int>(segs[i].SelectMany(id => adj[id])
                .Where(segDe.ContainsKey).Select(n => segDe[n]).Where(s => s != i));
            string Ids(IEnumerable<ElementId> ids) => string.Join(", ", ids.Select(x => x.Value));

            // ---- 4. Prumada: coluna de tubos verticais marcados vira kit próprio ----
            if (HidConfig.REGRA_PRUMADA)
            {
                // Flexible pipes and curves without a location line are ignored. vert is the
                // absolute Z component of the unit direction, that is, the cosine of the angle to
                // vertical.
                foreach (var e in comChave)
                {
                    if (!(e is MEPCurve) || (e.Category?.Id.Value ?? 0) == (long)BuiltInCategory.OST_FlexPipeCurves) continue;
                    var cv = (e.Location as LocationCurve)?.Curve;
                    if (cv == null) continue;
                    double vert = Math.Abs((cv.GetEndPoint(1) - cv.GetEndPoint(0)).Normalize().Z);
                    double m = ComprimentoM(e);
                    // Unmarked pipes never join a column. Long vertical ones in RE, VENT or RP are
                    // only reported as missing the mark.
                    if (!Marcado(e.Id))
                    {
                        string s = SistemaDe(e.Id);
                        if (vert >= HidConfig.PRUMADA_VERTICALIDADE && m >= HidConfig.PRUMADA_MIN_M && (s == "RE" || s == "VENT" || s == "RP"))
                            logNos.Add("PRUMADA sem marca: id " + e.Id + " (" + m.ToString("0.00") + " m vertical, " + HidConfig.NomeDoSistema(s) + ")");
                        continue;
                    }
                    // Vertical-enough marked pipes are candidates and count toward height. Short
                    // non-vertical ones are accepted as offsets that add no height. For a longer
                    // pipe with vert 0.9, Acos gives about 26° and the pipe is refused.
                    if (vert >= HidConfig.PRUMADA_VERTICALIDADE) { ctx.candidatos.Add(e.Id); ctx.alturaDe[e.Id] = m; }
                    else if (m <= HidConfig.PRUMADA_DESVIO_MAX_M) ctx.candidatos.Add(e.Id);
                    else logNos.Add("PRUMADA recusou id " + e.Id + ": pouco vertical (" + (Math.Acos(Math.Min(1, vert)) * 180 / Math.PI).ToString("0") + "° fora do prumo)");
                }
                // As luvas e conexões do meio (entre dois tubos da coluna) entram sozinhas.
                foreach (var e in comChave)
                    if (NoDeLigacao(e) && adj[e.Id].Count(ctx.EhCandidato) >= 2) ctx.candidatos.Add(e.Id);
                var vistos = new HashSet<ElementId>();
                // Each connected group of candidates is one column. Groups containing no pipe with
                // a recorded height are dropped.
                foreach (var ini in ctx.candidatos.ToList())
                {
                    if (!vistos.Add(ini)) continue;
                    var col = new List<ElementId> { ini };
                    for (int i = 0; i < col.Count; i++)
                        foreach (var n in adj[col[i]])
                            if (ctx.EhCandidato(n) && vistos.Add(n)) col.Add(n);
                    var tubos = col.Where(id => ctx.alturaDe.ContainsKey(id)).ToList();
                    if (tubos.Count == 0) continue;
                    // Total height of the column's vertical pipes must reach PRUMADA_MIN_M (within
                    // 1e-9) for the group to become its own protected segment.
                    double h = tubos.Sum(ctx.Altura);
                    string nivel = ctx.NomeNivel(porId[tubos[0]]);
                    if (h < HidConfig.PRUMADA_MIN_M - 1e-9)
                    {
                        logNos.Add("PRUMADA recusou coluna de " + tubos.Count + " tubo(s): " + h.ToString("0.00") + " m < 0,90 m (ids " + Ids(col) + ")");
                        continue;
                    }
                    ctx.naPrumada.UnionWith(col);
                    NovoTrecho(col, "PRUMADA: encontro com a coluna (kit próprio)");
                    logNos.Add("PRUMADA aceitou coluna de " + tubos.Count + " tubo(s) vertical(is), " + h.ToString("0.00") + " m"
                        + (nivel.Length > 0 ? " no nível '" + nivel + "'" : "") + " → kit próprio (ids " + Ids(col) + ")");
                }
            }

            // ---- 5. Coifa (passagem de laje) ----
            int antesCoifa = segs.Count;
            // Segments appended by the slab-passage extraction are protected, so they are detected
            // by index growth.
            ExtrairPelasCoifas(elems, porId, segs, segDe, adj, logNos, motivos, kitsCoifa, sistema);
            for (int i = antesCoifa; i < segs.Count; i++) protegidos.Add(i);

            // ---- 6. Registro embutido: inteiro, com o seu cotoco ----
            if (HidConfig.REGISTRO_INTEIRO)
                foreach (var e in comChave.Where(EhRegistro))
                {
                    // For each neighbour segment of the valve's segment, a short neighbour
                    // touching only one segment is a stub and is pulled in. If the valve is still
                    // alone, the first non-protected neighbour is pulled in, after which other
                    // non-stub neighbours are skipped because the segment is no longer alone.
                    int sr = segDe[e.Id];
                    foreach (int sv in Vizinhos(sr).ToList())
                    {
                        double m = ComprimentoSeg(segs[sv]);
                        bool cotoco = HidConfig.COTOCO_DO_REGISTRO && m <= HidConfig.COTOCO_MAX_M && Vizinhos(sv).Count == 1;
                        if (!cotoco && segs[sr].Count > 1) continue;
                        if (protegidos.Contains(sv)) continue;
                        logNos.Add("REGISTRO id " + e.Id + ": " + (cotoco ? "cotoco de " + m.ToString("0.00") + " m juntado ao kit do registro" : "registro sozinho juntado ao vizinho")
                            + " (ids " + Ids(segs[sv]) + ")");
                        Juntar(sv, sr);
                    }
                }

            // ---- 7. Hidrômetro (hall): kit do hidrômetro e tubos de apartamento ----
            medidores.AddRange(comChave.Where(ElEhMedidor));
            // Meters are keyed pipe accessories whose name contains "hidrometro".
            idsMed.UnionWith(medidores.Select(m => m.Id));
            bool alimentacaoReconhecida = false;
            if (medidores.Count > 0)
            {
                var zs = medidores.Select(m => PontoDe(m)?.Z).Where(z => z.HasValue).Select(z => z.Value).ToList();
                // The band spans 1.5 m below the lowest meter point to 1.5 m above the highest. It
                // is set before any network flood, so the floods below are limited to it.
                double faixa = UnitUtils.ConvertToInternalUnits(1.5, UnitTypeId.Meters);
                if (zs.Count > 0) { ZMin = zs.Min() - faixa; ZMax = zs.Max() + faixa; }
                var kitHid = new HashSet<ElementId>(idsMed);
                var saidas = new List<(ElementId med, ElementId ini)>();
                foreach (var m in medidores)
                {
                    // The feed side of a meter is a side whose network reaches another meter. A
                    // lone meter falls back to the side that has a valve nearby. A meter is used
                    // only when exactly one side qualifies; its feed network joins the meter kit
                    // and its other sides become outlets.
                    var lados = adj[m.Id].Where(chaves.ContainsKey).Select(v => AlimentacaoDe(m, v)).ToList();
                    var alim = lados.Where(l => l.alc > 0).ToList();
                    if (alim.Count == 0 && medidores.Count == 1) alim = lados.Where(l => l.gateway).ToList();
                    if (alim.Count != 1) continue;
                    alimentacaoReconhecida = true;
                    kitHid.UnionWith(alim[0].rede);
                    foreach (var l in lados) if (l.id != alim[0].id) saidas.Add((m.Id, l.id));
                }
                if (!alimentacaoReconhecida)
                    logNos.Add("HIDRÔMETRO: " + medidores.Count + " medidor(es) — sem lado de alimentação claro; seguem a regra comum.");
                else
                {
                    // Caixas de medidores soltas (com "hidrômetro" no nome, em outra categoria) perto dos medidores.
                    foreach (var e in comChave)
                        if (!idsMed.Contains(e.Id) && grau[e.Id] == 0 && HidConfig.Norm(NomeFamSimb(e)).Contains(HidConfig.Norm("hidrometro"))
                            && medidores.Any(m => PontoDe(m) != null && PontoDe(e) != null && PontoDe(m).DistanceTo(PontoDe(e)) <= RAIO_ANEXO_FT))
                            kitHid.Add(e.Id);
                    // Saída de cada medidor até o 1º joelho (sem tê no caminho).
                    var iniciosApto = new List<(ElementId de, ElementId id)>();
                    // Each outlet is followed through pieces of degree at most 2 within the band
                    // up to the first elbow. On success the path joins the meter kit and the
                    // apartment pipe starts after the elbow. Otherwise the apartment pipe starts
                    // right at the outlet.
                    foreach (var (med, ini) in saidas)
                    {
                        var caminho = new List<ElementId>();
                        ElementId ant = med, at = ini;
                        bool achou = false;
                        while (at != null && porId.ContainsKey(at) && !idsMed.Contains(at) && grau[at] <= 2 && NaZonaPredial(at))
                        {
                            caminho.Add(at);
                            var prox = adj[at].FirstOrDefault(n => n != ant);
                            if (HidConfig.Norm(NomeFamSimb(porId[at])).Contains(HidConfig.Norm("joelho")))
                            {
                                achou = true;
                                if (prox != null) iniciosApto.Add((at, prox));
                                break;
                            }
                            ant = at; at = prox;
                        }
                        if (achou) kitHid.UnionWith(caminho); else iniciosApto.Add((med, ini));
                    }
                    // Tubo de cada apartamento, picado em cada tê, na ordem do caminho da água.
                    var aptos = new List<List<ElementId>>();
                    // Elements already in the meter kit are pre-visited so the apartment walk
                    // never takes them.
                    var visto = new HashSet<ElementId>(kitHid);
                    int derivacoes = 0, tubosApto = 0;
                    foreach (var (de0, id0) in iniciosApto)
                    {
                        int antes = aptos.Count;
                        var fila = new Queue<(ElementId de, ElementId id, List<ElementId> seg)>();
                        var s0 = new List<ElementId>(); aptos.Add(s0); fila.Enqueue((de0, id0, s0));
                        while (fila.Count > 0)
                        {
                            var (de, id, seg) = fila.Dequeue();
                            // Each element enters at most one apartment list; unkeyed elements,
                            // meters and out-of-band elements are skipped.
                            if (!chaves.ContainsKey(id) || idsMed.Contains(id) || !NaZonaPredial(id) || !visto.Add(id)) continue;
                            var el = porId[id];
                            var adiante = adj[id].Where(n => n != de && !visto.Contains(n)).ToList();
                            // Non-branching elements, and pipes even at degree 3 or more, extend
                            // the current list and pass it on to every unvisited onward neighbour.
                            if (grau[id] < 3 || !NoDeLigacao(el))
                            {
                                seg.Add(id);
                                foreach (var n in adiante) fila.Enqueue((id, n, seg));
                                continue;
                            }
                            derivacoes++;
                            // O tê vai com o ramal que sai de lado; se a água entra pela lateral, com a saída mais fina.
                            var pas = PasDe(el);
                            int ConectorPara(ElementId n) => ligDe[id].Where(l => l.Item2 == n).Select(l => l.Item1).DefaultIfEmpty(-1).First();
                            double RaioPara(ElementId n) => ligDe[id].Where(l => l.Item2 == n).Select(l => l.Item3).DefaultIfEmpty(0).First();
                            // At a tee, each onward neighbour starts a new list. The tee itself
                            // goes into the list of the side branch when water enters through a
                            // pass-through connector, otherwise into the outlet with the smallest
                            // Item3. With no such outlet it stays in the incoming list.
                            bool pelaPassagem = pas != null && pas.Contains(ConectorPara(de));
                            var destinoTe = pelaPassagem
                                ? adiante.FirstOrDefault(n => !pas.Contains(ConectorPara(n)))
                                : adiante.OrderBy(RaioPara).FirstOrDefault();
                            if (destinoTe == null) seg.Add(id);
                            foreach (var n in adiante)
                            {
                                var ns = new List<ElementId>();
                                if (n == destinoTe) ns.Add(id);
                                aptos.Add(ns);
                                fila.Enqueue((id, n, ns));
                            }
                        }
                        // An apartment pipe is counted when its start produced at least one
                        // non-empty list.
                        if (aptos.Skip(antes).Any(s => s.Count > 0)) tubosApto++;
                    }
                    int kitsHid = 0;
                    // Counts the connected groups of meter-kit elements that have neighbours; this
                    // count only feeds the log line.
                    var semCaixa = new HashSet<ElementId>(kitHid.Where(id => grau[id] > 0));
                    var vistosK = new HashSet<ElementId>();
                    foreach (var id in semCaixa)
                    {
                        if (!vistosK.Add(id)) continue;
                        kitsHid++;
                        var q = new Queue<ElementId>(new[] { id });
                        while (q.Count > 0) foreach (var n in adj[q.Dequeue()]) if (semCaixa.Contains(n) && vistosK.Add(n)) q.Enqueue(n);
                    }
                    int ordem = 0;
                    // The meter kit becomes one segment with order 0, and each non-empty apartment
                    // list follows with orders 1, 2 and so on. ordemSeg is keyed by the list
                    // object, which Juntar keeps, so these orders hold at numbering.
                    int sHid = NovoTrecho(kitHid, null);
                    ctx.segsHidro.Add(sHid); ctx.ordemSeg[segs[sHid]] = ordem++;
                    var aptosCheios = aptos.Where(s => s.Count > 0).ToList();
                    foreach (var s in aptosCheios)
                    {
                        int si = NovoTrecho(s, null);
                        ctx.segsHidro.Add(si); ctx.ordemSeg[segs[si]] = ordem++;
                    }
                    logNos.Add("HIDRÔMETRO: " + medidores.Count + " medidor(es) → " + kitsHid + " kit(s) do hidrômetro (" + kitHid.Count + " elem.) + "
                        + tubosApto + " tubo(s) de apartamento (" + aptosCheios.Sum(s => s.Count) + " elem.), divididos em "
                        + aptosCheios.Count + " kit(s) nas " + derivacoes + " derivação(ões).");
                }
            }

            // ---- 8. Hall: todo o pluvial de cada peça num kit só ----
            if ((_doc.Title ?? "").IndexOf("HALL", StringComparison.OrdinalIgnoreCase) >= 0 || alimentacaoReconhecida)
                foreach (var g in Enumerable.Range(0, segs.Count).Where(EhPluvial).GroupBy(i => ChavePredominante(segs[i])).Where(g => g.Count() > 1))
                {
                    // In a hall drawing, or once a meter feed is found, all RP segments sharing a
                    // predominant key are merged into the first one, and that segment is
                    // protected.
                    int alvo = g.First();
                    foreach (int i in g.Skip(1)) Juntar(i, alvo);
                    protegidos.Add(alvo);
                    logNos.Add("HIDRÔMETRO/HALL: pluvial juntado num kit só (" + g.Count() + " trecho(s) → 1) em "
                        + (codigo.TryGetValue(g.Key, out var cp) ? cp : g.Key) + ".");
                }

            // ---- 9. Limpeza: junta órfã, ramo terminal e soltos ----
            for (int i = 0; i < segs.Count; i++)
            {
                // Cleanup goes in index order, so a segment that received a merge is seen again
                // with its new content when its index comes up.
                if (segs[i].Count == 0 || protegidos.Contains(i)) continue;
                var viz = Vizinhos(i);
                double m = ComprimentoSeg(segs[i]);
                // A short piece between two or more cuts joins the longest neighbour of the same
                // system, compared on each segment's first element; ties go to the lower index.
                // Without a same-system neighbour, it stays as it is.
                if (viz.Count >= 2 && m <= HidConfig.JUNTA_ORFA_MAX_M + 1e-9)
                {
                    var mesmos = viz.Where(s => MesmoSistema(segs[s][0], segs[i][0])).ToList();
                    if (mesmos.Count == 0) continue;
                    int alvo = mesmos.OrderByDescending(s => ComprimentoSeg(segs[s])).ThenBy(s => s).First();
                    logNos.Add("JUNTA ÓRFÃ: " + m.ToString("0.00") + " m entre " + viz.Count + " cortes (ids " + Ids(segs[i]) + ") → juntada ao trecho vizinho de "
                        + ComprimentoSeg(segs[alvo]).ToString("0.00") + " m.");
                    Juntar(i, alvo);
                }
                else if (viz.Count == 1 && m <= HidConfig.RAMO_TERMINAL_MAX_M + 1e-9 && SistemaPredominante(segs[i]) == "RE"
                         && segs[i].Any(id => (porId[id].Category?.Id.Value ?? 0) == CAT_LOUCA))
                {
                    // A short RE end with one neighbour that contains a plumbing fixture is folded
                    // into that neighbour.
                    int alvo = viz.First();
                    logNos.Add("RAMO TERMINAL: " + m.ToString("0.00") + " m de ponto de louça (ids " + Ids(segs[i]) + ") → juntado ao trecho vizinho.");
                    Juntar(i, alvo);
                }
            }
            // An element with no neighbours that sits alone joins the segment of the nearest
            // connected keyed element, if that element lies within RAIO_ANEXO_FT.
            foreach (var e in comChave.Where(x => grau[x.Id] == 0))
            {
                int si = segDe[e.Id];
                if (segs[si].Count != 1) continue;
                var p = PontoDe(e);
                if (p == null) continue;
                var perto = comChave.Where(o => o.Id != e.Id && grau[o.Id] > 0 && PontoDe(o) != null)
                    .OrderBy(o => PontoDe(o).DistanceTo(p)).FirstOrDefault();
                if (perto != null && PontoDe(perto).DistanceTo(p) <= RAIO_ANEXO_FT) Juntar(si, segDe[perto.Id]);
            }

            // ---- 10. Numeração: por peça, o hall primeiro, depois dos mais compridos aos mais curtos ----
            foreach (var g in Enumerable.Range(0, segs.Count).Where(i => segs[i].Count > 0)
                         .GroupBy(i => ChavePredominante(segs[i])).Where(g => codigo.ContainsKey(g.Key)))
            {
                // Within a key, the segments from step 7 go first, in their recorded order. The
                // rest follow from longest to shortest, with ties broken by smallest id. For
                // example, with codigo mapping the key to "12", the first gets "SUB 12.1".
                int n = 0;
                foreach (int i in g.OrderBy(i => ctx.ordemSeg.TryGetValue(segs[i], out int o) ? o : int.MaxValue)
                                   .ThenByDescending(i => ComprimentoSeg(segs[i]))
                                   .ThenBy(i => segs[i].Min(id => id.Value)))
                {
                    string cod = "SUB " + codigo[g.Key] + "." + (++n);
                    // Every element of the segment takes the code of the segment's predominant
                    // key, even if its own key differs.
                    foreach (var id in segs[i]) res[id] = cod;
                }
            }
            return res;
        }
    }
}
