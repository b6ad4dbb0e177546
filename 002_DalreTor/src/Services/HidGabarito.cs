using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using DalreTor.Models;

namespace DalreTor.Services
{
    /// <summary>
    /// Aprende o padrão dos kits HIDRÁULICOS a partir de um modelo em que eles
    /// foram marcados À MÃO, e compara com o que o algoritmo calculou.
    /// </summary>
    public class HidGabarito
    {
        private readonly Document _doc;
        private const double TOL_DIAM_FT = 0.0033;

        public HidGabarito(Document doc)
        {
            _doc = doc;
        }

        // ───────────────────────── Análise ─────────────────────────

        /// <summary>
        /// Diz o que dá para APRENDER com o gabarito atual. Ainda não corrige
        /// nada: primeiro mede onde o algoritmo erra de forma consistente e
        /// deixa a pergunta de especificação em aberto quando os próprios
        /// exemplos de treino contradizem a heurística atual.
        /// </summary>
        public string Analisar()
        {
            var log = new StringBuilder();
            log.AppendLine("=== KIT HID — ANÁLISE DO GABARITO ===");
            log.AppendLine("Compara o kit marcado À MÃO (RALNETIX_Gabarito HID) com o que o algoritmo calculou.");
            log.AppendLine();

            var elems = ColetarElementos();

            // ── 1. O gabarito humano: quem marcou cada elemento, em que kit ──
            // Prioridade: RALNETIX_Gabarito HID. Se ninguém preencheu, cai no
            // RALNETIX_Sub Peça HID.
            var gabarito = new Dictionary<ElementId, string>();
            string fonteGabarito = "RALNETIX_Gabarito HID";
            foreach (var e in elems)
            {
                string gb = LerValor(LookupFlex(e, "RALNETIX_Gabarito HID"))?.Trim() ?? "";
                if (gb.Length > 0) gabarito[e.Id] = gb;
            }
            // The fallback field is read only when no element at all has RALNETIX_Gabarito HID;
            // here the choice is for the whole model, unlike LerGabaritoHumano, which falls back
            // element by element.
            if (gabarito.Count == 0)
            {
                fonteGabarito = "RALNETIX_Sub Peça HID (preenchido à mão)";
                foreach (var e in elems)
                {
                    string sp = LerValor(LookupFlex(e, "RALNETIX_Sub Peça HID"))?.Trim() ?? "";
                    if (sp.Length > 0) gabarito[e.Id] = sp;
                }
            }
            // Nomes automáticos NÃO são referência humana — medir contra eles
            // é ler o gabarito e responder o gabarito.
            var restosAlgoritmo = gabarito
                .Where(kv => System.Text.RegularExpressions.Regex.IsMatch(
                    kv.Value ?? "",
                    @"^SUB\s*PEÇA\s*H-\d",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                .Select(kv => kv.Key)
                .ToList();
            // Removing after the fallback means the restosAlgoritmo count covers whichever field
            // was actually used.
            foreach (var id in restosAlgoritmo) gabarito.Remove(id);

            if (gabarito.Count == 0)
            {
                log.AppendLine("NENHUM elemento com gabarito preenchido.");
                log.AppendLine();
                log.AppendLine("COMO MARCAR:");
                log.AppendLine("  1. Selecione no Revit TODOS os elementos de UM kit real (tubos, conexões, ponto...).");
                log.AppendLine("  2. Nas Propriedades, escreva um código em 'RALNETIX_Gabarito HID' (ex.: G-01),");
                log.AppendLine("     ou direto em 'RALNETIX_Sub Peça HID'.");
                log.AppendLine("  3. Repita para outros kits. Uns 5 a 10 já ensinam a regra.");
                log.AppendLine("  4. Volte aqui e rode 'Analisar Gabarito'.");
                return log.ToString();
            }

            // Sorted without regard to case so the report order is stable; distinct values still
            // compare with case, so "G-01" and "g-01" stay two kits.
            var nomesGab = gabarito.Values.Distinct().OrderBy(g => g, StringComparer.OrdinalIgnoreCase).ToList();
            log.AppendLine($"Fonte do gabarito: {fonteGabarito}");
            log.AppendLine($"Kits marcados à mão: {nomesGab.Count}  ({string.Join(", ", nomesGab.Take(20))})");
            log.AppendLine($"Elementos marcados: {gabarito.Count}" +
                           (restosAlgoritmo.Count > 0 ? $"   (ignorados {restosAlgoritmo.Count} restos 'SUB PEÇA H-*' do algoritmo)" : ""));

            // ── 2. O que o algoritmo calcula HOJE ──
            var subCalcular = new Dictionary<ElementId, string>();
            var mapaPeca = new Dictionary<ElementId, string>();
            var log2 = new List<string>();
            var motivos = new Dictionary<string, string>();
            var kitsCoifa = new Dictionary<ElementId, List<ElementId>>();
            var votosDetalhe = new Dictionary<string, List<string>>();
            try
            {
                // SIMULAÇÃO COMPLETA: roda o cálculo sem gravar nada e
                // captura o mapa de subpeças.
                new HidCalculator(_doc).CalcularPecas(semGravar: true);
                // Only this second run feeds the report; it runs with AprenderTabela off so the
                // comparison reads the table without adding new votes to it.
                var resultado = new HidCalculator(_doc) { AprenderTabela = false }
                    .CalcularPecas(semGravar: true);
                subCalcular = resultado.MapaSubpeca ?? new Dictionary<ElementId, string>();
                mapaPeca = resultado.MapaPeca ?? new Dictionary<ElementId, string>();
                log2 = resultado.LogNos ?? new List<string>();
                motivos = resultado.MotivoCorte ?? new Dictionary<string, string>();
                kitsCoifa = resultado.KitsCoifa ?? kitsCoifa;
                votosDetalhe = resultado.VotosDetalhe ?? votosDetalhe;
                log.AppendLine($"Algoritmo (simulado, nada gravado): {subCalcular.Values.Distinct().Count()} subpeça(s).");
            }
            catch (Exception ex)
            {
                log.AppendLine($"(falha ao simular o algoritmo: {ex.Message})");
            }

            // ── 3. Comparação por elemento: agrupa por kit e mostra o que
            //       caiu em cada um (composição, não só quantidade) ──
            log.AppendLine();
            log.AppendLine("--- O QUE TEM EM CADA KIT MARCADO ---");
            foreach (var nome in nomesGab)
            {
                // Members are matched with ordinal equality, the same way the kit names were made
                // distinct above.
                var ids = gabarito.Where(kv => kv.Value == nome).Select(kv => kv.Key).ToList();
                // Length comes only from CURVE_ELEM_LENGTH, so fittings and fixtures add 0 m to
                // the total.
                double comp = ids.Sum(id => ComprimentoM(_doc.GetElement(id)));
                // Diameters of 0 (no connector and no diameter parameter) are left out of the list
                // of sizes.
                var diams = ids.Select(id => DiamMm(_doc.GetElement(id))).Where(d => d > 0).Distinct()
                               .OrderBy(d => d).ToList();
                // Elements the simulation never assigned are skipped, so an empty list can mean
                // either no coverage or a failed simulation.
                var picadosEm = ids.Where(id => subCalcular.ContainsKey(id))
                                   .Select(id => subCalcular[id]).Distinct().ToList();

                log.AppendLine();
                log.AppendLine($"▸ {nome}: {ids.Count} elem. · {comp:0.00} m · Ø presentes: " +
                               string.Join("/", diams.Select(d => $"{d:0}")));
                log.AppendLine($"     o algoritmo picou em {picadosEm.Count} subpeça(s): {string.Join(", ", picadosEm.Take(8))}");
                foreach (var g in ids
                    .GroupBy(id => _doc.GetElement(id)?.Category?.Name ?? "?")
                    .OrderByDescending(c => c.Count()))
                {
                    log.AppendLine($"       {g.Count(),3}x {g.Key}");
                }
            }

            // ── 4. O CONTEÚDO: para cada par de elementos adjacentes que o
            //       gabarito marcou, o algoritmo acertou a junção? ──
            //
            // O que decide kit inteiro é cortar ou não na junção — então
            // mede-se por ligação, não por elemento avulso.
            var adjacencia = MontarAdjacencia(elems);
            var junto = new List<string>();          // gabarito AGRUPA, algoritmo SEPARA
            var separado = new List<string>();       // gabarito SEPARA, algoritmo AGRUPA
            var ligacoesVistas = new HashSet<string>();

            foreach (var e in elems)
            {
                // Only links where both ends carry a hand mark are judged; a neighbour with no
                // mark says nothing about whether the cut is right.
                if (!gabarito.TryGetValue(e.Id, out var gbE) || !adjacencia.TryGetValue(e.Id, out var viz))
                    continue;
                foreach (var v in viz)
                {
                    if (!gabarito.TryGetValue(v, out var gbV))
                        continue; // vizinho fora do kit marcado — não interessa
                    // The key orders the two ids so that the pair A-B and the pair B-A become one
                    // entry; each link is then counted once even though both ends list each other.
                    string chave = e.Id.Value < v.Value
                        ? $"{e.Id}-{v}" : $"{v}-{e.Id}";
                    if (!ligacoesVistas.Add(chave)) continue;

                    var elV = _doc.GetElement(v);
                    bool juntoGab = gbE == gbV;
                    subCalcular.TryGetValue(e.Id, out var subE);
                    subCalcular.TryGetValue(v, out var subV);
                    // A null subpiece never counts as grouped: two elements the simulation left
                    // unassigned are treated as cut apart, not as together.
                    bool juntoAlg = subE != null && subE == subV;

                    double dE = DiamMm(e), dV = DiamMm(elV);
                    string titulo = $"{Rotulo(e)}  <->  {Rotulo(elV)}" +
                                    $"   [Ø{dE:0} x Ø{dV:0}{(Math.Abs(dE - dV) > 0.5 ? "  DIÂMETRO DIFERENTE" : "")}]";

                    if (juntoGab != juntoAlg)
                    {
                        if (juntoGab)
                        {
                            // O gabarito agrupa, o algoritmo cortou: este é o
                            // erro a explicar. A linha traz o MOTIVO do corte.
                            string motivo = motivos.TryGetValue(
                                HidCalculator.ChaveAresta(e.Id, v), out var mv)
                                ? mv
                                : null;
                            if (motivo == null)
                            {
                                mapaPeca.TryGetValue(e.Id, out var pecaE);
                                mapaPeca.TryGetValue(v, out var pecaV);
                                // With no recorded reason, a difference between the two piece
                                // names is the only other explanation offered; otherwise the cause
                                // is reported as unknown.
                                motivo = pecaE != null && pecaV != null && pecaE != pecaV
                                    ? $"fronteira de PEÇA: '{pecaE}' x '{pecaV}'"
                                    : "não registrado (elementos em segmentos diferentes por outra via)";
                            }
                            var contexto = new List<string>();
                            // The diameter test works in feet against TOL_DIAM_FT, while the title
                            // line compares millimetres with a 0.5 tolerance, so the two checks
                            // can disagree near the limit.
                            if (Math.Abs(DiamFt(e) - DiamFt(elV)) > TOL_DIAM_FT) contexto.Add("Ø diferente");
                            if (EhDerivacao(e)) contexto.Add("1º é derivação");
                            if (EhDerivacao(elV)) contexto.Add("2º é derivação");
                            junto.Add("   " + titulo + "\n        motivo do corte: " + motivo +
                                      (contexto.Count > 0 ? "\n        (contexto: " + string.Join(", ", contexto) + ")" : ""));
                        }
                        else
                            separado.Add("   " + titulo +
                                $"\n        gabarito separa '{gbE}' de '{gbV}' — o algoritmo juntou");
                    }
                }
            }

            log.AppendLine();
            log.AppendLine($"--- CORTOU DEMAIS: {junto.Count} ligação(ões) ---");
            log.AppendLine("   (o gabarito diz MESMO kit, o algoritmo separou — cada linha mostra o que causou)");
            // Each list is capped at 40 lines; the remainder is shown only as a count.
            foreach (var l in junto.Take(40)) log.AppendLine(l);
            if (junto.Count > 40) log.AppendLine($"   ... (+{junto.Count - 40})");

            log.AppendLine();
            log.AppendLine($"--- FALTOU CORTAR: {separado.Count} ligação(ões) ---");
            log.AppendLine("   (o gabarito diz kits DIFERENTES, o algoritmo juntou — aqui nasce a regra que falta)");
            foreach (var l in separado.Take(40)) log.AppendLine(l);
            if (separado.Count > 40) log.AppendLine($"   ... (+{separado.Count - 40})");

            // Decisões registradas nos nós durante a SIMULAÇÃO (nada gravado):
            // a qual segmento cada tê/caixa/união aderiu. É o que permite
            // explicar um corte errado por classificação de nó sem suspeitar
            // da geometria inteira.
            log.AppendLine();
            log.AppendLine("--- DECISÕES DOS NÓS (simulação — a qual segmento cada tê/caixa/união aderiu) ---");
            foreach (var l in log2.Take(60)) log.AppendLine("   " + l);
            if (log2.Count > 60) log.AppendLine($"   ... (+{log2.Count - 60})");

            // Conflitos que SOBRARAM na tabela aprendida: assinaturas com
            // voto dividido entre cortar e unir.
            log.AppendLine();
            log.AppendLine("--- CONFLITOS NA TABELA APRENDIDA (assinaturas com voto dividido) ---");
            try
            {
                var ambiguas = new List<string>();
                // The learned-rules file lives in the user's Documents folder under WelvoNix;
                // each line is read as signature, cut votes and join votes separated by tabs.
                string txt = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "WelvoNix", "KitHid_RegrasAprendidas.txt");
                if (System.IO.File.Exists(txt))
                {
                    foreach (var l in System.IO.File.ReadAllLines(txt))
                    {
                        var partes = l.Split('\t');
                        // Lines with fewer than three fields or counts that are not integers are
                        // skipped without error.
                        if (partes.Length < 3) continue;
                        if (!int.TryParse(partes[1], out int a)) continue;
                        if (!int.TryParse(partes[2], out int u)) continue;
                        // A signature is ambiguous only when both counts are above zero; a tie is
                        // equal counts, for example corta=3 une=3.
                        if (a > 0 && u > 0)
                            ambiguas.Add(string.Format("   {0,-62} corta={1} une={2}",
                                partes[0], a, u) + (a == u ? "   << EMPATE" : ""));
                    }
                }
                if (ambiguas.Count == 0)
                    log.AppendLine("   (nenhum — a regra está discriminando 100%)");
                else
                {
                    foreach (var l in ambiguas.Take(30)) log.AppendLine(l);
                }
            }
            catch (Exception exA)
            {
                log.AppendLine("   (falha ao ler a tabela: " + exA.Message + ")");
            }

            // Anatomia das assinaturas ambíguas: para o caso em que o mesmo
            // sinal (corte de derivação) aparece dos dois lados, isto mostra
            // as votações lado a lado para achar o que difere entre elas.
            var empates = votosDetalhe
                .Where(kv => kv.Value.Count(v => v.StartsWith("CORTA")) > 0
                          && kv.Value.Count(v => v.StartsWith("une")) > 0
                          && kv.Key.Contains("#o")) // conflito com corte de derivação
                .OrderBy(kv => kv.Value.Count)
                .Take(8)
                .ToList();
            if (empates.Count > 0)
            {
                log.AppendLine();
                log.AppendLine("--- ANATOMIA DOS EMPATES (assinatura fina que não discrimina) ---");
                log.AppendLine("   Compare as linhas CORTA com as une: o que difere entre elas é o sinal que falta.");
                foreach (var kv in empates)
                {
                    log.AppendLine();
                    log.AppendLine("▸ " + kv.Key);
                    foreach (var v in kv.Value.OrderByDescending(x => x).Take(10))
                        log.AppendLine("     " + v);
                }
            }

            // Coifa: quem caiu dentro de cada kit extraído, e como o gabarito
            // classifica cada um. Isto mede se a regra da coifa reproduz o
            // recorte do projetista.
            if (kitsCoifa.Count > 0)
            {
                log.AppendLine();
                log.AppendLine("--- KITS DA COIFA x GABARITO (a regra espacial acertou o conjunto?) ---");
                foreach (var kv in kitsCoifa)
                {
                    // Coherent means exactly one marked kit and no unmarked elements; any unmarked
                    // element is already enough to flag a mix.
                    var compGab = kv.Value.Where(gabarito.ContainsKey)
                                          .GroupBy(id => gabarito[id])
                                          .OrderByDescending(g => g.Count())
                                          .ToList();
                    int semGab = kv.Value.Count(id => !gabarito.ContainsKey(id));
                    log.AppendLine();
                    log.AppendLine($"▸ COIFA id {kv.Key} — extraiu {kv.Value.Count} elemento(s)");
                    if (compGab.Count == 0)
                    {
                        log.AppendLine("     NENHUM tem marcação humana → o gabarito não cobre esta coifa. " +
                                       "Sem conflito: a regra é livre aqui.");
                        continue;
                    }
                    foreach (var g in compGab)
                        log.AppendLine($"     {g.Count(),3} elem. marcados como '{g.Key}'");
                    if (semGab > 0)
                        log.AppendLine($"     {semGab,3} elem. SEM marcação");
                    if (compGab.Count == 1 && semGab == 0)
                        log.AppendLine("     → coerente: a coifa reproduz exatamente um kit marcado.");
                    else
                        log.AppendLine("     ⚠ MISTURA: a coifa juntou elementos de kits marcados DIFERENTES " +
                                       "(ou parte de um kit) → aqui ela está invadindo.");
                }
            }

            // Borda de cada kit marcado: quem está DENTRO e quem está FORA do
            // kit, nas ligações adjacentes.
            log.AppendLine();
            log.AppendLine("--- FRONTEIRA DOS KITS: o que existe na BORDA de cada kit marcado ---");
            log.AppendLine("   (o vizinho que está FORA do kit — é o que caracteriza o ponto de corte real)");
            foreach (var nome in nomesGab)
            {
                var idsKit = new HashSet<ElementId>(
                    gabarito.Where(kv2 => kv2.Value == nome).Select(kv2 => kv2.Key));
                log.AppendLine();
                log.AppendLine("▸ " + nome);
                bool temFronteira = false;
                foreach (var eid in idsKit)
                {
                    if (!adjacencia.TryGetValue(eid, out var viz)) continue;
                    foreach (var vid in viz)
                    {
                        // A neighbour outside the kit may belong to another marked kit or have no
                        // mark; both are listed as the boundary.
                        if (idsKit.Contains(vid)) continue;
                        var eEl = _doc.GetElement(eid);
                        var vEl = _doc.GetElement(vid);
                        string gbV = gabarito.ContainsKey(vid)
                            ? $"(kit {gabarito[vid]})" : "(sem gabarito)";
                        log.AppendLine($"     {Rotulo(eEl)}  |FIM|  {Rotulo(vEl)} {gbV}");
                        temFronteira = true;
                    }
                }
                if (!temFronteira)
                    log.AppendLine("     (kit isolado — nenhum vizinho conectado fora dele)");
            }

            return log.ToString();
        }

        /// <summary>
        /// Mede CADA configuração de regra contra o mesmo gabarito e ordena.
        ///
        /// A varredura mede TODAS as configurações definidas em
        /// OpcoesRegra.Varredura() de uma vez e põe a melhor no topo, para a
        /// escolha virar LEITURA da tabela.
        ///
        /// O que a coluna ACERTO não diz (por isso existe a 'cortou+' e a
        /// 'faltou'): uma configuração que zera os erros trocando certos por
        /// errados não ganhou nada. O número sozinho é menos importante que
        /// os dois lados do erro.
        /// </summary>
        public string Varredura()
        {
            var log = new StringBuilder();
            log.AppendLine("=== KIT HID — VARREDURA DE CONFIGURAÇÕES ===");
            log.AppendLine("Cada linha é uma hipótese, medida por validação cruzada nos mesmos kits.");
            log.AppendLine("O que vale é o ACERTO em kit INÉDITO — não o acerto sobre o próprio treino.");
            log.AppendLine();

            var linhas = new List<(string nome, double acerto, int cortouDemais, int faltouCortar, int arestas, int tamanho)>();
            foreach (var cfg in OpcoesRegra.Varredura())
            {
                try
                {
                    var r = MedirCruzado(cfg);
                    // Accuracy is the share of links judged right; for example 50 links with 3 cut
                    // too much and 2 missing a cut give 100*(50-3-2)/50 = 90.0%.
                    double pct = r.arestas == 0 ? 0
                        : 100.0 * (r.arestas - r.cortouDemais - r.faltouCortar) / r.arestas;
                    linhas.Add((cfg.Nome, pct, r.cortouDemais, r.faltouCortar, r.arestas, r.tamanho));
                }
                catch (Exception ex)
                {
                    // A configuration that throws stays in the table with accuracy -1, so it sorts
                    // to the bottom and prints as "—".
                    linhas.Add((cfg.Nome + " (erro: " + ex.Message + ")", -1, 0, 0, 0, 0));
                }
            }

            // Sem nenhuma ASSINATURA aprendida, todas as configurações medem a
            // heurística — e dariam todas o mesmo número, sem significado.
            if (linhas.All(r => r.tamanho == 0))
            {
                log.AppendLine("⚠️ ABORTADO: o treino não gerou NENHUMA assinatura em nenhuma configuração.");
                log.AppendLine("   Todas as linhas mediriam só a heurística, sem tabela — números idênticos");
                log.AppendLine("   e sem significado. Causa provável: gabarito vazio, ou o aprendizado não");
                log.AppendLine("   está devolvendo a tabela ao chamador.");
                log.AppendLine("   Rode '2. Analisar Gabarito' primeiro e confira se ele reporta APRENDIZADO.");
                return log.ToString();
            }
            if (linhas.Select(r => r.acerto).Distinct().Count() == 1)
                log.AppendLine("⚠️ ATENÇÃO: todas as configurações deram o MESMO acerto. " +
                               "Isso é suspeito — confira se a tabela está mesmo sendo usada.\n");

            log.AppendLine(string.Format("{0,-24} {1,8} {2,8} {3,7} {4,9}",
                "CONFIGURAÇÃO", "ACERTO", "cortou+", "faltou", "assinat."));
            log.AppendLine(new string('-', 62));
            foreach (var r in linhas.OrderByDescending(x => x.acerto))
                log.AppendLine(string.Format("{0,-24} {1,8} {2,8} {3,7} {4,9}",
                    r.nome,
                    r.acerto < 0 ? "—" : r.acerto.ToString("0.0") + "%",
                    r.cortouDemais,
                    r.faltouCortar,
                    r.tamanho));

            var melhor = linhas.OrderByDescending(x => x.acerto).First();
            // If no configuration name starts with "ATUAL", the default tuple is used and the
            // baseline reads 0.0%.
            var atual = linhas.FirstOrDefault(x => x.nome.StartsWith("ATUAL"));
            log.AppendLine();
            // The best line is printed only when its accuracy is above zero.
            if (melhor.acerto > 0)
            {
                log.AppendLine($"MELHOR: {melhor.nome} — {melhor.acerto:0.0}% " +
                               $"(base atual: {atual.acerto:0.0}%, diferença {melhor.acerto - atual.acerto:+0.0;-0.0}pp)");
                log.AppendLine();
                log.AppendLine("Coluna 'assinat.' = quantas regras a tabela guarda. Menos regras com MAIS");
                log.AppendLine("acerto significa que o sinal generaliza em vez de decorar — é o que se quer.");
            }
            return log.ToString();
        }

        /// <summary>
        /// Acerto + erros (cortou demais / faltou cortar) de UMA opção de
        /// regra, por validação cruzada. O 'tamanho' medido é quantas
        /// assinaturas a tabela guarda: a mesma regra dando mais acerto com
        /// menos assinaturas é a definição de generalizar em vez de decorar.
        /// </summary>
        private (int cortouDemais, int faltouCortar, int arestas, int tamanho) MedirCruzado(OpcoesRegra op)
        {
            // Elements, hand marks and adjacency are read again for each configuration, so every
            // configuration in the sweep sees the same model state.
            var elems = ColetarElementos();
            var gabarito = LerGabaritoHumano(elems);
            var kits = gabarito.Values.Distinct().ToList();
            var adjacencia = MontarAdjacencia(elems);
            int cortouDemais = 0, faltouCortar = 0, arestas = 0, tamanhoTotal = 0;

            foreach (var k in kits)
            {
                Dictionary<ElementId, string> mapa;
                HidCalculator.Resultado resTreino;
                // Training hides kit k and keeps what it learns in memory only, so the saved table
                // file is not changed by the sweep.
                var treino = new HidCalculator(_doc)
                {
                    KitsOcultos = new HashSet<string>(new[] { k }, StringComparer.OrdinalIgnoreCase),
                    AprenderSomenteEmMemoria = true,
                    Opcoes = op
                };
                resTreino = treino.CalcularPecas(semGravar: true);
                tamanhoTotal += resTreino.TabelaAprendida.Count;
                // The reading pass gets only this training's table and does not learn, so the
                // hidden kit is judged by rules that never saw it.
                var leitura = new HidCalculator(_doc)
                {
                    RegrasInjetadas = resTreino.TabelaAprendida,
                    AprenderTabela = false,
                    Opcoes = op
                };
                mapa = leitura.CalcularPecas(semGravar: true).MapaSubpeca
                       ?? new Dictionary<ElementId, string>();

                var arestasNoKit = new HashSet<string>();
                foreach (var e in elems)
                {
                    if (!gabarito.TryGetValue(e.Id, out var gbE) || !adjacencia.TryGetValue(e.Id, out var viz)) continue;
                    foreach (var v in viz)
                    {
                        if (!gabarito.TryGetValue(v, out var gbV)) continue;
                        // Only links with at least one end in the hidden kit are counted; links
                        // between trained kits were seen in training.
                        if (!gbE.Equals(k, StringComparison.OrdinalIgnoreCase) &&
                            !gbV.Equals(k, StringComparison.OrdinalIgnoreCase)) continue;
                        // The set of seen links is reset for each hidden kit, so a link between
                        // two hidden-in-turn kits is counted once in each of their turns.
                        if (!arestasNoKit.Add(HidCalculator.ChaveAresta(e.Id, v))) continue;

                        arestas++;
                        mapa.TryGetValue(e.Id, out var sE);
                        mapa.TryGetValue(v, out var sV);
                        bool juntoAlg = sE != null && sE == sV;
                        bool juntoGab = gbE == gbV;
                        if (juntoGab && !juntoAlg) cortouDemais++;
                        else if (!juntoGab && juntoAlg) faltouCortar++;
                    }
                }
            }
            // The size is the integer mean of table sizes over the turns; for example tables of
            // 10, 11 and 12 give 11.
            return (cortouDemais, faltouCortar, arestas, kits.Count == 0 ? 0 : tamanhoTotal / kits.Count);
        }

        /// <summary>
        /// Validação cruzada "leave-one-kit-out".
        ///
        /// Esconde um kit por vez do aprendizado, aprende com os demais e
        /// mede nos kits ESCONDIDOS — que o algoritmo nunca viu. Este é o
        /// número que interessa para portar a ferramenta para outro
        /// apartamento: o aprendizado inicial (Analisar Gabarito) responde a
        /// pergunta INVERSA (quanto do próprio treino ele reproduz) e por isso
        /// dá um número otimista.
        ///
        /// Custo: dois cálculos por kit escondido. Não grava nada em lugar
        /// nenhum.
        /// </summary>
        public string ValidacaoCruzada()
        {
            // Unlike MedirCruzado, this run does not pass Opcoes, so the calculator uses whatever
            // it has by default.
            var log = new StringBuilder();
            log.AppendLine("=== KIT HID — VALIDAÇÃO CRUZADA (leave-one-kit-out) ===");
            log.AppendLine("Esconde um kit, aprende com os outros, mede no escondido. Repete para todos.");
            log.AppendLine("É a medida de GENERALIZAÇÃO — a que diz se a regra replica em outro apartamento.");
            log.AppendLine();

            var elems = ColetarElementos();
            var gabarito = LerGabaritoHumano(elems);
            // With no marks there is nothing to hide and nothing to score, so the method returns
            // at once.
            if (gabarito.Count == 0)
                return log.AppendLine("Nenhum gabarito preenchido.").ToString();

            var kits = gabarito.Values.Distinct()
                               .OrderBy(g => g, StringComparer.OrdinalIgnoreCase).ToList();
            var adjacencia = MontarAdjacencia(elems);
            log.AppendLine($"Kits: {kits.Count} · elementos marcados: {gabarito.Count}");
            log.AppendLine();

            int cortouDemais = 0, faltouCortar = 0, arestasTotal = 0, assinaturasTotal = 0;
            var porKit = new List<string>();
            foreach (var kitEscondido in kits)
            {
                // Treino: gabarito sem o kit escondido, aprendendo só em
                // memória.
                Dictionary<ElementId, string> mapa;
                try
                {
                    var treino = new HidCalculator(_doc)
                    {
                        KitsOcultos = new HashSet<string>(new[] { kitEscondido }, StringComparer.OrdinalIgnoreCase),
                        AprenderSomenteEmMemoria = true
                    };
                    var r = treino.CalcularPecas(semGravar: true);
                    assinaturasTotal += r.TabelaAprendida.Count;
                    // Leitura com as regras deste treino injetadas: mede só o
                    // que o treino viu.
                    var leitura = new HidCalculator(_doc)
                    {
                        RegrasInjetadas = r.TabelaAprendida,
                        AprenderTabela = false
                    };
                    mapa = leitura.CalcularPecas(semGravar: true).MapaSubpeca
                           ?? new Dictionary<ElementId, string>();
                }
                catch (Exception ex)
                {
                    porKit.Add($"   {kitEscondido}: falhou ({ex.Message})");
                    continue;
                }

                int cd = 0, fc = 0, arestas = 0;
                var vistas = new HashSet<string>();
                foreach (var e in elems)
                {
                    if (!gabarito.TryGetValue(e.Id, out var gbE)) continue;
                    if (!adjacencia.TryGetValue(e.Id, out var viz)) continue;
                    foreach (var v in viz)
                    {
                        if (!gabarito.TryGetValue(v, out var gbV)) continue;
                        // Só arestas que tocam o KIT ESCONDIDO são prova de
                        // generalização: uma aresta entre dois kits TREINADOS
                        // foi vista pelo algoritmo.
                        bool tocaEscondido =
                            gbE.Equals(kitEscondido, StringComparison.OrdinalIgnoreCase)
                         || gbV.Equals(kitEscondido, StringComparison.OrdinalIgnoreCase);
                        if (!tocaEscondido) continue;
                        if (!vistas.Add(HidCalculator.ChaveAresta(e.Id, v))) continue;
                        arestas++;
                        mapa.TryGetValue(e.Id, out var sE);
                        mapa.TryGetValue(v, out var sV);
                        bool juntoAlg = sE != null && sE == sV;
                        bool juntoGab = gbE == gbV;
                        if (juntoGab && !juntoAlg) cd++;
                        else if (!juntoGab && juntoAlg) fc++;
                    }
                }
                cortouDemais += cd; faltouCortar += fc; arestasTotal += arestas;
                porKit.Add($"   {kitEscondido,-16} arestas={arestas,3}   cortou demais={cd,2}   faltou cortar={fc,2}" +
                           (cd + fc == 0 ? "   ✓" : ""));
            }

            foreach (var l in porKit) log.AppendLine(l);
            log.AppendLine();
            log.AppendLine("--- TOTAL (erro de GENERALIZAÇÃO) ---");
            log.AppendLine($"   arestas avaliadas: {arestasTotal}");
            log.AppendLine($"   cortou demais:     {cortouDemais}");
            log.AppendLine($"   faltou cortar:     {faltouCortar}");
            // The total is over links from all turns; a link between two marked kits is counted in
            // both kits' turns.
            double pct = arestasTotal == 0 ? 0 : 100.0 * (arestasTotal - cortouDemais - faltouCortar) / arestasTotal;
            log.AppendLine($"   ACERTO:            {pct:0.0}%");
            int media = kits.Count == 0 ? 0 : assinaturasTotal / kits.Count;
            log.AppendLine($"   assinaturas/giro:  {media}");
            if (assinaturasTotal == 0)
                log.AppendLine("   ⚠️ ZERO assinaturas: isto mediu a HEURÍSTICA pura, não a regra aprendida.");
            else
            {
                // Referência: quantas regras a tabela salva carrega. Se o
                // giro aprende MAIS do que isso para um único kit escondido,
                // a tabela está vazando — a medição sai otimista.
                int tamanhoTabela = 0;
                try {
                    string txtRef = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                        "WelvoNix", "KitHid_RegrasAprendidas.txt");
                    if (System.IO.File.Exists(txtRef))
                        tamanhoTabela = System.IO.File.ReadAllLines(txtRef).Length;
                } catch { }
                // One hidden kit should leave fewer signatures than the full table; an average
                // equal or larger is reported as leakage.
                if (tamanhoTabela > 0 && media >= tamanhoTabela)
                    log.AppendLine($"   ⚠️ VAZAMENTO: o treino tem {media} assinaturas e a tabela cheia tem " +
                                   $"{tamanhoTabela}. Esconder um kit deveria REDUZIR esse número — o giro está " +
                                   $"vendo a resposta e o acerto acima está inflado.");
                else if (tamanhoTabela > 0)
                    log.AppendLine($"   (tabela cheia: {tamanhoTabela} — o treino usa menos, como esperado.)");
            }
            log.AppendLine();
            log.AppendLine("COMO USAR: mude UM parâmetro (ex.: HidConfig.USAR_SINAL_TERMINAL), rode de novo");
            log.AppendLine("e compare o ACERTO. Sobe = o sinal generaliza. Desce = estava memorizando.");
            log.AppendLine("⚠️ Este número costuma ser PIOR que o do relatório normal — e é o número real.");
            return log.ToString();
        }

