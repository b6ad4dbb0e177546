/*
 * Numbers the electrical kit elements in scope into peça codes and subpeça codes. It builds a
 * connection graph and cuts it at QDC elements into ramais. Inside each ramal it forms peças
 * around a peça-única element or the nearest semente. Each peça is then split into trechos at
 * divisor elements, and in scope mode at luvas; luva, feeder and communication trechos are
 * re-pointed to a root trecho whose code they share. Existing codes are kept unless sobrescrever
 * is set, and new peça numbers continue after the highest one found. All writes happen in one
 * Revit transaction, and the returned ResultadoCalculo collects the counts and warnings.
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
        /// With sobrescrever true, the existing codes of the scoped elements are cleared and
        /// numbering starts at 1, because proximo stays 0. Otherwise new peças continue after the
        /// highest number ExtrairNumero finds: if existing codes yield 3 and 7, new peças get 8, 9
        /// and so on.
        /// </summary>
        public ResultadoCalculo CalcularPecas(bool sobrescrever = false)
        {
            InvalidarIndice();               // leitura atualizada (modelo pode ter mudado)
            // Everything below is limited to this list, so a graph neighbour outside the scope
            // shows up only as an id missing from idToElem.
            var elementos = GetElementosKit();
            var res = new ResultadoCalculo
            {
                TotalElementos = elementos.Count,
                TotalConduites = elementos.Count(IsConduit),
                ModoEscopo = ModoEscopo
            };
            // An empty scope returns only the zero counts, without opening a transaction or
            // collecting parameter candidates.
            if (elementos.Count == 0) return res;

            // A neighbour id absent from this map marks a link that leaves the scope; this is used
            // later to find the cut boundary of a ramal.
            var idToElem = elementos.ToDictionary(e => e.Id, e => e);
            // adj is indexed as adj[id] for every element of every ramal and every trecho, so it
            // must hold an entry, possibly empty, for each scoped element.
            var adj = ConstruirGrafo(elementos, res);

            // QDC ids are kept out of the components, so each ramal stops at the QDC and touches
            // it only through adjacency.
            var qdcIds = new HashSet<ElementId>(
                elementos.Where(IsQDC).Select(e => e.Id));
            // NumQDCs counts distinct ids, so a QDC listed twice is counted once.
            res.NumQDCs = qdcIds.Count;

            // Componentes conectados (excluindo o QDC → cortam por ele) = ramais.
            var componentes = ComponentesSemQdc(elementos, adj, qdcIds);

            // Only components adjacent to some QDC become ramais; the rest are treated as
            // unconnected.
            var ramais = componentes.Where(c => TocaQdc(c, adj, qdcIds)).ToList();
            if (ramais.Count == 0)
            {
                // Nenhum ramal ligado a QDC: numera por rede conectada.
                ramais = componentes.Where(c => c.Count > 0).ToList();
                // The warning is added only when there is at least one non-empty component to
                // number this way.
                if (ramais.Count > 0)
                    res.Avisos.Add("Nenhum ramal ligado a um QDC ou com semente (octogonal/ponto dedicado) foi detectado. As peças foram numeradas por rede conectada — verifique as conexões físicas.");
            }
            else
            {
                // SemConexao is summed only on this path; in the fallback above every component is
                // numbered, so it keeps its initial value.
                res.SemConexao = componentes.Where(c => !TocaQdc(c, adj, qdcIds)).Sum(c => c.Count);
            }

            // The diagnostic runs only in scope mode. If it throws, the message becomes its text
            // and the calculation goes on.
            if (ModoEscopo.Length > 0 && res.SemConexao > 0)
            {
                try { res.DiagEscopo = DiagnosticoSemLigacao(componentes.Where(c => !TocaQdc(c, adj, qdcIds)).ToList(), elementos); }
                catch (Exception ex) { res.DiagEscopo = "   (diagnóstico dos sem ligação falhou: " + ex.Message + ")\n"; }
            }

            // Ordem estável dos ramais.
            ramais = ramais.OrderBy(c => c.Min(id => id.Value)).ToList();

            // This is reached only when there are no non-empty components. Nothing is written, and
            // the parameter candidates are returned instead.
            if (ramais.Count == 0)
            {
                res.CandidatosParam = ColetarCandidatosParametro(elementos);
                return res;
            }

            // Nunca colidir com código já existente neste modelo.
            int proximo = 0;
            // In this scan an element with no readable code is ignored, so proximo becomes the
            // largest number already in use among the scoped elements.
            if (!sobrescrever)
                foreach (var e in elementos)
                {
                    string v = LerValor(LookupFlex(e, PARAM_PECA));
                    if (!string.IsNullOrWhiteSpace(v)) proximo = Math.Max(proximo, ExtrairNumero(v));
                }
            // proxNovo is the next unused peça number and is taken with a post-increment for each
            // new peça.
            int proxNovo = proximo + 1;

            // Every write below, including the clearing of codes outside the scope, is inside this
            // single transaction; if the commit does not succeed, the counters tied to writing are
            // reset.
            using (var t = new Transaction(_doc, "Kit Elétrico — Calcular Peças e Subpeças"))
            {
                t.Start();
                // The kit parameters are ensured before any lookup, and Regenerate follows so that
                // the later LookupFlex calls see the updated document.
                GarantirParametrosKit();
                _doc.Regenerate();

                // No escopo de seleção, os códigos de PEÇA e SUBPEÇA já
                // gravados em elementos FORA do escopo são removidos.
                bool escopoParcial = ModoEscopo.Length > 0;

                // Only kit elements outside the selection that still carry a peça or subpeça code
                // are touched. Those failing EhDoHall are only counted in ForaEscopoSemHall.
                if (escopoParcial)
                {
                    var noEscopo = new HashSet<ElementId>(elementos.Select(x => x.Id));
                    bool workshared = false;
                    // If IsWorkshared throws, workshared stays false and the checkout test below
                    // is skipped.
                    try { workshared = _doc.IsWorkshared; } catch { }
                    foreach (var e in ColetarTodosKit())
                    {
                        if (noEscopo.Contains(e.Id)) continue;
                        var pPeca = LookupFlex(e, PARAM_PECA);
                        var pSub = LookupFlex(e, PARAM_SUBPECA);
                        bool temPeca = pPeca != null && !string.IsNullOrWhiteSpace(LerValor(pPeca));
                        bool temSub = pSub != null && !string.IsNullOrWhiteSpace(LerValor(pSub));
                        if (!temPeca && !temSub) continue;

                        if (!EhDoHall(e)) { res.ForaEscopoSemHall++; continue; }

                        bool mexeu = false;     // "Detalhes" conta ELEMENTOS gravados
                        if (workshared)
                        {
                            // Em modelo compartilhado NÃO limpamos o que outro
                            // usuário tem emprestado.
                            var st = CheckoutStatus.OwnedByCurrentUser;   // sem permissão de consulta: mantém como era
                            // When the status query throws, st keeps OwnedByCurrentUser, so the
                            // element is cleared as if it were the user's own. Only
                            // OwnedByOtherUser skips it.
                            try { st = WorksharingUtils.GetCheckoutStatus(_doc, e.Id); } catch { }
                            if (st == CheckoutStatus.OwnedByOtherUser) { res.ForaEscopoEmprestados++; continue; }
                        }
                        // Set returns whether the value changed; mexeu makes an element that had
                        // both codes cleared count once in CodigosForaEscopo. Read-only parameters
                        // and exceptions are skipped silently.
                        if (temPeca && !pPeca.IsReadOnly) { try { if (pPeca.Set(string.Empty)) mexeu = true; } catch { } }
                        if (temSub && !pSub.IsReadOnly) { try { if (pSub.Set(string.Empty)) mexeu = true; } catch { } }
                        if (mexeu) res.CodigosForaEscopo++;
                    }
                }

                // "Recalcular do zero": branqueia os códigos de TODOS os
                // selecionados antes de renumerar.
                if (sobrescrever)
                    foreach (var e in elementos)
                    {
                        // Only writable parameters that hold text are blanked, and failures are
                        // ignored. This is why the existing-code reads later in the loop come back
                        // empty and every peça gets a fresh number.
                        var pPeca = LookupFlex(e, PARAM_PECA);
                        if (pPeca != null && !pPeca.IsReadOnly && !string.IsNullOrWhiteSpace(LerValor(pPeca)))
                        { try { pPeca.Set(string.Empty); } catch { } }
                        var pSub = LookupFlex(e, PARAM_SUBPECA);
                        if (pSub != null && !pSub.IsReadOnly && !string.IsNullOrWhiteSpace(LerValor(pSub)))
                        { try { pSub.Set(string.Empty); } catch { } }
                    }

                // In scope mode, luvas lying between two elements of the same peça also split
                // subpeças, and their family/type names are tallied in candidatosLuva.
                bool modoEscopoLocal = ModoEscopo.Length > 0;
                var candidatosLuva = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                if (modoEscopoLocal)
                    res.LuvasNoEscopo = elementos.Count(IsLuva);
                // Ramais are handled in ascending order of their smallest element id, so new peça
                // numbers are handed out in a repeatable order.
                foreach (var ramal in ramais)
                {
                    // Entradas do ramal: elementos ligados diretamente ao QDC.
                    var entradas = ramal.Where(id => adj[id].Any(n => qdcIds.Contains(n))).ToList();
                    // With no element touching a QDC, an entry is looked for only in scope mode;
                    // outside it, entradas stays empty.
                    if (entradas.Count == 0 && modoEscopoLocal)
                    {
                        // Com escopo, o corte da seleção pode deixar o ramal sem
                        // entrada: usa a fronteira do corte ou a ponta solta.
                        var ramalSet = new HashSet<ElementId>(ramal);
                        // Boundary elements are those with a neighbour missing from idToElem,
                        // meaning the selection cut runs right next to them.
                        var fronteira = ramal.Where(id => adj[id].Any(n => !idToElem.ContainsKey(n))).ToList();
                        if (fronteira.Count > 0)
                        { entradas = fronteira; res.RamaisFronteira++; }
                        else
                        {
                            // Pontas are elements with at most one neighbour inside the ramal. A
                            // single isolated element counts as one ponta, while a straight run
                            // A–B–C has two pontas, A and C, so it is ambiguous and gets no entry.
                            var pontas = ramal.Where(id => adj[id].Count(n => ramalSet.Contains(n)) <= 1).ToList();
                            if (pontas.Count == 1) { entradas = pontas; res.RamaisPontaSolta++; }
                            else if (pontas.Count > 1)
                            {
                                res.RamaisAmbiguos++;
                                // At most six examples are kept, each listing up to four ids of
                                // the ambiguous pontas.
                                if (res.ExemplosAmbiguos.Count < 6)
                                    res.ExemplosAmbiguos.Add(string.Join("/", pontas.Take(4).Select(x => x.Value)));
                            }
                            else { res.RamaisSemEntrada++; }
                        }
                    }

                    // Dist gives int.MaxValue to any id missing from the distance map. With no
                    // entry at all, ordering below falls back to the smallest element id.
                    var distEntrada = BfsDist(entradas, ramal, adj, qdcIds);
                    int Dist(ElementId id) => distEntrada.TryGetValue(id, out var dist) ? dist : int.MaxValue;

                    // If any element is a peça única, the grouping by sementes is skipped, and the
                    // whole ramal becomes one peça represented by the peça única nearest the
                    // entry.
                    var pecasUnicas = ramal.Where(id => IsPecaUnica(idToElem[id])).ToList();
                    Dictionary<ElementId, ElementId> grupo;
                    if (pecasUnicas.Count > 0)
                    {
                        // O ramal inteiro vira uma peça só, representada pelo
                        // elemento mais próximo da entrada.
                        var reprL = pecasUnicas.OrderBy(id => Dist(id)).ThenBy(id => id.Value).First();
                        grupo = ramal.ToDictionary(id => id, id => reprL);
                    }
                    else
                    {
                        var sementes = ramal.Where(id => IsSementePeca(idToElem[id])).ToList();
                        // Elements that AtribuirNearestSemente leaves unassigned fall into a group
                        // keyed by InvalidElementId when comp is built.
                        grupo = AtribuirNearestSemente(ramal, adj, qdcIds, sementes, distEntrada, idToElem);
                    }
                    // comp maps each representative id to the elements of its peça; the
                    // InvalidElementId key holds the leftovers.
                    var comp = new Dictionary<ElementId, List<ElementId>>();
                    foreach (var id in ramal)
                    {
                        var r = grupo.TryGetValue(id, out var rr) ? rr : ElementId.InvalidElementId;
                        if (!comp.TryGetValue(r, out var l))
                            comp[r] = l = new List<ElementId>();
                        l.Add(id);
                    }

                    // Ordem: a peça mais próxima da entrada primeiro; empate → menor id.
                    foreach (var kv in comp.OrderBy(g => Dist(g.Key)).ThenBy(g => g.Value.Min(id => id.Value)).ToList())
                    {
                        // Peças are processed nearest-entry first, so when new numbers are taken
                        // the peça closest to the entry gets the lower one.
                        var ids = kv.Value;

                        res.NumPecas++;
                        // Código base EXISTENTE na peça ⇒ preserva; vazios recebem o mesmo.
                        var existentes = ids.Select(id => LerValor(LookupFlex(idToElem[id], PARAM_PECA))).Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
                        string pecaCode;
                        int numCode;
                        // The most frequent existing code wins, and ties go to the key that sorts
                        // first: ["P3","P3","P5"] gives P3. numCode is then read back from that
                        // code so the subpeças follow it.
                        if (existentes.Count > 0)
                        {
                            // código mais frequente (empate → o menor)
                            pecaCode = existentes.GroupBy(v => v).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().Key;
                            numCode = ExtrairNumero(pecaCode);
                            if (existentes.Distinct().Count() > 1)
                                res.Avisos.Add("Território com códigos de peça diferentes; usei '" + pecaCode + "' nos vazios (os já preenchidos foram preservados). Use 'Recalcular do zero' para uniformizar.");
                        }
                        else { numCode = proxNovo++; pecaCode = FormatarPeca(numCode); }

                        // The InvalidElementId group is never treated as communication. This flag
                        // changes what counts as a divisor and turns on the climb of trechos
                        // further down.
                        bool ehComunicacao = kv.Key != ElementId.InvalidElementId && idToElem.TryGetValue(kv.Key, out var repEl) && IsComunicacao(repEl);

                        // A divisor splits the peça into trechos. The set built next stays empty
                        // when the peça has no divisor, or when its representative is a subpeça
                        // única.
                        bool EhDivisor(ElementId id) => IsDivisor(idToElem[id], ehComunicacao);

                        // Divisores de subpeça; nenhum quando o representante é de subpeça única.
                        var pecaSet = !ids.Any(EhDivisor) || kv.Key != ElementId.InvalidElementId && idToElem.TryGetValue(kv.Key, out var repUnico) && IsSubpecaUnica(repUnico)
                            ? new HashSet<ElementId>()
                            : new HashSet<ElementId>(ids.Where(EhDivisor));

                        // A luva becomes a divisor only when at least two of its neighbours belong
                        // to this same peça.
                        var pecaSetLuva = new HashSet<ElementId>(ids);
                        // No escopo, luva entre dois elementos da mesma peça é luva divisora.
                        var luvas = modoEscopoLocal
                            ? new HashSet<ElementId>(ids.Where(id => IsLuva(idToElem[id]) && adj[id].Count(n => pecaSetLuva.Contains(n)) >= 2))
                            : new HashSet<ElementId>();
                        // Luvas join the divisor set, so they also cut trechos, and each becomes a
                        // one-element trecho.
                        pecaSet.UnionWith(luvas);
                        res.LuvasDivisoras += luvas.Count;
                        // The tally is keyed by family and type name, case-insensitive, and is
                        // summarised after all ramais.
                        foreach (var lu in luvas)
                        {
                            var code = NomeFamilia(idToElem[lu]) + " / " + NomeTipo(idToElem[lu]);
                            candidatosLuva[code] = candidatosLuva.TryGetValue(code, out var c0) ? c0 + 1 : 1;
                        }

                        // adjP holds only the non-luva divisors; feeder trechos may inherit only
                        // across these.
                        var adjP = new HashSet<ElementId>(pecaSet.Where(id => !IsLuva(idToElem[id])));
                        // Trechos are ordered by the smallest entry distance of any member, then
                        // by the smallest id, and a trecho is referred to by its index in this
                        // order.
                        var trechos = ComponentesSemDivisores(ids, adj, pecaSet);
                        // Cada divisor vira um trecho próprio.
                        foreach (var pdiv in pecaSet)
                            trechos.Add(new List<ElementId>() { pdiv });
                        trechos = trechos.OrderBy(tr => tr.Min(id => Dist(id))).ThenBy(tr => tr.Min(id => id.Value)).ToList();
                        var elemParaTrecho = new Dictionary<ElementId, int>();
                        for (int ti = 0; ti < trechos.Count; ti++)
                            foreach (var id in trechos[ti])
                                elemParaTrecho[id] = ti;
                        // destino is a parent pointer per trecho; a trecho pointing to itself is a
                        // root, and every trecho in a chain takes the root's subpeça code.
                        var destino = Enumerable.Range(0, trechos.Count).ToArray();

                        bool EhTrechoLuva(int tx) => trechos[tx].Count == 1 && luvas.Contains(trechos[tx][0]);
                        int Escala(int tx) => trechos[tx].Min(id => Dist(id));
                        bool EhAlimentador(int tx) => !trechos[tx].Any(id => IsSementePeca(idToElem[id]));
                        long MenorId(int tx) => trechos[tx].Min(x => x.Value);
                        // The pointer chain is followed until a self-pointing trecho, and the loop
                        // stops after destino.Length + 1 steps whatever it reaches.
                        int Raiz(int tx)
                        {
                            int raiz = tx;
                            for (int passo = 0; destino[raiz] != raiz && passo <= destino.Length; passo++)
                                raiz = destino[raiz];
                            return raiz;
                        }
                        bool EhRaiz(int tx) => Raiz(tx) == tx;
                        bool EhCandidatoSubida(int tx) => !EhTrechoLuva(tx);
                        // Higher means a larger Escala, that is, a trecho whose closest element is
                        // farther from the entry.
                        bool MaisAlto(int x, int y) => Escala(x) > Escala(y);

                        // Ilhas de luvas: seguem o trecho vizinho mais próximo da entrada.
                        var ilhas = new HashSet<int>();
                        // Adjacent luva trechos are flood-filled into one island. The whole island
                        // then points to the neighbouring non-luva trecho with the smallest
                        // Escala.
                        for (int tn = 0; tn < trechos.Count; tn++)
                        {
                            if (!EhTrechoLuva(tn) || !ilhas.Add(tn)) continue;
                            var fecho = new List<int>() { tn };
                            var fila = new Queue<int>(); fila.Enqueue(tn);
                            var vizOutros = new HashSet<int>();
                            while (fila.Count > 0)
                            {
                                int u = fila.Dequeue();
                                foreach (var n in adj[trechos[u][0]])
                                {
                                    if (!elemParaTrecho.TryGetValue(n, out int vt) || vt == u) continue;
                                    if (EhTrechoLuva(vt)) { if (ilhas.Add(vt)) { fecho.Add(vt); fila.Enqueue(vt); } }
                                    else vizOutros.Add(vt);
                                }
                            }
                            int melhor = -1;
                            foreach (var cand in vizOutros)
                            {
                                // A candidate replaces the current best only with a smaller
                                // Escala, or with an equal Escala and a smaller MenorId. With
                                // Escala 4 and ids 90 and 50, the trecho whose smallest id is 50
                                // wins.
                                if (melhor >= 0 && Escala(cand) >= Escala(melhor)
                                    && (Escala(cand) != Escala(melhor) || MenorId(cand) >= MenorId(melhor))) continue;
                                melhor = cand;
                            }
                            if (melhor >= 0)
                            {
                                // A best trecho with Escala int.MaxValue is unreachable from the
                                // entry, so the choice was made only by id and is counted in
                                // LuvasPorDesempate.
                                if (Escala(melhor) == int.MaxValue) res.LuvasPorDesempate += fecho.Count;
                                foreach (var fi in fecho) destino[fi] = melhor;
                            }
                        }

                        // Trechos alimentadores herdam do trecho mais afastado
                        // ligado a eles por um divisor.
                        for (int ti = 0; ti < trechos.Count; ti++)
                        {
                            // Only trechos without a semente are feeders. Luva trechos and
                            // single-divisor trechos keep their pointers.
                            if (EhTrechoLuva(ti) || !EhAlimentador(ti)) continue;
                            if (trechos[ti].Count == 1 && adjP.Contains(trechos[ti][0]))
                                continue;
                            int melhor = -1;
                            foreach (var id in trechos[ti])
                                foreach (var n in adj[id])
                                {
                                    if (!adjP.Contains(n)) continue;
                                    if (!elemParaTrecho.TryGetValue(n, out int vt) || vt == ti) continue;
                                    // Among neighbouring divisor trechos the farthest from the
                                    // entry is chosen. A feeder with Escala 2 next to a divisor
                                    // trecho with Escala 5 points to it; one with Escala 5 next to
                                    // Escala 3 stays a root.
                                    if (melhor < 0 || Escala(vt) > Escala(melhor)) melhor = vt;
                                }
                            if (melhor >= 0 && Escala(melhor) > Escala(ti))
                                destino[ti] = melhor;
                        }

                        // Each pass lets every non-luva root look, through all elements now under
                        // it, at non-luva neighbours whose root is strictly farther, and re-point
                        // to the farthest one. Because a root only moves to a strictly higher
                        // root, passes stop once nothing changes, or after trechos.Count + 3
                        // passes.
                        if (ehComunicacao)
                        {
                            // Comunicação: o trecho sobe até o vizinho mais afastado.
                            bool mudou = true; int lim = 0;
                            while (mudou && lim++ <= trechos.Count + 2)
                            {
                                mudou = false;
                                for (int ti = 0; ti < trechos.Count; ti++)
                                {
                                    if (Raiz(ti) != ti || !EhCandidatoSubida(ti)) continue;
                                    int melhor = -1;
                                    foreach (var kv2 in elemParaTrecho)
                                    {
                                        if (Raiz(kv2.Value) != ti || luvas.Contains(kv2.Key)) continue;
                                        foreach (var n in adj[kv2.Key])
                                        {
                                            if (luvas.Contains(n)) continue;
                                            if (!elemParaTrecho.TryGetValue(n, out int vt)) continue;
                                            int dv = Raiz(vt);
                                            if (dv != ti && MaisAlto(dv, ti))
                                                if (melhor < 0 || MaisAlto(dv, melhor)) melhor = dv;
                                        }
                                    }
                                    if (melhor >= 0)
                                    {
                                        destino[ti] = melhor;
                                        mudou = true;
                                    }
                                }
                            }
                        }

                        // Subpeça numbers follow the roots ordered by Escala, then by smallest id.
                        // With numCode 8 and three roots, the formatted subpeças take sequence 1,
                        // 2 and 3. seqSub advances even when a root keeps a preferred existing
                        // code.
                        var ordem = Enumerable.Range(0, trechos.Count).Where(EhRaiz).OrderBy(tx => Escala(tx)).ThenBy(tx => MenorId(tx)).ToList();
                        var codigoTrecho = new string[trechos.Count];
                        int seqSub = 0;
                        foreach (int ti in ordem)
                        {
                            seqSub++;
                            // Código preferido: a subpeça já gravada mais frequente
                            // no trecho e nos que apontam para ele.
                            IEnumerable<ElementId> todos = trechos[ti];
                            // Every trecho whose chain ends at this root, at any depth,
                            // contributes its existing subpeça values.
                            for (int j2 = 0; j2 < trechos.Count; j2++) if (j2 != ti && Raiz(j2) == ti) todos = todos.Concat(trechos[j2]);
                            // The most frequent non-blank subpeça wins, ties going to the key that
                            // sorts first; with none, the code is built from numCode and seqSub.
                            var preferido = todos.Select(id => LerValor(LookupFlex(idToElem[id], PARAM_SUBPECA))).Where(v => !string.IsNullOrWhiteSpace(v)).GroupBy(v => v).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Select(g => g.Key).FirstOrDefault();
                            codigoTrecho[ti] = !string.IsNullOrWhiteSpace(preferido) ? preferido : FormatarSubpeca(numCode, seqSub);
                            res.NumSubpecas++;
                        }
                        // Alimentadoras herdam o código do trecho alvo.
                        foreach (var id2 in elemParaTrecho.Keys.ToList())
                            elemParaTrecho[id2] = Raiz(elemParaTrecho[id2]);

                        // Elements of the peça left without a trecho take, pass after pass, the
                        // root of their nearest-to-entry assigned neighbour. Those still unreached
                        // take the first subpeça in order.
                        if (ordem.Count > 0)
                        {
                            // Elementos sem trecho herdam do vizinho; sem vizinho, o primeiro.
                            var vagos = ids.Where(id => !elemParaTrecho.ContainsKey(id)).OrderBy(id => Dist(id)).ThenBy(id => id.Value).ToList();
                            bool mudouV = true;
                            while (mudouV)
                            {
                                mudouV = false;
                                foreach (var idv in vagos)
                                {
                                    if (elemParaTrecho.ContainsKey(idv)) continue;
                                    var viz = adj[idv].Where(n => elemParaTrecho.ContainsKey(n)).OrderBy(n => Dist(n)).ThenBy(n => n.Value).FirstOrDefault();
                                    if (viz != null) { elemParaTrecho[idv] = elemParaTrecho[viz]; mudouV = true; }
                                }
                            }
                            foreach (var idv in vagos)
                                if (!elemParaTrecho.ContainsKey(idv)) elemParaTrecho[idv] = ordem[0];
                        }

                        foreach (var id in ids)
                        {
                            // sv is null only when the element ended with no trecho, which can
                            // happen only when there were no roots.
                            string sv = elemParaTrecho.TryGetValue(id, out var tSub) ? codigoTrecho[tSub] : null;
                            // An element keeping a different subpeça is counted and up to eight
                            // id: old → new examples are kept; the comparison trims and ignores
                            // case.
                            if (!sobrescrever && !string.IsNullOrEmpty(sv))
                            {
                                var svTxt = LerValor(LookupFlex(idToElem[id], PARAM_SUBPECA));
                                if (!string.IsNullOrWhiteSpace(svTxt) && !string.Equals(svTxt.Trim(), sv, StringComparison.OrdinalIgnoreCase))
                                {
                                    res.SubpecaDivergente++;
                                    if (res.ExemplosDivergentes.Count < 8) res.ExemplosDivergentes.Add(string.Format("{0}: {1} → {2}", id.Value, svTxt, sv));
                                }
                            }
                            GravarPecaSub(idToElem[id], pecaCode, sv, res);
                        }
                    }
                }

                // The summary lists at most the eight most frequent luva family/type names with
                // their counts.
                if (candidatosLuva.Count > 0)
                    res.LuvasResumo = string.Join(" · ", candidatosLuva.OrderByDescending(kv => kv.Value).Take(8).Select(kv => kv.Key + "=" + kv.Value));

                // Wiring and environment values are filled inside the same transaction, so they
                // stand or fall with the codes.
                res.NumFiacao = PreencherFiacaoCalculada(elementos, adj);
                res.NumAmbiente = PreencherAmbientes(elementos);

                var stT = t.Commit();

                // If the commit does not succeed, the counters of written items are zeroed so the
                // result does not report writes that were not kept.
                if (stT != TransactionStatus.Committed)
                {
                    res.Avisos.Add(string.Format(
                        "O Revit DESFEZ a gravação ({0}): nada foi gravado. Num modelo ",
                        stT) + "compartilhado, veja se algum elemento está emprestado a outro usuário e rode de novo.");
                    res.ElementosGravados = 0; res.CodigosForaEscopo = 0;
                    res.NumFiacao = 0; res.NumAmbiente = 0;
                }
            }

            // The index is invalidated again so later reads see the values just written.
            InvalidarIndice();

            // When nothing was written, including after a failed commit, the parameter candidates
            // are gathered for the result.
            if (res.ElementosGravados == 0)
                res.CandidatosParam = ColetarCandidatosParametro(elementos);
            // SemParametro, SomenteLeitura and ElementosGravados are never set directly in this
            // method; they come from the helpers that received res.
            if (res.SemParametro > 0)
                res.Avisos.Add(string.Format("{0} elemento(s) SEM o parâmetro '{1}' — clique em 'Injetar Parâmetros'.",
                                             res.SemParametro, PARAM_PECA));
            if (res.SomenteLeitura > 0)
                res.Avisos.Add(string.Format("{0} elemento(s) com '{1}' SOMENTE-LEITURA (parâmetro de tipo? vinculado?).",
                                             res.SomenteLeitura, PARAM_PECA));
            if (res.SubpecaDivergente > 0)
                res.Avisos.Add(string.Format("{0} elemento(s) ficaram com a subpeça de um cálculo ANTERIOR (diferente do kit de hoje) — ", res.SubpecaDivergente)
                             + "rode com 'Recalcular do zero' para corrigir.");

            return res;
        }
    }
}
