using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using DalreTor.Models;

namespace DalreTor.Services
{
    // Lógica centralizada das Peças e Sub-Peças do Kit Elétrico: gravação, índice, completude e quantitativos.
    public partial class PecaCalculator
    {
        // Grava RALNETIX_Peça + RALNETIX_Sub Peça no elemento, apenas onde ainda estiverem vazias.
        private void GravarPecaSub(Element elem, string codPeca, string codSub, ResultadoCalculo r)
        {
            Parameter pPeca = LookupFlex(elem, PARAM_PECA);
            if (pPeca == null)
            {
                r.SemParametro++;
                return;
            }

            // Only empty parameters are written. A filled Peça is never overwritten, though Sub
            // Peça may still be filled on the same element.
            bool jaPreenchido = !string.IsNullOrWhiteSpace(LerValor(pPeca));
            bool tocado = false;

            if (!jaPreenchido)
            {
                if (pPeca.IsReadOnly)
                {
                    r.SomenteLeitura++;
                }
                else if (!string.IsNullOrEmpty(codPeca))
                {
                    // A Set that throws or returns false just leaves the element untouched, and it
                    // is not counted as a write.
                    try { if (pPeca.Set(codPeca)) tocado = true; } catch { }
                }
            }

            Parameter pSub = LookupFlex(elem, PARAM_SUBPECA);
            // The sub-piece is written even when the Peça parameter was already filled, but never
            // when no Peça parameter exists, because of the early return above.
            if (pSub != null && !pSub.IsReadOnly)
            {
                bool subVazia = string.IsNullOrWhiteSpace(LerValor(pSub));
                if (subVazia && !string.IsNullOrEmpty(codSub))
                {
                    try { if (pSub.Set(codSub)) tocado = true; } catch { }
                }
            }

            // An element counts as written if either parameter changed. It counts as already
            // filled only when nothing was written and the Peça already had a value.
            if (tocado) r.ElementosGravados++;
            else if (jaPreenchido) r.JaPreenchidos++;
        }

        // Descobre NOMES de parâmetro (nos conduítes do escopo) que indicam código de peça. Serve
        // para apontar o parâmetro certo quando o lookup não bate (ex.: derivativo não coberto).
        private List<string> ColetarCandidatosParametro(List<Element> conduites)
        {
            var ns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] chave = { "zenmevex", "peç", "pec", "sub", "kit" };
            foreach (Element e in conduites)
            {
                foreach (Parameter p in e.Parameters)
                {
                    string nome = p?.Definition?.Name;
                    if (string.IsNullOrEmpty(nome)) continue;
                    string low = nome.ToLowerInvariant();
                    // Names are matched by substring, so "sub" also catches unrelated names that
                    // happen to contain it. The set is case-insensitive, so names differing only
                    // in case appear once.
                    if (chave.Any(k => low.Contains(k))) ns.Add(nome);
                }
            }
            return ns.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public List<PecaModel> ObterEstruturaPecas()
        {
            var conduites = GetElementosKit();
            var pecasMap = new Dictionary<string, PecaModel>();

            foreach (var cond in conduites)
            {
                Parameter pPeca = LookupFlex(cond, PARAM_PECA);
                Parameter pSub = LookupFlex(cond, PARAM_SUBPECA);

                string codPeca = LerValor(pPeca);
                // Elements with no piece code are grouped under "Não Definido". ElementIdsDaPeca
                // rejects this same literal, so the two strings must stay equal.
                if (string.IsNullOrWhiteSpace(codPeca)) codPeca = "Não Definido";
                string subPecaId = LerValor(pSub);

                if (!pecasMap.TryGetValue(codPeca, out PecaModel pModel))
                {
                    pModel = new PecaModel { Id = codPeca };
                    pecasMap[codPeca] = pModel;
                }

                Parameter pFiacao = LookupFlex(cond, PARAM_FIACAO);

                var mat = new MaterialItem
                {
                    Categoria = cond.Category != null ? cond.Category.Name : "Conduíte",
                    Descricao = cond.Name,
                    Quantidade = 1,
                    Fiacao = string.IsNullOrWhiteSpace(LerValor(pFiacao)) ? "Sem Fiação" : LerValor(pFiacao)
                };

                Parameter pComprimento = cond.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                if (pComprimento != null)
                {
                    mat.Comprimento = UnitUtils.ConvertFromInternalUnits(pComprimento.AsDouble(), UnitTypeId.Meters);
                }

                pModel.Materiais.Add(mat);

                if (!string.IsNullOrWhiteSpace(subPecaId))
                {
                    // Sub-pieces are matched by exact, case-sensitive Id within their piece. The
                    // same MaterialItem instance is shared by the piece and the sub-piece lists.
                    var subModel = pModel.SubPecas.FirstOrDefault(s => s.Id == subPecaId);
                    if (subModel == null)
                    {
                        subModel = new SubPecaModel { Id = subPecaId };
                        pModel.SubPecas.Add(subModel);
                    }
                    subModel.Materiais.Add(mat);
                }
            }

            return pecasMap.Values.OrderBy(p => p.Id, StringComparer.OrdinalIgnoreCase).ToList();
        }