        /// <summary>Lê o gabarito À MÃO; cai no RALNETIX_Sub Peça HID quando o elemento não tem gabarito.</summary>
        private Dictionary<ElementId, string> LerGabaritoHumano(List<Element> elems)
        {
            var gabarito = new Dictionary<ElementId, string>();
            foreach (var e in elems)
            {
                string gb = LerValor(LookupFlex(e, "RALNETIX_Gabarito HID"))?.Trim() ?? "";
                if (gb.Length == 0)
                    gb = LerValor(LookupFlex(e, "RALNETIX_Sub Peça HID"))?.Trim() ?? "";
                if (gb.Length == 0) continue;
                // Automatic names are skipped no matter which of the two fields they came from.
                if (Regex.IsMatch(gb, @"^SUB\s*PEÇA\s*H-\d", RegexOptions.IgnoreCase)) continue;
                gabarito[e.Id] = gb;
            }
            return gabarito;
        }

        /// <summary>
        /// Ferramenta de recuperação: copia o que o algoritmo preencheu para o
        /// gabarito — para quem rotulou na pressa, ou para não perder a
        /// classificação que foi sendo corrigida. Use logo após um cálculo
        /// que pareceu bom.
        /// </summary>
        public string CopiarSubpecaParaGabarito()
        {
            int copiados = 0, falhas = 0;
            foreach (var e in ColetarElementos())
            {
                // Only elements with a filled Sub Peça are copied; this overwrites any value
                // already in the hand-marked field.
                string sp = LerValor(LookupFlex(e, "RALNETIX_Sub Peça HID"))?.Trim() ?? "";
                if (sp.Length == 0) continue;
                try
                {
                    var pg = LookupFlex(e, "RALNETIX_Gabarito HID");
                    // A missing or read-only target field counts as a failure rather than stopping
                    // the loop.
                    if (pg == null || pg.IsReadOnly) { falhas++; continue; }
                    pg.Set(sp);
                    copiados++;
                }
                catch { falhas++; }
            }
            return $"{copiados} elemento(s) copiado(s) para o gabarito" +
                   (falhas > 0 ? $" · {falhas} falha(s)" : "") + ".\n\n" +
                   "Agora pode recalcular à vontade: o gabarito não é sobrescrito.";
        }

