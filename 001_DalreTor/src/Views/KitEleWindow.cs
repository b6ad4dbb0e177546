/*
 * Builds the kit's Revit sheets. The click handler picks a title block and checks that the earlier
 * generated views exist, then in one transaction reuses or creates the general sheet and empties
 * it. It puts the two plans side by side at the top, with the map, legend and quantity views below
 * them. ColocarNoTopo places a view at a fixed scale with its drawing top on a given Y and returns
 * the drawing height, which the handler uses to stack the rows. ColocarNaCelula fits a view into a
 * rectangle by raising its scale. The other helpers create numbered kit sheets, shift a sheet's
 * viewports, and delete kit sheets; apart from the handler, they change the model without opening
 * a transaction of their own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalreTor.Services;

namespace DalreTor.Views
{
    public partial class KitEleWindow : Window, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Clears the preview and leaves the kit view, then checks all inputs before opening the
        /// transaction, so a missing title block or view stops the click without changing the
        /// model. Exceptions end up in Erro instead of propagating.
        /// </summary>
        private void BtnPranchaGeral_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                LimparPreviewControl();
                // If SairDaVistaDoKit returns false the click ends here with no message.
                if (!SairDaVistaDoKit()) return;

                // Carimbo A1 — prefere o da Família ABNT; cai para qualquer A1
                var carimbos = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol))
                    .OfCategory(BuiltInCategory.OST_TitleBlocks).Cast<FamilySymbol>().ToList();
                // Title block choice falls through five tiers in order: an ABNT-family type whose
                // normalized name is folhaa1, any type with that name, any type in a family
                // containing "Formato A1", any type whose normalized name contains "a1", and
                // finally the first title block found, so any loaded title block is enough to
                // continue.
                FamilySymbol fs = carimbos.FirstOrDefault(s => NormContains((s.Family?.Name) ?? "", "ABNT") && NomeNorm(s.Name) == "folhaa1")
                                  ?? carimbos.FirstOrDefault(s => NomeNorm(s.Name) == "folhaa1")
                                  ?? carimbos.FirstOrDefault(s => NormContains((s.Family?.Name) ?? "", "Formato A1"))
                                  ?? carimbos.FirstOrDefault(s => NomeNorm(s.Name).Contains("a1"))
                                  ?? carimbos.FirstOrDefault();
                // Reached only when the project has no title block types at all.
                if (fs == null) { Aviso("Nenhum carimbo (title block) carregado no projeto."); return; }

                // Vistas que entram no prancha geral — devem ter sido geradas antes
                var viewPecasPlanta = PorNome(typeof(ViewPlan), "KIT ELE - PLANTA GERAL PEÇAS");
                // PorNome returns the first non-template view of that exact class whose name
                // matches, ignoring case.
                var viewSubpecasPlanta = PorNome(typeof(ViewPlan), "KIT ELE - PLANTA GERAL SUBPEÇAS");
                // The map must be a 3D view; a drafting or plan view with this name is not found.
                var viewMapa = PorNome(typeof(View3D), "KIT ELE - MAPA DE PEÇAS");
                // The legend is optional: it is not in the missing list below and is skipped at
                // placement when null.
                var viewLegenda = PorNome(typeof(ViewDrafting), "KIT ELE - LEGENDA DE PEÇAS");
                // Quantitativo — primeira vista (por nome) que começa com "KIT ELE - QUANTITATIVO GERAL"
                var viewQuantitativo = new FilteredElementCollector(_doc).OfClass(typeof(ViewDrafting))
                    .Cast<ViewDrafting>().Where(v => !v.IsTemplate && v.Name.StartsWith("KIT ELE - QUANTITATIVO GERAL", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault();

                // Missing required views are collected so that one warning lists all of them at
                // once.
                var faltando = new List<string>();
                if (viewPecasPlanta == null) faltando.Add("Planta Geral (Peças)");
                if (viewSubpecasPlanta == null) faltando.Add("Planta Geral (Subpeças)");
                if (viewMapa == null) faltando.Add("Mapa de Peças");
                if (viewQuantitativo == null) faltando.Add("Quantitativo Geral");
                if (faltando.Count > 0) { Aviso("Gere primeiro estas vistas: " + string.Join(" · ", faltando) + "."); return; }

                // These live outside the transaction so the final message can report how many
                // drawings were placed and the taller plan height.
                ViewSheet folha = null;
                int n = 0;
                double ph1 = 0, ph2 = 0;
                const double MARG = 0.13;

                using (var tx = new Transaction(_doc, "Gerar Prancha Geral"))
                {
                    tx.Start();
                    // An inactive title block symbol must be activated and the document
                    // regenerated before a sheet can use it.
                    if (!fs.IsActive) { fs.Activate(); _doc.Regenerate(); }

                    // Reaproveita a prancha existente ou cria uma nova
                    var pranchaExist = new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                        .FirstOrDefault(s => s.Name.Equals("KIT ELE - PRANCHA GERAL", StringComparison.OrdinalIgnoreCase));
                    // Reuse path: the sheet keeps its id and number while its viewports and text
                    // notes are deleted one at a time, each failure ignored, so content from a
                    // previous run does not pile up.
                    if (pranchaExist != null)
                    {
                        folha = pranchaExist;
                        // limpa viewports e textos e garante o carimbo escolhido
                        foreach (var vid in folha.GetAllViewports().ToList()) { try { _doc.Delete(vid); } catch { } }
                        foreach (var tid in new FilteredElementCollector(_doc, folha.Id).OfClass(typeof(TextNote)).ToElementIds().ToList()) { try { _doc.Delete(tid); } catch { } }
                        var tb = new FilteredElementCollector(_doc, folha.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().FirstElement();
                        // The title block instance is replaced only when it is missing or of a
                        // different type than fs.
                        if (tb == null || tb.GetTypeId() != fs.Id)
                        {
                            if (tb != null) { try { _doc.Delete(tb.Id); } catch { } }
                            try { _doc.Create.NewFamilyInstance(XYZ.Zero, fs, folha); } catch { }
                        }
                        // Regenerating makes the new title block geometry available to the
                        // bounding box read below.
                        _doc.Regenerate();
                    }
                    else
                    {
                        // New sheets are created with fs and then named; a rejected name or number
                        // is ignored and Revit's default stays.
                        folha = ViewSheet.Create(_doc, fs.Id);
                        try { folha.Name = "KIT ELE - PRANCHA GERAL"; } catch { }
                        // Uses the base number, or the first free "-2" to "-99" suffix, among
                        // existing sheet numbers.
                        try { folha.SheetNumber = ProximoNumeroFolha("KE-GERAL"); } catch { }
                    }

                    // Fallback extents for when the title block bounding box cannot be read;
                    // otherwise the instance's real box on the sheet replaces them.
                    XYZ min = XYZ.Zero, max = new XYZ(2.759, 1.949, 0);
                    try
                    {
                        var tbNl = new FilteredElementCollector(_doc, folha.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().FirstElement();
                        var bb = tbNl?.get_BoundingBox(folha);
                        if (bb != null) { min = bb.Min; max = bb.Max; }
                    }
                    catch { }
                    // Only the left, right and top margins are used; no bottom limit is applied to
                    // the content.
                    double x0 = min.X + MARG, x1 = max.X - MARG;              // área útil horizontal
                    double yt = max.Y - MARG;                                 // topo da área útil
                    // Worked example with the fallback box: x0 = 0.13 and x1 = 2.629, so halfW =
                    // (2.499 - 0.033) / 2 = 1.233.
                    double halfW = (x1 - x0 - 0.033) / 2;                     // meia área, com 33 mm de respiro

                    // Both plans are cropped to the rooms' extent from _calculator before they are
                    // placed, so their size on the sheet follows that extent; a null box leaves
                    // the current crop.
                    var bboxAmb = _calculator.BboxAmbientes();
                    foreach (var vpl in new[] { viewPecasPlanta as ViewPlan, viewSubpecasPlanta as ViewPlan })
                        if (vpl != null && bboxAmb != null) RecortarPlanta(vpl, bboxAmb, 1.0);
                    _doc.Regenerate();

                    // plantas de peças (esquerda) e subpeças (direita) a 1:25, topos alinhados
                    ph1 = ColocarNoTopo(folha, viewPecasPlanta, x0, x0 + halfW, yt, 25);
                    ph2 = ColocarNoTopo(folha, viewSubpecasPlanta, x1 - halfW, x1, yt, 25);
                    // ColocarNoTopo returns 0 when nothing was placed, so n counts only positive
                    // heights.
                    if (ph1 > 0) n++;
                    if (ph2 > 0) n++;

                    // abaixo das plantas: mapa (1:50) e legenda à esquerda, quantitativo à direita
                    double yAbaixo = yt - Math.Max(ph1, ph2) - 0.033;
                    double hMapa = ColocarNoTopo(folha, viewMapa, x0, x0 + halfW, yAbaixo, 50);
                    if (hMapa > 0) n++;
                    // The legend stacks under the map using hMapa; if the map was not placed,
                    // hMapa is 0 and the legend starts one gap below yAbaixo. The legend is never
                    // counted in n.
                    if (viewLegenda != null)
                        ColocarNoTopo(folha, viewLegenda, x0, x0 + halfW, yAbaixo - hMapa - 0.033, 1);
                    if (ColocarNoTopo(folha, viewQuantitativo, x1 - halfW, x1, yAbaixo, 1) > 0) n++;

                    tx.Commit();
                }

                // The view change is requested after the commit, and a failure here is ignored so
                // the progress message still appears.
                if (folha != null) { try { _uiDoc.RequestViewChange(folha); } catch { } }
                // 304.8 converts the height from Revit's internal feet to millimetres for the
                // message.
                ProgressoFim($"Prancha Geral (A1) criada/atualizada com {n} quadro(s)"
                    + $" — plantas 1:25 (caixa ~{Math.Max(ph1, ph2) * 304.8:0} mm); feche a janela para abrir.");
            }
            catch (Exception ex) { Erro("Erro ao gerar a prancha geral", ex); }

            // Local helper that captures _doc; t must be a View subclass because every result is
            // cast to View.
            Autodesk.Revit.DB.View PorNome(Type t, string nome)
                => new FilteredElementCollector(_doc).OfClass(t).Cast<Autodesk.Revit.DB.View>()
                    .FirstOrDefault(v => !v.IsTemplate && v.Name.Equals(nome, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Posiciona uma vista no retângulo da prancha (caixa calibrada: eleva e escala até caber com folga).
        /// comTitulo=false usa o tipo sem título.
        /// escalaFixa (ex.: 25/50/100) = posiciona e FIXA essa escala.</summary>
        private bool ColocarNaCelula(ViewSheet folha, View v, double x0, double y0, double x1, double y1, bool comTitulo, int? escalaFixa = null)
        {
            // Returns true whenever a viewport was created, even when the drawing still does not
            // fit or centering failed.
            if (v == null || folha == null) return false;
            // If Revit will not place this view on this sheet, the method returns false before
            // creating anything.
            if (!Viewport.CanAddViewToSheet(_doc, folha.Id, v.Id)) return false;
            double alvoL = x1 - x0, alvoH = y1 - y0;
            double cx = (x0 + x1) / 2.0, cy = (y0 + y1) / 2.0;
            Viewport vp = null;
            // The viewport is created at the cell center and moved after scaling to correct its
            // position.
            try { vp = Viewport.Create(_doc, folha.Id, v.Id, new XYZ(cx, cy, 0)); } catch { }
            if (vp == null) return false;
            var tipo = comTitulo ? TipoViewportComTitulo(vp) : TipoViewportSemTitulo(vp);
            // The type change is best effort; InvalidElementId from the helpers keeps the default
            // type.
            if (tipo != ElementId.InvalidElementId) { try { vp.ChangeTypeId(tipo); } catch { } }

            if (escalaFixa.HasValue)
            {
                // escala fixa informada: posiciona e fixa
                try { v.Scale = escalaFixa.Value; } catch { }
                _doc.Regenerate();
            }
            else
            {
                // calibra — eleva a escala até o desenho caber na célula com folga
                for (int tent = 0; tent < 6; tent++)
                {
                    _doc.Regenerate();
                    Outline ob;
                    try { ob = vp.GetBoxOutline(); } catch { break; }
                    double w = ob.MaximumPoint.X - ob.MinimumPoint.X;
                    double h = ob.MaximumPoint.Y - ob.MinimumPoint.Y;
                    if (w <= alvoL && h <= alvoH) break;
                    int esc = v.Scale > 0 ? v.Scale : 1;
                    int nova = (int)Math.Ceiling(esc * Math.Max(w / alvoL, h / alvoH) * 1.03);
                    // Forces at least one step up so rounding cannot repeat the same scale.
                    if (nova <= esc) nova = esc + 1;
                    try { v.Scale = nova; } catch { break; }
                }
            }

            // centraliza o desenho na caixa alvo
            try
            {
                // Shifts the box center by the gap between the cell center and the outline
                // midpoint, so the drawing outline itself ends up centered.
                _doc.Regenerate();
                var o = vp.GetBoxOutline();
                double mx = (o.MinimumPoint.X + o.MaximumPoint.X) / 2.0, my = (o.MinimumPoint.Y + o.MaximumPoint.Y) / 2.0;
                var c = vp.GetBoxCenter();
                vp.SetBoxCenter(new XYZ(c.X + (cx - mx), c.Y + (cy - my), 0));
            }
            catch { }
            return true;
        }

        /// <summary>Posiciona a vista com o topo do desenho em yTopo, centrada entre x0 e x1, na escala informada.
        /// Com título, o rótulo vai para logo abaixo do desenho, alinhado à esquerda.
        /// Retorna a altura do desenho (0 se não posicionou).</summary>
        private double ColocarNoTopo(ViewSheet folha, View v, double x0, double x1, double yTopo, int escala, bool comTitulo = true)
        {
            if (v == null || folha == null) return 0;
            if (!Viewport.CanAddViewToSheet(_doc, folha.Id, v.Id)) return 0;
            // The viewport is created at (cx, yTopo) and then moved so the drawing, not the box
            // center, sits at the target.
            double cx = (x0 + x1) / 2.0;
            Viewport vp = null;
            try { vp = Viewport.Create(_doc, folha.Id, v.Id, new XYZ(cx, yTopo, 0)); } catch { }
            if (vp == null) return 0;
            var tipo = comTitulo ? TipoViewportComTitulo(vp) : TipoViewportSemTitulo(vp);
            if (tipo != ElementId.InvalidElementId) { try { vp.ChangeTypeId(tipo); } catch { } }
            // The scale is set on the view itself before regenerating so the outline is read at
            // the final scale; if it is rejected, the view's current scale stays.
            try { v.Scale = escala; } catch { }
            _doc.Regenerate();
            try
            {
                var o = vp.GetBoxOutline();
                // The height is read before the move, which does not change it because the move is
                // only a translation.
                double altDesenho = o.MaximumPoint.Y - o.MinimumPoint.Y;
                double dX = (o.MinimumPoint.X + o.MaximumPoint.X) / 2.0, tY = o.MaximumPoint.Y;
                // The move puts the outline's horizontal midpoint on cx and its top on yTopo.
                var c = vp.GetBoxCenter(); vp.SetBoxCenter(new XYZ(c.X + (cx - dX), c.Y + (yTopo - tY), 0));
                // título: 20 mm à direita da borda esquerda do desenho e 8 mm abaixo dele
                if (comTitulo)
                {
                    try
                    {
                        _doc.Regenerate();
                        var box = vp.GetBoxOutline();
                        var lbl = vp.GetLabelOutline();
                        // LabelOffset is relative to the viewport, so adding this delta moves the
                        // label's left edge to just right of the drawing's left edge and its top
                        // just below the drawing's bottom.
                        double dxLbl = box.MinimumPoint.X + 0.02 - lbl.MinimumPoint.X;
                        double dyLbl = box.MinimumPoint.Y - 0.008 - lbl.MaximumPoint.Y;
                        vp.LabelOffset = vp.LabelOffset + new XYZ(dxLbl, dyLbl, 0);
                    }
                    catch { }
                }
                // The returned height excludes the label, so callers that stack views must add
                // their own gap.
                return altDesenho;
            }
            catch { return 0; }
        }

        // --- Utilidades internas ---

        /// <summary>Próximo número de folha disponível: baseNum se livre senão -2..-99.</summary>
        private string ProximoNumeroFolha(string baseNum)
        {
            // Null sheet numbers count as empty strings, and matching ignores case.
            var usados = new HashSet<string>(new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Select(s => s.SheetNumber ?? ""), StringComparer.OrdinalIgnoreCase);
            if (!usados.Contains(baseNum)) return baseNum;
            for (int i = 2; i < 100; i++) { string c = $"{baseNum}-{i}"; if (!usados.Contains(c)) return c; }
            // When the base and every suffix up to -99 are taken, baseNum is returned even though
            // it is already in use.
            return baseNum;
        }

        private static bool TrySetNomeFolha(ViewSheet folha, string nome)
        {
            // Blank candidates are refused without touching the sheet; any exception from setting
            // the name becomes false so the caller can try the next name.
            if (string.IsNullOrWhiteSpace(nome)) return false;
            try { folha.Name = nome.Trim(); return true; } catch { return false; }
        }

        /// <summary>Cria folha com o carimbo, aplica nome e número e lê a área útil real do carimbo.</summary>
        private ViewSheet CriarFolhaKit(FamilySymbol carimbo, int numero, string nomeFolha, string nomeFallback,
                                     out XYZ min, out XYZ max)
        {
            var folha = ViewSheet.Create(_doc, carimbo.Id);
            string nomeViewport = $"{PRANCHA_PREFIXO}{numero:00}";
            // Tries nomeFolha, then nomeFallback, then the prefix with a two-digit number,
            // stopping at the first name accepted; numero 3 gives the suffix "03" and sheet number
            // KE-03.
            if (!TrySetNomeFolha(folha, nomeFolha) && !TrySetNomeFolha(folha, nomeFallback)) TrySetNomeFolha(folha, nomeViewport);
            try { folha.SheetNumber = $"KE-{numero:00}"; } catch { }

            // liga o parâmetro inteiro da folha, se existir e for editável
            try
            {
                // The value is set to 1 only if this named parameter exists, is writable and
                // stores an integer.
                var pEmp = folha.LookupParameter("ZENMEVEX ENGENHARIA");
                if (pEmp != null && !pEmp.IsReadOnly && pEmp.StorageType == StorageType.Integer) pEmp.Set(1);
            }
            catch { }

            // The out values are always assigned, so callers get these fallback extents when the
            // title block box cannot be read.
            min = XYZ.Zero; max = new XYZ(0.970, 0.690, 0); // padrão caso a leitura falhe
            try
            {
                var tbN = new FilteredElementCollector(_doc, folha.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().FirstElement();
                var bb = tbN?.get_BoundingBox(folha);
                if (bb != null) { min = bb.Min; max = bb.Max; }
            }
            catch { }
            return folha;
        }

        /// <summary>Translada os viewports da folha (escala mantida): borda esquerda do conjunto a "margem" do carimbo
        /// e centro vertical do conjunto no centro vertical do carimbo.</summary>
        private void CentralizarFolha(ViewSheet folha, double margem)
        {
            try
            {
                var vps = new FilteredElementCollector(_doc, folha.Id).OfClass(typeof(Viewport)).Cast<Viewport>().ToList();
                // An empty sheet, or one without a title block box, is left unchanged.
                if (vps.Count == 0) return;
                var tbN = new FilteredElementCollector(_doc, folha.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().FirstElement();
                var bb = tbN?.get_BoundingBox(folha);
                if (bb == null) return;
                // bbox do conteúdo
                double curMinX = double.MaxValue, curMinY = double.MaxValue, curMaxX = double.MinValue, curMaxY = double.MinValue;
                foreach (var vp in vps)
                {
                    var o = vp.GetBoxOutline();
                    if (o.MinimumPoint.X < curMinX) curMinX = o.MinimumPoint.X;
                    if (o.MinimumPoint.Y < curMinY) curMinY = o.MinimumPoint.Y;
                    if (o.MaximumPoint.X > curMaxX) curMaxX = o.MaximumPoint.X;
                    if (o.MaximumPoint.Y > curMaxY) curMaxY = o.MaximumPoint.Y;
                }
                // translada o conteúdo para a posição-alvo sem alterar escala
                double dx = (bb.Min.X + margem) - curMinX;                  // começa na margem do lado esquerdo
                // E.g. title block Y from 0 to 2 and content from 0.5 to 1.9 give dy = 1.0 - 1.2 =
                // -0.2. Every viewport moves by the same dx and dy, so layout and scales are kept.
                double dy = (bb.Min.Y + bb.Max.Y) / 2.0 - (curMinY + curMaxY) / 2.0; // alinha o centro vertical
                foreach (var vp in vps)
                {
                    var c = vp.GetBoxCenter();
                    // If an exception occurs partway through, the viewports already moved stay
                    // where they were moved.
                    vp.SetBoxCenter(new XYZ(c.X + dx, c.Y + dy, 0));
                }
            }
            catch { }
        }

        /// <summary>Apaga pranchas KIT ELE (mantém a prancha geral).</summary>
        private void ApagarPranchasKit()
        {
            // Ids are collected first and deleted after the loop, so the model is not changed
            // while the collector is being enumerated.
            var apagar = new List<ElementId>();
            foreach (ViewSheet vs in new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)))
            {
                // protege a prancha geral
                if (vs.Name.Equals("KIT ELE - PRANCHA GERAL", StringComparison.OrdinalIgnoreCase)) continue;
                // Sheets named with the FOLHA prefix qualify at once; the others qualify only
                // through their viewports.
                bool kit = vs.Name.StartsWith("KIT ELE - FOLHA", StringComparison.OrdinalIgnoreCase);
                if (!kit)
                {
                    // pranchas com viewport de vista "KIT ELE - SUB PEÇA*/LISTA*/PLANTA-*"
                    try
                    {
                        // A sheet qualifies if any of its viewports shows a view with one of these
                        // name prefixes; both the accented and unaccented sub-piece spellings are
                        // matched.
                        foreach (var vpId in vs.GetAllViewports())
                        {
                            if (_doc.GetElement(vpId) is Viewport vp && _doc.GetElement(vp.ViewId) is View vv
                                && (vv.Name.StartsWith("KIT ELE - SUB PEÇA", StringComparison.OrdinalIgnoreCase)
                                    || vv.Name.StartsWith("KIT ELE - SUB PECA", StringComparison.OrdinalIgnoreCase)
                                    || vv.Name.StartsWith("KIT ELE - LISTA", StringComparison.OrdinalIgnoreCase)
                                    || vv.Name.StartsWith("KIT ELE - PLANTA-", StringComparison.OrdinalIgnoreCase)))
                            {
                                kit = true; break;
                            }
                        }
                    }
                    catch { }
                }
                if (kit) apagar.Add(vs.Id);
            }
            // Each deletion is tried on its own and failures are ignored; the caller must already
            // have a transaction open.
            foreach (var id in apagar) { try { _doc.Delete(id); } catch { } }
        }

        /// <summary>Interseção dos retângulos XY (tolerância de 1e-6).</summary>
        private static bool RetsSobrepoem(double[] a, double[] b)
            => a[0] < b[2] - 1e-6 && a[2] > b[0] + 1e-6 && a[1] < b[3] - 1e-6 && a[3] > b[1] + 1e-6;
    }
}
