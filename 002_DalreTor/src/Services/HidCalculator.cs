/*
 * Groups the plumbing kit's elements into pieces keyed by a recognised system label plus the name
 * of the room they sit in, and numbers those pieces in a fixed order. Missing system or room
 * values are first filled through the connector adjacency and then from the nearest element within
 * a fixed radius. Sub-pieces come from ParticionarEmTrechos, and the codes can be written back to
 * element parameters. A text report covers counts, sub-piece sizes, the reason for each cut and
 * filtered log sections. ObterEstrutura and ElementIdsDe work only from the parameters a writing
 * run stored, so they reflect the last such run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Plumbing;
using DalreTor.Models;

namespace DalreTor.Services
{
    /// <summary>
    /// Calcula o código de PEÇA do kit de Hidrossanitário.
    ///
    /// REGRA: peça = "Tipo de sistema" + ambiente (Room).
    ///   Ex.: "Água quente" + "BWC" -> PEÇA H-xx ; "Esgoto Primário" + "BWC" -> outra peça.
    ///   Elementos com o mesmo sistema E o mesmo ambiente formam uma peça só.
    /// </summary>
    public partial class HidCalculator
    {
        /// <summary>
        /// In this part, the document is used only to look up an element's type name when building
        /// a log label.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Compared with XYZ.DistanceTo, which returns internal units (feet), so 5.0 is about 1.52
        /// m.
        /// </summary>
        private const double RAIO_ANEXO_FT = 5.0;
        /// <summary>
        /// Control character placed between the system label and the room name in a piece key, so
        /// Split(SEP)[0] gives back the system label and [1] the room.
        /// </summary>
        private const char   SEP = '\u0001';

        public OpcoesRegra Opcoes { get; set; } = new OpcoesRegra();

        public bool AprenderTabela { get; set; } = true;
        private string _origemTabela = "";

        public HidCalculator(Document doc) { _doc = doc; }

        public Dictionary<string, int[]> RegrasInjetadas { get; set; }

        public HashSet<string> KitsOcultos { get; set; }

        public bool AprenderSomenteEmMemoria { get; set; }


        /// <summary>Nome curto pra log: o nome da família do elemento (ou do tipo, ou da categoria).</summary>
        private string NomeCurtoDe(Dictionary<ElementId, Element> porId, ElementId id)
        {
            Element el;
            // Unknown ids and null elements both come out as "?" in the log.
            if (!porId.TryGetValue(id, out el) || el == null) return "?";
            string nome = "";
            // Tries the family name first, then the type name, then the category; a lookup that
            // throws is swallowed and leaves the name empty, so the next fallback runs.
            try { nome = (el as FamilyInstance)?.Symbol?.Family?.Name ?? ""; }
            catch { }
            if (nome.Length == 0)
            {
                try { nome = _doc.GetElement(el.GetTypeId())?.Name ?? ""; }
                catch { }
            }
            if (nome.Length == 0) nome = el.Category?.Name ?? "?";
            // A 40-character name becomes its first 34 characters plus an ellipsis, 35 in all.
            if (nome.Length > 34) nome = nome.Substring(0, 34) + "…";
            return nome;
        }

        internal static string ChaveAresta(ElementId a, ElementId b)
        {
            // Orders the two ids so the key does not depend on direction: ids 12 and 7 both give
            // "7-12". This lets cut reasons recorded for one direction be found from either
            // endpoint.
            long la = a.Value, lb = b.Value;
            return la < lb ? la + "-" + lb : lb + "-" + la;
        }

        // =================================================================
        //  CALCULAR
        // =================================================================
        /// <summary>A simulação do gabarito: com semGravar nada é gravado no modelo.</summary>
        public Resultado CalcularPecas(bool semGravar) => CalcularPecas(false, !semGravar);

        /// <summary>
        /// A call with a single bool resolves to the one-argument overload above, because C#
        /// prefers a candidate that needs no default-filled parameters. That overload never
        /// overwrites existing values and writes only when semGravar is false.
        /// </summary>
        public Resultado CalcularPecas(bool sobrescrever, bool gravar = true)
        {
            var r = new Resultado();
            var log = new StringBuilder();

            var elementos = ColetarElementos();
            r.Total = elementos.Count;
            // With no elements, only Total (0) and this message are set; pieces, maps and the
            // report body stay empty.
            if (elementos.Count == 0)
            {
                r.Relatorio = "Nenhum elemento hidrossanitário encontrado no modelo.";
                return r;
            }

            // Conectividade MEP — ajuda na propagação, mas não é o método principal.
            var adj = MontarAdjacencia(elementos);

            // ToDictionary throws if the same Id appears twice, so this step depends on each
            // element being collected once.
            var porId = elementos.ToDictionary(e => e.Id, e => e);
            // A point may be null. Later steps leave such elements without a room and never try to
            // attach them by distance.
            var ponto = elementos.ToDictionary(e => e.Id, e => PontoDe(e));

            // ---------------------------------------------------------
            // Peça = sistema + ambiente.
            //
            // Ambiente: o Room em que o elemento está. Nem todo elemento cai dentro de um
            // Room (o cano que atravessa, uma conexão no limite) — se o elemento é
            // conectado (pela rede MEP) a um vizinho que tem Room, herda o sistema e o
            // ambiente desse vizinho.
            // ---------------------------------------------------------
            var sistema = new Dictionary<ElementId, string>();
            foreach (var e in elementos)
            {
                // An empty label means HidConfig did not recognise the raw value, and such an
                // element ends up with no piece unless propagation or proximity fills it in.
                string rotSistema = Models.HidConfig.RotuloDoSistema(LerValor(LookupFlex(e, "Tipo de sistema")));
                sistema[e.Id] = rotSistema;
                if (rotSistema.Length == 0)
                {
                    string bruto = LerValor(LookupFlex(e, "Tipo de sistema"));
                    // Blank values and the normalised "Não definido" are left out, so the report
                    // lists only values that actually need a new rule.
                    if (!string.IsNullOrWhiteSpace(bruto) &&
                        Models.HidConfig.Norm(bruto) != Models.HidConfig.Norm("Não definido"))
                        r.TiposSistemaNaoReconhecidos.Add(bruto.Trim());
                }
            }
            // Systems are propagated before rooms are looked up. Both passes use the same
            // adjacency map.
            PropagarPeloGrafo(sistema, adj, porId);

            var rooms = ColetarRooms();
            var ambiente = new Dictionary<ElementId, string>();
            // Elements without a point start with an empty room and can only get one from
            // propagation.
            foreach (var e in elementos)
                ambiente[e.Id] = ponto[e.Id] != null ? NomeRoomDoPonto(ponto[e.Id], rooms) : "";
            PropagarPeloGrafo(ambiente, adj, porId);

            // Último recurso pra o que ainda ficou sem sistema ou sem ambiente: herdar do
            // elemento com sistema mais próximo, a até 5 pés (~1,5 m) de distância.
            var comAmb = elementos.Where(e => sistema[e.Id].Length > 0).ToList();
            foreach (var e in elementos)
            {
                if (sistema[e.Id].Length > 0 && ambiente[e.Id].Length > 0) continue;
                var p = ponto[e.Id];
                if (p == null) continue;
                Element melhor = null;
                double melhorD = double.MaxValue;
                // Linear search for the nearest candidate. On equal distances the first one in
                // list order wins, because the comparison is strict.
                foreach (var c in comAmb)
                {
                    if (c.Id == e.Id) continue;
                    var pc = ponto[c.Id];
                    if (pc == null) continue;
                    double d = p.DistanceTo(pc);
                    if (d < melhorD) { melhorD = d; melhor = c; }
                }
                // If the nearest candidate is 4.2 ft away, the element is attached; at 6 ft
                // nothing changes. Anexados counts the element once even if only one of the two
                // fields was filled.
                if (melhor != null && melhorD <= RAIO_ANEXO_FT)
                {
                    if (sistema[e.Id].Length == 0) sistema[e.Id] = sistema[melhor.Id];
                    if (ambiente[e.Id].Length == 0) ambiente[e.Id] = ambiente[melhor.Id];
                    r.Anexados++;
                }
            }

            // Chave de peça: sistema + ambiente.
            var chave = new Dictionary<ElementId, string>();   // "sistema\x01ambiente" -> chave final
            foreach (var e in elementos)
            {
                string s = sistema[e.Id], a = ambiente[e.Id];
                // Elements without a system get no key, so they are left out of pieces,
                // sub-pieces, writing and ComPeca.
                if (s.Length == 0) { r.SemSistema++; continue; }
                if (a.Length == 0) r.SemAmbiente++;
                // Elements without a room are not dropped. They all share a "(sem ambiente)" piece
                // per system.
                chave[e.Id] = s + SEP + (a.Length == 0 ? "(sem ambiente)" : a);
            }

            var ordemSist = Models.HidConfig.Rotulos().ToList();
            // Pieces are ordered by the position of their system in HidConfig.Rotulos, with
            // unknown labels sent last by index 999, and then by the full key ignoring case.
            var pecas = chave.Values.Distinct().OrderBy(k =>
            {
                int i = ordemSist.IndexOf(k.Split(SEP)[0]);
                return i >= 0 ? i : 999;
            }).ThenBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();

            var codigo = new Dictionary<string, string>();        // chave -> "PEÇA H-NN"
            // Numbering starts at 1 with two digits, so the third piece is "PEÇA H-03". From the
            // hundredth piece on, the number simply grows to three digits.
            for (int i = 0; i < pecas.Count; i++) codigo[pecas[i]] = "PEÇA H-" + (i + 1).ToString("00");

            // The result's collections are handed over here. The report below reads LogNos and
            // MotivoCorte only after this call returns.
            var subpeca = ParticionarEmTrechos(elementos, chave, codigo, adj, porId, sistema, r.LogNos, r.MotivoCorte, r.KitsCoifa, r.VotosDetalhe, r.TabelaAprendida);
            // Counts distinct sub-piece codes, not elements.
            r.Subpecas = subpeca.Values.Distinct().Count();
            r.MapaSubpeca = subpeca;

            foreach (var e in elementos)
            {
                string ch;
                if (!chave.TryGetValue(e.Id, out ch)) continue;   // sem sistema
                string cod = codigo[ch];
                r.MapaPeca[e.Id] = cod;
                r.ComPeca++;
                if (gravar)
                {
                    // Only the piece-code write decides Gravados. Failures when writing system,
                    // room or sub-piece are not counted separately here.
                    bool ok = Gravar(e, "RALNETIX_Peça HID", cod, sobrescrever, r);
                    Gravar(e, "RALNETIX_Sistema HID", sistema[e.Id], sobrescrever, r);
                    Gravar(e, "RALNETIX_Ambiente HID", ambiente[e.Id], sobrescrever, r);
                    string sub;
                    if (subpeca.TryGetValue(e.Id, out sub)) Gravar(e, "RALNETIX_Sub Peça HID", sub, sobrescrever, r);
                    if (ok) r.Gravados++;
                }
            }

            // ---------------------------------------------------------
            //  RELATÓRIO
            // ---------------------------------------------------------
            log.AppendLine("=== KIT HID — CÁLCULO DAS PEÇAS ===");
            log.AppendLine("REGRA: peça = 'Tipo de sistema' + ambiente (Room).");
            log.AppendLine();
            log.AppendLine(string.Format("Elementos do kit: {0}", r.Total));
            log.AppendLine(string.Format("Com peça atribuída: {0}   |   sem sistema reconhecido: {1}", r.ComPeca, r.SemSistema));
            log.AppendLine(string.Format("Sem ambiente (fora de Room, mesmo após herdar do vizinho): {0}", r.SemAmbiente));
            log.AppendLine(string.Format("Sem conector MEP, anexados por proximidade: {0}", r.Anexados));
            log.AppendLine(string.Format("Gravados: {0}", r.Gravados)
                + (r.SemParametro > 0 ? string.Format("   |   sem o parâmetro: {0}", r.SemParametro) : "")
                + (r.SomenteLeitura > 0 ? string.Format("   |   somente leitura: {0}", r.SomenteLeitura) : ""));
            if (rooms.Count == 0) log.AppendLine(">> ATENÇÃO: nenhum Room no modelo — todas as peças caem em '(sem ambiente)'.");

            // Sizes of the sub-pieces: with 10 sub-pieces of which 6 hold a single element, 6 >
            // 10/2 = 5 and the fragmentation warning is printed.
            var porSubSize = subpeca.GroupBy(kv => kv.Value).Select(g => g.Count()).ToList();
            int soUm = porSubSize.Count(t => t == 1);
            log.AppendLine();
            log.AppendLine("--- PEÇAS (" + pecas.Count + ") e SUBPEÇAS (" + r.Subpecas + ") ---");
            log.AppendLine("   REGRA v2 (do gabarito): diâmetro NÃO corta; cortam tê/junção/caixa sifonada (grau 3+)");
            log.AppendLine("   e uniões (Conector_Simples); o nó fica com a espinha curta entre nós; soltos vão pro vizinho.");
            if (porSubSize.Count > 0)
            {
                log.AppendLine(string.Format("   Elementos por subpeça: mín {0} · média {1:0.0} · máx {2}",
                    porSubSize.Min(), porSubSize.Average(), porSubSize.Max()));
                if (soUm > porSubSize.Count / 2)
                    log.AppendLine(string.Format("   >> ATENÇÃO: {0} de {1} subpeças têm 1 ÚNICO elemento — ", soUm, porSubSize.Count)
                        + "a regra está FRAGMENTANDO o kit (o trecho não está correndo).");
            }

            foreach (var ch in pecas)
            {
                var sk = ch.Split(SEP);
                // Each piece scans the whole key map, so this section costs pieces × elements.
                var idsDaPeca = chave.Where(kv => kv.Value == ch).Select(kv => kv.Key).ToList();
                double metrosPeca = idsDaPeca.Sum(id => ComprimentoM(porId[id]));
                log.AppendLine();
                log.AppendLine(string.Format("   {0,-12} {1,-22} ", codigo[ch], Models.HidConfig.NomeDoSistema(sk[0]))
                               + string.Format("{0,-22} {1,4} elem.  {2,7:0.00} m", sk[1], idsDaPeca.Count, metrosPeca));
                r.Pecas.Add(codigo[ch]);
                foreach (var g in idsDaPeca.Where(id => subpeca.ContainsKey(id))
                                           .GroupBy(id => subpeca[id])
                                           .OrderBy(s => s.Key, StringComparer.OrdinalIgnoreCase))
                {
                    double metrosSub = g.Sum(id => ComprimentoM(porId[id]));
                    // A linha da sub-peça mostra o diâmetro MÁXIMO.
                    double diamSub = UnitUtils.ConvertFromInternalUnits(
                        g.Select(id => DiametroNominal(porId[id])).DefaultIfEmpty(0).Max(),
                        UnitTypeId.Millimeters);
                    log.AppendLine(string.Format("        {0,-20} Ø{1,6:0} mm   {2,4} elem.  {3,7:0.00} m",
                                   g.Key, diamSub, g.Count(), metrosSub));
                }
                {
                    // Fronteiras entre sub-peças e o motivo de cada corte.
                    var fronteira = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Used only to flag boundaries whose neighbour belongs to another piece.
                    var daPeca = new HashSet<ElementId>(idsDaPeca);
                    foreach (var a in idsDaPeca)
                    {
                        HashSet<ElementId> vizA;
                        string subA;
                        if (!adj.TryGetValue(a, out vizA) || !subpeca.TryGetValue(a, out subA)) continue;
                        foreach (var b in vizA)
                        {
                            string subB;
                            if (!subpeca.TryGetValue(b, out subB) || subA == subB) continue;
                            // The pair name is ordered ignoring case, so A↔B and B↔A collapse into
                            // one entry. Only the first edge found for a pair is kept, together
                            // with its reason and endpoints.
                            string par = string.Compare(subA, subB, StringComparison.OrdinalIgnoreCase) <= 0
                                ? subA + " ↔ " + subB : subB + " ↔ " + subA;
                            if (fronteira.ContainsKey(par)) continue;
                            string motivoCorte;
                            // Reasons are keyed by ChaveAresta, so an edge recorded as (b, a) is
                            // still found here.
                            string why = r.MotivoCorte.TryGetValue(ChaveAresta(a, b), out motivoCorte)
                                ? motivoCorte
                                : "(sem motivo registrado — corte veio da varredura, não de uma regra)";
                            string cruza = daPeca.Contains(b) ? "" : "   >> CRUZA PEÇA";
                            fronteira[par] = why + cruza + Environment.NewLine
                                + string.Format("                                 [{0} {1}]  <->  ", a.Value, NomeCurtoDe(porId, a))
                                + string.Format("[{0} {1}]", b.Value, NomeCurtoDe(porId, b));
                        }
                    }
                    if (fronteira.Count > 0)
                    {
                        log.AppendLine(string.Format("        --- por que partiu ({0} fronteira(s)) ---", fronteira.Count));
                        foreach (var kvF in fronteira)
                            log.AppendLine(string.Format("        {0,-24} {1}", kvF.Key, kvF.Value));
                    }
                }
            }

            if (r.TiposSistemaNaoReconhecidos.Count > 0)
            {
                log.AppendLine();
                log.AppendLine("--- 'Tipo de sistema' NÃO RECONHECIDOS (vire pista no HidConfig.SISTEMAS) ---");
                foreach (var o in r.TiposSistemaNaoReconhecidos) log.AppendLine("   '" + o + "'");
            }
            // Picks log lines by their fixed prefixes into the column/joint section. A null LogNos
            // is treated as empty, and the section always prints, with a hint when nothing
            // matched.
            var sinaisPrumada = (r.LogNos ?? new List<string>()).Where(l => l.StartsWith("PRUMADA") || l.StartsWith("JUNTA ÓRFÃ") || l.StartsWith("RAMO TERMINAL") || l.StartsWith("TABELA APRENDIDA") || l.StartsWith("RAMAL COMPLETO") || l.StartsWith("HIDRÔMETRO") || l.StartsWith("REGISTRO")).ToList();
            log.AppendLine();
            log.AppendLine("--- PRUMADA e JUNTAS ---");
            if (sinaisPrumada.Count > 0) foreach (var t in sinaisPrumada) log.AppendLine("   " + t);
            else log.AppendLine("   (nada) — nenhum tubo marcado como '" + string.Join("/", Models.HidConfig.PRUMADA_MARCAS) + "' no Comentário e nenhuma junta órfã encontrada.");
            var sinaisCoifa = (r.LogNos ?? new List<string>()).Where(l => l.Contains("COIFA")).ToList();
            if (sinaisCoifa.Count > 0)
            {
                log.AppendLine();
                log.AppendLine("--- DECISÕES DAS COIFAS ---");
                foreach (var t in sinaisCoifa) log.AppendLine("   " + t);
            }
            // A line can match more than one section filter, for example one containing both
            // "COIFA" and "FRONTEIRA", and is then printed in both.
            var sinaisFronteira = (r.LogNos ?? new List<string>()).Where(l =>
                    l.Contains("FRONTEIRA")
                 || l.StartsWith("NÓS grau 3+")
                 || l.TrimStart().StartsWith("conector ")
                 || l.Contains("x '")).ToList();
            if (sinaisFronteira.Count > 0)
            {
                log.AppendLine();
                log.AppendLine("--- FAMÍLIAS DE FRONTEIRA (regra da junção) ---");
                foreach (var t in sinaisFronteira) log.AppendLine("   " + t);
            }

            r.Relatorio = log.ToString();
            return r;
        }

        // =================================================================
        //  ESTRUTURA (pra tela)
        // =================================================================
        public List<PecaHidModel> ObterEstrutura()
        {
            // Grouping ignores case, so codes differing only in letter case merge. Elements with
            // no written piece code are skipped.
            var grupos = new Dictionary<string, PecaHidModel>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in ColetarElementos())
            {
                string code = (LerValor(LookupFlex(e, "RALNETIX_Peça HID")) ?? "").Trim();
                if (code.Length == 0) continue;

                PecaHidModel g;
                if (!grupos.TryGetValue(code, out g))
                {
                    // System and room for a group are taken from whichever element with that code
                    // is met first.
                    g = new PecaHidModel
                    {
                        Id = code,
                        Sistema = Models.HidConfig.NomeDoSistema(LerValor(LookupFlex(e, "RALNETIX_Sistema HID"))),
                        Ambiente = (LerValor(LookupFlex(e, "RALNETIX_Ambiente HID")) ?? "").Trim(),
                    };
                    grupos[code] = g;
                }
                g.Elementos++;
                g.Metros += ComprimentoM(e);

                string sub = (LerValor(LookupFlex(e, "RALNETIX_Sub Peça HID")) ?? "").Trim();
                if (sub.Length > 0)
                {
                    var s = g.SubPecas.FirstOrDefault(x => x.Id.Equals(sub, StringComparison.OrdinalIgnoreCase));
                    if (s == null)
                    {
                        // The sub-piece diameter comes from the first element found, unlike the
                        // report, which shows the group maximum. A zero diameter is shown as empty
                        // text.
                        double dS = UnitUtils.ConvertFromInternalUnits(DiametroNominal(e), UnitTypeId.Millimeters);
                        s = new SubPecaHidModel { Id = sub, Diametro = dS > 0 ? dS.ToString("0") : "" };
                        g.SubPecas.Add(s);
                    }
                    s.Elementos++;
                    s.Metros += ComprimentoM(e);
                }
            }
            // Sorting is done only for display; the order of collection does not matter.
            foreach (var g in grupos.Values) g.SubPecas = g.SubPecas.OrderBy(s => s.Id, StringComparer.OrdinalIgnoreCase).ToList();
            return grupos.Values.OrderBy(p => p.Id, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public List<ElementId> ElementIdsDe(string codigo, bool porSubpeca)
        {
            // Comparison trims both sides and ignores case. A null code is compared as empty text,
            // so it matches elements whose field is empty or missing.
            string campo = porSubpeca ? "RALNETIX_Sub Peça HID" : "RALNETIX_Peça HID";
            return ColetarElementos()
                .Where(e => string.Equals((LerValor(LookupFlex(e, campo)) ?? "").Trim(), (codigo ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                .Select(e => e.Id).ToList();
        }
    }
}