        // ───────────────────────── Helpers ─────────────────────────

        /// <summary>Rótulo curto e legível: categoria, código da família, Id.</summary>
        private string Rotulo(Element e)
        {
            if (e == null) return "(nulo)";
            string fam = "";
            try { fam = (e as FamilyInstance)?.Symbol?.Family?.Name ?? ""; } catch { }
            // When no family name is found, the type element's name is used instead.
            if (fam.Length == 0) try { fam = _doc.GetElement(e.GetTypeId())?.Name ?? ""; } catch { }
            return $"{Cat(e)} '{Curto(fam, 34)}' id {e.Id}";
        }

        /// <summary>
        /// Category ids are compared as long against the BuiltInCategory values; anything else,
        /// including no category, prints "OUTRO".
        /// </summary>
        private static string Cat(Element e) => e?.Category?.Id.Value switch
        {
            (long)BuiltInCategory.OST_PipeCurves => "TUBO",
            (long)BuiltInCategory.OST_FlexPipeCurves => "FLEX",
            (long)BuiltInCategory.OST_PipeFitting => "CONEX",
            (long)BuiltInCategory.OST_PipeAccessory => "ACESS",
            (long)BuiltInCategory.OST_PlumbingFixtures => "LOUÇA",
            _ => "OUTRO"
        };