        // --- Invalidation handlers ---

        // Invalida o índice (e o cache de nomes reais) — mantém o comportamento de "F5" entre chamadas.
        private void InvalidarIndice()
        {
            _idxPeca = null;
            _idxSubpeca = null;
            _escopoCache = null;
        }

        // Nome REAL do parâmetro (Suffix-Aware) para escrita; cacheado.
        private string ResolverNomeReal(string nomeBase, ref string cache)
        {
            // An empty cache counts as unresolved, so a cleared cache makes the next call scan
            // again.
            if (!string.IsNullOrEmpty(cache)) return cache;
            foreach (Element e in GetElementosKit())
            {
                Parameter p = LookupFlex(e, nomeBase);
                // The first kit element that exposes the parameter fixes the real name for every
                // element. If none has it, the base name itself is cached.
                if (p?.Definition != null) { cache = p.Definition.Name; return cache; }
            }
            cache = nomeBase;
            return cache;
        }

        // Constrói os dois índices (Peça → ids, Sub-Peça → ids) uma única vez, num só passe sobre o escopo.
        private void GarantirIndice()
        {
            // The index is built only once and then reused until InvalidarIndice clears it. Writes
            // made outside PreencherManualmente leave it stale.
            if (_idxPeca != null && _idxSubpeca != null) return;
            _idxPeca = new Dictionary<string, List<ElementId>>(StringComparer.OrdinalIgnoreCase);
            _idxSubpeca = new Dictionary<string, List<ElementId>>(StringComparer.OrdinalIgnoreCase);

            string nomePeca = ResolverNomeReal(PARAM_PECA, ref _nomeRealPeca);
            string nomeSub = ResolverNomeReal(PARAM_SUBPECA, ref _nomeRealSubpeca);

            var escopo = GetElementosKit();

            // Passe único: cada elemento é lido 1x.
            IEnumerable<Element> varredura = ModoEscopo.Length > 0
                ? (IEnumerable<Element>)escopo
                : new FilteredElementCollector(_doc).WhereElementIsNotElementType();

            foreach (Element e in varredura)
            {
                if (e.Category == null) continue;

                // This is an exact-name lookup using the resolved real name, not LookupFlex. If
                // another element only has a variant of that name, it is not indexed.
                var pPeca = e.LookupParameter(nomePeca);
                if (pPeca != null)
                {
                    string v = LerValor(pPeca).Trim();
                    if (v.Length > 0) AdicionarIndice(_idxPeca, v, e.Id);
                }

                var pSub = e.LookupParameter(nomeSub);
                if (pSub != null)
                {
                    string v = LerValor(pSub).Trim();
                    if (v.Length > 0) AdicionarIndice(_idxSubpeca, v, e.Id);
                }
            }
        }

