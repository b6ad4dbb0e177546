/*
 * Reads a panel's circuits and conduits from the Revit model and writes results back into it. Ler
 * gives the panel layout L and a transform tf into the drawing system. The marking pass writes
 * each plan circuit number into its breaker's Mark parameter. The conduit pass collects conduits
 * around the panel box and keeps those that cross its top or bottom wall. For each one it computes
 * the entry point in layout units, then tags it with circuits or metering from texts found by
 * walking the connected conduits and fittings, and appends a report to a shared StringBuilder. The
 * colour pass creates or updates one view filter per conductor colour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace DalreTor.Services
{
    /// <summary>Leitura da parte de fiação/circuitos direto do modelo.</summary>
    public static partial class FiacaoRevit
    {
        /// <summary>
        /// Marca, direto no parâmetro "Marca" de cada disjuntor do quadro, o número do
        /// circuito do plano. Devolve o resumo.
        /// </summary>
        public static string MarcarCircuitos(Document doc, FamilyInstance quadro, Plano plano)
        {
            // With no plan there is nothing to mark, so the model is left untouched and the
            // summary is empty.
            if (plano == null) return "";
            Transform tf;
            // The plan is passed to Ler so that components carry their positions; the transform is
            // not used here.
            var L = Ler(doc, quadro, plano, new List<string>(), out tf);
            int mud = 0, certo = 0, limpo = 0;
            var eh = new List<string>();
            // Only breakers and moulded-case breakers are marked, and the main breaker is skipped
            // by its position label.
            foreach (var c in L.Componentes.Where(c => c.Tipo == TipoPeca.Disjuntor || c.Tipo == TipoPeca.CaixaMoldada))
            {
                if (c.Posicao == "Disjuntor Geral") continue;
                var e = doc.GetElement(new ElementId(c.Id));
                var p = e?.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                // A missing or read-only Mark counts as an error, not as marked or correct.
                if (p == null || p.IsReadOnly) { eh.Add(c.Posicao + ": marca só de leitura"); continue; }
                var atual = p.AsString() ?? "";
                try
                {
                    Circuito circ;
                    // The plan's circuits are keyed by the component's position label.
                    if (plano.Circuitos.TryGetValue(c.Posicao, out circ) && circ != null)
                    {
                        // "07" grava como "C07"
                        int n; string num = int.TryParse(circ.Numero, out n) ? "C" + n.ToString("00") : circ.Numero;
                        // A Mark that already matches is counted as correct and is not set again.
                        if (atual == num) { certo++; continue; }
                        p.Set(num); mud++;
                    }
                    else if (Regex.IsMatch(atual, @"^C\d+$"))
                    {
                        // Only marks shaped like C followed by digits are cleared, so any other
                        // text typed into Mark is kept.
                        p.Set(""); limpo++;          // disjuntor que ficou sem circuito apaga o antigo
                    }
                }
                catch (Exception ex) { eh.Add(c.Posicao + ": " + ex.Message); }
            }
            // The clean count appears only when above zero; the error count is the total, but at
            // most four messages are listed.
            return string.Format("marca do circuito: {0} disjuntor(es) marcado(s), {1} já certo(s)", mud, certo)
                + (limpo > 0 ? string.Format(", {0} limpo(s)", limpo) : "")
                + (eh.Count > 0 ? string.Format(" · {0} erro(s): {1}", eh.Count, string.Join("; ", eh.Take(4))) : "");
        }

        /// <summary>Por onde cada eletroduto entra no quadro (pela parede de cima ou de baixo),
        /// a boca já no sistema do desenho, com o diâmetro e os textos ligados ao circuito.
        /// Circuitos/medição vêm dos comentários e parâmetros da própria linha.</summary>
        public static List<Boca> Bocas(Document doc, FamilyInstance quadro, Transform tf,
            LayoutQuadro L, IList<Circuito> circuitos, StringBuilder rel)
        {
            // Conduit end points are in model coordinates, so the inverse transform brings them
            // into the layout system used by L.
            Transform inv = tf.Inverse;
            var bocas = new List<Boca>();
            var bb = quadro.get_BoundingBox(null);
            // Without a bounding box no conduit can be found, and nothing is written to the
            // report.
            if (bb == null) return bocas;
            double folga = 400 / MM_PE;   // 400 mm em pés — alcance da busca ao redor da caixa
            // The box is enlarged on every side so that conduits ending just outside the panel are
            // still collected.
            var caixa = new Outline(bb.Min - new XYZ(folga, folga, folga), bb.Max + new XYZ(folga, folga, folga));
            // The schema may be missing; it is passed as is to Ignorar.
            Schema sch = Schema.Lookup(ESQUEMA);
            // With no circuit list (as in DescreverEletrodutos) the set is empty, so only metering
            // can be identified.
            // Keyed by the number without its leading zeros ("02" and "2" are circuit 2), valued by
            // the circuit's own Numero.
            var idsCirc = (circuitos ?? new List<Circuito>()).Select(c => c.Numero).Where(n => !string.IsNullOrEmpty(n))
                .GroupBy(n => n.TrimStart('0'), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // Only conduits are candidates here; fittings are reached later through the connector
            // walk.
            foreach (Conduit cd in new FilteredElementCollector(doc).OfClass(typeof(Conduit))
                .WherePasses(new BoundingBoxIntersectsFilter(caixa)).Cast<Conduit>())
            {
                if (Ignorar(doc, sch, cd)) continue;
                var curva = (cd.Location as LocationCurve)?.Curve;
                if (curva == null) continue;
                // After Mm, both ends are in the same units as L, so the 5 and 40 tolerances below
                // compare directly with the box walls.
                var pA = Mm(inv.OfPoint(curva.GetEndPoint(0)));
                var pB = Mm(inv.OfPoint(curva.GetEndPoint(1)));
                // With a top wall at Z 800, a conduit from 780 to 900 enters from the top; one
                // from 900 to 1200 stays above 840 and is rejected. A conduit spanning the whole
                // box satisfies both tests, and the top wins in the choices below.
                bool porCima = Math.Max(pA.Z, pB.Z) > L.Max.Z + 5 && Math.Min(pA.Z, pB.Z) <= L.Max.Z + 40;
                bool porBaixo = Math.Min(pA.Z, pB.Z) < L.Min.Z - 5 && Math.Max(pA.Z, pB.Z) >= L.Min.Z - 40;
                if (!porCima && !porBaixo) continue;                 // cabo passante, não entra no quadro
                double zLado = porCima ? L.Max.Z : L.Min.Z;
                // ponta que entra no quadro e a de fora da caixa
                var dentro = porCima ? (pA.Z < pB.Z ? pA : pB) : (pA.Z > pB.Z ? pA : pB);
                var fora = porCima ? (pA.Z < pB.Z ? pB : pA) : (pA.Z > pB.Z ? pB : pA);
                var boca = dentro;
                // When the segment crosses the wall plane, the mouth is interpolated there. For
                // example, inner Z 780, outer Z 880 and wall 800 give k = 20/100 = 0.2. Otherwise
                // the inner end is used as is.
                if (Math.Abs(fora.Z - dentro.Z) > 1e-6 && (dentro.Z - zLado) * (fora.Z - zLado) <= 0)
                {                                                    // a reta atravessa o nível da parede: corta ali
                    double k = (zLado - dentro.Z) / (fora.Z - dentro.Z);
                    boca = new P3(dentro.X + (fora.X - dentro.X) * k, dentro.Y + (fora.Y - dentro.Y) * k, zLado);
                }
                // Mouths more than 5 outside the box in X or Y are treated as not entering the
                // panel.
                if (boca.X < L.Min.X - 5 || boca.X > L.Max.X + 5 || boca.Y < L.Min.Y - 5 || boca.Y > L.Max.Y + 5) continue;
                // The inner diameter is tried first; if it is absent, zero or fails, 85% of the
                // outer diameter is used; Tentar falls back to 0.
                double di = Tentar(() => { var pd = cd.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                    return pd == null ? 0.0 : pd.AsDouble() * MM_PE; }, 0.0);
                if (di <= 0) di = Tentar(() => { var pd = cd.get_Parameter(BuiltInParameter.RBS_CONDUIT_OUTER_DIAM_PARAM);
                    return pd == null ? 0.0 : pd.AsDouble() * MM_PE * 0.85; }, 0.0);  // diâmetro externo descontado do conduíte
                // The radius is half the diameter less 2, but never below 6: 25 gives 10.5 and 10
                // gives 6.
                var bo = new Boca { Nome = "eletroduto " + cd.Id.Value, Cima = porCima,
                    Centro = new P3(boca.X, boca.Y, zLado), Raio = Math.Max(6, di / 2 - 2) };

                // Tudo que a instalação escreveu nesta linha: comentário do eletroduto e de qualquer
                // eletroduto/conexão ligado a ele.
                var textos = new List<(string De, string Txt, long Id)>();
                // Seeding the visited set with the panel's id keeps the walk from passing through
                // the panel into other lines.
                var viz = new HashSet<long> { quadro.Id.Value };
                var fila = new Queue<Element>();
                fila.Enqueue(cd); viz.Add(cd.Id.Value);
                // Breadth-first walk that stops once 60 ids have been seen; ids are counted when
                // queued, not when read.
                while (fila.Count > 0 && viz.Count < 60)
                {
                    var el = fila.Dequeue();
                    foreach (Parameter p in el.Parameters)
                    {
                        string n = Tentar(() => p.Definition == null ? null : p.Definition.Name, "") ?? "";
                        string nn = Montador.Norm(n);
                        // The instance comment is matched by its built-in id; other parameters
                        // only when their normalised name contains CIRCUIT, FIAC or SISTEMA.
                        bool coment = p.Id.Value == (long)BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS;
                        if (!coment && nn.IndexOf("CIRCUIT", StringComparison.Ordinal) < 0
                            && nn.IndexOf("FIAC", StringComparison.Ordinal) < 0
                            && nn.IndexOf("SISTEMA", StringComparison.Ordinal) < 0) continue;
                        // String parameters are read raw, others through their display value;
                        // blank values are dropped, and each text keeps the id of the element it
                        // came from.
                        string v = Tentar(() => p.StorageType == StorageType.String ? p.AsString() : p.AsValueString(), "") ?? "";
                        if (v.Trim().Length > 0) textos.Add((coment ? "Comentários" : n, v.Trim(), el.Id.Value));
                    }
                    // segue pelos eletrodutos e conexões ligados a este
                    foreach (var viz2 in Vizinhos(el))
                        if (viz.Add(viz2.Id.Value) && !Ignorar(doc, sch, viz2) && (viz2 is Conduit || viz2.Category?.Id.Value == (long)BuiltInCategory.OST_ConduitFitting))
                            fila.Enqueue(viz2);
                }
                // Each text is tried in turn for metering, then numbers, then a whole circuit
                // name, then part of a name.
                foreach (var t in textos)
                {
                    string txt = t.Txt; string tn = Montador.Norm(txt); string pn = Montador.Norm(t.De);
                    // The count before this text shows later whether this text added any circuit.
                    int anteriores = bo.Circuitos.Count;
                    // Priority 0 goes to the comment and 1 to other parameters, and is passed to
                    // Marcar and MarcarMedicao.
                    bool comentario = t.De == "Comentários";   // a prioridade alta é do comentário da linha
                    string pr = comentario ? "comentário" : "circuito";
                    // Any text containing MEDI marks metering and is not searched for circuits.
                    if (tn.Contains("MEDI")) { bo.MarcarMedicao(comentario ? 0 : 1); bo.Origem += t.De + " '" + txt + "' (id " + t.Id + ") → medição [" + pr + "]; "; continue; }
                    // Numbers are read when the parameter name says CIRCUIT, when the text
                    // contains CIRC, or when it holds only digits, spaces, C, #, E and separators.
                    // Each run of digits loses its leading zeros before lookup, so "C02,C04" tries
                    // "2" and "4". Only runs that match a known circuit are marked.
                    if (pn.IndexOf("CIRCUIT", StringComparison.Ordinal) >= 0 || tn.IndexOf("CIRC", StringComparison.Ordinal) >= 0
                        || Regex.IsMatch(tn, @"^[\sC#\d,;/\-E]+$"))   // "14", "002", "C09", "C02,C04", "1-3"
                        foreach (Match mm in Regex.Matches(tn, @"\d+"))
                            if (idsCirc.TryGetValue(mm.Value.TrimStart('0'), out string num) && bo.Marcar(num, comentario ? 0 : 1))
                                bo.Origem += t.De + " '" + txt + "' (id " + t.Id + ") → circ " + num + " [" + pr + "]; ";
                    // A circuit name of four or more normalised characters found inside the text
                    // marks that circuit; shorter names are ignored.
                    bool peloNome = false;
                    foreach (Circuito cc in (circuitos ?? new List<Circuito>()))
                    {
                        string nome = Montador.Norm(cc.Nome);
                        if (nome.Length >= 4 && tn.Contains(nome))
                        {
                            peloNome = true;
                            if (bo.Marcar(cc.Numero, comentario ? 0 : 1))
                                bo.Origem += t.De + " '" + txt + "' (id " + t.Id + ") → circ " + cc.Numero + " pelo nome [" + pr + "]; ";
                        }
                    }
                    // nenhum nome achado no texto: o texto pode ser parte do nome do circuito
                    if (!peloNome && bo.Circuitos.Count == anteriores && tn.Length >= 5 && !Regex.IsMatch(tn, @"^[\d\s,;/\-]+$"))
                        foreach (Circuito cc in (circuitos ?? new List<Circuito>()))
                        {
                            // The reverse test, where the text is a piece of a circuit's name,
                            // runs only if this text matched nothing else, has at least 5
                            // characters and is not only digits and separators. It can mark
                            // several circuits.
                            if (Montador.Norm(cc.Nome).Contains(tn) && bo.Marcar(cc.Numero, comentario ? 0 : 1))
                                bo.Origem += t.De + " '" + txt + "' (id " + t.Id + ") → circ " + cc.Numero + " pelo nome [" + pr + "]; ";
                        }
                }
                // Every conduit that passes the geometric tests is kept, even when nothing
                // identifies it.
                bocas.Add(bo);
                // The report line lists metering and each circuit with its abbreviated priority,
                // or SEM IDENTIFICAÇÃO when there is neither.
                rel.AppendLine(string.Format("    {0} · {1} · boca X {2:0} Y {3:0} · Ø interno {4:0.#} mm · ",
                    bo.Nome, porCima ? "por CIMA" : "por BAIXO", bo.Centro.X, bo.Centro.Y, di)
                    + (bo.Medicao ? "MEDIÇÃO (" + Abreviacao(bo.MedicaoPrioridade) + ")" : "")
                    + (bo.Circuitos.Count > 0 ? (bo.Medicao ? " + " : "") + "circuitos " + string.Join(", ", bo.Prioridade.Select(kv => kv.Key + " (" + Abreviacao(kv.Value) + ")")) : (bo.Medicao ? "" : "SEM IDENTIFICAÇÃO")));
                if (bo.Origem.Length > 0)
                    rel.AppendLine("      identificado por: " + bo.Origem.TrimEnd(' ', ';'));
                // The texts list is de-duplicated and capped at 12 entries.
                rel.AppendLine("      textos da linha: " + (textos.Count == 0 ? "nenhum (sem comentário nem parâmetro de circuito/fiação)"
                    : string.Join(" | ", textos.Select(x => x.De + "='" + x.Txt + "' (id " + x.Id + ")").Distinct().Take(12))));
                // A full dump of the conduit's own parameters follows, to help with lines that
                // could not be identified.
                rel.AppendLine("      parâmetros do eletroduto: " + Parametros(cd));
            }
            return bocas;
        }

        /// <summary>Tudo que é ligado ao elemento: por conector, e também a curva/família do outro lado
        /// (uma família pode estar no meio da rota, não no fim).</summary>
        static IEnumerable<Element> Vizinhos(Element e)
        {
            // Connectors come from an MEPCurve or from a family instance's MEP model. Other
            // elements, or any exception, yield nothing.
            ConnectorSet cs = null;
            try
            {
                var mc = e as MEPCurve;
                cs = mc != null ? mc.ConnectorManager?.Connectors
                    : (e as FamilyInstance)?.MEPModel?.ConnectorManager?.Connectors;
            }
            catch { }
            if (cs == null) yield break;
            // Every element on the other side of a connected connector is returned except the
            // element itself. The same owner may come back more than once, and the caller's
            // visited set removes repeats.
            foreach (Connector c in cs)
                if (Tentar(() => c.IsConnected, false))
                    foreach (Connector o in c.AllRefs)
                        if (o.Owner != null && o.Owner.Id != e.Id)
                            yield return o.Owner;
        }

        /// <summary>Todos os parâmetros da peça, no formato Nome=Valor (comentários, circuitos, fiação, etc.).</summary>
        static string Parametros(Element e)
        {
            // Parameters that throw while being read are skipped one at a time, so a single bad
            // one does not stop the listing.
            var partes = new List<string>();
            foreach (Parameter p in e.Parameters)
                try
                {
                    string nome = p.Definition == null ? "" : p.Definition.Name;
                    string vl = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                    // Unnamed parameters and blank values are left out, and line breaks are
                    // flattened so each entry stays on one line.
                    if (nome.Length == 0 || string.IsNullOrWhiteSpace(vl)) continue;
                    partes.Add(nome + "=" + vl.Replace("\r", " ").Replace("\n", " "));
                }
                catch { }
            // Entries are sorted case-insensitively and cut at 45; with 50 entries the tail reads
            // "… +5".
            partes.Sort(StringComparer.OrdinalIgnoreCase);
            return string.Join(" · ", partes.Take(45)) + (partes.Count > 45 ? " · … +" + (partes.Count - 45) : "");
        }

        /// <summary>Resumo das bocas para a caixa de avisos (um por linha, bem legível).</summary>
        public static string DescreverEletrodutos(Document doc, FamilyInstance quadro)
        {
            Transform tf;
            // Ler is called without a plan, only to get the layout and the transform.
            var L = Ler(doc, quadro, null, new List<string>(), out tf);
            var sr = new StringBuilder();
            // The report is built separately and placed after a header with the box's inner X and
            // Z ranges.
            var bocas = Bocas(doc, quadro, tf, L, null, sr);
            return "  " + bocas.Count + " eletroduto(s) entrando no quadro (caixa por dentro: X "
                + L.Min.X.ToString("0") + "…" + L.Max.X.ToString("0") + " · Z "
                + L.Min.Z.ToString("0") + "…" + L.Max.Z.ToString("0") + ")\r\n" + sr.ToString().TrimEnd();
        }

        /// <summary>
        /// Pinta os eletrodutos do quadro pela cor do condutor: um filtro por cor, pelo nome
        /// do tipo do eletroduto, na vista ou no modelo de vista que governa os filtros dela.
        /// </summary>
        static string Colorir(Document doc, View vista, Dictionary<string, ConduitType> tipos, Dictionary<string, FamilyInstance> curvaDaCor)
        {
            // Templates and views that refuse overrides are left untouched, and only the message
            // is returned.
            if (vista == null || vista.IsTemplate || !vista.AreGraphicsOverridesAllowed()) return "cores: a vista ativa não aceita filtros";
            var v = vista;                                  // o modelo de vista é que manda na vista
            if (vista.ViewTemplateId != ElementId.InvalidElementId)
            {
                var mv = doc.GetElement(vista.ViewTemplateId) as View;
                // When the template controls the view's filters, the filters and overrides go on
                // the template, because the view cannot change them.
                if (mv != null && !mv.GetNonControlledTemplateParameterIds().Contains(new ElementId(BuiltInParameter.VIS_GRAPHICS_FILTERS))) v = mv;
            }
            // The first solid fill pattern found colours the surfaces; if there is none, only the
            // line colour is set.
            var tira = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                .FirstOrDefault(f => Tentar(() => f.GetFillPattern().IsSolidFill, false));   // preenchimento sólido, a faixa da cor
            var cats = new List<ElementId> { new ElementId(BuiltInCategory.OST_Conduit), new ElementId(BuiltInCategory.OST_ConduitFitting) };  // eletrodutos e suas conexões
            // Existing filters are read once and reused by name, so a second run updates them
            // instead of creating duplicates.
            var filtrosAntigos = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>().ToList();
            var feitos = new List<string>();
            foreach (var cor in CORES)
            {
                // Only colours that have a conduit type are filtered.
                if (!tipos.ContainsKey(cor)) continue;
                string nome = "RALNETIX - Fio " + cor;
                // The rule selects elements whose type name contains "ondutor " followed by the
                // colour.
                var regra = new ElementParameterFilter(ParameterFilterRuleFactory.CreateContainsRule(new ElementId(BuiltInParameter.SYMBOL_NAME_PARAM), "ondutor " + cor));
                var pf = filtrosAntigos.FirstOrDefault(f => f.Name == nome);
                try { if (pf == null) pf = ParameterFilterElement.Create(doc, nome, cats, regra);
                      else { pf.SetCategories(cats); pf.SetElementFilter(regra); } }
                catch { var so = new List<ElementId> { new ElementId(BuiltInCategory.OST_Conduit) };
                      if (pf == null) pf = ParameterFilterElement.Create(doc, nome, so, regra);
                      else { pf.SetCategories(so); pf.SetElementFilter(regra); } }
                // The filter is added to the view only once.
                if (!v.GetFilters().Contains(pf.Id)) v.AddFilter(pf.Id);
                // The default colour comes from PADRAO, and the first valid material colour of
                // that colour's fitting replaces it.
                Color cp = PADRAO[cor];
                FamilyInstance curva;
                if (curvaDaCor.TryGetValue(cor, out curva))
                    foreach (var mid in curva.GetMaterialIds(false))
                    {
                        var m = doc.GetElement(mid) as Material;
                        if (m != null && m.Color != null && m.Color.IsValid) { cp = m.Color; break; }
                    }
                var og = new OverrideGraphicSettings();
                if (tira != null) { og.SetSurfaceForegroundPatternId(tira.Id); og.SetSurfaceForegroundPatternColor(cp); og.SetSurfaceForegroundPatternVisible(true); }
                og.SetProjectionLineColor(cor == "Branco" ? new Color(150, 150, 150) : cp);   // branco puro some nas vistas claras
                v.SetFilterOverrides(pf.Id, og);
                // Visibility is forced on, so the filter shows the elements it colours.
                v.SetFilterVisibility(pf.Id, true);
                feitos.Add(cor);
            }
            // The message says whether the view or its template was changed and lists the colours
            // applied.
            return feitos.Count == 0 ? "cores: nenhum filtro aplicado"
                : "cores: filtros 'RALNETIX - Fio …' (" + string.Join(", ", feitos) + ") na " + (v == vista ? "vista" : "modelo de vista") + " '" + v.Name + "'";
        }

    }
}
