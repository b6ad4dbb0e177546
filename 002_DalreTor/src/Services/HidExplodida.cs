/*
 * Builds one locked exploded 3D view per calculated subpiece and colours its elements by the
 * nearest DN in HidConfig.CORES_DN. It draws a matching DN legend in a drafting view and writes
 * each element's short name into the description parameter its tag reads. GerarTodas does not
 * create tags; it queues them in _pendentes, and CriarTagsPendentes on the same instance creates
 * them once the views are stored and locked. AjustarColunas then moves existing tag heads into two
 * columns, and CensoPosCommit counts what was kept. The callers own every transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using DalreTor.Models;

namespace DalreTor.Services
{
    /// <summary>
    /// Vistas explodidas dos kits: uma vista 3D travada por subpeça ("KIT HID - EXPLODIDA {Sub Peça HID}"),
    /// com os elementos pintados pela régua de DN (HidConfig.CORES_DN), a legenda de DN numa vista de
    /// desenho ("KIT HID - LEGENDA DN {Sub Peça HID}") e uma tag por elemento, lendo o RALNETIX_Descrição
    /// (nome curto da lista). Não abre transação: a janela abre uma para as vistas, outra para as tags
    /// (CriarTagsPendentes, na MESMA instância) e outra para as colunas.
    /// </summary>
    public class HidExplodida
    {
        private readonly Document _doc;
        /// <summary>
        /// Exact-name lookups and the StartsWith test in Explodidas both depend on this prefix.
        /// </summary>
        private const string PREF_EXPLODIDA = "KIT HID - EXPLODIDA ";
        private const string PREF_LEGENDA_DN = "KIT HID - LEGENDA DN ";

        // Tags da última GerarTodas, criadas só depois que as vistas travadas foram gravadas.
        private readonly List<(ElementId vista, ElementId elemento, ElementId tipo, XYZ ponto)> _pendentes
            = new List<(ElementId, ElementId, ElementId, XYZ)>();

        public HidExplodida(Document doc) { _doc = doc; }

        /// <summary>
        /// These settings are passed to HidVistas for every view.
        /// </summary>
        public ViewDetailLevel Detalhe { get; set; } = ViewDetailLevel.Fine;
        public int Escala { get; set; } = 25;
        public string Orientacao { get; set; } = "Iso NE";

        public int GerarTodas(out View3D aberta, out string msg, out string relRot)
        {
            aberta = null;
            // The queue is cleared first, so CriarTagsPendentes sees only tags from this run.
            _pendentes.Clear();
            var rel = new StringBuilder();
            rel.AppendLine("VISTAS EXPLODIDAS — " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"));

            var calc = new HidCalculator(_doc);
            // Subpiece ids from every piece are merged, ignoring case, so a shared subpiece gets a
            // single view.
            var subs = calc.ObterEstrutura().SelectMany(p => p.SubPecas).Select(s => s.Id)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // With no subpieces, nothing is created and 0 is returned; relRot holds the same
            // message.
            if (subs.Count == 0)
            {
                msg = "Nenhuma subpeça calculada — rode 'Calcular' antes.";
                relRot = rel.AppendLine(msg).ToString();
                return 0;
            }
            // The first 3D view family type found is used for every new view.
            var vft = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
            if (vft == null)
            {
                msg = "Nenhum tipo de vista 3D disponível no projeto.";
                relRot = rel.AppendLine(msg).ToString();
                return 0;
            }

            var vistas = new HidVistas(_doc) { Detalhe = Detalhe, Escala = Escala, Orientacao = Orientacao };
            var quant = new HidQuantitativos(_doc);
            // Tag types are resolved once per run, and the pipe warning goes at the top of the
            // report.
            var tiposTag = TiposDeTag(out string avisoTubo);
            if (avisoTubo != null) rel.AppendLine(avisoTubo);
            // If no solid fill pattern exists, this is InvalidElementId and only line colours are
            // overridden.
            ElementId solido = PadraoSolido();
            int criadas = 0, legendas = 0;

            foreach (string sub in subs)
            {
                // The subpiece's ids are expanded with their super components. An empty subpiece
                // is skipped and gets no view.
                var ids = vistas.IncluirSuperComponentes(calc.ElementIdsDe(sub, true));
                if (ids.Count == 0) continue;
                var elems = ids.Select(id => _doc.GetElement(id)).Where(e => e != null).ToList();

                // A explodida que já existe é reaproveitada: travada, ela guarda o ângulo escolhido
                // antes; só as tags dela são refeitas.
                string nome = NomeSeguro(PREF_EXPLODIDA + sub);
                // The match uses the sanitized name, ignores case and excludes templates.
                View3D vista = new FilteredElementCollector(_doc).OfClass(typeof(View3D)).Cast<View3D>()
                    .FirstOrDefault(v => !v.IsTemplate && v.Name.Equals(nome, StringComparison.OrdinalIgnoreCase));
                if (vista != null)
                {
                    // On a reused view only the tags are deleted, so its locked orientation stays.
                    foreach (var t in TagsDaVista(_doc, vista).Select(t => t.Id).ToList())
                        try { _doc.Delete(t); } catch { }
                }
                else
                {
                    // New views are isometric. If naming fails, the view keeps its default name.
                    vista = View3D.CreateIsometric(_doc, vft.Id);
                    try { vista.Name = nome; } catch { }
                }
                vistas.AplicarVisibilidade(vista, ids);
                var bb = vistas.CalcularBoundingBox(ids);
                // The section box is applied only when a bounding box was computed.
                if (bb != null) { try { vista.SetSectionBox(bb); vista.IsSectionBoxActive = true; } catch { } }
                // The isolation is made permanent, so only the kit stays visible outside the
                // temporary mode.
                try { vista.IsolateElementsTemporary(ids); vista.ConvertTemporaryHideIsolateToPermanent(); } catch { }

                // Cor pela régua de DN e texto da tag (nome curto da lista de compras).
                var dns = new SortedSet<double>();
                bool cinza = false;
                int nTags = 0;
                foreach (Element e in elems)
                {
                    // This is the element's diameter in mm, taken from a neighbour's connector
                    // when the element has none.
                    double dMm = DiametroMm(e, elems);
                    var regua = DaRegua(dMm);
                    // Matched DNs feed the legend. Any unmatched element sets cinza, which adds a
                    // grey legend row.
                    if (regua.HasValue) dns.Add(regua.Value.mm); else cinza = true;
                    Color cor = regua.HasValue ? regua.Value.cor : CINZA;
                    var ogs = new OverrideGraphicSettings();
                    ogs.SetProjectionLineColor(cor);
                    ogs.SetCutLineColor(cor);
                    // The surface fill is coloured only when a solid pattern exists.
                    if (solido != ElementId.InvalidElementId)
                    {
                        ogs.SetSurfaceForegroundPatternId(solido);
                        ogs.SetSurfaceForegroundPatternColor(cor);
                    }
                    try { vista.SetElementOverrides(e.Id, ogs); } catch { }

                    // Writing the short name here lets the description tag created later display
                    // it.
                    GravarDescricao(e, quant.NomeCurto(e, elems));

                    ElementId tipo = TipoDeTagPara(e, tiposTag);
                    XYZ p = PontoDe(e);
                    // Only elements with both a tag type and a point are queued. nTags counts
                    // queued tags, not created ones.
                    if (tipo != null && p != null) { _pendentes.Add((vista.Id, e.Id, tipo, p)); nTags++; }
                }

                // Tags exigem vista 3D travada.
                try { if (!vista.IsLocked) vista.SaveOrientationAndLock(); } catch { }

                // A legend is counted only when DesenharLegendaDN returns a view.
                if (DesenharLegendaDN(sub, dns, cinza) != null) legendas++;
                criadas++;
                // The first view created or reused is handed back for the window to open.
                if (aberta == null) aberta = vista;
                // Writes one report line per subpiece, e.g. "SP-01: 12 elem. · 9 tag(s) na fila ·
                // DN 25, 32".
                rel.AppendLine(string.Format("{0}: {1} elem. · {2} tag(s) na fila · DN {3}{4}", sub, elems.Count, nTags,
                    dns.Count > 0 ? string.Join(", ", dns.Select(d => d.ToString("0"))) : "—", cinza ? " · fora da régua (cinza)" : ""));
            }

            // msg gives the view and legend counts, while the return value is the view count
            // alone.
            msg = $"{criadas} vista(s) explodida(s) · {legendas} legenda(s) DN";
            relRot = rel.ToString();
            return criadas;
        }

        /// <summary>Cria as tags que GerarTodas deixou na fila (as vistas já gravadas e travadas).</summary>
        public string CriarTagsPendentes(out int tags)
        {
            tags = 0;
            int falhas = 0;
            var vistas = new HashSet<ElementId>();
            foreach (var (vista, elemento, tipo, ponto) in _pendentes)
            {
                Element e = _doc.GetElement(elemento);
                // Each entry is checked again, because the element or the view may have been
                // deleted since it was queued.
                if (e == null || !(_doc.GetElement(vista) is View3D)) { falhas++; continue; }
                try
                {
                    var s = _doc.GetElement(tipo) as FamilySymbol;
                    // Activation happens only when the id resolves to an inactive FamilySymbol.
                    if (s != null && !s.IsActive) s.Activate();
                    IndependentTag.Create(_doc, tipo, vista, new Reference(e), true, TagOrientation.Horizontal, ponto);
                    tags++;
                    // The HashSet counts each view only once, however many tags it received.
                    vistas.Add(vista);
                }
                catch { falhas++; }
            }
            // The queue is emptied even after failures, so a second call creates nothing.
            _pendentes.Clear();
            return Environment.NewLine + "--- TAGS ---" + Environment.NewLine
                + $"{tags} tag(s) criada(s) em {vistas.Count} vista(s)" + (falhas > 0 ? $" · {falhas} falha(s)" : "") + Environment.NewLine;
        }

        /// <summary>
        /// Põe as cabeças das tags de cada explodida em duas colunas (à esquerda e à direita do kit, no
        /// plano da vista), uma linha por tag, de cima para baixo na altura do elemento, com linha de
        /// chamada. Os afastamentos são em mm de papel na escala dada. Não abre transação.
        /// </summary>
        public static string AjustarColunas(Document doc, int escala, bool dryRun)
        {
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("--- COLUNAS DAS TAGS" + (dryRun ? " (simulação: será desfeito)" : "") + " ---");
            // fator turns paper mm into model feet at the scale, and scales below 1 count as 1. At
            // 1:25, passo = 6 × 25 / 304.8 ≈ 0.49 ft and afast = 20 × 25 / 304.8 ≈ 1.64 ft.
            double fator = Math.Max(1, escala) / 304.8;
            double passo = MM_LINHA * fator, afast = MM_AFASTAMENTO * fator;
            int nVistas = 0;
            foreach (View3D v in Explodidas(doc))
            {
                // A tag is positioned by its first tagged element's point, or by its own head if
                // no element point exists. Tags with neither point are dropped.
                var tags = TagsDaVista(doc, v).Select(t =>
                {
                    Element e = t.GetTaggedLocalElementIds().Select(doc.GetElement).FirstOrDefault(x => x != null);
                    return (tag: t, p: (e == null ? null : PontoDe(e)) ?? t.TagHeadPosition);
                }).Where(x => x.p != null).ToList();
                if (tags.Count == 0) continue;
                // Positions are measured along the view's right and up directions, so the layout
                // lies in the view plane.
                XYZ dir = v.RightDirection, cima = v.UpDirection;
                double rMin = tags.Min(x => x.p.DotProduct(dir)), rMax = tags.Max(x => x.p.DotProduct(dir));
                // Tags left of the midpoint of the horizontal extent form the left column; a tag
                // exactly on the midpoint goes right.
                double rMeio = (rMin + rMax) / 2.0;
                int esq = 0, dirN = 0;
                foreach (bool aEsquerda in new[] { true, false })
                {
                    var col = tags.Where(x => (x.p.DotProduct(dir) < rMeio) == aEsquerda)
                        .OrderByDescending(x => x.p.DotProduct(cima)).ToList();
                    if (col.Count == 0) continue;
                    // Each column stands afast beyond the outermost point on its side.
                    double xCol = aEsquerda ? rMin - afast : rMax + afast;
                    // The column is centred on the average height. Three tags averaging 10 ft with
                    // passo 0.5 give yTopo 10.5 and rows at 10.5, 10.0 and 9.5.
                    double yTopo = col.Average(x => x.p.DotProduct(cima)) + (col.Count - 1) * passo / 2.0;
                    for (int i = 0; i < col.Count; i++)
                    {
                        XYZ p = col[i].p;
                        // The head keeps the point's depth along the view direction and replaces
                        // only its right and up components.
                        XYZ cabeca = p + dir * (xCol - p.DotProduct(dir)) + cima * (yTopo - i * passo - p.DotProduct(cima));
                        // A leader is turned on, so each moved head still links back to its
                        // element.
                        col[i].tag.HasLeader = true;
                        col[i].tag.TagHeadPosition = cabeca;
                    }
                    if (aEsquerda) esq = col.Count; else dirN = col.Count;
                }
                nVistas++;
                sb.AppendLine($"'{v.Name}': {tags.Count} tag(s) · {esq} à esquerda · {dirN} à direita");
            }
            if (nVistas == 0) sb.AppendLine("Nenhuma explodida com tags.");
            return sb.ToString();
        }

        /// <summary>Só leitura: as explodidas e as tags que ficaram gravadas.</summary>
        public static string CensoPosCommit(Document doc)
        {
            var sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("--- CENSO PÓS-COMMIT ---");
            int nVistas = 0, nTags = 0;
            foreach (View3D v in Explodidas(doc))
            {
                // Tags are counted per exploded view, and the line flags any view left unlocked.
                int n = TagsDaVista(doc, v).Count();
                nVistas++;
                nTags += n;
                sb.AppendLine($"'{v.Name}': {(v.IsLocked ? "travada" : "DESTRAVADA")} · {n} tag(s)");
            }
            sb.AppendLine($"Total: {nVistas} vista(s) explodida(s) · {nTags} tag(s)");
            return sb.ToString();
        }

        // ── régua de DN ─────────────────────────────────────────
        private static readonly Color CINZA = new Color(128, 128, 128);
        /// <summary>
        /// Both values are paper mm: the row pitch and the gap between the kit and each column.
        /// </summary>
        private const double MM_LINHA = 6.0, MM_AFASTAMENTO = 20.0;

        /// <summary>DN da régua mais próximo, quando a até 15% dele (mínimo 3 mm); senão null (cinza).</summary>
        private static (double mm, Color cor)? DaRegua(double dMm)
        {
            // A zero or negative diameter means unknown and maps straight to grey.
            if (dMm <= 0) return null;
            var melhor = HidConfig.CORES_DN.OrderBy(c => Math.Abs(c.mm - dMm)).First();
            // The tolerance is 15% of the DN, but at least 3 mm. With a 25 mm entry, 27 mm matches
            // (2 ≤ 3.75); 60 mm against a nearest 50 mm fails (10 > 7.5).
            if (Math.Abs(melhor.mm - dMm) > Math.Max(3.0, melhor.mm * 0.15)) return null;
            return (melhor.mm, new Color(melhor.r, melhor.g, melhor.b));
        }

        /// <summary>Diâmetro do item (maior conector redondo); sem conector, o do conector do kit mais próximo (até 1 pé).</summary>
        private static double DiametroMm(Element e, List<Element> kit)
        {
            // The element's own diameter is used whenever it is positive.
            double d = HidQuantitativos.DiametroMm(e);
            if (d > 0) return d;
            XYZ p = PontoDe(e);
            if (p == null) return 0;
            // Other kit elements are tried nearest first. The first with a connector within 1 ft
            // of this point supplies the diameter, converted from feet.
            foreach (Element h in kit.Where(h => h.Id != e.Id && PontoDe(h) != null).OrderBy(h => PontoDe(h).DistanceTo(p)))
            {
                double ft = HidQuantitativos.DiametroConectorProximo(h, p, 1.0);
                if (ft > 0) return UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Millimeters);
            }
            return 0;
        }

        private ViewDrafting DesenharLegendaDN(string sub, SortedSet<double> dns, bool cinza)
        {
            var vft = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting);
            var texto = new HidQuantitativos(_doc).TipoDeTexto(1.5);
            // Without a drafting view type or a text type, no legend is drawn and null is
            // returned.
            if (vft == null || texto == null) return null;
            string nome = NomeSeguro(PREF_LEGENDA_DN + sub);
            // Earlier legends with the same name are deleted, except the active view.
            foreach (var id in new FilteredElementCollector(_doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
                         .Where(v => v.Name.Equals(nome, StringComparison.OrdinalIgnoreCase) && v.Id != _doc.ActiveView?.Id)
                         .Select(v => v.Id).ToList())
                try { _doc.Delete(id); } catch { }

            var vista = ViewDrafting.Create(_doc, vft.Id);
            try { vista.Name = nome; } catch { }
            // At scale 1 the coordinates below are paper size: a row pitch of 0.013 ft ≈ 4 mm,
            // squares of 0.009 ft ≈ 2.7 mm, and text 0.014 ft ≈ 4.3 mm to the right.
            try { vista.Scale = 1; } catch { }
            ElementId solido = PadraoSolido();
            FilledRegionType regiao = TipoRegiaoSolida(solido);
            // Each d came from DaRegua, so matching it again gives a distance of zero and Value is
            // always present.
            var linhas = dns.Select(d => (rotulo: "DN " + d.ToString("0"), cor: DaRegua(d).Value.cor)).ToList();
            // The grey row, when needed, is added last.
            if (cinza) linhas.Add(("fora da régua", CINZA));
            ColocarTexto(vista, texto, new XYZ(0, 0, 0), "LEGENDA DN - " + sub);
            for (int i = 0; i < linhas.Count; i++)
            {
                // Rows step down below the title at y = 0: row 1 sits at -0.013 ft and row 2 at
                // -0.026 ft.
                double y = -0.013 * (i + 1);
                var quadrado = RegiaoQuadrada(vista, regiao, new XYZ(0, y, 0), 0.009);
                if (quadrado != null)
                {
                    var ogs = new OverrideGraphicSettings();
                    ogs.SetProjectionLineColor(linhas[i].cor);
                    if (solido != ElementId.InvalidElementId)
                    {
                        ogs.SetSurfaceForegroundPatternId(solido);
                        ogs.SetSurfaceForegroundPatternColor(linhas[i].cor);
                    }
                    try { vista.SetElementOverrides(quadrado.Id, ogs); } catch { }
                }
                // The label starts just right of the square, 0.001 ft above its top edge.
                ColocarTexto(vista, texto, new XYZ(0.014, y + 0.001, 0), linhas[i].rotulo);
            }
            return vista;
        }

        // ── tags ────────────────────────────────────────────────
        private static readonly (BuiltInCategory elemento, BuiltInCategory tag)[] CATEGORIAS_TAG =
        {
            (BuiltInCategory.OST_PlumbingFixtures, BuiltInCategory.OST_PlumbingFixtureTags),
            (BuiltInCategory.OST_PipeFitting, BuiltInCategory.OST_PipeFittingTags),
            (BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_PipeAccessoryTags),
        };

        /// <summary>
        /// Tipo de tag por categoria de elemento: nas peças, conexões e acessórios a família com
        /// "ralnetix" e "descri" no nome; nos tubos, a de "comprimento" (sem ela, aviso).
        /// </summary>
        private Dictionary<long, ElementId> TiposDeTag(out string avisoTubo)
        {
            var r = new Dictionary<long, ElementId>();
            List<FamilySymbol> De(BuiltInCategory c) => new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol))
                .OfCategory(c).Cast<FamilySymbol>().ToList();
            foreach (var (elemento, tag) in CATEGORIAS_TAG)
            {
                // The first family whose normalized name contains both fragments is used. A
                // category with no such family gets no entry, and its elements get no tag.
                var s = De(tag).FirstOrDefault(x => Norm(x.FamilyName).Contains("ralnetix") && Norm(x.FamilyName).Contains("descri"));
                if (s != null) r[(long)elemento] = s.Id;
            }
            var tubo = De(BuiltInCategory.OST_PipeTags).FirstOrDefault(x => Norm(x.FamilyName).Contains("comprimento"));
            // The pipe tag type is keyed by the pipe category itself, not by a tag category.
            if (tubo != null) r[(long)BuiltInCategory.OST_PipeCurves] = tubo.Id;
            avisoTubo = tubo == null
                ? "⚠ Sem tag de TUBO ('comprimento' no nome da família, em Identificadores de tubo): a explodida sai sem metragem."
                : null;
            return r;
        }

        /// <summary>Sem tag: famílias de HidConfig.FAMILIAS_SEM_TAG, com "anel" ou "Não Usar" no nome, e pontos de utilização.</summary>
        private static ElementId TipoDeTagPara(Element e, Dictionary<long, ElementId> tipos)
        {
            // An element whose category has no tag type gets null, meaning no tag.
            if (e?.Category == null || !tipos.TryGetValue(e.Category.Id.Value, out ElementId tipo)) return null;
            string fam = Norm((e as FamilyInstance)?.Symbol?.Family?.Name);
            // The exclusions apply only when the family name is non-empty, so elements that are
            // not FamilyInstance, such as pipes, keep their tag.
            if (fam.Length > 0 && (HidConfig.FAMILIAS_SEM_TAG.Concat(new[] { "anel", "Não Usar" }).Any(x => fam.Contains(Norm(x)))
                                   || HidQuantitativos.EhPontoUtilizacao(e)))
                return null;
            return tipo;
        }

        private void GravarDescricao(Element e, string texto)
        {
            try
            {
                // The parameter is looked up by shared GUID first, then by name.
                var p = e.get_Parameter(HidConfig.GUID_DESCRICAO_TAG) ?? e.LookupParameter(HidConfig.PARAM_DESCRICAO_TAG);
                // The value is written only when the parameter is writable and the text is
                // non-empty and different; any failure is ignored.
                if (p != null && !p.IsReadOnly && !string.IsNullOrEmpty(texto) && p.AsString() != texto) p.Set(texto);
            }
            catch { }
        }

        /// <summary>
        /// The result is materialized and sorted by name, so callers can change tags while
        /// iterating.
        /// </summary>
        private static IEnumerable<View3D> Explodidas(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                .Where(v => !v.IsTemplate && v.Name.StartsWith(PREF_EXPLODIDA, StringComparison.OrdinalIgnoreCase))
                .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToList();

        private static IEnumerable<IndependentTag> TagsDaVista(Document doc, View v) =>
            new FilteredElementCollector(doc).OfClass(typeof(IndependentTag)).Cast<IndependentTag>().Where(t => t.OwnerViewId == v.Id);

        // ── helpers ─────────────────────────────────────────────
        private static XYZ PontoDe(Element e)
        {
            // Uses the point location, else the curve midpoint (normalized 0.5), else the
            // bounding-box centre, else null.
            if (e?.Location is LocationPoint lp) return lp.Point;
            if (e?.Location is LocationCurve lc && lc.Curve != null) return lc.Curve.Evaluate(0.5, true);
            var bb = e?.get_BoundingBox(null);
            return bb == null ? null : (bb.Min + bb.Max) / 2.0;
        }

        private ElementId PadraoSolido()
        {
            try
            {
                // Returns the first solid fill pattern, or InvalidElementId when none exists or
                // reading fails.
                return new FilteredElementCollector(_doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                    .FirstOrDefault(f => f.GetFillPattern()?.IsSolidFill == true)?.Id ?? ElementId.InvalidElementId;
            }
            catch { return ElementId.InvalidElementId; }
        }

        private FilledRegionType TipoRegiaoSolida(ElementId solido)
        {
            var tipos = new FilteredElementCollector(_doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
            // Prefers a region type drawn with the solid pattern, otherwise takes any region type.
            return tipos.FirstOrDefault(t => t.ForegroundPatternId == solido) ?? tipos.FirstOrDefault();
        }

        private FilledRegion RegiaoQuadrada(View vista, FilledRegionType tipo, XYZ p, double lado)
        {
            if (tipo == null) return null;
            try
            {
                // Builds a square of side lado, drawn clockwise from p as its top-left corner, on
                // z = 0.
                XYZ p2 = new XYZ(p.X + lado, p.Y, 0), p3 = new XYZ(p.X + lado, p.Y - lado, 0), p4 = new XYZ(p.X, p.Y - lado, 0);
                var loop = new CurveLoop();
                loop.Append(Line.CreateBound(p, p2));
                loop.Append(Line.CreateBound(p2, p3));
                loop.Append(Line.CreateBound(p3, p4));
                loop.Append(Line.CreateBound(p4, p));
                // Returns null on failure, so that legend row shows only its label.
                return FilledRegion.Create(_doc, tipo.Id, vista.Id, new List<CurveLoop> { loop });
            }
            catch { return null; }
        }

        private void ColocarTexto(View vista, TextNoteType tipo, XYZ p, string txt)
        {
            if (string.IsNullOrWhiteSpace(txt)) return;
            try { TextNote.Create(_doc, vista.Id, p, txt, tipo.Id); } catch { }
        }

        private static string Norm(string s) => HidConfig.Norm(s ?? "");

        private static string NomeSeguro(string s)
        {
            if (string.IsNullOrEmpty(s)) return "KIT HID";
            // Characters that Revit does not accept in view names become '-', e.g. "KIT HID -
            // EXPLODIDA A:1" becomes "KIT HID - EXPLODIDA A-1".
            foreach (char c in new[] { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' })
                s = s.Replace(c, '-');
            return s.Trim();
        }
    }
}
