using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace DalreTor.Services
{
    /// <summary>
    /// Geração das anotações: coloca a família ZENMEVEX_ELE_TAG_FIAÇÃO_2021 ao lado dos eletrodutos,
    /// uma vez por leg (trecho entre dois pontos de derivação).
    /// </summary>
    public static class Anotador
    {
        public const string FAMILIA = "ZENMEVEX_ELE_TAG_FIAÇÃO_2021";

        static readonly System.Guid ESQUEMA = new System.Guid("8f2c6a1e-4b7d-4e2a-9c51-3a6d0f7b2e91");

        /// <summary>
        /// Diagnóstico da última geração: elemento → fiação gravada no símbolo.
        /// </summary>
        public static readonly List<(ElementId Id, Fios Fio)> Criados = new List<(ElementId, Fios)>();

        /// <summary>Esquema da marca: os gerados carregam o nome do eletroduto de cada um — o apagar na próxima geração mexe só nos dele.</summary>
        static Schema Esquema()
        {
            var s = Schema.Lookup(ESQUEMA);
            if (s != null) return s;
            var b = new SchemaBuilder(ESQUEMA);
            b.SetSchemaName("RalnetixFiacao");
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.AddSimpleField("Eletroduto", typeof(string));
            return b.Finish();
        }

        internal static void Marcar(Element e, string eletroduto)
        {
            var ent = new Entity(Esquema());
            ent.Set("Eletroduto", eletroduto);
            e.SetEntity(ent);
        }

        /// <summary>Apaga o que uma geração anterior deixou NESTA vista: o que o filtro da marca acha + o que a varredura da vista acha com o esquema válido (pega o que não pode receber filtro de esquema).</summary>
        internal static int ApagarAnteriores(Document doc, View vista, StringBuilder sb,
            HashSet<string> somente = null)
        {
            var ids = new HashSet<ElementId>();
            int pelaMarca = 0;
            try
            {
                foreach (var id in new FilteredElementCollector(doc, vista.Id)
                             .WherePasses(new ExtensibleStorageFilter(ESQUEMA)).ToElementIds())
                    ids.Add(id);
                pelaMarca = ids.Count;
            }
            catch (System.Exception ex) { sb.AppendLine("  (filtro da marca falhou: " + ex.Message + ")"); }
            var sch = Schema.Lookup(ESQUEMA);
            int pelaVarredura = 0;
            if (sch != null)
            {
                foreach (var e in new FilteredElementCollector(doc).OwnedByView(vista.Id))
                {
                    try
                    {
                        // The scan catches elements that carry the schema but that the storage
                        // filter may not return; a failing GetEntity on one element is skipped so
                        // the rest are still checked.
                        if (e.GetEntity(sch).IsValid()) { pelaVarredura++; ids.Add(e.Id); }
                    }
                    catch { }
                }
                if (somente != null)
                    ids = new HashSet<ElementId>(ids.Where(id =>
                    {
                        // With a conduit filter, only entries whose stored conduit name is in the
                        // set are kept; elements lacking the field or no longer retrievable are
                        // dropped rather than deleted.
                        try { return somente.Contains(doc.GetElement(id).GetEntity(sch).Get<string>("Eletroduto") ?? ""); }
                        catch { return false; }
                    }));
            }
            // Delete is called only with a non-empty list.
            if (ids.Count > 0) doc.Delete(ids.ToList());
            sb.AppendLine($"  [geração anterior nesta vista: {pelaMarca} achado(s) pelo filtro da marca, {pelaVarredura} na varredura da vista, {ids.Count} apagado(s)" + (somente != null ? " — só dos eletrodutos selecionados" : "") + "]");
            return ids.Count;
        }

        /// <summary>Caixas (na tela, em pontos) do que já está desenhado na vista que a anotação não deve cobrir: outras tags, textos e símbolos.</summary>
        internal static List<(double x0, double y0, double x1, double y1)> Ocupados(Document doc, View vista, double k, Tela tela)
        {
            var caixas = new List<(double x0, double y0, double x1, double y1)>();
            var elementos = new List<Element>();
            try { elementos.AddRange(new FilteredElementCollector(doc, vista.Id).OfClass(typeof(IndependentTag))); } catch { }
            try { elementos.AddRange(new FilteredElementCollector(doc, vista.Id).OfClass(typeof(TextNote))); } catch { }
            try { elementos.AddRange(new FilteredElementCollector(doc, vista.Id)
                .OfCategory(BuiltInCategory.OST_GenericAnnotation).WhereElementIsNotElementType()); } catch { }
            foreach (var e in elementos)
            {
                try
                {
                    var bb = e.get_BoundingBox(vista);
                    if (bb == null) continue;
                    var c = tela.Caixa(bb);
                    // acima de 40 pontos na tela conta só uma caixa pequena em volta da cabeça da tag (ou do ponto do elemento)
                    if (c.Item3 - c.Item1 > 40 * k || c.Item4 - c.Item2 > 40 * k)
                    {
                        var h = tela.P2(e is IndependentTag itag ? itag.TagHeadPosition : ((e.Location as LocationPoint)?.Point ?? (bb.Min + bb.Max) / 2));
                        c = (h.X - 6 * k, h.Y - 6 * k, h.X + 6 * k, h.Y + 6 * k);
                    }
                    caixas.Add(c);
                }
                catch { }
            }
            return caixas;
        }

        /// <summary>Eletrodutos da vista, agrupados pelas curvas que compartilham (cada grupo = um leg).</summary>
        internal static List<IGrouping<string, KeyValuePair<long, List<Fios>>>> Grupos(
            Fonte fonte, Dictionary<long, int> trechos, HashSet<long> somente, List<string> avisos)
        {
            var fios = fonte.Fios; var visiveis = fonte.Visiveis;
            if (somente == null)
                return fios.Where(kv => visiveis.Contains(kv.Key) && trechos.ContainsKey(kv.Key))
                    .GroupBy(kv => trechos[kv.Key] + "#" + string.Join(";", kv.Value.Select(f => f.Chave))).ToList();
            foreach (var id in somente)
            {
                if (!visiveis.Contains(id)) avisos.Add("eletroduto " + fonte.Chave(id) + " (" + fonte.Nome + "): selecionado, mas não aparece nesta vista");
                else if (!fios.ContainsKey(id)) avisos.Add("eletroduto " + fonte.Chave(id) + " (" + fonte.Nome + "): selecionado, mas nenhum circuito passa por ele (sem fiação)");
            }
            return fios.Where(kv => somente.Contains(kv.Key) && visiveis.Contains(kv.Key))
                .GroupBy(kv => "e" + kv.Key).ToList();
        }

        /// <summary>Segmentos na tela (em pontos) de todos os eletrodutos da fonte que aparecem na vista — pra anotação não cair em cima de eletroduto nenhum.</summary>
        internal static List<(XYZ a, XYZ b)> Segmentos(Fonte fonte, Tela tela)
        {
            var segs = new List<(XYZ, XYZ)>();
            foreach (var id in fonte.Visiveis)
            {
                try
                {
                    Element el;
                    var e = fonte.Rede.Nos.TryGetValue(id, out el) ? el : fonte.Doc.GetElement(new ElementId(id));
                    var c = (e?.Location as LocationCurve)?.Curve;
                    if (c == null) continue;
                    var a = tela.P2(fonte.T.OfPoint(c.GetEndPoint(0)));
                    var b = tela.P2(fonte.T.OfPoint(c.GetEndPoint(1)));
                    // Zero-length segments on screen, such as conduits running along the view
                    // direction, are left out of the crossing test.
                    if (a.DistanceTo(b) <= 1e-6) continue;
                    segs.Add((a, b));
                }
                catch { }
            }
            return segs;
        }

        /// <summary>A linha onde a anotação conta: o eletroduto do grupo mais comprido na tela.</summary>
        internal static (long id, XYZ a, XYZ b) Escolher(Fonte fonte, IEnumerable<long> ids, Tela tela)
        {
            (long, XYZ, XYZ) melhor = (0, null, null);
            double melhorComp = -1;
            foreach (var id in ids)
            {
                Element el;
                if (!fonte.Rede.Nos.TryGetValue(id, out el)) continue;
                var c = el as Conduit;
                if (c == null) continue;
                var cv = (c.Location as LocationCurve)?.Curve;
                if (cv == null) continue;
                var a = tela.P2(fonte.T.OfPoint(cv.GetEndPoint(0)));
                var b = tela.P2(fonte.T.OfPoint(cv.GetEndPoint(1)));
                double comp = a.DistanceTo(b);
                // Strictly greater, so among equal lengths the first conduit wins; if none
                // qualifies the id stays 0 and a is null, which the caller checks.
                if (comp > melhorComp) { melhorComp = comp; melhor = (id, a, b); }
            }
            return melhor;
        }

        /// <summary>Procura onde a anotação cabe ao lado da linha sem cobrir o que já está desenhado: m = ponto na linha, fim = ponto da anotação, caixa = o que os textos ocupam.</summary>
        internal static void Lugar(XYZ p0, XYZ p1, bool horizontal, double total,
            double acima, double abaixo,           // alturas dos textos acima e abaixo do ponto da anotação
            double offAcima, double offAbaixo,     // afastamento da linha, acima e abaixo
            double k, List<(double x0, double y0, double x1, double y1)> ocupados, List<(XYZ a, XYZ b)> segmentos,
            out XYZ m, out XYZ fim, out (double x0, double y0, double x1, double y1) caixa)
        {
            m = (p0 + p1) / 2;
            // Search order: 4 offsets from the line (0, 7, 14, 21 mm), each above then below (or
            // left then right), each at 5 positions along the leg; the first free box wins.
            foreach (var step in new[] { 0, 1, 2, 3 })                     // cada passo afasta mais da linha
                foreach (var sinal in new[] { 1, -1 })
                    foreach (var prop in new[] { 0.5, 0.35, 0.65, 0.25, 0.75 })   // de preferência no meio do leg; senão mais pra uma das pontas
                    {
                        var meio = p0 + (p1 - p0) * prop;
                        double recuo = step * 7 * k;
                        XYZ pos;
                        if (horizontal)
                            pos = sinal > 0 ? new XYZ(meio.X - 3 * k, meio.Y + offAcima + recuo, 0)
                                            : new XYZ(meio.X - 3 * k, meio.Y - offAbaixo - recuo, 0);
                        else                                               // vertical: o texto ao lado do eletroduto
                            pos = sinal > 0 ? new XYZ(meio.X - 5 * k - recuo, meio.Y + 3 * k, 0)       // à esquerda do eletroduto
                                            : new XYZ(meio.X + 5 * k + total + recuo, meio.Y + 3 * k, 0); // à direita, contando o texto até o fim
                        // The box spans the full label width to the left of pos plus 1 mm on each
                        // side, so pos is the right end of the label.
                        var cx = (pos.X - total - 1 * k, pos.Y - abaixo, pos.X + 1 * k, pos.Y + acima);
                        // Open-interval overlap test: boxes that only touch at an edge are not
                        // treated as overlapping.
                        if (ocupados.Any(o => cx.Item1 < o.x1 && o.x0 < cx.Item3 && cx.Item2 < o.y1 && o.y0 < cx.Item4)) continue;
                        if (segmentos.Any(sg => CruzaCaixa(sg.a, sg.b, cx.Item1, cx.Item2, cx.Item3, cx.Item4))) continue;
                        m = meio; fim = pos; caixa = cx;
                        return;
                    }
            // nenhum lugar livre: fica junto do meio da linha
            fim = horizontal ? new XYZ(m.X - 3 * k, m.Y + offAcima, 0) : new XYZ(m.X - 5 * k, m.Y + 3 * k, 0);
            caixa = (fim.X - total - 1 * k, fim.Y - abaixo, fim.X + 1 * k, fim.Y + acima);
        }

        /// <summary>Copia o que a fiação tem pros parâmetros de anotação da tag.</summary>
        public static void Preencher(Element inst, Fios f)
        {
            Por(inst, "Circuito (Fiação)", f.Circuito);
            Por(inst, "Comando (Fiação)", string.Join(",", f.Comandos));
            Por(inst, "Quantidade De Fases (Fiação)", f.Fases);
            Por(inst, "Com Neutro (Fiação)", f.Neutro ? 1 : 0);
            Por(inst, "Quantidade De Retornos (Fiação)", f.Retornos);
            Por(inst, "Com Terra (Fiação)", f.Terra ? 1 : 0);
            Por(inst, "Bitola Fase/Neutro (Fiação)", f.BitolaFN);
            Por(inst, "Bitola Terra (Fiação)", f.BitolaT);
            Por(inst, "Bitola Fase/Neutro Visível (Fiação)", 1);
            // The earth size is shown only when there is an earth and its size differs from the
            // phase/neutral size.
            Por(inst, "Bitola Terra Visível (Fiação)", (f.Terra && f.BitolaT != f.BitolaFN) ? 1 : 0);
        }

        /// <summary>O que falta pro símbolo ficar como a fiação manda: compara os parâmetros lidos do símbolo com a fiação esperada.</summary>
        public static string Diferenca(Element inst, Fios f)
        {
            var diferentes = new List<string>();
            void C(string nome, string esperado)
            {
                var p = inst.LookupParameter(nome);
                var lido = p == null ? "(sem)" : Ler(p);
                // Values are compared as text, so an integer parameter read as "3" matches Fases
                // 3, while a missing parameter shows as "(sem)".
                if (lido != esperado) diferentes.Add(nome.Replace(" (Fiação)", "") + "=" + lido + " (esperado " + esperado + ")");
            }
            C("Quantidade De Fases (Fiação)", f.Fases.ToString());
            C("Com Neutro (Fiação)", f.Neutro ? "1" : "0");
            C("Quantidade De Retornos (Fiação)", f.Retornos.ToString());
            C("Com Terra (Fiação)", f.Terra ? "1" : "0");
            C("Bitola Fase/Neutro (Fiação)", f.BitolaFN);
            return string.Join(", ", diferentes);
        }

        /// <summary>Uma geração nova substitui a anterior: apaga o que a geração anterior deixou na vista e desenha os símbolos de novo.</summary>
        public static string Gerar(Document doc, View vista, List<Fonte> fontes,
            HashSet<string> somente, out int simbolos)
        {
            simbolos = 0;
            Criados.Clear();
            var sb = new StringBuilder();
            var sim = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>().FirstOrDefault(s => { try { return s.Family.Name == FAMILIA; } catch { return false; } });
            if (sim == null) return "✘ A família de anotação '" + FAMILIA + "' não está carregada neste arquivo.";
            // Deletion runs before the new labels are placed, so the occupied boxes gathered later
            // no longer include the labels of the earlier run.
            int apagados = ApagarAnteriores(doc, vista, sb, somente);
            // An inactive symbol cannot be placed; it is activated and the document regenerated
            // before the first NewFamilyInstance.
            if (!sim.IsActive) { sim.Activate(); doc.Regenerate(); }
            GarantirSetaDaChamada(doc, sim, sb);
            FilledRegionType setas = null;
            int porChamada = 0, porLinha = 0, grupos = 0;
            string motivo = null;
            var tela = new Tela(vista);
            // One foot is 304.8 mm, so k converts paper millimetres into model feet at this view
            // scale; every spacing below is written in paper mm times k.
            double k = vista.Scale / 304.8;   // mm no papel → pés no modelo
            var avisos = new List<string>();
            int emPe = 0;
            var ocupados = Ocupados(doc, vista, k, tela);           // tags, textos e símbolos que já estão na vista
            var segs = fontes.SelectMany(f => Segmentos(f, tela)).ToList();
            // Starts true and is cleared after the first symbol, across all sources and groups.
            bool registrarPrimeiro = true;                          // só o primeiro símbolo é rastreado e relido
            foreach (var fonte in fontes)
            {
                var s0 = fonte.DaSelecao(somente);
                // An empty selection set for this source means nothing of it was picked, so the
                // whole source is skipped; null means no selection filter at all.
                if (s0 != null && s0.Count == 0) continue;
                var trechos = fonte.Rede.Trechos();
                foreach (var grupo in Grupos(fonte, trechos, s0, avisos))
                {
                    grupos++;
                    var p1 = Escolher(fonte, grupo.Select(kv => kv.Key), tela);
                    if (p1.a == null) continue;
                    var ca = p1.a; var cb = p1.b;
                    var d = cb - ca;
                    // A leg under 50 mm on screen is treated as seen end-on and skipped; the count
                    // feeds the summary line instead of a symbol.
                    if (d.GetLength() < 50 / 304.8) { emPe++; continue; }   // de frente pra vista: nada pra anotar
                    d = d.Normalize();
                    var lista = grupo.First().Value;
                    string chaveGrupo = fonte.Chave(p1.Item1);
                    // a tag tem largura variável: conta cada uma e dá o espaçamento de cada símbolo
                    var larg = lista.Select(f => (1.5 + (f.Neutro ? 1 : 0) + f.Fases + f.Retornos + 2) * k).ToList();
                    // espaço a mais depois de cada símbolo (menos o último) quando o texto do circuito passa da largura dele
                    var tam = lista.Select((f, i) =>
                    {
                        if (i == lista.Count - 1) return 0.0;
                        string t = f.Circuito + (f.Comandos.Count > 0 ? " " + string.Join(",", f.Comandos) : "");
                        // Circuit text is estimated at 1.8 mm per character plus 0.5 mm; only the
                        // overflow past the symbol width becomes extra gap. Example: "12 a,b" is 6
                        // chars → 11.3 mm, minus a 7.5 mm symbol leaves 3.8 mm of gap. The last
                        // symbol never gets a gap, so total stops at its edge.
                        return System.Math.Max(0, t.Length * 1.8 * k + 0.5 * k - larg[i]);
                    }).ToList();
                    double total = larg.Sum() + tam.Sum();
                    // a anotação vai no lado que corresponde à direção do eletroduto, sem cair em cima de tag, texto nem eletroduto
                    bool horizontal = System.Math.Abs(d.X) >= System.Math.Abs(d.Y);
                    XYZ m, fim; (double x0, double y0, double x1, double y1) cx;
                    Lugar(ca, cb, horizontal, total, 4.5 * k, 4.5 * k, 5 * k, 7 * k, k, ocupados, segs, out m, out fim, out cx);
                    // The chosen box is added to the occupied list so later groups in the same run
                    // avoid it; without this, neighbouring legs could stack their labels on top of
                    // each other.
                    ocupados.Add(cx);   // o próximo colar não vai em cima deste
                    double x = fim.X - total;
                    var criados = new List<(FamilyInstance inst, double x0, double x1)>();
                    for (int i = 0; i < lista.Count; i++)
                    {
                        var f = lista[i];
                        var inst = (FamilyInstance)doc.Create.NewFamilyInstance(tela.P3(new XYZ(x, fim.Y, 0)), sim, vista);
                        criados.Add((inst, x, x + larg[i]));
                        // Tracing is switched on only around the first symbol's parameter writes,
                        // so Por logs just that one; Rastro must be set back to null right after,
                        // or every later write would be appended to the report.
                        if (registrarPrimeiro) { Rastro = sb; sb.AppendLine("  [gravação do 1º símbolo, id " + inst.Id.Value + "]"); }
                        Preencher(inst, f);
                        Criados.Add((inst.Id, f));
                        Marcar(inst, chaveGrupo);
                        if (registrarPrimeiro)
                        {
                            Rastro = null;
                            registrarPrimeiro = false;
                            // Regenerate before rereading, so the dump below shows what the family
                            // actually holds after the writes rather than pending values.
                            doc.Regenerate();
                            sb.AppendLine("  [releitura do 1º símbolo, id " + inst.Id.Value + ", circuito " + f.Circuito + ": esperado " + f.Fases + "F N=" + f.Neutro + " R=" + f.Retornos + " T=" + f.Terra + " " + f.BitolaFN + "/" + f.BitolaT + "]");
                            foreach (Parameter lp in inst.Parameters)
                            {
                                string ln = lp.Definition?.Name ?? "";
                                if (!ln.Contains("Fiação") && !ln.Contains("Fiacao")) continue;
                                string v;
                                try { v = lp.StorageType == StorageType.String ? lp.AsString() : (lp.AsValueString() ?? lp.AsInteger().ToString()); }
                                catch { v = "?"; }
                                sb.AppendLine("     '" + ln + "' (" + lp.StorageType + (lp.IsShared ? ", compartilhado" : "") + (lp.IsReadOnly ? ", SÓ LEITURA" : "") + ", id " + lp.Id.Value + ") = '" + v + "'");
                            }
                        }
                        simbolos++;
                        // linha de ligação até o próximo símbolo, no espaço a mais
                        if (tam[i] > 1e-9)
                        {
                            try { Marcar(doc.Create.NewDetailCurve(vista, Line.CreateBound(tela.P3(new XYZ(x + larg[i], fim.Y, 0)), tela.P3(new XYZ(x + larg[i] + tam[i], fim.Y, 0)))), chaveGrupo); }
                            catch { }
                        }
                        x += larg[i] + tam[i];
                    }
                    // a chamada parte do símbolo mais perto do meio da linha
                    var ancora = criados.OrderBy(c => System.Math.Abs((c.x0 + c.x1) / 2 - m.X)).FirstOrDefault();
                    // Only the first leader attempt gets the log, so the detailed leader trace
                    // appears once per run.
                    bool chamou = ancora.inst != null && PorChamada(doc, ancora.inst, ancora.x0, ancora.x1, fim.Y, m, k, tela, porChamada == 0 ? sb : null, ref motivo);
                    if (chamou) porChamada++;
                    else porLinha++;
                    // sem chamada da família: linha e seta desenhadas do texto até a linha
                    var usar = fim.X - total > m.X ? new XYZ(fim.X - total, fim.Y, 0) : fim;
                    var rabicho = m - usar;
                    if (!chamou && rabicho.GetLength() > 1e-6)
                    {
                        setas = setas ?? TipoSeta(doc);
                        rabicho = rabicho.Normalize();
                        // The line stops 1.5 mm short of the conduit point, leaving room for the
                        // filled triangle whose tip is exactly at m.
                        var ponta = m - rabicho * (1.5 * k);
                        try { Marcar(doc.Create.NewDetailCurve(vista, Line.CreateBound(tela.P3(usar), tela.P3(ponta))), chaveGrupo); } catch { }
                        if (setas != null) try
                            {
                                // Perpendicular of half-width 0.5 mm, so the arrowhead is 1.5 mm
                                // long and 1 mm wide.
                                var lado = new XYZ(-rabicho.Y, rabicho.X, 0) * (0.5 * k);
                                var corpo = new CurveLoop();
                                corpo.Append(Line.CreateBound(tela.P3(m), tela.P3(ponta + lado)));
                                corpo.Append(Line.CreateBound(tela.P3(ponta + lado), tela.P3(ponta - lado)));
                                corpo.Append(Line.CreateBound(tela.P3(ponta - lado), tela.P3(m)));
                                Marcar(FilledRegion.Create(doc, setas.Id, vista.Id, new List<CurveLoop> { corpo }), chaveGrupo);
                            }
                            catch { }
                    }
                    sb.AppendLine("  eletroduto " + chaveGrupo + (fonte.Link != null ? " (" + fonte.Nome + ")" : "") + ": " +
                        string.Join(" | ", lista.Select(f => "circ " + f.Circuito + (f.Comandos.Count > 0 ? " " + string.Join(",", f.Comandos) : "") + ": " + f.Fases + "F" + (f.Neutro ? " 1N" : "") + (f.Retornos > 0 ? " " + f.Retornos + "R" : "") + (f.Terra ? " 1T" : "") + " " + f.BitolaFN)));
                }
            }
            if (avisos.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("  Avisos:");
                foreach (var a in avisos.Distinct()) sb.AppendLine("    · " + a);
            }
            return simbolos + " símbolo(s) em " + grupos + (somente != null ? " eletroduto(s) selecionado(s)" : " trecho(s)") + " · " + apagados + " elemento(s) da geração anterior apagado(s)"
                + " · " + porChamada + " chamada(s) da família"
                + (porLinha > 0 ? " · " + porLinha + " seta(s) desenhada(s) porque a família não aceitou chamada (" + motivo + ")" : "")
                + (emPe > 0 ? " · " + emPe + " trecho(s) de frente para a vista (sem anotação: " + (tela.Planta ? "eletroduto vertical na planta" : "eletroduto atravessando o corte") + ")" : "")
                + System.Environment.NewLine + sb;
        }

        /// <summary>A chamada da própria família: acrescenta a chamada no símbolo e leva a ponta até a linha, com o cotovelo na altura do texto quando há espaço. Devolve false, com o motivo, se a família não aceitar.</summary>
        static bool PorChamada(Document doc, FamilyInstance inst, double x0, double x1, double yBase, XYZ ponta, double k, Tela tela, StringBuilder log, ref string erro)
        {
            try
            {
                var simbolo = doc.GetElement(inst.Id) as AnnotationSymbol;
                if (simbolo == null) { erro = "o símbolo não é anotação genérica"; return false; }
                simbolo.addLeader();
                var ld = simbolo.GetLeaders().LastOrDefault();
                if (ld == null) { erro = "a família não criou a chamada"; return false; }
                // The screen points are lifted to the symbol's own Z so the leader ends lie in its
                // plane.
                double z = (inst.Location as LocationPoint)?.Point.Z ?? 0;
                // The leader leaves from the symbol edge facing the conduit point.
                int lado = ponta.X >= (x0 + x1) / 2 ? 1 : -1;   // chama pelo lado da anotação que fica do lado da ponta
                double borda = lado > 0 ? x1 : x0;              // borda do símbolo desse lado
                // With more than 2.5 mm between edge and tip, the elbow sits 1.5 mm out at text
                // height, giving a horizontal run then a diagonal; otherwise it is halfway, making
                // a straight line.
                var elbow = lado * (ponta.X - borda) > 2.5 * k ? new XYZ(borda + lado * 1.5 * k, yBase, 0) : new XYZ((borda + ponta.X) / 2, (yBase + ponta.Y) / 2, 0);
                ld.End = tela.P3(new XYZ(ponta.X, ponta.Y, 0), z);
                ld.Elbow = tela.P3(elbow, z);
                if (log != null)
                {
                    doc.Regenerate();
                    var ld2 = simbolo.GetLeaders().LastOrDefault();
                    log.AppendLine("  [chamada do 1º grupo, símbolo " + inst.Id.Value + " de x " + (x0 * 0.3048).ToString("0.000") + " a " + (x1 * 0.3048).ToString("0.000") + ", linha y " + (yBase * 0.3048).ToString("0.000") + ": "
                        + "âncora " + Mm(ld2?.Anchor) + ", cotovelo " + Mm(ld2?.Elbow) + ", ponta " + Mm(ld2?.End) + " (m, depois de regenerar)]");
                }
                return true;
            }
            catch (System.Exception ex) { erro = ex.Message; return false; }
        }

        static string Mm(XYZ p) => p == null ? "?" : "(" + (p.X * 0.3048).ToString("0.000") + "; " + (p.Y * 0.3048).ToString("0.000") + ")";

        /// <summary>Se o tipo do símbolo está sem ponta de seta na chamada, atribui a ele a seta do projeto que melhor pontua em PontuaSeta.</summary>
        static void GarantirSetaDaChamada(Document doc, FamilySymbol sim, StringBuilder sb)
        {
            try
            {
                var p = sim.get_Parameter((BuiltInParameter)(-1006315));   // ponta de seta da chamada
                if (p == null) { sb.AppendLine("  [o tipo do símbolo não tem 'ponta de seta da chamada']"); return; }
                var atual = p.AsElementId();
                // A type that already has a leader arrowhead is left unchanged.
                if (atual != null && atual != ElementId.InvalidElementId)
                {
                    sb.AppendLine("  [ponta de seta da chamada do tipo '" + sim.Name + "': '" + doc.GetElement(atual)?.Name + "']");
                    return;
                }
                var candidatos = new FilteredElementCollector(doc).WhereElementIsElementType()
                    .Where(t => t.get_Parameter((BuiltInParameter)(-1006413)) != null)   // parâmetro que só os tipos de ponta de seta têm
                    .OrderByDescending(t => PontuaSeta(t.Name));
                // Ties in score keep collector order.
                var melhor = candidatos.FirstOrDefault();   // já prefere o que tem "CHEI"/"FILLED" no nome
                if (melhor == null || p.IsReadOnly) { sb.AppendLine("  [o tipo '" + sim.Name + "' está sem ponta de seta na chamada e não achei seta no projeto]"); return; }
                p.Set(melhor.Id);
                sb.AppendLine("  [o tipo '" + sim.Name + "' estava sem ponta de seta na chamada → '" + melhor.Name + "']");
            }
            catch (System.Exception ex) { sb.AppendLine("  [ponta de seta da chamada: " + ex.Message + "]"); }
        }

        // Tipo de região preenchida (sólida, preta) da seta desenhada quando a família não aceita chamada.
        const string TIPO_SETA = "RALNETIX - Fiação seta";
        static FilledRegionType TipoSeta(Document doc)
        {
            try
            {
                var tipos = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
                var existente = tipos.FirstOrDefault(x => x.Name == TIPO_SETA);
                if (existente != null) return existente;
                var solido = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                    .FirstOrDefault(f => { try { return f.GetFillPattern().IsSolidFill; } catch { return false; } });
                // With no solid pattern any existing region type is used as is; with no types at
                // all null is returned and no arrowhead is drawn.
                if (solido == null || tipos.Count == 0) return tipos.FirstOrDefault();   // sem cheio disponível, usa qualquer um que exista
                var novo = (FilledRegionType)tipos.First().Duplicate(TIPO_SETA);
                novo.ForegroundPatternId = solido.Id;
                novo.ForegroundPatternColor = new Color(0, 0, 0);
                novo.BackgroundPatternId = ElementId.InvalidElementId;
                novo.IsMasking = false;
                return novo;
            }
            catch { return null; }
        }

        internal static XYZ Planta(XYZ p) => new XYZ(p.X, p.Y, 0);
        /// <summary>O segmento a–b tem ponta dentro da caixa ou atravessa uma das bordas dela.</summary>
        internal static bool CruzaCaixa(XYZ a, XYZ b, double x0, double y0, double x1, double y1)
        {
            bool Dentro(XYZ p) => p.X >= x0 && p.X <= x1 && p.Y >= y0 && p.Y <= y1;
            if (Dentro(a) || Dentro(b)) return true;
            var ce = new[] { new XYZ(x0, y0, 0), new XYZ(x1, y0, 0), new XYZ(x1, y1, 0), new XYZ(x0, y1, 0) };
            for (int i = 0; i < 4; i++) if (Cruzam(a, b, ce[i], ce[(i + 1) % 4])) return true;
            return false;
        }
        static bool Cruzam(XYZ p1, XYZ p2, XYZ q1, XYZ q2)
        {
            double Cr(XYZ o, XYZ u, XYZ v) => (u.X - o.X) * (v.Y - o.Y) - (u.Y - o.Y) * (v.X - o.X);
            double d1 = Cr(q1, q2, p1), d2 = Cr(q1, q2, p2), d3 = Cr(p1, p2, q1), d4 = Cr(p1, p2, q2);
            // Strict signs only: touching or collinear contact is not a crossing here, though
            // endpoints inside are caught by Dentro in CruzaCaixa.
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }

        static string Ler(Parameter p)
        {
            try { return p.StorageType == StorageType.String ? p.AsString() : (p.StorageType == StorageType.Integer ? p.AsInteger().ToString() : p.AsValueString()); }
            catch { return "?"; }
        }
        static void Por(Element e, string nome, object valor)
        {
            // Every parameter with that exact name is written, so duplicates of a name all receive
            // the value; read-only ones are logged but not set.
            foreach (Parameter p in e.Parameters)
            {
                try
                {
                    if ((p.Definition?.Name ?? "") != nome) continue;
                    var antes = Ler(p);
                    bool ok = false;
                    if (!p.IsReadOnly)
                    {
                        if (p.StorageType == StorageType.String) ok = p.Set(System.Convert.ToString(valor));
                        else if (p.StorageType == StorageType.Integer) ok = p.Set(System.Convert.ToInt32(valor));
                        else if (p.StorageType == StorageType.Double) ok = p.Set(System.Convert.ToDouble(valor));
                    }
                    Rastro?.AppendLine("     Set '" + nome + "' = '" + valor + "': antes '" + antes + "' · Set " + (p.IsReadOnly ? "SÓ LEITURA" : (ok ? "ok" : "RECUSOU")) + " · depois '" + Ler(p) + "'");
                } catch (System.Exception ex) { Rastro?.AppendLine("     Set '" + nome + "': ERRO " + ex.Message); }
            }
        }

        public static System.Text.StringBuilder Rastro;   // relatório atual: enquanto ligado, cada gravação de parâmetro é registrada nele

        // peso na escolha da seta da chamada: cheia, 30° e "seta"/"arrow" no nome
        internal static int PontuaSeta(string nome)
        {
            var n = (nome ?? "").ToUpperInvariant();
            // Example: "Seta 30 cheia" scores 4+2+1=7; "Arrow" alone scores 1.
            int p = (n.Contains("CHEI") || n.Contains("FILLED") ? 4 : 0) + (n.Contains("30") ? 2 : 0);
            return p + ((n.Contains("SETA") || n.Contains("ARROW")) ? 1 : 0);
        }
    }
}