        private static void AdicionarIndice(Dictionary<string, List<ElementId>> d, string chave, ElementId id)
        {
            if (!d.TryGetValue(chave, out var lista)) { lista = new List<ElementId>(); d[chave] = lista; }
            lista.Add(id);
        }

        // Retorna os IDs de todos os conduítes pertencentes a uma Peça — O(1) via índice.
        public List<ElementId> ElementIdsDaPeca(string pecaId)
        {
            // The placeholder bucket cannot be looked up, so selecting "Não Definido" returns no
            // ids.
            if (string.IsNullOrWhiteSpace(pecaId) || pecaId.Equals("Não Definido", StringComparison.OrdinalIgnoreCase))
                return new List<ElementId>();
            GarantirIndice();
            // A copy is returned so callers cannot change the cached index lists.
            return _idxPeca.TryGetValue(pecaId.Trim(), out var ids)
                ? new List<ElementId>(ids)
                : new List<ElementId>();
        }

        // A peça possui sub-peça definida? (usado para habilitar o toggle "por sub-peça").
        public bool TemSubpeca(ElementId id)
        {
            var e = _doc.GetElement(id);
            if (e == null) return false;
            var p = LookupFlex(e, PARAM_SUBPECA);
            return p != null && !string.IsNullOrWhiteSpace(LerValor(p));
        }

        // Retorna os IDs de todos os conduítes pertencentes a uma Sub-Peça — O(1) via índice.
        public List<ElementId> ElementIdsDaSubpeca(string subPecaId)
        {
            if (string.IsNullOrWhiteSpace(subPecaId)) return new List<ElementId>();
            GarantirIndice();
            return _idxSubpeca.TryGetValue(subPecaId.Trim(), out var ids)
                ? new List<ElementId>(ids)
                : new List<ElementId>();
        }

        // Conjunto COMPLETO da sub-peça: parte dos elementos da sub-peça e segue a conectividade
        // do kit, sem entrar em elementos indexados em OUTRA sub-peça.
        public List<ElementId> ElementIdsDaSubpecaCompleto(string subPecaId)
        {
            var proprios = ElementIdsDaSubpeca(subPecaId);
            if (proprios.Count == 0) return proprios;
            var pecaAlvo = new HashSet<ElementId>(proprios);
            // The index is filled by ElementIdsDaSubpeca just above, so _idxSubpeca is not null
            // here. Every element keyed under another sub-piece becomes a barrier for the walk.
            var outrasSubs = IdsDeOutrasChaves(_idxSubpeca, subPecaId);
            return CompletarEncaminhamento(pecaAlvo, outrasSubs);
        }

        // Conjunto COMPLETO da peça: parte dos conduítes/conexões da peça e segue a conectividade
        // do kit, sem entrar em elementos indexados em OUTRA peça.
        public List<ElementId> ElementIdsDaPecaCompleto(string pecaId)
        {
            var proprios = ElementIdsDaPeca(pecaId);
            if (proprios.Count == 0) return proprios;
            var pecaAlvo = new HashSet<ElementId>(proprios);
            // This relies on ElementIdsDaPeca having built _idxPeca before this line; the early
            // return above skips the call only when there are no own ids.
            var outrasPecas = IdsDeOutrasChaves(_idxPeca, pecaId);
            return CompletarEncaminhamento(pecaAlvo, outrasPecas);
        }

        // Union dos ids do índice cujas chaves NÃO são a chave atual (anti-duplicação do completar).
        private static HashSet<ElementId> IdsDeOutrasChaves(Dictionary<string, List<ElementId>> idx, string chaveAtual)
        {
            var acc = new HashSet<ElementId>();
            if (idx == null) return acc;
            string atual = (chaveAtual ?? string.Empty).Trim();
            foreach (var kv in idx)
                if (!kv.Key.Equals(atual, StringComparison.OrdinalIgnoreCase))
                    foreach (var id in kv.Value) acc.Add(id);
            return acc;
        }

