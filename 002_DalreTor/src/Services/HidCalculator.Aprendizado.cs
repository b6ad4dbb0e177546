/*
 * Learns, from kit labels already given to plumbing elements, how often each kind of connector
 * joins two different kits ("cut") versus the same kit ("join"), and stores these counts as a
 * tab-separated table in the user's Documents folder. ColetarElementos and MontarAdjacencia build
 * the element list and an undirected connection graph. AprenderRegras walks every connection of
 * fittings, accessories and fixtures and builds three nested signatures for each connector: coarse
 * (Assinatura), fine (AssinaturaFina) and extended (AssinaturaExtra). It then merges the new
 * counts into the stored table. CarregarVotos reads the table back, after SemearRegrasDeFabrica
 * has possibly copied in the packaged table. The remaining helpers cover positions, rooms,
 * lengths, connectors and parameter reading and writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using DalreTor.Models;

namespace DalreTor.Services
{
    public partial class HidCalculator
    {
        // Assinatura de um conector: família (ou categoria) da peça dona + id do conector + diâmetro em mm.
        private static string Assinatura(Element e, int conectorId, double raioFt)
        {
            // The family name is preferred. Any exception while reading it leaves the empty
            // string, which triggers the category fallback below.
            string tipo = "";
            try { tipo = (e as FamilyInstance)?.Symbol?.Family?.Name ?? ""; } catch { }
            if (tipo.Length == 0) { try { tipo = e.Category?.Name ?? ""; } catch { } }
            // The radius is in Revit internal feet. It is doubled to a diameter and converted to
            // millimetres, then rounded by the "0" format. For example, a radius of 0.082 ft gives
            // 0.164 ft, which is about 49.99 mm and appears as "#d50".
            double diamMm = UnitUtils.ConvertFromInternalUnits(raioFt * 2, UnitTypeId.Millimeters);
            // The result is the normalized type, then "#c" plus the connector id, then "#d" plus
            // the rounded diameter. This is the coarsest key the learned table uses.
            return $"{HidConfig.Norm(tipo)}#c{conectorId}#d{diamMm:0}";
        }

        // Assinatura estendida: fina + orientação do conector e, quando ligados nas opções,
        // os passos até uma derivação (#n/#m) e até um terminal (#p).
        private string AssinaturaExtra(Element e, int conectorId, double raioFt, Element vizinho, Dictionary<ElementId, HashSet<ElementId>> adj, Dictionary<ElementId, Element> porId)
        {
            // The orientation stays "?" when no connector has this id or when reading the
            // coordinate system throws.
            string ori = "?";
            try
            {
                ConnectorSet cs0 = Conectores(e);
                // The connector counts as vertical when the Z part of its axis is above 0.7 in
                // absolute value, which is roughly within 46 degrees of vertical. Otherwise it is
                // horizontal.
                if (cs0 != null) { foreach (Connector k in cs0) if (k.Id == conectorId) { ori = Math.Abs(k.CoordinateSystem.BasisZ.Z) > 0.7 ? "vert" : "horiz"; break; } }
            }
            catch { }
            // The neighbour is passed as the excluded node, so the search from this element cannot
            // pass through the neighbour and only explores the element's own side.
            int passosMeu = PassosAteDerivacao(e.Id, vizinho?.Id, adj);
            // This is the mirror search: it starts at the neighbour and excludes this element.
            // With no neighbour the result is -1.
            int passosViz = vizinho == null ? -1 : PassosAteDerivacao(vizinho.Id, e.Id, adj);
            // Distances are bucketed so the key set stays small: -1 becomes "x", 0 to 3 stay as
            // digits, and 4 or more become "4+". For example, 6 steps gives "4+".
            string pm = passosMeu < 0 ? "x" : passosMeu >= 4 ? "4+" : passosMeu.ToString();
            string pv = passosViz < 0 ? "x" : passosViz >= 4 ? "4+" : passosViz.ToString();
            string sinalDeriv = Opcoes.SinalDerivacao ? "#n" + pm + "#m" + pv : "";
            string sinalTerm = "";
            if (Opcoes.SinalTerminal)
            {
                // The terminal search starts at the neighbour and moves away from this element. It
                // uses the same buckets as the branch distances.
                int passosTerm = vizinho == null ? -1 : PassosAteTerminal(vizinho.Id, e.Id, adj, porId);
                sinalTerm = "#p" + (passosTerm < 0 ? "x" : passosTerm >= 4 ? "4+" : passosTerm.ToString());
            }
            // The extended key begins with the fine key, which begins with the coarse key. Each
            // finer key therefore extends a coarser one.
            return AssinaturaFina(e, conectorId, raioFt, vizinho) + "#o" + ori + sinalDeriv + sinalTerm;
        }

        // Busca em largura até a primeira peça terminal (louça, acessório, sprinkler ou ponta solta).
        private int PassosAteTerminal(ElementId origem, ElementId excluir, Dictionary<ElementId, HashSet<ElementId>> adj, Dictionary<ElementId, Element> porId)
        {
            // Seeding both the origin and the excluded node as visited keeps the search from
            // counting or crossing either of them.
            var visitados = new HashSet<ElementId> { origem };
            if (excluir != null) visitados.Add(excluir);
            var fila = new Queue<(ElementId id, int passos)>();
            if (adj.TryGetValue(origem, out HashSet<ElementId> inicio))
            {
                // Only direct neighbours are placed at distance 1. The origin itself is never
                // tested as a terminal.
                foreach (ElementId v in inicio) if (visitados.Add(v)) fila.Enqueue((v, 1));
            }
            while (fila.Count > 0)
            {
                var (id, passos) = fila.Dequeue();
                // Ids missing from porId are neither tested nor expanded, so the search does not
                // continue past them.
                if (!porId.TryGetValue(id, out Element el)) continue;
                long cat = el.Category?.Id.Value ?? 0;
                bool terminal = cat == (long)BuiltInCategory.OST_PlumbingFixtures || cat == (long)BuiltInCategory.OST_PipeAccessory || cat == (long)BuiltInCategory.OST_Sprinklers;
                // A node with at most one connection is a loose end and counts as terminal. A node
                // with no adjacency entry does not qualify by this rule.
                if (!terminal && adj.TryGetValue(id, out HashSet<ElementId> grau) && grau.Count <= 1) terminal = true;
                if (terminal) return passos;
                // Nodes at distance 8 are still tested but not expanded, so the largest distance
                // returned is 8. The search returns -1 when it finds no terminal within that
                // range.
                if (passos < 8 && adj.TryGetValue(id, out HashSet<ElementId> viz))
                {
                    foreach (ElementId v in viz) if (visitados.Add(v)) fila.Enqueue((v, passos + 1));
                }
            }
            return -1;
        }

        // Busca em largura até a primeira peça com 3+ ligações.
        private int PassosAteDerivacao(ElementId origem, ElementId excluir, Dictionary<ElementId, HashSet<ElementId>> adj)
        {
            // The origin and excluded node are marked as visited in the same way as in
            // PassosAteTerminal.
            var visitados = new HashSet<ElementId> { origem };
            if (excluir != null) visitados.Add(excluir);
            var fila = new Queue<(ElementId id, int passos)>();
            if (adj.TryGetValue(origem, out HashSet<ElementId> inicio))
            {
                foreach (ElementId v in inicio) if (visitados.Add(v)) fila.Enqueue((v, 1));
            }
            while (fila.Count > 0)
            {
                var (id, passos) = fila.Dequeue();
                // A node without an adjacency entry is skipped and not expanded.
                if (!adj.TryGetValue(id, out HashSet<ElementId> viz)) continue;
                // A node with three or more connections is a branch (a tee or a cross). As in the
                // terminal search, the origin is never tested.
                if (viz.Count >= 3) return passos;
                // Expansion stops at distance 8, and -1 means no branch was found within reach.
                if (passos < 8)
                {
                    foreach (ElementId v in viz) if (visitados.Add(v)) fila.Enqueue((v, passos + 1));
                }
            }
            return -1;
        }

        // Assinatura fina: acrescenta o maior diâmetro da peça e o tipo do vizinho.
        private string AssinaturaFina(Element e, int conectorId, double raioFt, Element vizinho)
        {
            // The search looks for the largest diameter over all connectors of the element, not
            // only the connector being signed.
            double diamMaxFt = 0;
            try
            {
                ConnectorSet cs = Conectores(e);
                // Each connector's radius has its own try, so one unreadable connector does not
                // reset the maximum.
                if (cs != null) foreach (Connector k in cs) { try { if (k.Radius * 2 > diamMaxFt) diamMaxFt = k.Radius * 2; } catch { } }
            }
            catch { }
            double diamMaxMm = UnitUtils.ConvertFromInternalUnits(diamMaxFt, UnitTypeId.Millimeters);
            string viz = "?";
            // The neighbour's category maps to a short label. A null neighbour or an unlisted
            // category stays "?".
            long cv = vizinho?.Category?.Id.Value ?? 0;
            if (cv == (long)BuiltInCategory.OST_PipeCurves || cv == (long)BuiltInCategory.OST_FlexPipeCurves) viz = "tubo";
            else if (cv == (long)BuiltInCategory.OST_PipeFitting) viz = "conex";
            else if (cv == (long)BuiltInCategory.OST_PipeAccessory) viz = "acess";
            else if (cv == (long)BuiltInCategory.OST_PlumbingFixtures) viz = "louca";
            // For a reducer with 50 mm and 40 mm ends, the 40 mm connector gets a key ending
            // "#d40#e50#v" plus the neighbour label, so the fine key tells the small end of a
            // reducer apart from a plain 40 mm part.
            return Assinatura(e, conectorId, raioFt) + $"#e{diamMaxMm:0}#v{viz}";
        }

        /// <summary>
        /// This builds a human-readable one-line description used only in the detail log lines of
        /// AprenderRegras. It returns "(nulo)" for null.
        /// </summary>
        private string Descrever(Element e)
        {
            if (e == null) return "(nulo)";
            string nome = "";
            try { nome = (e as FamilyInstance)?.Symbol?.Family?.Name ?? ""; } catch { }
            // When there is no family name, the name of the element's type element is used.
            if (nome.Length == 0) { try { nome = _doc.GetElement(e.GetTypeId())?.Name ?? ""; } catch { } }
            // Names longer than 26 characters are cut to 26 and followed by an ellipsis.
            if (nome.Length > 26) nome = nome.Substring(0, 26) + "…";
            double compM = ComprimentoM(e);
            int nc = 0;
            try { nc = Conectores(e)?.Size ?? 0; } catch { }
            double diamMm = 0;
            try
            {
                ConnectorSet cs = Conectores(e);
                if (cs != null) foreach (Connector k in cs) { try { if (k.Radius * 2 > diamMm) diamMm = k.Radius * 2; } catch { } }
                // The conversion to millimetres happens after the maximum is found, so the
                // comparison above works in feet.
                diamMm = UnitUtils.ConvertFromInternalUnits(diamMm, UnitTypeId.Millimeters);
            }
            catch { }
            string cat = "OUTRO";
            long c = e.Category?.Id.Value ?? 0;
            if (c == (long)BuiltInCategory.OST_PipeCurves) cat = "TUBO";
            else if (c == (long)BuiltInCategory.OST_PipeFitting) cat = "CONEX";
            else if (c == (long)BuiltInCategory.OST_PipeAccessory) cat = "ACESS";
            else if (c == (long)BuiltInCategory.OST_PlumbingFixtures) cat = "LOUÇA";
            // Length and diameter are printed only when positive, so fittings without a length
            // parameter omit "L=".
            return $"{cat} '{nome}' id{e.Id}" + (compM > 0 ? $" L={compM:0.00}m" : "") + (diamMm > 0 ? $" Ø{diamMm:0}" : "") + $" nc={nc}";
        }

        // Conta, por assinatura de conector, quantas ligações cortam (gabaritos diferentes) e quantas unem.
        private void AprenderRegras(List<Element> elems, Dictionary<ElementId, HashSet<ElementId>> adj, Dictionary<ElementId, Element> porId, Dictionary<ElementId, string> gab, List<string> log, Dictionary<string, List<string>> detalhe = null, Dictionary<string, int[]> tabelaFora = null)
        {
            // The whole learning pass is wrapped in a try. Any failure here ends the pass without
            // a log line and without writing anything.
            try
            {
                // This maps each signature to a two-slot array: index 0 counts cuts and index 1
                // counts joins, from this run only.
                var novos = new Dictionary<string, int[]>();
                foreach (Element e in elems)
                {
                    // Elements without a kit label are skipped, and so are elements whose kit is
                    // in KitsOcultos.
                    if (!gab.TryGetValue(e.Id, out string gabE)) continue;
                    if (KitsOcultos != null && KitsOcultos.Contains(gabE)) continue;
                    long cat = e.Category?.Id.Value ?? 0;
                    // Only fittings, accessories and fixtures vote. Pipes take part only as the
                    // element on the other end of a connection.
                    if (cat != (long)BuiltInCategory.OST_PipeFitting && cat != (long)BuiltInCategory.OST_PipeAccessory && cat != (long)BuiltInCategory.OST_PlumbingFixtures) continue;
                    ConnectorSet cs = Conectores(e);
                    if (cs == null) continue;
                    foreach (Connector k in cs)
                    {
                        ConnectorSet refs;
                        try { refs = k.AllRefs; } catch { continue; }
                        if (refs == null) continue;
                        foreach (Connector r in refs)
                        {
                            Element outro;
                            try { outro = r.Owner; } catch { continue; }
                            // The other element must be a different element in porId and must have
                            // a kit label, otherwise the connection is ignored.
                            if (outro == null || outro.Id == e.Id || !porId.ContainsKey(outro.Id) || !gab.TryGetValue(outro.Id, out string gabO)) continue;
                            if (KitsOcultos != null && KitsOcultos.Contains(gabO)) continue;
                            double raio = 0;
                            try { raio = k.Radius; } catch { }
                            // A connection is a cut when the two kit labels differ, ignoring case.
                            // For example, "A" against "a" counts as a join.
                            bool corta = !string.Equals(gabE, gabO, StringComparison.OrdinalIgnoreCase);
                            // Each connection adds one vote to each of its three keys, so coarse
                            // keys collect the votes of all their finer variants. When both ends
                            // are voting elements, the connection is also counted from the other
                            // side with that side's connector.
                            foreach (string sig in new[] { AssinaturaExtra(e, k.Id, raio, outro, adj, porId), AssinaturaFina(e, k.Id, raio, outro), Assinatura(e, k.Id, raio) })
                            {
                                if (!novos.TryGetValue(sig, out int[] votos)) novos[sig] = votos = new int[2];
                                if (corta) votos[0]++; else votos[1]++;
                                if (detalhe != null)
                                {
                                    if (!detalhe.TryGetValue(sig, out List<string> linhas)) detalhe[sig] = linhas = new List<string>();
                                    // When requested, every vote also records a readable line per
                                    // signature, with both elements and both kit labels.
                                    linhas.Add((corta ? "CORTA" : "une  ") + " " + Descrever(e) + " ↔ " + Descrever(outro) + "   [gab: '" + gabE + "' x '" + gabO + "']");
                                }
                            }
                        }
                    }
                }
                // If no connection qualified, the stored table is left untouched and nothing is
                // logged.
                if (novos.Count == 0) return;

                string caminho = CaminhoRegras();
                // The merged table uses the same key comparer as the new counts.
                var tabela = new Dictionary<string, int[]>(novos.Comparer);
                if (!AprenderSomenteEmMemoria)
                {
                    try
                    {
                        if (File.Exists(caminho))
                        {
                            foreach (string linha in File.ReadAllLines(caminho))
                            {
                                string[] partes = linha.Split('\t');
                                // Only lines with at least three tab-separated fields and integer
                                // counts are kept. Other lines are dropped, and a rewrite later
                                // removes them from the file.
                                if (partes.Length >= 3 && int.TryParse(partes[1], out int cortes) && int.TryParse(partes[2], out int unioes))
                                    tabela[partes[0]] = new[] { cortes, unioes };
                            }
                        }
                    }
                    catch { }
                }
                // New counts replace stored counts for the same key instead of adding to them. For
                // example, stored 5/2 and new 1/0 become 1/0. Keys not seen in this run keep their
                // stored counts.
                foreach (KeyValuePair<string, int[]> kv in novos) tabela[kv.Key] = kv.Value;
                if (tabelaFora != null)
                {
                    // The caller's dictionary receives the merged table and shares its count
                    // arrays. In memory-only mode this is just this run's counts, because the file
                    // was not read.
                    foreach (KeyValuePair<string, int[]> kv in tabela) tabelaFora[kv.Key] = kv.Value;
                }
                // In memory-only mode the method returns before any file write, which leaves the
                // stored table unchanged.
                if (AprenderSomenteEmMemoria)
                {
                    log?.Add($"APRENDIZADO (memória): {novos.Count} assinatura(s) — arquivo intocado.");
                    return;
                }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(caminho));
                    // The backup name carries a timestamp to the minute, so two runs in the same
                    // minute overwrite the same backup. Replace acts on every ".txt" in the path.
                    if (File.Exists(caminho)) File.Copy(caminho, caminho.Replace(".txt", $"_bkp_{DateTime.Now:yyyyMMdd_HHmm}.txt"), true);
                    // The table is written sorted by key as "key, tab, cuts, tab, joins", which is
                    // the same format both readers parse.
                    File.WriteAllLines(caminho, tabela.OrderBy(k => k.Key).Select(k => $"{k.Key}\t{k.Value[0]}\t{k.Value[1]}"));
                }
                catch { }
                // This line is logged even when the write above failed, because that failure is
                // swallowed.
                log?.Add($"APRENDIZADO: {novos.Count} assinatura(s) de conector atualizadas na tabela " + $"({caminho}) — total acumulado: {tabela.Count}.");
            }
            catch { }
        }

        /// <summary>
        /// An injected table takes priority and skips seeding entirely. Otherwise the packaged
        /// table is seeded first and the local file is read. _origemTabela keeps a text describing
        /// where the table came from.
        /// </summary>
        private Dictionary<string, int[]> CarregarVotos()
        {
            if (RegrasInjetadas != null)
            {
                _origemTabela = "injetada (validação cruzada)";
                return RegrasInjetadas;
            }
            _origemTabela = SemearRegrasDeFabrica();
            var votos = new Dictionary<string, int[]>(StringComparer.Ordinal);
            try
            {
                string caminho = CaminhoRegras();
                // A missing file gives an empty table with an ordinal comparer.
                if (!File.Exists(caminho)) return votos;
                foreach (string linha in File.ReadAllLines(caminho))
                {
                    string[] partes = linha.Split('\t');
                    if (partes.Length >= 3 && int.TryParse(partes[1], out int cortes) && int.TryParse(partes[2], out int unioes))
                        votos[partes[0]] = new[] { cortes, unioes };
                }
            }
            catch { }
            return votos;
        }

        private static string CaminhoRegras()
        {
            // The rules file lives in a fixed subfolder of the user's Documents folder, so it is
            // shared by all runs for that user.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "WelvoNix", "KitHid_RegrasAprendidas.txt");
        }

        // Copia a tabela de fábrica do pacote para a pasta local quando ela falta ou nunca foi treinada.
        private static string SemearRegrasDeFabrica()
        {
            // Failures do not escape: the method always returns a status text describing the local
            // table, and any exception becomes a "semeadura falhou" message.
            try
            {
                string local = CaminhoRegras();
                string assembly = "";
                try { assembly = Assembly.GetExecutingAssembly().Location; } catch { }
                // With no assembly location, nothing is copied and only the presence of the local
                // file is reported.
                if (string.IsNullOrEmpty(assembly))
                    return File.Exists(local) ? "local (modo DEV)" : "AUSENTE (modo DEV, sem tabela local)";

                string fabrica = Path.Combine(Path.GetDirectoryName(assembly) ?? "", "KitHid_RegrasAprendidas.txt");
                bool temFabrica = File.Exists(fabrica);
                // If there is no local table, the packaged one is copied in and its hash is
                // written to the marker file. The marker records which content came from seeding.
                if (!File.Exists(local))
                {
                    if (!temFabrica) return "AUSENTE (nem local, nem de fábrica no pacote)";
                    Directory.CreateDirectory(Path.GetDirectoryName(local));
                    File.Copy(fabrica, local);
                    try { File.WriteAllText(CaminhoMarcaSemeada(), ShaDe(fabrica)); } catch { }
                    return "SEMEADA agora da tabela de fábrica do pacote";
                }
                if (!temFabrica) return "local (pacote sem tabela de fábrica)";

                // Hashes are compared as BitConverter hex strings with dashes, so equality means
                // identical bytes.
                string shaLocal = ShaDe(local);
                string shaFabrica = ShaDe(fabrica);
                if (shaLocal == shaFabrica)
                {
                    try { File.WriteAllText(CaminhoMarcaSemeada(), shaFabrica); } catch { }
                    return "de fábrica (igual à do pacote)";
                }
                string marca = "";
                try
                {
                    if (File.Exists(CaminhoMarcaSemeada())) marca = File.ReadAllText(CaminhoMarcaSemeada()).Trim();
                }
                catch { }
                // When the marker matches the local hash, the local file is still exactly what was
                // seeded, so it is replaced by the newer packaged table. If the marker is missing
                // or differs, the local table is treated as trained and kept.
                if (marca == shaLocal)
                {
                    // This copy is outside its own try, so a failure here ends in the outer catch
                    // message.
                    File.Copy(fabrica, local, true);
                    try { File.WriteAllText(CaminhoMarcaSemeada(), shaFabrica); } catch { }
                    return "ATUALIZADA da fábrica do pacote (a local veio de semeadura, ninguém treinou em cima)";
                }
                return "LOCAL TREINADA nesta máquina — difere da de fábrica e NÃO foi sobrescrita (para adotar a de fábrica: apague KitHid_RegrasAprendidas.txt de Documentos\\WelvoNix e recalcule)";
            }
            catch (Exception ex)
            {
                return "semeadura falhou: " + ex.Message;
            }
        }

        private static string CaminhoMarcaSemeada()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "WelvoNix", "KitHid_RegrasAprendidas.semeada.sha");
        }

        private static string ShaDe(string caminho)
        {
            // The file is hashed as a stream, and the stream is closed by the using block.
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(caminho))
            {
                return BitConverter.ToString(sha.ComputeHash(fs));
            }
        }

        private List<Element> ColetarElementos()
        {
            var elems = new List<Element>();
            // Instances of every configured category are gathered. A category that fails to
            // collect is skipped silently.
            foreach (BuiltInCategory cat in HidConfig.CATEGORIAS_KIT)
            {
                try { elems.AddRange(new FilteredElementCollector(_doc).OfCategory(cat).WhereElementIsNotElementType().ToElements()); } catch { }
            }
            return elems;
        }

        private List<Room> ColetarRooms()
        {
            try
            {
                // Rooms with area at or below 1e-6 are left out, which drops rooms that are
                // unplaced or not enclosed.
                return new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
                    .OfType<Room>().Where(r => r.Area > 1e-6).ToList();
            }
            catch
            {
                return new List<Room>();
            }
        }

        /// <summary>
        /// This builds an undirected graph limited to the given elements. Every element gets an
        /// entry, even with no connections, and each link is added in both directions.
        /// </summary>
        private Dictionary<ElementId, HashSet<ElementId>> MontarAdjacencia(List<Element> elems)
        {
            var ids = new HashSet<ElementId>(elems.Select(e => e.Id));
            var adj = new Dictionary<ElementId, HashSet<ElementId>>();
            foreach (Element e in elems) adj[e.Id] = new HashSet<ElementId>();
            foreach (Element e in elems)
            {
                ConnectorSet cs = Conectores(e);
                if (cs == null) continue;
                foreach (Connector k in cs)
                {
                    ConnectorSet refs;
                    try { refs = k.AllRefs; } catch { continue; }
                    if (refs == null) continue;
                    foreach (Connector r in refs)
                    {
                        Element outro;
                        try { outro = r.Owner; } catch { continue; }
                        // Self-references and connections to elements outside the list are
                        // ignored.
                        if (outro == null || outro.Id == e.Id || !ids.Contains(outro.Id)) continue;
                        adj[e.Id].Add(outro.Id);
                        if (adj.TryGetValue(outro.Id, out HashSet<ElementId> viz)) viz.Add(e.Id);
                    }
                }
            }
            return adj;
        }

        // Preenche valores vazios com o valor de um vizinho, até 12 rodadas ou até estabilizar.
        private void PropagarPeloGrafo(Dictionary<ElementId, string> valor, Dictionary<ElementId, HashSet<ElementId>> adj, Dictionary<ElementId, Element> porId)
        {
            // Precondition: every key of porId must be present in valor, otherwise the indexer
            // throws. Values filled earlier in a round can spread further within the same round,
            // depending on enumeration order.
            for (int rodada = 0; rodada < 12; rodada++)
            {
                bool mudou = false;
                foreach (KeyValuePair<ElementId, Element> kv in porId)
                {
                    if (valor[kv.Key].Length > 0 || !adj.TryGetValue(kv.Key, out HashSet<ElementId> viz)) continue;
                    foreach (ElementId v in viz)
                    {
                        if (valor.TryGetValue(v, out string s) && s.Length != 0)
                        {
                            // The first neighbour with a non-empty value wins, and the search of
                            // this element's neighbours stops there.
                            valor[kv.Key] = s;
                            mudou = true;
                            break;
                        }
                    }
                }
                // A round with no change ends the loop early. Otherwise it stops after 12 rounds,
                // leaving remote elements empty.
                if (!mudou) break;
            }
        }

        private XYZ PontoDe(Element e)
        {
            try
            {
                // For curve elements the point is the midpoint of the normalized curve. For other
                // elements the bounding box centre comes before the location point, and null is
                // returned when neither exists.
                if (e.Location is LocationCurve lc && lc.Curve != null) return lc.Curve.Evaluate(0.5, true);
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb != null) return (bb.Min + bb.Max) / 2;
                if (e.Location is LocationPoint lp) return lp.Point;
            }
            catch { }
            return null;
        }

        private string NomeRoomDoPonto(XYZ p, List<Room> rooms)
        {
            foreach (Room room in rooms)
            {
                try
                {
                    // The test point is raised to one foot above the room's level (internal units
                    // are feet). Without a level it is one foot above the point's own height.
                    double z = (room.Level?.Elevation ?? p.Z) + 1;
                    // The first room containing the point wins, and its name is trimmed. The
                    // result is "" when no room contains the point or every test fails.
                    if (room.IsPointInRoom(new XYZ(p.X, p.Y, z))) return (room.Name ?? "").Trim();
                }
                catch { }
            }
            return "";
        }

        private static double ComprimentoM(Element e)
        {
            try
            {
                Parameter p = e?.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                // The length is in metres. Elements without a curve length parameter, such as
                // fittings, give 0.
                return p == null ? 0 : UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Meters);
            }
            catch
            {
                return 0;
            }
        }

        private static ConnectorSet Conectores(Element e)
        {
            try
            {
                // Only MEP curves and family instances with an MEP model have connectors. All
                // other elements give null.
                if (e is MEPCurve curva) return curva.ConnectorManager?.Connectors;
                if (e is FamilyInstance fi) return fi.MEPModel?.ConnectorManager?.Connectors;
            }
            catch { }
            return null;
        }

        private static int ContarConectores(Element e)
        {
            try { return Conectores(e)?.Size ?? 0; } catch { return 0; }
        }

        /// <summary>
        /// Returns true only when the value was really written. Missing and read-only parameters
        /// are counted in r. Parameter.Set needs an open Revit transaction around the call.
        /// </summary>
        private bool Gravar(Element e, string nomeParam, string valor, bool sobrescrever, Resultado r)
        {
            try
            {
                Parameter p = LookupFlex(e, nomeParam);
                if (p == null) { r.SemParametro++; return false; }
                if (p.IsReadOnly) { r.SomenteLeitura++; return false; }
                string atual = p.AsString() ?? "";
                // Without overwrite permission, a parameter that already holds non-blank text is
                // left as it is.
                if (!sobrescrever && !string.IsNullOrWhiteSpace(atual)) return false;
                // An identical value is not rewritten. A null value is treated as the empty
                // string.
                if (atual == (valor ?? "")) return false;
                p.Set(valor ?? "");
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Procura o parâmetro pelo nome exato e, se não achar, pelo nome normalizado.
        private static Parameter LookupFlex(Element e, string nomeAlvo)
        {
            if (e == null) return null;
            try
            {
                Parameter p = e.LookupParameter(nomeAlvo);
                if (p != null) return p;
                // The fallback compares normalized names against every parameter and returns the
                // first match.
                string alvo = HidConfig.Norm(nomeAlvo);
                foreach (Parameter q in e.Parameters)
                {
                    string nome = q?.Definition?.Name;
                    if (!string.IsNullOrEmpty(nome) && HidConfig.Norm(nome) == alvo) return q;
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
                // For parameters without string storage, the formatted display value is used
                // instead.
                if (string.IsNullOrEmpty(s)) s = p.AsValueString();
                return s ?? "";
            }
            catch
            {
                return "";
            }
        }

        // Em peças com 3+ conectores, os dois conectores de direções mais opostas (o trecho passante).
        internal static HashSet<int> ConectoresPassantes(Element e)
        {
            // A connector's Z basis points along its flow axis. The pair with the smallest dot
            // product is the most opposed pair. For a tee with run axes (1,0,0) and (-1,0,0), the
            // dot product is -1, while the branch gives 0 against either run, so the run pair is
            // chosen.
            try
            {
                ConnectorSet cs = Conectores(e);
                List<Connector> lista = cs?.Cast<Connector>().ToList();
                // Elements with fewer than three connectors have no distinct run, so they give
                // null.
                if (lista == null || lista.Count < 3) return null;
                double menorDot = double.MaxValue;
                int ia = -1, ib = -1;
                for (int i = 0; i < lista.Count; i++)
                {
                    for (int j = i + 1; j < lista.Count; j++)
                    {
                        XYZ za, zb;
                        try
                        {
                            za = lista[i].CoordinateSystem.BasisZ;
                            zb = lista[j].CoordinateSystem.BasisZ;
                        }
                        catch { continue; }
                        double dot = za.DotProduct(zb);
                        if (dot < menorDot) { menorDot = dot; ia = i; ib = j; }
                    }
                }
                // The method returns the ids of the chosen pair, or null if no pair had readable
                // axes.
                return ia >= 0 ? new HashSet<int> { lista[ia].Id, lista[ib].Id } : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