        /// <summary>Conector com 3+ ligações = ponto de derivação.</summary>
        private bool EhDerivacao(Element e)
        {
            try { return (Conectores(e)?.Size ?? 0) >= 3; }
            catch { return false; }
        }

        private static double DiamFt(Element e)
        {
            try
            {
                var cs = Conectores(e);
                if (cs != null)
                {
                    double d = 0;
                    // The largest connector diameter is used, so a reducer reports its larger end.
                    foreach (Connector c in cs) try { if (c.Radius * 2 > d) d = c.Radius * 2; } catch { }
                    if (d > 0) return d;
                }
            }
            catch { }
            try
            {
                // The pipe diameter parameter is tried first and the conduit one only when that is
                // null; the value is in Revit internal feet.
                var p = e?.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)
                        ?? e?.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                if (p != null && p.HasValue) return p.AsDouble();
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Gives 0 when DiamFt finds nothing, which callers treat as no diameter.
        /// </summary>
        private static double DiamMm(Element e) =>
            UnitUtils.ConvertFromInternalUnits(DiamFt(e), UnitTypeId.Millimeters);

        private static double ComprimentoM(Element e)
        {
            try
            {
                var p = e?.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                return p == null ? 0 : UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Meters);
            }
            catch { return 0; }
        }

        private static ConnectorSet Conectores(Element e)
        {
            try
            {
                if (e is MEPCurve m) return m.ConnectorManager?.Connectors;
                if (e is FamilyInstance f) return f.MEPModel?.ConnectorManager?.Connectors;
            }
            catch { }
            return null;
        }