        // BFS de completude sobre conduíte+conexão do KIT: a partir dos elementos próprios, entra todo
        // conduíte/conexão conectado (ponta↔ponta, transitivo) que não pertença aos `estrangeiros`
        // (elementos de outra peça/sub-peça → cada trecho é calculado uma única vez).
        private List<ElementId> CompletarEncaminhamento(HashSet<ElementId> proprios, HashSet<ElementId> estrangeiros)
        {
            var escopo = GetElementosKit();
            var byId = new Dictionary<ElementId, Element>();
            foreach (var el in escopo) byId[el.Id] = el;
            var kitIds = new HashSet<ElementId>(byId.Keys);

            var acc = new HashSet<ElementId>(proprios);
            // Only the own ids that are inside the kit scope seed the queue; own ids outside it
            // still end up in the result, because acc starts from the full set.
            var fila = new Queue<ElementId>(proprios.Where(kitIds.Contains));
            while (fila.Count > 0)
            {
                var curId = fila.Dequeue();
                if (!byId.TryGetValue(curId, out var cur)) continue;
                foreach (var nbId in VizinhosConectados(cur, kitIds))
                {
                    // A neighbour already in acc is never queued twice, which keeps the walk
                    // finite on closed loops. Foreign elements stop the walk at that point, so a
                    // run shared by two pieces is counted only under the piece it is indexed in.
                    if (acc.Contains(nbId) || estrangeiros.Contains(nbId)) continue;
                    var viz = byId[nbId];
                    // Only conduits and fittings carry the walk forward; other kit elements that
                    // are connected, such as boxes or panels, are neither added nor crossed.
                    if (!(IsConduit(viz) || IsFitting(viz))) continue;
                    acc.Add(nbId);
                    fila.Enqueue(nbId);
                }
            }
            return acc.ToList();
        }

        // Ids conectados (referência direta) que pertencem ao escopo do kit.
        private static List<ElementId> VizinhosConectados(Element e, HashSet<ElementId> kitIds)
        {
            var res = new List<ElementId>();
            var cs = GetConnectors(e);
            if (cs == null) return res;
            foreach (Connector c in cs)
            {
                bool conectado;
                // Reading IsConnected or AllRefs can throw on some connectors; such a connector is
                // then treated as unconnected instead of aborting the walk.
                try { conectado = c.IsConnected; } catch { conectado = false; }
                if (!conectado) continue;
                ConnectorSet all = null;
                try { all = c.AllRefs; } catch { }
                if (all == null) continue;
                foreach (Connector r in all)
                {
                    Element owner;
                    try { owner = r.Owner; } catch { continue; }
                    // Connectors that point back to the element itself are skipped. A neighbour
                    // reached through two connectors may appear twice; the caller's acc check
                    // removes the duplicate.
                    if (owner == null || owner.Id == e.Id) continue;
                    if (!kitIds.Contains(owner.Id)) continue;
                    res.Add(owner.Id);
                }
            }
            return res;
        }

