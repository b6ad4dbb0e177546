/*
 * Builds one title-blocked sheet per kit sub-part 3D view. It pairs each sheet with the drafting
 * list and the two plan views whose name suffix matches the 3D view's suffix, then writes a text
 * report. The click handler collects the title block, 3D views, lists and plans up front, keyed by
 * name suffix. Inside one transaction it clears old kit sheets and places each view on its sheet.
 * The per-sheet placement helpers share the ref title-type ids, the ocupados rectangle list and
 * the _areaPrancha field for the current sheet.
 */
namespace DalreTor.Views
{
    using Autodesk.Revit.DB;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    public partial class KitEleWindow
    {
        #region Gerar Pranchas do Kit

        /// <summary>
        /// Uma folha por vista "KIT ELE - SUB PEÇA-*", com a lista de materiais (que
        /// tem o mesmo número no fim) abaixo da vista 3D e as plantas SUB e PEÇA do
        /// kit ao lado — tudo com o carimbo da obra.
        /// </summary>
        private void BtnGerarPrancha_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // descer uma planta por kit (cota + Sub Peça 3D + lista) numa área A4 de
                // cada vez, sem o usuário dimensionar
                LimparPreviewControl();

                // If leaving the kit view does not succeed, nothing is collected or changed.
                if (!SairDaVistaDoKit())
                    return;

                // familias de folha (title block) disponíveis no projeto
                var symbols = new FilteredElementCollector(_doc)
                    .OfClass(typeof(FamilySymbol))
                    .OfCategory(BuiltInCategory.OST_TitleBlocks)
                    .Cast<FamilySymbol>()
                    .ToList();

                // prefere o carimbo A4 padrão; senão o primeiro A4/folha que houver
                FamilySymbol carimbo = symbols.FirstOrDefault(s => NormContains(s.Family?.Name ?? "", PRANCHA_TITLEBLOCK))
                    ?? symbols.FirstOrDefault(s => NormContains(s.Family?.Name ?? "", "FOLHA-A4") && NormContains(s.Family?.Name ?? "", "2021"))
                    ?? symbols.FirstOrDefault(s => NormContains(s.Family?.Name ?? "", "FOLHA-A4"))
                    ?? symbols.FirstOrDefault(s => NormContains(s.Family?.Name ?? "", "FOLHA"))
                    ?? symbols.FirstOrDefault();

                // Null is only possible when the project has no title block symbols at all,
                // because the last fallback takes the first symbol of any name.
                if (carimbo == null)
                {
                    Aviso("Nenhum carimbo (title block) carregado no projeto — carregue um e tente de novo.");
                    return;
                }

                // vistas de decomposição do kit (SUB PEÇA-*), em ordem
                var vistas3D = new FilteredElementCollector(_doc)
                    .OfClass(typeof(View3D))
                    .Cast<View3D>()
                    .Where(v => !v.IsTemplate && v.Name.StartsWith("KIT ELE - SUB PEÇA", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Without 3D views there is nothing to anchor a sheet on, so lists and plans are
                // never looked up.
                if (vistas3D.Count == 0)
                {
                    Aviso("Nenhuma vista 'KIT ELE - SUB PEÇA-*' encontrada — gere as vistas de subpeça primeiro.");
                    return;
                }

                // listas de materiais, pelo número do prefixo
                var listas = new FilteredElementCollector(_doc)
                    .OfClass(typeof(ViewDrafting))
                    .Cast<ViewDrafting>()
                    .Where(v => v.Name.StartsWith("KIT ELE - LISTA ", StringComparison.OrdinalIgnoreCase))
                    .GroupBy(v => v.Name.Substring("KIT ELE - LISTA ".Length).Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                // plantas do kit — 2 por kit, na mesma folha:
                //   "KIT ELE - PLANTA-SUB <nº>"  (cota/sub)
                //   "KIT ELE - PLANTA-PECA <nº>" (peças)
                var plantasSub = new FilteredElementCollector(_doc)
                    .OfClass(typeof(ViewPlan))
                    .Cast<ViewPlan>()
                    .Where(v => !v.IsTemplate && v.Name.StartsWith(PREF_PLANTA_SUB, StringComparison.OrdinalIgnoreCase))
                    .GroupBy(v => v.Name.Substring(PREF_PLANTA_SUB.Length).Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
                // Like the SUB plans and the lists, grouping on the trimmed suffix keeps only the
                // first view per suffix, and the case-insensitive key makes "12. a" and "12. A"
                // the same kit.
                var plantasPeca = new FilteredElementCollector(_doc)
                    .OfClass(typeof(ViewPlan))
                    .Cast<ViewPlan>()
                    .Where(v => !v.IsTemplate && v.Name.StartsWith(PREF_PLANTA_PECA, StringComparison.OrdinalIgnoreCase))
                    .GroupBy(v => v.Name.Substring(PREF_PLANTA_PECA.Length).Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                // pranchasCriadas also serves as the running sheet number given to CriarFolhaKit,
                // so it must be decremented whenever a sheet is deleted.
                int pranchasCriadas = 0, kitsNaFolha = 0, puladas = 0, listasUsadas = 0;
                int plantasUsadas = 0, semPlanta = 0;
                int naoCouberam = 0, sobrepostas = 0;
                var diag = new StringBuilder();

                // mapa "Sub Peça <n>. <ped>" → ambiente do pedido, dos itens desta
                // etapa. Rótulo da prancha vira "<nº> · <ambiente>" quando dá.
                Dictionary<string, string> ambientePorSub;
                // If the scope map cannot be built, an empty map is used and every sheet label
                // falls back to the bare suffix.
                try { ambientePorSub = _calculator.MapaAmbientePorSubpeca(); }
                catch { ambientePorSub = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }
                // In scope mode the PEÇA plan is placed even when the part number has at most one
                // SUB plan.
                bool modoEscopoPr = !string.IsNullOrEmpty(_calculator.ModoEscopo);

                // Every deletion, activation and placement happens in this single transaction; an
                // exception before Commit leaves it uncommitted, so the using block's disposal
                // rolls it back and the catch below only reports.
                using (Transaction tx = new Transaction(_doc, "Gerar Pranchas Kit"))
                {
                    tx.Start();

                    ProgressoIniciar("Limpando pranchas antigas do kit...", vistas3D.Count);
                    // A title block symbol must be active before sheets can be created from it;
                    // the regenerate makes the activation take effect first.
                    if (!carimbo.IsActive)
                    {
                        carimbo.Activate();
                        _doc.Regenerate();
                    }
                    // Old kit sheets are removed after activation and before creation, so views
                    // that sat on them can be placed again.
                    ApagarPranchasKit();
                    // These ids are passed by ref to every placement call, so a value one call
                    // fills in is reused by all later viewports on all sheets.
                    ElementId semTituloId = ElementId.InvalidElementId;
                    ElementId comTituloId = ElementId.InvalidElementId;
                    var criadas = new List<ViewSheet>();
                    int passo3 = 0;

                    foreach (View3D v3 in vistas3D)
                    {
                        ProgressoPasso(++passo3, $"Montando prancha {passo3}/{vistas3D.Count} — {v3.Name}...");
                        // número do "<n> . <ped>" dentro do nome
                        string num = v3.Name.Length > PREFIXO_FILTRO_LEGADO.Length
                            ? v3.Name.Substring(PREFIXO_FILTRO_LEGADO.Length).Trim()
                            : "";

                        // A missing list leaves lista null, and the sheet is still made with just
                        // the 3D view and plans.
                        listas.TryGetValue(num, out ViewDrafting lista);

                        // rótulo da prancha:  <nº . ped> · <ambiente>
                        ambientePorSub.TryGetValue(num, out string ambPedido);
                        // Example: num "12. 345" with ambiente "Cozinha" gives "12. 345 ·
                        // Cozinha"; with no ambiente it stays "12. 345".
                        string rotuloPrancha = num + (string.IsNullOrWhiteSpace(ambPedido) ? "" : " · " + ambPedido);

                        // folha com o carimbo da obra
                        ViewSheet folha = CriarFolhaKit(carimbo,
                            ++pranchasCriadas,
                            NomeRevitSeguro(rotuloPrancha),
                            NomeRevitSeguro(num),
                            out XYZ extEsq, out XYZ extDir);
						// esq, dir and topo bound the usable sheet area, inset from the title
						// block extents that CriarFolhaKit returns.
						double esq = extEsq.X + 0.033;     // 33 mm  = a 1a coluna (de baixo pra cima) vazia de alto a baixo
						double dir = extDir.X - 0.033;     // 33 mm pra esquerda da borda direita (a coluna menor do carimbo)
						double topo = extDir.Y - 0.09;     // abaixo do bloco de cabeçalho (título/revisão/pedido/obra)

                        // A view that cannot be added (for example one already on another sheet)
                        // gets its freshly made sheet deleted, and the sheet number is handed back
                        // for the next kit.
                        if (!Viewport.CanAddViewToSheet(_doc, folha.Id, v3.Id))
                        {
                            _doc.Delete(folha.Id);
                            pranchasCriadas--;
                            puladas++;
                            continue;
                        }

                        // se a vista é grande demais pra área do carimbo, encolhe a escala
                        // e tenta de novo

                        var vp = ColocarNaFolha(folha, v3.Id, esq, topo, false, ref semTituloId, ref comTituloId);
                        // Item1 is the viewport; Item2 and Item3 are used as its width and height,
                        // and Item4 as a vertical correction when centring.
                        if (vp.Item1 == null)
                        {
                            _doc.Delete(folha.Id);
                            pranchasCriadas--;
                            puladas++;
                            continue;
                        }

                        // encolher a escala da vista 3D até caber em 55% da área útil
                        // (entre o bloco do topo e a base do carimbo)
                        double areaU = dir - esq;
                        // Usable height runs from the header bottom (topo) down to a margin above
                        // the title block bottom.
                        double altoU = topo - (extEsq.Y + 0.06);
                        for (int tent = 0; tent < 5 && vp.Item1 != null
                            && (vp.Item2 > areaU * 0.55 || vp.Item3 > altoU * 0.55); tent++)
                        {
                            int escala = v3.Scale > 0 ? v3.Scale : 50;
                            // Example: areaU 0.6 and altoU 0.5 give limits 0.33 and 0.275; a 0.5 ×
                            // 0.2 viewport gives razao max(1.515, 0.727) = 1.515, so scale 50
                            // becomes ceil(50 × 1.515 × 1.02) = 78. The loop makes at most five
                            // attempts.
                            double razao = Math.Max(vp.Item2 / (areaU * 0.55), vp.Item3 / (altoU * 0.55));
                            int nova = (int)Math.Ceiling(escala * razao * 1.02);
                            // Stops if the computed scale did not grow, so the loop cannot spin
                            // without changing anything.
                            if (nova <= escala) break;
                            // If the scale cannot be set, the current placement is kept as it is.
                            try { v3.Scale = nova; } catch { break; }
                            // The old viewport is removed before re-placing so the view is not on
                            // the sheet twice, and regenerating lets the new scale change the
                            // measured size.
                            try { _doc.Delete(vp.Item1.Id); } catch { }
                            _doc.Regenerate();
                            vp = ColocarNaFolha(folha, v3.Id, esq, topo, false, ref semTituloId, ref comTituloId);
                        }

                        // A failed re-placement after rescaling discards the sheet the same way as
                        // the earlier checks.
                        if (vp.Item1 == null)
                        {
                            _doc.Delete(folha.Id);
                            pranchasCriadas--;
                            puladas++;
                            continue;
                        }
                        // Only sheets that keep their 3D view reach this point.
                        criadas.Add(folha);
                        // Centring at esq + width/2 and topo − height/2 puts the viewport's
                        // top-left corner at (esq, topo), shifted vertically by Item4.
                        vp.Item1.SetBoxCenter(new XYZ(esq + vp.Item2 / 2.0,
                                                topo - vp.Item3 / 2.0 + vp.Item4,
                                                0));

                        // limites da área útil (útil = entre o bloco do topo e o carimbo)
                        double uB = extEsq.Y + 0.06;           // 60 mm da borda interna do carimbo
                        // Each entry of ocupados is a rectangle {left, bottom, right, top}; the 3D
                        // view is the first occupied area that later placements must avoid.
                        List<double[]> ocupados = new List<double[]> { new double[] { esq, topo - vp.Item3, esq + vp.Item2, topo } };
                        // _areaPrancha is replaced for every sheet so it describes the sheet
                        // currently being filled before the list and plans are placed.
                        _areaPrancha = new AreaFolha { folha = folha, esq = esq, dir = dir, uB = uB, topo = topo, ocupados = ocupados };

                        // plantas do kit (mesmo número da prancha)
                        plantasSub.TryGetValue(num, out ViewPlan planta);
                        plantasPeca.TryGetValue(num, out ViewPlan plantaPeca);
                        // Counted once per kit if either plan is missing, even when the other is
                        // present.
                        if (planta == null || plantaPeca == null) semPlanta++;

                        // lista de materiais (mesmo número da prancha)
                        if (lista != null && Viewport.CanAddViewToSheet(_doc, folha.Id, lista.Id))
                        {
                            var vpL = ColocarNaFolha(folha, lista.Id, esq, topo, false, ref semTituloId, ref comTituloId);
                            double topLKit = topo - vp.Item3 - 0.02;   // logo abaixo da vista 3D, 20 mm de folga
                            // The list is offered two candidate slots in this order: directly
                            // under the 3D view with a 0.02 gap, then flush against the bottom
                            // limit uB, both aligned to the left edge esq.
                            if (vpL.Item1 != null && PosicionarEmVaga(vpL, new[] { new[] { esq, topLKit - vpL.Item3, esq + vpL.Item2, topLKit }, new[] { esq, uB, esq + vpL.Item2, uB + vpL.Item3 } },
                                ocupados, ref naoCouberam, ref sobrepostas))
                            {
                                listasUsadas++;
                            }
                        }

                        // As 2 plantas: SUB (cota) e PEÇA (peças). A PEÇA só entra se o
                        // número da peça tiver mais de uma planta SUB, ou no modo escopo.
                        bool pSub = false;                 // número da peça com no máximo uma planta SUB
                        try
                        {
                            // Takes the digits before the first dot, e.g. "12. 345" gives "12",
                            // then counts SUB plan keys with the same leading number; if num has
                            // no such match, pSub stays false and the PEÇA plan is allowed.
                            System.Text.RegularExpressions.Match m00 = System.Text.RegularExpressions.Regex.Match(num, @"(\d+)\s*\.");
                            if (m00.Success)
                            {
                                string np = m00.Groups[1].Value;
                                pSub = plantasSub.Keys.Count(k =>
                                {
                                    System.Text.RegularExpressions.Match mk = System.Text.RegularExpressions.Regex.Match(k, @"(\d+)\s*\.");
                                    return mk.Success && mk.Groups[1].Value == np;
                                }) <= 1;
                            }
                        }
                        catch { }
                        bool pcaSub = planta != null && Viewport.CanAddViewToSheet(_doc, folha.Id, planta.Id);
                        // The PEÇA plan is placed in scope mode, or when that part number has more
                        // than one SUB plan.
                        bool pcaPeca = plantaPeca != null && (modoEscopoPr || !pSub) && Viewport.CanAddViewToSheet(_doc, folha.Id, plantaPeca.Id);

                        double xDir = esq + vp.Item2 + 0.02;                          // logo à direita da vista 3D, 20 mm de folga
                        // The gap below starts 0.02 under the lowest bottom edge among the
                        // rectangles recorded in ocupados.
                        double topoAreaU = ocupados.Min(o => o[1]) - 0.02;             // abaixo do que já está na folha (3D/lista)
                        // The area below counts only when more than 0.05 remains above uB.
                        bool abaixoCabe = topoAreaU - uB > 0.05;             // 50 mm úteis abaixo
                        double[] vagaDireita = new[] { xDir, uB, dir, topo };
                        double[] vagaAbaixo = new[] { esq, uB, dir, topoAreaU };

                        System.ValueTuple<Viewport, double, double, double> vpSub = new System.ValueTuple<Viewport, double, double, double>(null, 0, 0, 0), vpPeca = new System.ValueTuple<Viewport, double, double, double>(null, 0, 0, 0);
                        // A failed placement clears the flag, so that plan takes no slot and is
                        // not counted.
                        if (pcaSub) { vpSub = ColocarNaFolha(folha, planta.Id, dir, topo, true, ref semTituloId, ref comTituloId); pcaSub = (vpSub.Item1 != null); }
                        if (pcaPeca) { vpPeca = ColocarNaFolha(folha, plantaPeca.Id, dir, topo, true, ref semTituloId, ref comTituloId); pcaPeca = (vpPeca.Item1 != null); }
                        double[] lugSub = null, lugPeca = null;
                        if (pcaSub && pcaPeca)
                        {
                            // as 2 plantas à direita da vista 3D, uma sobre a outra; ou a SUB
                            // à direita e a PEÇA abaixo, se assim as duas ficarem maiores
                            double meio = (topo - uB - 0.02) / 2.0;
                            double[] dirCima = new[] { xDir, topo - meio, dir, topo };
                            double[] dirBaixo = new[] { xDir, uB, dir, topo - meio - 0.02 };
                            // Each layout is scored by its worse-fitting plan, so the choice
                            // favours the layout where neither plan ends up small.
                            double empilhadas = Math.Min(AproveitamentoVaga(vpSub, dirCima), AproveitamentoVaga(vpPeca, dirBaixo));
                            double separadas = -1;
                            double[] dirAcima = new[] { xDir, topoAreaU + 0.02, dir, topo };
                            // The split layout is only scored when there is room both below and
                            // beside; otherwise separadas stays −1 and stacking wins.
                            if (abaixoCabe && topo - topoAreaU > 0.05)
                                separadas = Math.Min(AproveitamentoVaga(vpSub, dirAcima), AproveitamentoVaga(vpPeca, vagaAbaixo));
                            // A tie keeps the stacked layout.
                            if (separadas > empilhadas)
                            {
                                lugSub = dirAcima;
                                lugPeca = vagaAbaixo;
                            }
                            else
                            {
                                lugSub = dirCima;
                                lugPeca = dirBaixo;
                            }
                        }
                        else if (pcaSub)
                        {
                            // A single plan goes below only when it would use that slot better
                            // than the slot to the right.
                            lugSub = (abaixoCabe && AproveitamentoVaga(vpSub, vagaAbaixo) > AproveitamentoVaga(vpSub, vagaDireita)) ? vagaAbaixo : vagaDireita;
                        }
                        else if (pcaPeca)
                        {
                            lugPeca = (abaixoCabe && AproveitamentoVaga(vpPeca, vagaAbaixo) > AproveitamentoVaga(vpPeca, vagaDireita)) ? vagaAbaixo : vagaDireita;
                        }
                        // A plan counts as used only if EncaixarPlanta reports it was fitted into
                        // its chosen slot.
                        if (pcaSub && EncaixarPlanta(vpSub, planta, lugSub, ocupados, ref naoCouberam, ref sobrepostas, ref semTituloId, ref comTituloId)) plantasUsadas++;
                        if (pcaPeca && EncaixarPlanta(vpPeca, plantaPeca, lugPeca, ocupados, ref naoCouberam, ref sobrepostas, ref semTituloId, ref comTituloId)) plantasUsadas++;

                        // Counts every sheet that kept its 3D view, whether or not a list or plans
                        // were added.
                        kitsNaFolha++;
                    }

                    tx.Commit();
                }

                // The report is built after the commit, so it describes the saved state, including
                // the suffixes used for matching.
                diag.AppendLine("Carimbo: " + carimbo.Family?.Name + " : " + carimbo.Name);
                diag.AppendLine($"Pranchas criadas: {pranchasCriadas}");
                diag.AppendLine($"Kits colocados: {kitsNaFolha} de {vistas3D.Count} (com lista de materiais: {listasUsadas})");
                diag.AppendLine($"Plantas de kit colocadas: {plantasUsadas} (2 por kit: PLANTA-SUB + PLANTA-PECA)");
                diag.AppendLine();
                diag.AppendLine($"[DIAG] PLANTA-SUB no modelo: {plantasSub.Count}  |  PLANTA-PECA no modelo: {plantasPeca.Count}");
                diag.AppendLine("[DIAG] chaves PLANTA-SUB : " + string.Join(" | ", plantasSub.Keys.OrderBy(k => k)));
                diag.AppendLine("[DIAG] chaves PLANTA-PECA: " + string.Join(" | ", plantasPeca.Keys.OrderBy(k => k)));
                diag.AppendLine("[DIAG] sufixos vistas 3D : " + string.Join(" | ",
                    vistas3D.Select(v => v.Name.Substring(PREFIXO_FILTRO_LEGADO.Length).Trim()).OrderBy(k => k)));
                // Lists each 3D view suffix that has no SUB plan, no PEÇA plan, or neither.
                foreach (View3D v3 in vistas3D)
                {
                    string s3 = v3.Name.Substring(PREFIXO_FILTRO_LEGADO.Length).Trim();
                    bool tS = plantasSub.ContainsKey(s3), tPc = plantasPeca.ContainsKey(s3);
                    if (!tS || !tPc) diag.AppendLine("[DIAG] FALTA em '" + s3 + "': " + (tS ? "" : "PLANTA-SUB ") + (tPc ? "" : "PLANTA-PECA"));
                }
                if (puladas > 0) diag.AppendLine($"Vistas puladas (já em outra folha / incompatível): {puladas}");
                // The difference counts kits whose sheet received no list, whether the list was
                // missing or did not fit.
                if (listasUsadas < kitsNaFolha)
                    diag.AppendLine($"Sem lista pareada: {kitsNaFolha - listasUsadas} (gere as listas em 'Gerar Vista Desenho').");
                if (semPlanta > 0) diag.AppendLine($"Kits sem par de plantas: {semPlanta} — gere as 'Plantas de Kit' ANTES da prancha.");
                if (naoCouberam > 0) diag.AppendLine($"Não couberam na folha A4: {naoCouberam} viewport(s) — reduza a escala das plantas ou do isométrico.");
                if (sobrepostas > 0) diag.AppendLine($"Plantas que ficaram encostando em outro item (não havia vaga nem encolhendo): {sobrepostas} — confira essas folhas.");

                // Up to six distinct family:type names are listed only when there is more than one
                // title block to choose from.
                if (symbols.Count > 1)
                    diag.AppendLine("\nCarimbos disponíveis: " + string.Join(", ",
                        symbols.Select(s => s.Family?.Name + ":" + s.Name).Distinct().Take(6)));

                string arq = SalvarRelatorio("OrbisKitEle_Pranchas.txt", diag.ToString());
                // The saved report is opened through the shell only when some kit lacked its
                // plans; a failure to open it is ignored.
                if (arq != null && semPlanta > 0) { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(arq) { UseShellExecute = true }); } catch { } }
                ProgressoFim($"{pranchasCriadas} prancha(s) · {kitsNaFolha} vista(s) · {listasUsadas} lista(s) · {plantasUsadas} planta(s)"
                    + (puladas > 0 ? $" · {puladas} pulada(s)" : "")
                    + (semPlanta > 0 ? $" · ATENÇÃO: {semPlanta} sem plantas (gere as Plantas de Kit antes)" : "")
                    + (naoCouberam > 0 ? $" · {naoCouberam} não couberam" : "")
                    + " — carimbo: " + carimbo.Family?.Name + ".");
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown inside the transaction, ends here after the
                // rollback.
                Erro("Erro ao gerar as pranchas", ex);
            }
        }

        #endregion
    }
}