        /// <summary>Mapa elemento → elementos conectados (adjacência por conector).</summary>
        private Dictionary<ElementId, HashSet<ElementId>> MontarAdjacencia(List<Element> elems)
        {
            // Only links between collected elements are kept, so connections to other categories
            // never enter the adjacency.
            var noConjunto = new HashSet<ElementId>(elems.Select(e => e.Id));
            var adj = new Dictionary<ElementId, HashSet<ElementId>>();
            foreach (var e in elems) adj[e.Id] = new HashSet<ElementId>();

            foreach (var el in elems)
            {
                var conns = Conectores(el);
                if (conns == null) continue;
                foreach (Connector c in conns)
                {
                    ConnectorSet refs;
                    try { refs = c.AllRefs; } catch { continue; }
                    if (refs == null) continue;
                    foreach (Connector r in refs)
                    {
                        Element dono;
                        try { dono = r.Owner; } catch { continue; }
                        // Links from an element to itself are skipped.
                        if (dono == null || dono.Id == el.Id) continue;
                        if (!noConjunto.Contains(dono.Id)) continue;
                        adj[el.Id].Add(dono.Id);
                        // Adding the reverse entry too keeps the map symmetric even when only one
                        // side reports the link.
                        if (adj.TryGetValue(dono.Id, out var backRef))
                            backRef.Add(el.Id);
                    }
                }
            }
            return adj;
        }