        // Preenchimento manual de Peça/Sub Peça na seleção; `erro` informa falhas e ignorados.
        public bool PreencherManualmente(List<ElementId> selectionIds, string peca, string subPeca, out string erro)
        {
            erro = string.Empty;
            if (selectionIds == null || !selectionIds.Any())
            {
                erro = "Nenhum elemento selecionado.";
                return false;
            }

            var targets = new List<Element>();
            var ignorados = new List<string>();

            foreach (var id in selectionIds)
            {
                var el = _doc.GetElement(id);
                if (el == null) continue;
                var pPeca = LookupFlex(el, PARAM_PECA);
                var pSub = LookupFlex(el, PARAM_SUBPECA);
                // An element is written only when both parameters exist and are editable. A
                // missing element id is skipped without being listed as ignored.
                if (pPeca == null || pPeca.IsReadOnly || pSub == null || pSub.IsReadOnly)
                    ignorados.Add(el.Id.ToString());
                else
                    targets.Add(el);
            }

            if (targets.Count == 0)
            {
                erro = "Nenhum dos elementos selecionados possui os parâmetros de Kit Elétrico editáveis. Selecione conduítes com 'ZENMEVEX_Peça'/'ZENMEVEX_Sub Peça'.";
                return false;
            }

            using (Transaction t = new Transaction(_doc, "Preenchimento Manual Kit Elétrico"))
            {
                t.Start();
                foreach (var el in targets)
                {
                    // Com os pré-checks passando, estas escritas não devem falhar.
                    LookupFlex(el, PARAM_PECA).Set(peca);
                    LookupFlex(el, PARAM_SUBPECA).Set(subPeca);
                }
                t.Commit();
            }

            // Recarrega a base do Data Audit mantendo o modelo "F5"
            InvalidarIndice();

            if (ignorados.Count > 0)
                erro = $"Preenchidos {targets.Count}. Ignorados {ignorados.Count} elemento(s) sem os parâmetros editáveis.";
            return true;
        }

        // 2. Quantitativos EXATOS por Peça (Conta as Conexões + Calcula Comprimento Exato direto nas unidades)
        public List<QuantLinha> CalcularQuantitativos(string id, bool porSubpeca = false)
        {
            if (string.IsNullOrWhiteSpace(id))
                return new List<QuantLinha>();

            // Comparação ORDINAL/trim, alinhada ao ElementIdsDaPeca/ElementIdsDaSubpeca: o KK de Quant
            // precisa casar com o KK de raspagem (senão TOC fica vazio enquanto a raspagem zera), e o
            // trim evita que o valor com espaços do parâmetro divirja da chave do índice.
            string paramNome = porSubpeca ? PARAM_SUBPECA : PARAM_PECA;
            // The trim here has to match the trimmed keys that GarantirIndice stores.
            string alvo = id.Trim();

            // GetElementosKit() já restringe ao knowledge do Rainbow (era uma coleta crua do documento
            // inteiro filtrada por ModoEscopo.Length > 0 — quase sempre true).
            var elems = GetElementosKit()
                .Where(e => PertenceAoKit(e, paramNome, alvo))
                .ToList();
            return QuantitativoDeElementos(elems);
        }

        // Um elemento é o elemento-mãe da peça/sub-peça se seu próprio ZENMEVEX_/RALNETIX_ OU o de QUALQUER
        // ancestral (subelementos aninhados — caixa 3x4, extensão em L embutidos, tomadas) carrega a
        // chave. Sobe a cadeia SuperComponent (cap 6). Antes só o elemento-mãe da família contava: o
        // filho aninhado passava despercebido (aparecia não raspado e entrava no TOC) enquanto o motor
        // raspava o host inteiro — descompasso visível.
        private bool PertenceAoKit(Element e, string paramNome, string alvo)
        {
            Element atual = e;
            // Climbs at most six levels of SuperComponent. A nested child counts for the piece
            // when it or any ancestor within that depth carries the key; the climb ends at the
            // first element that is not a FamilyInstance.
            for (int nivel = 0; nivel < 6 && atual != null; nivel++)
            {
                // The comparison is trimmed and case-insensitive, the same way the index keys are
                // compared, so a value like " P1 " matches the key "p1".
                if (string.Equals((LerValor(LookupFlex(atual, paramNome)) ?? "").Trim(), alvo,
                    StringComparison.OrdinalIgnoreCase))
                    return true;
                atual = (atual as FamilyInstance)?.SuperComponent;
            }
            return false;
        }

        // Quantitativos de todos os elementos do kit, agregados num quadro único por item.
        public List<QuantLinha> CalcularQuantitativosGeral()
        {
            return QuantitativoDeElementos(GetElementosKit());
        }

