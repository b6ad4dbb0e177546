using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace DalreTor.Services
{
    public partial class PecaCalculator
    {
        /// <summary>
        /// Ensures a shared text parameter named nome exists in the group and is bound as an
        /// instance parameter to cats under Identity Data, returning a one-line status instead of
        /// throwing. The guid is used only when the definition has to be created; an existing
        /// definition with the same name keeps its own GUID. Changing ParameterBindings edits _doc,
        /// so the caller must already have a transaction open, because none is started here.
        /// </summary>
        private string CriarBindParam(Application app, DefinitionGroup grupo, CategorySet cats,
                                      string nome, Guid guid)
        {
            try
            {
                // Lookup is by name only, so a definition already in the shared-parameter file is
                // reused rather than duplicated.
                ExternalDefinition def = grupo.Definitions[nome] as ExternalDefinition;
                if (def == null)
                {
                    ExternalDefinitionCreationOptions o = new ExternalDefinitionCreationOptions(nome, SpecTypeId.String.Text);
                    o.GUID = guid;
                    def = grupo.Definitions.Create(o) as ExternalDefinition;
                }
                // Create can return null, so the null check after it is needed before the binding
                // step.
                if (def == null) return nome + ": falhou ao criar a definição.";

                BindingMap map = _doc.ParameterBindings;
                // Contains decides between ReInsert and Insert. Calling Insert on a definition
                // that is already bound returns false, so skipping this check would report a
                // failure for parameters that are only being re-bound.
                bool jaExiste  = map.Contains(def);
                InstanceBinding b = app.Create.NewInstanceBinding(cats);

                bool ok = jaExiste ? map.ReInsert(def, b, GroupTypeId.IdentityData)
                                   : map.Insert(def, b, GroupTypeId.IdentityData);
                // A false result from either call becomes the FALHA text, which names a same-name
                // parameter with a different GUID as a likely cause.
                return nome + ": " + (ok ? (jaExiste ? "já existia (revinculado)" : "CRIADO e vinculado") : "FALHA ao vincular (já existe um parâmetro com esse nome e GUID diferente no modelo?)") + ".";
            }
            catch (Exception ex) { return nome + ": erro — " + ex.Message; }
        }

        // Nº de OUTROS elementos com que este se conecta em qualquer sistema.
        private int ContarVizinhosMep(Element e)
        {
            // A set of owner ids is used, so a neighbour joined through two connectors counts
            // once. For example, a fitting linked twice to the same conduit and once to a box
            // gives 2, not 3.
            HashSet<ElementId> viz = new HashSet<ElementId>();
            try
            {
                // Errors anywhere fall to the outer catch, which returns the count gathered so far
                // rather than failing.
                ConnectorSet cs = GetConnectors(e);
                if (cs == null) return 0;
                foreach (Connector c in cs)
                {
                    bool conectado;
                    // A connector whose IsConnected throws is skipped and does not stop the loop.
                    try { conectado = c.IsConnected; } catch { continue; }
                    if (!conectado) continue;
                    ConnectorSet refs = null;
                    try { refs = c.AllRefs; } catch { }
                    if (refs == null) continue;
                    foreach (Connector rc in refs)
                    {
                        Element owner;
                        try { owner = rc.Owner; } catch { continue; }
                        // Refs pointing back to e itself are skipped so the element is not counted
                        // as its own neighbour.
                        if (owner == null || owner.Id == e.Id) continue;
                        viz.Add(owner.Id);
                    }
                }
            }
            catch { }
            return viz.Count;
        }

        /// <summary>Categorias a que o RALNETIX_Peça está vinculado — o que não está vinculado aparece aqui como ausente.</summary>
        public List<string> CategoriasVinculadasPeca()
        {
            // The list contains category display names from the binding, not ids.
            return CategoriasVinculadas(PARAM_PECA);
        }

        /// <summary>
        /// Ambiente do manual de uma peça ou subpeça. Com <paramref name="porSubpeca"/>, compara com o parâmetro
        /// da subpeça; sem, com o da peça.
        /// </summary>
        public string AmbienteDe(string id, bool porSubpeca)
        {
            // A null or blank id returns an empty string without scanning the model.
            if (string.IsNullOrWhiteSpace(id)) return string.Empty;
            string paramNome = porSubpeca ? PARAM_SUBPECA : PARAM_PECA;
            string alvoRaw = id.Trim();

            // Prefere o ambiente dos próprios aparelhos; o do eletroduto e da conexão
            // só vale quando não há aparelho.
            List<string> aparelho = new List<string>();
            List<string> qualquer = new List<string>();
            foreach (Element x in GetElementosKit())
            {
                // Reading the value through ?? "" lets elements without the parameter fall through
                // as non-matching instead of throwing on Trim.
                string s = (LerValor(LookupFlex(x, paramNome)) ?? "").Trim();
                if (!string.Equals(s, alvoRaw, StringComparison.OrdinalIgnoreCase)) continue;
                string a = LerValor(LookupFlex(x, PARAM_AMBIENTE_CALC));
                // Elements with a blank ambiente are left out of both lists, so they cannot force
                // an empty result.
                if (string.IsNullOrWhiteSpace(a)) continue;
                qualquer.Add(a.Trim());
                if (!IsConduit(x) && !IsFitting(x)) aparelho.Add(a.Trim());
            }
            // The fallback to qualquer applies only when no device matched. With two conduits in
            // "Sala" and one socket in "Cozinha", only "Cozinha" is passed to JuntarAmbientes.
            return JuntarAmbientes(aparelho.Count > 0 ? aparelho : qualquer);
        }

        /// <summary>
        /// Ambiente de cada subpeça a partir do RALNETIX_Ambiente dos seus elementos.
        /// </summary>
        public Dictionary<string, string> MapaAmbientePorSubpeca()
        {
            // Both maps compare keys case-insensitively, so values such as "S1" and "s1" merge
            // into one subpeça.
            Dictionary<string, List<string>> aparelho = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, List<string>> qualquer = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            foreach (Element e in GetElementosKit())
            {
                string sub = (LerValor(LookupFlex(e, PARAM_SUBPECA)) ?? "").Trim();
                // Elements without a subpeça are ignored, so they add no empty key.
                if (sub.Length == 0) continue;
                string raw = LerValor(LookupFlex(e, PARAM_AMBIENTE_CALC));
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string amb = raw.Trim();
                List<string> q;
                if (!qualquer.TryGetValue(sub, out q)) qualquer[sub] = q = new List<string>();
                q.Add(amb);
                // Eletroduto e conexão ficam só na lista de reserva; o ambiente preferido é o dos aparelhos.
                if (!IsConduit(e) && !IsFitting(e)) {
                    List<string> l;
                    if (!aparelho.TryGetValue(sub, out l)) aparelho[sub] = l = new List<string>();
                    l.Add(amb);
                }
            }

            Dictionary<string, string> r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string sub in qualquer.Keys)
            {
                List<string> dosAparelhos; // prefere os ambientes dos próprios aparelhos da subpeça
                // Device ambientes are preferred. A subpeça whose only elements are conduits or
                // fittings uses all of them instead, so every key in the result gets a value.
                List<string> src = aparelho.TryGetValue(sub, out dosAparelhos) && dosAparelhos.Count > 0 ? dosAparelhos : qualquer[sub];
                r[sub] = JuntarAmbientes(src);
            }
            return r;
        }
        private List<string> CategoriasVinculadas(string nomeParam)
        {
            List<string> cats = new List<string>();
            try
            {
                // The iteration visits every bound definition until one matches by name.
                DefinitionBindingMapIterator it = _doc.ParameterBindings.ForwardIterator();
                while (it.MoveNext())
                {
                    // The name test is an ordinal, case-sensitive comparison against the
                    // definition name.
                    if ((it.Key != null ? it.Key.Name : "") != nomeParam) continue;
                    ElementBinding b = it.Current as ElementBinding;
                    // Only the first definition with this name is examined. If its binding is not
                    // an ElementBinding, the list comes back empty.
                    if (b == null) break;
                    foreach (Category c in b.Categories) cats.Add(c.Name);
                    break;
                }
            }
            catch { }
            // Any exception leaves whatever categories were added before it, possibly none.
            return cats;
        }
        /// <summary>
        /// Ids dos quadros (QDC) dentro do mesmo escopo do cálculo.
        /// </summary>
        public List<ElementId> ElementIdsDosQuadros()
        {
            // The scope is the one cached by GetElementosKit, so the result follows the scope mode
            // in force when that cache was filled.
            return GetElementosKit()
                .Where(IsQDC)
                .Select(e => e.Id)
                .ToList();
        }

        /// <summary>Ids das categorias que formam o kit.</summary>
        public List<ElementId> CategoriasKitIds()
        {
            List<ElementId> ids = new List<ElementId>();
            foreach (BuiltInCategory bic in CATEGORIAS_KIT)
            {
                // A category that has no Category object in this document is skipped, so the
                // result may hold fewer ids than CATEGORIAS_KIT.
                try { Category c = Category.GetCategory(_doc, bic); if (c != null) ids.Add(c.Id); }
                catch { }
            }
            return ids;
        }

        /// <summary>parameter id do RALNETIX_Peça ou do RALNETIX_Sub Peça (pra filtro).</summary>
        public ElementId ParamIdPecaOuSub(bool subpeca)
        {
            try
            {
                // The GUID lookup is tried first because it finds the parameter even when no kit
                // element carries it.
                SharedParameterElement spe = SharedParameterElement.Lookup(_doc, subpeca ? GUID_SUBPECA : GUID_PECA);
                if (spe != null) return spe.Id;
            }
            catch { }
            try
            {
                // The fallback reads the parameter from the first element in scope only. If that
                // element lacks it, the method returns null even when other elements have it.
                Element ex = GetElementosKit().FirstOrDefault();
                Parameter p = ex != null ? LookupFlex(ex, subpeca ? PARAM_SUBPECA : PARAM_PECA) : null;
                if (p != null) return p.Id;
            }
            catch { }
            return null;
        }

        /// <summary>Relatório pronto: por que os elementos de <paramref name="semLig"/> não receberam um caminho.</summary>
        private string DiagnosticoSemLigacao(List<List<ElementId>> semLig, List<Element> escopo)
        {
            // Builds a text report that sorts the unlinked groups into three kinds. Nested
            // elements are ignored. Groups that would reach a QDC in the whole model are cut by
            // the scope. Groups with no route at all are isolated, and for these the report shows
            // what they touch.
            StringBuilder sb = new StringBuilder();

            // The scope ids mark which path elements already belong to the calculation. Those are
            // kept out of fechar.
            HashSet<ElementId> beneficiarios = new HashSet<ElementId>(escopo.Select(e => e.Id));
            List<Element> baseModelo = ColetarTodosKit();
            Dictionary<ElementId, Element> porId = new Dictionary<ElementId, Element>();
            foreach (Element e in baseModelo) porId[e.Id] = e;
            // The graph is built over every kit element in the model rather than the scope. That
            // lets the search tell a scope cut apart from a true isolation.
            Dictionary<ElementId, HashSet<ElementId>> adjBase = ConstruirGrafo(baseModelo, null);
            HashSet<ElementId> qdcsBase = new HashSet<ElementId>(baseModelo.Where(IsQDC).Select(e => e.Id));

            // The counters sum elements (cortados, isolados, naoUsados), while ramais and grupos
            // count groups.
            int naoUsados = 0, cortados = 0, isolados = 0, ramais = 0;
            Dictionary<string, int> porPavimento = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> porFamilia = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            HashSet<ElementId> fechar = new HashSet<ElementId>();
            Dictionary<string, int> porVizinho = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, int> eletricosFora = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // The distance buckets count isolated groups, not elements. Each group falls into
            // exactly one of them.
            int grupos = 0, menos05 = 0, de05a15 = 0, de15a5 = 0, maisQue5 = 0, semPontaSolta = 0;

            // Posição de cada QDC do modelo inteiro, para medir até onde vão as pontas soltas.
            List<XYZ> posQdcs = new List<XYZ>();
            // QDCs with neither a LocationPoint nor a bounding box are left out of posQdcs.
            foreach (ElementId idQ in qdcsBase)
            {
                try
                {
                    Element e = porId[idQ];
                    XYZ p = (e.Location as LocationPoint)?.Point;
                    // Without a point location, the midpoint of the transformed bounding-box
                    // corners stands in for the QDC position.
                    if (p == null) { BoundingBoxXYZ b0 = e.get_BoundingBox(null); if (b0 != null) { XYZ a = b0.Transform.OfPoint(b0.Min), b = b0.Transform.OfPoint(b0.Max); p = (a + b) / 2.0; } }
                    if (p != null) posQdcs.Add(p);
                }
                catch { }
            }
            foreach (List<ElementId> grupo in semLig)
            {
                // tira os aninhados: herdam a peça do pai
                List<ElementId> soCandidatos = grupo.Where(id => {
                    Element e;
                    if (!porId.TryGetValue(id, out e)) return false;
                    return (e as FamilyInstance)?.SuperComponent == null;
                }).ToList();
                naoUsados += grupo.Count - soCandidatos.Count;
                if (soCandidatos.Count == 0) continue;

                // Every candidate is counted by floor before classification. The floor tally
                // therefore covers both cut and isolated elements, and an empty floor value is
                // grouped as "(herdado/sem)".
                foreach (ElementId id in soCandidatos) { string pav0 = PavimentoDoComentario(porId[id]); pav0 = pav0.Length > 0 ? pav0 : "(herdado/sem)"; int k0; porPavimento[pav0] = porPavimento.TryGetValue(pav0, out k0) ? k0 + 1 : 1; }

                // ele alcança algum QDC no modelo inteiro?
                Dictionary<ElementId, ElementId> prevM = new Dictionary<ElementId, ElementId>();
                Queue<ElementId> fM = new Queue<ElementId>();
                // Breadth-first search over the whole model graph. Every element of the group is a
                // seed, nested ones included, and gets InvalidElementId as its predecessor. That
                // marker is what stops the walk back along prevM from the QDC reached.
                foreach (ElementId s in grupo) if (!prevM.ContainsKey(s)) { prevM[s] = ElementId.InvalidElementId; fM.Enqueue(s); }
                // InvalidElementId doubles as "no QDC reached yet" and ends the while loop as soon
                // as it changes.
                ElementId alvoM = ElementId.InvalidElementId;
                while (fM.Count > 0 && alvoM == ElementId.InvalidElementId)
                {
                    ElementId a = fM.Dequeue();
                    HashSet<ElementId> lig;
                    if (!adjBase.TryGetValue(a, out lig)) continue;
                    foreach (ElementId w in lig)
                    {
                        // alvoM holds the element next to the QDC, not the QDC itself. The QDC is
                        // therefore never placed in fechar.
                        if (qdcsBase.Contains(w)) { alvoM = a; break; }
                        // Already-visited elements are skipped, so each element is enqueued at
                        // most once and the search ends on cyclic graphs.
                        if (prevM.ContainsKey(w)) continue;
                        prevM[w] = a;
                        fM.Enqueue(w);
                    }
                }

                // No QDC was reachable even across the whole model, so the group is isolated.
                if (alvoM == ElementId.InvalidElementId)
                {
                    isolados += soCandidatos.Count; grupos++;
                    double min = double.MaxValue;
                    bool temPontaSolta = false;
                    foreach (ElementId id in soCandidatos)
                    {
                        Element x = porId[id];
                        string f = NomeFamilia(x);
                        // Elements without a family name are labelled as a conduit or as having no
                        // family, so they still appear in the family tally.
                        if (f.Length == 0) f = IsConduit(x) ? "(eletroduto)" : "(sem família)";
                        int kf; porFamilia[f] = porFamilia.TryGetValue(f, out kf) ? kf + 1 : 1;
                        // equipamento elétrico que não foi reconhecido como QDC
                        if (CatId(x) == (long)BuiltInCategory.OST_ElectricalEquipment && !IsQDC(x))
                        { string fk = NomeFamilia(x); int fkv; eletricosFora[fk] = eletricosFora.TryGetValue(fk, out fkv) ? fkv + 1 : 1; }
                        // Elements without connectors add only to the family and equipment
                        // tallies.
                        ConnectorSet cn = GetConnectors(x);
                        if (cn == null) continue;
                        foreach (Connector self in cn)
                        {
                            bool conectado = false;
                            try { conectado = self.IsConnected; } catch { }
                            if (!conectado)
                            {
                                // ponta solta de eletroduto ou conexão: distância até o QDC mais próximo
                                if (IsConduit(x) || IsFitting(x))
                                {
                                    // One loose end is enough to take the group out of the "no
                                    // loose end" bucket, even when no QDC position exists to
                                    // measure against.
                                    temPontaSolta = true;
                                    XYZ origem = null; try { origem = self.Origin; } catch { }
                                    if (origem != null)
                                    {
                                        foreach (XYZ p in posQdcs)
                                        {
                                            // DistanceTo works in Revit internal units (feet). min
                                            // keeps the shortest distance over all loose ends of
                                            // the group and all QDCs.
                                            double d = origem.DistanceTo(p);
                                            if (d < min) min = d;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                ConnectorSet todos = null; try { todos = self.AllRefs; } catch { }
                                if (todos != null) foreach (Connector r in todos)
                                {
                                    Element viz = null; try { viz = r.Owner; } catch { }
                                    // The only neighbours tallied are ones outside the kit set
                                    // (not in porId) and not MEP systems. These are the elements
                                    // where the graph stops.
                                    if (viz == null || viz.Id == x.Id || porId.ContainsKey(viz.Id) || viz is MEPSystem) continue;
                                    string cat0 = viz.Category?.Name ?? "?";
                                    string fv = NomeFamilia(viz);
                                    // A neighbour with no family name falls back to its type name,
                                    // and then to "?".
                                    if (fv.Length == 0) { try { fv = _doc.GetElement(viz.GetTypeId())?.Name ?? ""; } catch { } }
                                    string f0 = cat0 + " · " + (fv.Length > 0 ? fv : "?");
                                    int kv; porVizinho[f0] = porVizinho.TryGetValue(f0, out kv) ? kv + 1 : 1;
                                }
                            }
                        }
                    }
                    // A group lands in the no-loose-end bucket either when it had no loose end or
                    // when there were no QDC positions, since min then stays at MaxValue.
                    if (!temPontaSolta || min == double.MaxValue) semPontaSolta++;
                    else
                    {
                        // Example: a min of 3.0 internal feet converts to 0.9144 m, which falls in
                        // the 0.5–1.5 m bucket.
                        double m = UnitUtils.ConvertFromInternalUnits(min, UnitTypeId.Meters);
                        if (m < 0.5) menos05++; else if (m < 1.5) de05a15++; else if (m < 5) de15a5++; else maisQue5++;
                    }
                }
                else
                {
                    // The group does reach a QDC in the full model, so it lost its link only
                    // because of the scope.
                    cortados += soCandidatos.Count;
                    ramais++;
                    // volta o caminho do QDC até o grupo, guardando o que está fora do escopo
                    ElementId no = alvoM;
                    // The walk follows predecessors back to a seed, whose predecessor is
                    // InvalidElementId. The 100000-step cap bounds the loop.
                    for (int g = 0; no != ElementId.InvalidElementId && g < 100000; g++)
                    {
                        // fechar is a set, so path elements shared by several cut branches are
                        // counted once in the total.
                        if (!beneficiarios.Contains(no)) fechar.Add(no);
                        ElementId ant;
                        no = prevM.TryGetValue(no, out ant) ? ant : ElementId.InvalidElementId;
                    }
                }
            }

            sb.AppendLine("   --- por que ficaram sem ligação (MODO HALL/COB) ---");
            sb.AppendLine(string.Format("   aninhados — herdam a peça do pai, INOFENSIVOS: {0}", naoUsados));
            sb.AppendLine(string.Format("   CORTADOS PELO ESCOPO — chegariam ao QDC no modelo inteiro: {0} em {1} ramal(is)", cortados, ramais));
            sb.AppendLine(string.Format("   isolados também no modelo inteiro — sem caminho até QDC nenhum: {0}", isolados));
            // Floors are listed alphabetically, while the family, neighbour and equipment lists
            // are ordered by count.
            if (porPavimento.Count > 0)
                sb.AppendLine("   por pavimento (cortados + isolados): " + string.Join(" · ", porPavimento.OrderBy(kv => kv.Key).Select(kv => kv.Key + "=" + kv.Value)));
            if (porFamilia.Count > 0)
                sb.AppendLine("   famílias dos isolados: " + string.Join(" · ", porFamilia.OrderByDescending(kv => kv.Value).Take(8).Select(kv => kv.Key + "=" + kv.Value)));

            // The section on what isolated groups touch appears only when at least one group was
            // isolated.
            if (grupos > 0)
            {
                sb.AppendLine(string.Format("   --- os {0} grupo(s) isolado(s): em que estão encostados ---", grupos));
                sb.AppendLine("   (a) vizinho FORA das categorias do kit (o grafo para nele): " + (porVizinho.Count == 0 ? "nenhum" : string.Join(" · ", porVizinho.OrderByDescending(kv => kv.Value).Take(8).Select(kv => kv.Key + "=" + kv.Value))));
                sb.AppendLine("   (b) equipamento elétrico que NÃO é reconhecido como QDC (falta 'QUADRO' no nome): " + (eletricosFora.Count == 0 ? "nenhum" : string.Join(" · ", eletricosFora.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + "=" + kv.Value))));
                sb.AppendLine("   (c) ponta de eletroduto SOLTA — distância até o QDC mais próximo: "
                    + string.Format("<0,5 m={0} · 0,5–1,5 m={1} · 1,5–5 m={2} · ", menos05, de05a15, de15a5)
                    + string.Format(">5 m={0} · grupo sem ponta solta={1}", maisQue5, semPontaSolta));
            }

            if (fechar.Count > 0)
            {
                sb.AppendLine(string.Format("   FECHAR O CAMINHO puxaria {0} elemento(s) de fora do escopo — ", fechar.Count) + "são eles que cortam os ramais:");
                // Elements to pull in are grouped by CatTipoFamiliaBandeja. The twelve largest
                // groups are shown, each with up to four example ids, and ids with no entry in
                // porId are left out.
                foreach (var grupoCat in fechar.Where(id => porId.ContainsKey(id)).Select(id => porId[id]).GroupBy(el => CatTipoFamiliaBandeja(el)).OrderByDescending(gr => gr.Count()).Take(12))
                    sb.AppendLine(string.Format("      {0,4}  {1}  (ex.: {2})", grupoCat.Count(), grupoCat.Key, string.Join(", ", grupoCat.Take(4).Select(x => x.Id.Value))));
            }
            return sb.ToString();
        }
        /// <summary>Todos os elementos das categorias do kit, SEM recortar pelo escopo — base da conferência de isolados e do fechar caminho.</summary>
        private List<Element> ColetarTodosKit()
        {
            // A category whose collector throws is skipped, so the base may leave out that
            // category's elements.
            List<Element> lista = new List<Element>();
            foreach (BuiltInCategory bic in CATEGORIAS_KIT)
            {
                // Only instances are collected; WhereElementIsNotElementType leaves element types
                // out.
                try { lista.AddRange(new FilteredElementCollector(_doc).OfCategory(bic).WhereElementIsNotElementType().ToElements()); }
                catch { }
            }
            return lista;
        }
        /// <summary>
        /// Verdadeiro quando o elemento, ou um dos pais em que está aninhado (até 6 níveis),
        /// tem um ambiente do manual em RALNETIX_Ambiente.
        /// </summary>
        private bool EhDoHall(Element e)
        {
            // The first pass checks the element itself. The six passes therefore cover the element
            // plus up to five parents.
            Element p = e;
            for (int g = 0; g < 6 && p != null; g++)
            {
                string a = string.Empty;
                // A failed read counts as an empty ambiente, and the walk moves on to the parent.
                try { a = LerValor(LookupFlex(p, PARAM_AMBIENTE_CALC)) ?? string.Empty; }
                catch { }
                if (EhAmbienteManual(a)) return true;
                // The walk stops early when the current element is not a FamilyInstance or has no
                // SuperComponent.
                p = (p as FamilyInstance)?.SuperComponent;
            }
            return false;
        }
        private List<Element> GetElementosKit()
        {
            // The scope is computed once and kept, together with the ModoEscopo value in force
            // right after the computation. Nothing in this file clears _escopoCache.
            if (_escopoCache == null) { _escopoCache = CalcularEscopoKit(); _modoEscopoCache = ModoEscopo; }
            // ModoEscopo is reset to the cached mode on every call, so it keeps matching the
            // cached scope even if it was changed in between.
            ModoEscopo = _modoEscopoCache;
            // A copy is returned, so callers can change their list without altering the cache.
            return new List<Element>(_escopoCache);
        }
    }
}