        private List<Element> ColetarElementos()
        {
            var lista = new List<Element>();
            foreach (var bic in HidConfig.CATEGORIAS_KIT)
            {
                try
                {
                    // A category that fails to collect is skipped, so the list may be partial
                    // without any error.
                    lista.AddRange(new FilteredElementCollector(_doc).OfCategory(bic)
                        .WhereElementIsNotElementType().ToElements());
                }
                catch { }
            }
            return lista;
        }

        private static Parameter LookupFlex(Element e, string nomeAlvo)
        {
            if (e == null) return null;
            try
            {
                // Exact name first; otherwise names are compared after HidConfig.Norm, so variants
                // of the parameter name still match.
                var direto = e.LookupParameter(nomeAlvo);
                if (direto != null) return direto;
                string alvoNorm = HidConfig.Norm(nomeAlvo);
                foreach (Parameter p in e.Parameters)
                {
                    string n = p?.Definition?.Name;
                    if (!string.IsNullOrEmpty(n) && HidConfig.Norm(n) == alvoNorm) return p;
                }
            }
            catch { }
            return null;
        }

        private static string LerValor(Parameter p)
        {
            if (p == null) return "";
            try
            {
                string s = p.AsString();
                // Falls back to the formatted value for parameters that are not text; returns ""
                // rather than null.
                if (string.IsNullOrEmpty(s)) s = p.AsValueString();
                return s ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// For example with max 34, a name of 40 characters keeps 34 of them and adds "…".
        /// </summary>
        private static string Curto(string s, int max) =>
            string.IsNullOrEmpty(s) ? "" : (s.Length <= max ? s : s.Substring(0, max) + "…");
    }
}