        // Quantitativos de uma lista de elementos (um ou várias peças seguem o mesmo caminho).
        private List<QuantLinha> QuantitativoDeElementos(List<Element> elems)
        {
            var linhas = new List<QuantLinha>();

            long catCond = (long)BuiltInCategory.OST_Conduit;
            long catFit = (long)BuiltInCategory.OST_ConduitFitting;
            long catElec = (long)BuiltInCategory.OST_ElectricalEquipment;
            string[] casaIsol = { "CAIXA" };

            var metrosConduit = new Dictionary<string, double>();
            List<Element> juntas = new List<Element>(), isolados = new List<Element>(), eletric = new List<Element>(), outros = new List<Element>();
            var metrosCondutores = new Dictionary<string, double[]>(); // fio → [metros, fase, neutro]
            foreach (var el in elems)
            {
                if (EhNaoListar(el)) continue;
                // Wrapper de passagem (faixa de cor/adesivo) leva a caixa ANINHADA no próprio wrapper
                // e o implante junto: só o filho aninhado deve gerar TOC — sem filho com descrição,
                // listado por último como fallback.
                if (IsPassagemFamilia(el) && TemAninhadaComDescricao(el)) continue;

                long catId = el.Category?.Id.Value ?? 0;

                // The category tests run in order: conduit, joint, pass-through or CAIXA box,
                // equipment, fitting, then others. A family that matches a joint is never counted
                // as a box or a panel.
                if (catId == catCond)
                {
                    // Eletrodutos não entram na lista: só as mangueiras ELÉTRICAS CORRUGADAS (métrica).
                    var tn = Normalizar(_doc.GetElement(el.GetTypeId())?.Name ?? "");
                    if (TIPOS_ELETRODUTO_IGNORAR.Any(p => tn.Contains(Normalizar(p)))) continue;
                    double len = 0.0;
                    Parameter pLen = el.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                    if (pLen != null) len = UnitUtils.ConvertFromInternalUnits(pLen.AsDouble(), UnitTypeId.Meters);
                    string descMangueira = DescricaoLinha(el, $"MANGUEIRA ELÉTRICA CORRUGADA - COMUM Ø {DiametroTexto(el)}".TrimEnd());
                    // Lengths are summed per description, so conduits with the same diameter text
                    // merge into a single metre line.
                    metrosConduit[descMangueira] = metrosConduit.TryGetValue(descMangueira, out var m) ? m + len : len;
                    AgregarCabos(el, len, metrosCondutores);
                }
                else if (IsJuntaFamilia(el))
                {
                    juntas.Add(el);
                }
                else if (IsPassagemFamilia(el) || CasaPadrao(NomeFamilia(el), casaIsol))
                {
                    isolados.Add(el);
                }
                else if (catId == catElec)
                {
                    eletric.Add(el);
                }
                else if (catId == catFit)
                {
                    // Curva/cotovelo: a mangueira é contada pelo eixo (comprimento da tubulação),
                    // nunca pela corda da curva — aproxima do perímetro real do encamisamento.
                    double com = ComprimentoCurvaFitting(el);
                    // Fittings with no measurable curve length are neither counted nor listed.
                    if (com > 0.0)
                    {
                        var cx = ConduiteAdjacente(el);
                        string descCx = DescricaoLinha(cx ?? el, $"MANGUEIRA ELÉTRICA CORRUGADA - COMUM Ø {DiametroTexto(el)}".TrimEnd());
                        metrosConduit[descCx] = metrosConduit.TryGetValue(descCx, out var mc) ? mc + com : com;
                        // Cable metres from a curve are taken from the adjacent conduit's wiring.
                        // With no adjacent conduit, the hose is counted but no cable is added.
                        if (cx != null) AgregarCabos(cx, com, metrosCondutores);
                    }
                }
                else
                {
                    outros.Add(el);
                }
            }

            // Monta as linhas
            foreach (var pair in metrosConduit)
            {
                linhas.Add(new QuantLinha { Quant = Math.Round(pair.Value, 2), EhMetro = true, Ordem = 1, Descricao = pair.Key });
            }
            foreach (var grp in eletric.GroupBy(e => DescricaoLinha(e, DescricaoDispositivo(e, "QUADRO DE DISTRIBUIÇÃO ELÉTRICA"))))
            {
                linhas.Add(new QuantLinha { Quant = grp.Count(), EhMetro = false, Ordem = 2, Descricao = grp.Key });
            }
            foreach (var grp in juntas.GroupBy(e => DescricaoLinha(e, DescricaoJunta(e))))
            {
                linhas.Add(new QuantLinha { Quant = grp.Count(), EhMetro = false, Ordem = 3, Descricao = grp.Key });
            }
            foreach (var grp in isolados.GroupBy(e => DescricaoLinha(e, DescricaoDispositivo(e, NomeTipo(e)))))
            {
                linhas.Add(new QuantLinha { Quant = grp.Count(), EhMetro = false, Ordem = 4, Descricao = grp.Key });
            }
            foreach (var grp in outros.GroupBy(e => DescricaoLinha(e, DescricaoDispositivo(e, NomeFamilia(e)))))
            {
                linhas.Add(new QuantLinha { Quant = grp.Count(), EhMetro = false, Ordem = 5, Descricao = grp.Key });
            }
            foreach (var para in metrosCondutores)
            {
                // Metre lines sort by Sub = phase*10 + neutral, so a wire with 2 phases and 1
                // neutral gets 21 and sorts after 1 phase + 1 neutral (11); the description only
                // breaks ties.
                linhas.Add(new QuantLinha { Quant = Math.Round(para.Value[0], 2), EhMetro = true, Ordem = 6, Sub = para.Value[1] * 10 + para.Value[2], Descricao = para.Key });
            }

            // Lines whose quantity is 0.0001 or less are dropped, which removes zero-length hoses
            // and wires that only picked up rounding noise.
            return linhas
                .Where(l => l.Quant > 0.0001)
                .OrderBy(l => l.Ordem)
                .ThenBy(l => l.Sub)
                .ThenBy(l => l.Descricao, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // Descrição da junta pela família (primeira correspondência em DESCRICAO_JUNTA);
        // sem correspondência, "LUVA" com o diâmetro quando houver.
        private string DescricaoJunta(Element e)
        {
            string fam = NomeFamilia(e);
            foreach (var (nomeFam, desc) in DESCRICAO_JUNTA)
                if (CasaPadrao(fam, new[] { nomeFam })) return desc;
            string d = DiametroTexto(e);
            return string.IsNullOrWhiteSpace(d) ? "LUVA" : "LUVA Ø " + d;
        }

        // Diâmetro de um elemento no padrão do Rainbow Link: lê o próprio diâmetro se for real;
        // se vier só a descrição ("Ø20 - ..."), usa o diâmetro do conduíte conectado.
        private string DiametroTexto(Element e)
        {
            try
            {
                var p = e.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                string v = p?.AsValueString()?.Trim();
                // A diameter text with "-" is treated as a description and not as a real value, so
                // it falls back to the diameter of a connected conduit.
                if (!string.IsNullOrWhiteSpace(v) && !v.Contains("-")) return v;
            }
            catch { }
            try
            {
                var mgr = (e as FamilyInstance)?.MEPModel?.ConnectorManager;
                if (mgr != null)
                    foreach (Connector c in mgr.Connectors)
                        foreach (Connector r in c.AllRefs)
                            if (r.Owner is Conduit cd && cd.Id != e.Id)
                            {
                                var ts = cd.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                                string v = ts?.AsValueString()?.Trim();
                                if (!string.IsNullOrWhiteSpace(v)) return v;
                            }
            }
            catch { }
            // An empty result makes the callers drop the Ø suffix through TrimEnd, or use a bare
            // "LUVA" for joints.
            return "";
        }

        private static string DescricaoDispositivo(Element e, string fallback)
        {
            string val = NomeTipo(e);
            return string.IsNullOrWhiteSpace(val) ? fallback : val;
        }
    }
}
