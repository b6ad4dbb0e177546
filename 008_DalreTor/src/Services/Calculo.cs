using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace DalreTor.Services
{
    // Fios (fases, neutro, terra e retornos) de um circuito dentro de um eletroduto.
    public class Fios
    {
        public string Circuito = "";     // número do circuito
        public long CircuitoId;          // Id do circuito no Revit
        public SortedSet<string> Comandos = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        public int Fases;
        public bool Neutro;              // neutro presente
        public bool Terra;               // terra presente
        public int Retornos;             // Σ comandos que passam por este eletroduto
        public SortedDictionary<string, int> RetornosPor = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        public string BitolaFN = "";     // bitola das fases+neutro, como escrita no circuito (ex.: "#2.5")
        public string BitolaT = "";      // bitola do terra
        public double BitolaNum;         // bitola numérica da fase, p/ ordenar ("5" > "3,5")

        /// <summary>
        /// This key joins every wire field. Two Fios with equal keys describe the same set of
        /// wires.
        /// </summary>
        public string Chave => $"{Circuito}|{Fases}|{Neutro}|{Terra}|{Retornos}|{string.Join(",", RetornosPor.Select(kv => kv.Key + ":" + kv.Value))}|{BitolaFN}|{BitolaT}";
    }

    public static class Calculo
    {
        static readonly System.Globalization.CultureInfo INV = System.Globalization.CultureInfo.InvariantCulture;

        // Para cada circuito de força, segue o caminho do quadro até cada equipamento e
        // soma, por eletroduto, as fases, o neutro, o terra e os retornos dos comandos.
        public static Dictionary<long, List<Fios>> Calcular(Document doc, Rede rede, System.Text.StringBuilder rel)
        {
            // Keyed by conduit id, then by circuit Id. One Fios per circuit per conduit.
            var porEletroduto = new Dictionary<long, Dictionary<long, Fios>>();

            foreach (var c in new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>()
                         .Where(c => Try(() => c.SystemType == ElectricalSystemType.PowerCircuit, false)).ToList())
            {
                var els = new List<Element>();
                // If reading the elements fails partway, the ones already read are kept.
                try { foreach (Element e in c.Elements) els.Add(e); } catch { }
                var painel = Try(() => c.BaseEquipment, (Element)null);
                var circ = Try(() => c.PanelName, "?") + "-" + Try(() => c.CircuitNumber, "?");
                // A circuit with no elements or no panel is skipped and does not appear in the
                // report.
                if (els.Count == 0 || painel == null) continue;

                var noPainel = rede.NoDe(painel);
                // A panel with no network node cannot reach any conduit, so the whole circuit is
                // reported and skipped.
                if (noPainel == null) { rel.AppendLine($"✘ circuito {circ}: o quadro '{Try(() => c.PanelName, "?")}' não está ligado a eletroduto"); continue; }
                LerBitola(c, out var fases, out var neutro, out var terra, out var bitFN, out var bitT, out var bitNum);
                var polos = Try(() => c.PolesNumber, 1);
                // If the wire size string gives no answer on neutral, single-pole circuits get a
                // neutral and multi-pole circuits do not.
                bool temNeutro = neutro ?? (polos == 1);
                var numCirc = Try(() => c.CircuitNumber, "?");

                // Lighting devices with an empty switch id are not counted as switches. They fall
                // into "outros" and get phase, neutral and ground like any other equipment.
                var interruptores = els.Where(e => Cat(e) == BuiltInCategory.OST_LightingDevices && IdInt(e).Length > 0).ToList();
                var luminarias = els.Where(e => Cat(e) == BuiltInCategory.OST_LightingFixtures).ToList();
                var outros = els.Where(e => !interruptores.Contains(e) && !luminarias.Contains(e)).ToList();

                // comandos da iluminação (ex.: T-3, BR-2-5)
                var comandos = interruptores.Select(IdInt).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // luminárias comandadas por algum interruptor do circuito; as demais ficam avulsas
                var lumComCmd = luminarias.Where(l => comandos.Contains(IdInt(l), StringComparer.OrdinalIgnoreCase)).ToList();
                // Lumínarias whose id matches no switch in this circuit are fed phase directly
                // from the panel, like other equipment.
                var lumSemCmd = luminarias.Except(lumComCmd).ToList();
                var arv = rede.Arvore(noPainel.Value);
                var semCaminho = new List<string>();

                // fios deste circuito no eletroduto (criados na primeira vez)
                Fios FiosDo(long cond)
                {
                    if (!porEletroduto.TryGetValue(cond, out var porCircuito))
                        porEletroduto[cond] = porCircuito = new Dictionary<long, Fios>();
                    // Fios are created lazily, only for conduits that a path actually passes
                    // through.
                    var id = c.Id.Value;
                    if (!porCircuito.TryGetValue(id, out var f))
                        porCircuito[id] = f = new Fios { CircuitoId = id, Circuito = numCirc, BitolaFN = bitFN, BitolaT = bitT, BitolaNum = bitNum };
                    return f;
                }

                // eletrodutos do caminho (na árvore a, a partir do nó de) até o equipamento
                IEnumerable<long> CaminhoItems(Dictionary<long, long> a, long de, Element alvo)
                {
                    var no = rede.NoDe(alvo);
                    var p = no == null ? null : Rede.Caminho(a, de, no.Value);
                    if (p == null)
                    {
                        // Elements that cannot be reached are listed in the circuit report, and no
                        // wires are counted for them.
                        semCaminho.Add($"{Fam(alvo)} ({alvo.Id.Value})");
                        return Enumerable.Empty<long>();
                    }
                    // Only conduit nodes receive wires; fittings and equipment along the path are
                    // dropped.
                    return p.Where(n => rede.Nos[n] is Conduit);
                }

                // ---- 1) FASES: do quadro até cada equipamento e até o 1º interruptor de cada comando ----
                var loops = new List<Element>(outros);
                loops.AddRange(lumSemCmd);
                var lotes = new Dictionary<string, List<Element>>(StringComparer.OrdinalIgnoreCase);
                foreach (var grp in interruptores.GroupBy(IdInt, StringComparer.OrdinalIgnoreCase))
                {
                    // Switches in a command are sorted by the number of nodes on the tree path
                    // from the panel. Switches with no node or no path get double.MaxValue and go
                    // last. The group is never empty, so lote[0] always exists.
                    var lote = grp.OrderBy(e => DistArvore(rede, arv, noPainel.Value, e)).ToList();
                    lotes[grp.Key] = lote;
                    loops.Add(lote[0]); // interruptor do comando mais próximo do quadro
                }
                foreach (var alvo in loops)
                    foreach (var cond in CaminhoItems(arv, noPainel.Value, alvo))
                    {
                        var f = FiosDo(cond);
                        // Phases are kept as a maximum, not a sum, because each circuit has its
                        // own Fios per conduit. If PolesNumber is 0 or lower, at least 1 phase is
                        // still counted.
                        f.Fases = Math.Max(f.Fases, Math.Max(1, polos));
                    }

                // ---- 1b) NEUTRO e TERRA: do quadro até cada luminária e cada outro equipamento ----
                foreach (var alvo in luminarias.Concat(outros))
                    foreach (var cond in CaminhoItems(arv, noPainel.Value, alvo))
                    {
                        var f = FiosDo(cond);
                        // Ground is always set on the path. Neutral is set only when the circuit
                        // has one.
                        if (temNeutro) f.Neutro = true;
                        f.Terra  = true;
                    }

                // ---- 2) RETORNO: para cada comando, traça o caminho entre seus interruptores e até suas luminárias ----
                foreach (var kv in lotes)
                {
                    var lote = kv.Value; // do mais próximo ao mais distante do quadro
                    var cont = new Dictionary<long, int>();
                    for (int k = 0; k + 1 < lote.Count; k++)
                    {
                        var no = rede.NoDe(lote[k]);
                        // A switch with no node is skipped. No returns are then counted between it
                        // and the next switch.
                        if (no == null) continue;
                        var arvK = rede.Arvore(no.Value);
                        foreach (var cond in CaminhoItems(arvK, no.Value, lote[k + 1]))
                            cont[cond] = (cont.TryGetValue(cond, out var v) ? v : 0) + 2; // entre interruptores: 2 fios
                    }
                    // do último interruptor até as luminárias do comando: 1 retorno por eletroduto
                    var noFim = rede.NoDe(lote[lote.Count - 1]);
                    if (noFim != null)
                    {
                        var arvFim = rede.Arvore(noFim.Value);
                        // This is a set, so a conduit shared by paths to several fixtures of the
                        // same command counts one return, not one per fixture.
                        var ate = new HashSet<long>();
                        foreach (var lum in lumComCmd.Where(l => string.Equals(IdInt(l), kv.Key, StringComparison.OrdinalIgnoreCase)))
                            foreach (var n in CaminhoItems(arvFim, noFim.Value, lum))
                                ate.Add(n);
                        // Paths from the last switch to its fixtures add 1 per conduit. A conduit
                        // that is also between switches of the same command ends up with 3 (2 +
                        // 1).
                        foreach (var cond in ate)
                            cont[cond] = (cont.TryGetValue(cond, out var v) ? v : 0) + 1;
                    }
                    foreach (var par in cont)
                    {
                        var f = FiosDo(par.Key);
                        f.Retornos += par.Value;
                        f.Comandos.Add(kv.Key);
                        f.RetornosPor[kv.Key] = (f.RetornosPor.TryGetValue(kv.Key, out var r) ? r : 0) + par.Value;
                    }
                }

                rel.AppendLine($"✔ circuito {circ} ({polos} polo(s), {(temNeutro ? "com" : "sem")} neutro, bitola {bitFN}/{bitT}): " +
                               $"{interruptores.Count} interruptor(es), {luminarias.Count} luminária(s), {outros.Count} outro(s)" +
                               (semCaminho.Count > 0 ? " · SEM CAMINHO por eletroduto até: " + string.Join("; ", semCaminho.Distinct()) : ""));
            }

            var final = new Dictionary<long, List<Fios>>();
            foreach (var kv in porEletroduto)
            {
                // Entries with no wires at all are dropped, and conduits left with an empty list
                // are left out of the result.
                var lista = kv.Value.Values.Where(f => f.Fases > 0 || f.Neutro || f.Terra || f.Retornos > 0).ToList();
                // só um terra por eletroduto: o de maior bitola (no empate, o de menor número de circuito)
                var terras = lista.Where(f => f.Terra).ToList();
                if (terras.Count > 1)
                {
                    var manter = terras.OrderByDescending(f => f.BitolaNum).ThenBy(f => Ordem(f.Circuito)).First();
                    // Only one ground conductor is kept per conduit: the one with the largest
                    // gauge, with ties going to the lowest circuit number. Each circuit is still
                    // listed, but with Terra cleared.
                    foreach (var f in terras) f.Terra = f == manter;
                }
                if (lista.Count > 0) final[kv.Key] = lista.OrderBy(f => Ordem(f.Circuito)).ToList();
            }
            return final;
        }

        // bitolas do circuito no formato "qtd-#bitola" (fases, depois neutro, terra por último)
        static void LerBitola(ElectricalSystem c, out int? fases, out bool? neutro, out bool? terra,
                              out string bitFN, out string bitT, out double bitNum)
        {
            fases = null; neutro = null; terra = null; bitFN = ""; bitT = ""; bitNum = 0;
            var s = Try(() => c.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_SIZE_PARAM)?.AsString(), "") ?? "";
            var ms = Regex.Matches(s, @"(\d+)\s*-\s*#\s*([\d.,]+)");
            if (ms.Count == 0) return;
            // The value matches \d+, so Parse only fails if it overflows int. That exception is
            // not caught here.
            fases = int.Parse(ms[0].Groups[1].Value, INV);
            bitFN = Show(ms[0]);
            // The last group is always taken as the ground gauge. With a single group it is the
            // same as the phase gauge.
            bitT = Show(ms[ms.Count - 1]);
            // With 3 or more groups, the second group is the neutral: a count above 0 means there
            // is a neutral. With 2 groups, read as phase plus ground, there is no neutral. With 1
            // group, neutral stays null.
            if (ms.Count >= 3) neutro = int.Parse(ms[1].Groups[1].Value, INV) > 0;
            else if (ms.Count == 2) neutro = false;
            terra = ms.Count >= 2;
            // A comma decimal becomes a point, so "2,5" and "2.5" both give 2.5. If parsing fails,
            // bitNum is 0, which sorts below every real gauge when picking the ground.
            double.TryParse(ms[0].Groups[2].Value.Replace(',', '.').TrimEnd('.'), System.Globalization.NumberStyles.Float, INV, out bitNum);
        }
        // "#2", "#2."  →  "#2"
        static string Show(Match m) => "#" + m.Groups[2].Value.TrimEnd('.', ',');

        // Bitola da fase, "como no circuito" (ex.: "2" ou "2,5"). "" se não houver
        public static string SecaoFase(ElectricalSystem c)
        {
            var s = Try(() => c.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_SIZE_PARAM)?.AsString(), "") ?? "";
            var m = Regex.Match(s, @"(\d+)\s*-\s*#\s*([\d.,]+)");
            return m.Success ? m.Groups[2].Value.TrimEnd('.', ',') : "";
        }

        // distância (nº de trechos) do nó do painel até o do equipamento; "muito longe" se desconexo
        static double DistArvore(Rede rede, Dictionary<long, long> arv, long origem, Element e)
        {
            var no = rede.NoDe(e);
            var p = no == null ? null : Rede.Caminho(arv, origem, no.Value);
            return p == null ? double.MaxValue : p.Count;
        }

        static BuiltInCategory Cat(Element e) { try { return (BuiltInCategory)e.Category.Id.Value; } catch { return BuiltInCategory.INVALID; } }
        static string IdInt(Element e) { try { return e.get_Parameter(BuiltInParameter.RBS_ELEC_SWITCH_ID_PARAM)?.AsString()?.Trim() ?? ""; } catch { return ""; } }
        static string Fam(Element e) { return e is FamilyInstance fi ? Try(() => fi.Symbol.Family.Name, "?") : Try(() => e.Name, "?"); }

        // número do circuito para ordenar; o que não for número vai para o fim
        public static double Ordem(string s)
        {
            // Text that does not parse, including null and "?", becomes 1e9, so it sorts after
            // every numbered circuit.
            if (!double.TryParse(s?.Trim(), System.Globalization.NumberStyles.Float, INV, out var v)) return 1e9;
            return v;
        }

        /// <summary>
        /// Any exception from the Revit API is turned into the default value, so a bad element
        /// makes the code continue instead of stopping.
        /// </summary>
        static T Try<T>(Func<T> f, T padrao) { try { return f(); } catch { return padrao; } }
    }
}
