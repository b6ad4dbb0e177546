/*
 * Builds a floor plan of the electrical kit in one of two modes. By piece, each code is coloured
 * through a view filter with a colour from a series, and a legend is drawn. By sub-piece, the
 * kit's conduits are painted solid orange with black lines. GerarPlantaGeral collects the distinct
 * codes and checks the parameter. Then, inside one transaction, it creates and crops the plan,
 * replaces older plans with the same name prefix, applies the overrides, calls InserirTags and
 * places the RotulosAmbientes labels away from the returned tag points. The other helpers measure
 * how far tags overhang a 3D view's section box and pick viewport types by matching type names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using DalreTor.Services;
using WTextBox   = System.Windows.Controls.TextBox;
using WComboBox  = System.Windows.Controls.ComboBox;
using Wpf        = System.Windows;
using WMedia     = System.Windows.Media;

namespace DalreTor.Views
{
    public partial class KitEleWindow : Wpf.Window
    {
        // Planta GERAL do kit: uma cor por peça (filtros + legenda) ou, por subpeça,
        // eletrodutos laranja com as tags de subpeça.

        private void GerarPlantaGeral(bool porSubpeca)
        {
            // When SairDaVistaDoKit returns false, the method does nothing.
            if (!SairDaVistaDoKit()) return;
            string alvo = porSubpeca ? "subpeça" : "peça";

            // By sub-piece, every sub-piece Id of every piece is taken, and null sub-pieces are
            // dropped as blank; otherwise each piece Id is taken. Duplicates are compared
            // case-insensitively and the first spelling is kept. The sort then fixes each code's
            // colour index, so {"B","a","A"} becomes ["a","B"].
            var codigos = _pecas.SelectMany(p => porSubpeca
                    ? p.SubPecas.Select(s => s?.Id) : new[] { p.Id })
                .Where(c => !string.IsNullOrWhiteSpace(c)
                            && !c.Equals("Não Definido", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
            if (codigos.Count == 0)
            { Aviso($"Nenhuma {alvo} para colorir — rode 'Calcular' primeiro."); return; }

            // A null result means the parameter was not found, so there is nothing for the filters
            // to test.
            var paramId = _calculator.ParamIdPecaOuSub(porSubpeca);
            if (paramId == null)
            { Aviso($"Parâmetro RALNETIX_{(porSubpeca ? "Sub Peça" : "Peça")} não encontrado — 'Injetar Parâmetros'."); return; }

            try
            {
                LimparPreviewControl();   // antes da transação principal
                // Takes the first floor-plan family type the collector returns, with no preference
                // among several.
                var planType = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.FloorPlan);
                if (planType == null) { Aviso("Sem tipo de Planta de Piso no projeto."); return; }

                // Filters need at least one category that can be filtered on paramId, so an empty
                // list stops here as an error.
                var catIds = CategoriasFiltraveis(_calculator.CategoriasKitIds(), paramId);
                if (catIds.Count == 0)
                { Erro($"Nenhuma categoria do kit aceita filtro por RALNETIX_{(porSubpeca ? "Sub Peça" : "Peça")}.", null); return; }

                var nomeVista = "KIT ELE - PLANTA GERAL " + (porSubpeca ? "SUBPEÇAS" : "PEÇAS");
                ViewPlan vista = null; int ncores = 0; string aviso = null;

                // View creation, deletions, overrides, tags and text notes all share this
                // transaction. An exception that leaves the using block before Commit discards the
                // whole plan.
                using (var t = new Transaction(_doc, "Kit Elétrico — Planta Geral"))
                {
                    t.Start();

                    // Bbox = elementos do kit (+ supercomponentes)
                    var elemIds = IncluirSuperComponentes(_pecas
                        .Where(p => !string.IsNullOrWhiteSpace(p.Id))
                        .SelectMany(p => _calculator.ElementIdsDaPecaCompleto(p.Id)).Distinct().ToList());
                    // This box covers every piece's elements plus super components, with pieces
                    // that have a blank Id excluded. It chooses the level and is the crop
                    // fallback.
                    var bbox = CalcularBoundingBox(elemIds);

                    var nivelId = NivelParaPlanta(bbox);
                    // Rolls back explicitly so that returning without a level leaves no partial
                    // plan behind.
                    if (nivelId == ElementId.InvalidElementId) { t.RollBack(); Aviso("Nenhum Nível p/ a planta."); return; }
                    vista = ViewPlan.Create(_doc, planType.Id, nivelId);
                    // The template is cleared so that its settings cannot govern the view in place
                    // of the filters and overrides applied below; a failure is ignored.
                    try { vista.ViewTemplateId = ElementId.InvalidElementId; } catch { }
                    LimparVisibilidadeHerdada(vista);   // antes da organização final
                    OrganizarVista(vista, travarOrientacao: true);

                    // Substitui vistas antigas, se houver
                    foreach (var id in new FilteredElementCollector(_doc).OfClass(typeof(ViewPlan))
                        .Cast<ViewPlan>()
                        .Where(x => !x.IsTemplate && x.Id != vista.Id
                            && x.Id != _doc.ActiveView.Id
                            && (_previewView == null || x.Id != _previewView.Id)
                            && x.Name.StartsWith(nomeVista, StringComparison.OrdinalIgnoreCase))
                        .Select(x => x.Id).ToList())
                    { try { _doc.Delete(id); } catch { } }
                    // Older plans with this name prefix were just deleted, except the new view,
                    // the active view and the preview view. If the rename fails, the name Revit
                    // assigned is used in the final messages.
                    nomeVista = NomeUnicoVista(nomeVista);
                    try { vista.Name = nomeVista; } catch { nomeVista = vista.Name; }
                    try { vista.DetailLevel = ViewDetailLevel.Fine; } catch { }
                    try { vista.Scale = 25; } catch { }   // 1/25: eletrodutos legíveis
                    try { vista.DisplayStyle = DisplayStyle.ShadingWithEdges; } catch { }  // Sombreado com arestas
                    AjustarViewRange(vista);

                    // If both boxes are null, the plan stays uncropped.
                    var bboxAmb = _calculator.BboxAmbientes() ?? bbox;   // sem ambientes, olha as peças
                    if (bboxAmb != null) RecortarPlanta(vista, bboxAmb, 1d);   // antes das anotações

                    if (!porSubpeca)
                    {
                        // Runs only in piece mode, with the current code list.
                        ApagarFiltrosKitOrfaos(false, codigos);

                        // padrão sólido
                        var padrao = PadraoSolido();

                        // Filtros JÁ EXISTENTES (de kits regenerados) também são (re)coloridos.
                        ProgressoIniciar($"Colorindo {codigos.Count} {alvo}(s)...", codigos.Count);
                        // AcharOuCriarFiltro may return an existing filter. A null filter skips
                        // that code, and only the first failure reason is kept for the final
                        // warning.
                        for (int i = 0; i < codigos.Count; i++)
                        {
                            ProgressoPasso(i + 1, $"Colorindo {i + 1}/{codigos.Count} — {codigos[i]}...");
                            // The colour depends on both the index and the count, so adding a code
                            // can change the colours of the codes sorted after it.
                            var cor = CorDaSerie(i, codigos.Count);
                            var nomeFiltro = NomeRevitSeguro(PrefixoFiltro(porSubpeca) + codigos[i]);
                            var f = AcharOuCriarFiltro(nomeFiltro, catIds, paramId, codigos[i], out string motivo);
                            if (f == null) { if (aviso == null) aviso = motivo; continue; }
                            try
                            {
                                // The check avoids adding a filter the view already has, which can
                                // happen with reused filters.
                                if (!vista.GetFilters().Contains(f.Id)) vista.AddFilter(f.Id);
                                var ogs = new OverrideGraphicSettings();
                                ogs.SetProjectionLineColor(cor);
                                ogs.SetCutLineColor(cor);
                                ogs.SetProjectionLineWeight(5);   // bem grosso → distintas do contorno
                                // Without a solid pattern, only the line colours and weight are
                                // overridden.
                                if (padrao != ElementId.InvalidElementId)
                                {
                                    ogs.SetSurfaceForegroundPatternId(padrao);
                                    ogs.SetSurfaceForegroundPatternColor(cor);
                                    ogs.SetCutForegroundPatternId(padrao);
                                    ogs.SetCutForegroundPatternColor(cor);
                                }
                                // Errors on one filter are swallowed so the remaining codes still
                                // get coloured.
                                vista.SetFilterOverrides(f.Id, ogs);
                            }
                            catch { }
                        }
                        DesenharLegendaMapa(false, codigos);
                    }
                    else
                    {
                        // Eletrodutos em laranja sólido, com linhas pretas.
                        var corSub = new Color(0xED, 0x7D, 0x31);
                        try
                        {
                            // The first material whose lower-cased name contains "laranja"
                            // supplies the colour; otherwise, or on any error, the hard-coded one
                            // stays.
                            var ml = new FilteredElementCollector(_doc).OfClass(typeof(Material)).Cast<Material>()
                                .FirstOrDefault(m => (m.Name ?? "").ToLowerInvariant().Contains("laranja"));
                            if (ml != null) corSub = ml.Color;
                        }
                        catch { }
                        var ogsSub = new OverrideGraphicSettings();
                        ogsSub.SetProjectionLineColor(new Color(0, 0, 0));
                        ogsSub.SetCutLineColor(new Color(0, 0, 0));
                        var padSub = PadraoSolido();
                        if (padSub != ElementId.InvalidElementId)
                        {
                            // Pintura SÓLIDA do laranja (igual às plantas de peça).
                            ogsSub.SetSurfaceForegroundPatternId(padSub);
                            ogsSub.SetSurfaceForegroundPatternColor(corSub);
                            ogsSub.SetCutForegroundPatternId(padSub);
                            ogsSub.SetCutForegroundPatternColor(corSub);
                        }
                        // Only Conduit elements of the sub-pieces get the override. Distinct keeps
                        // an element shared by several sub-pieces from being overridden more than
                        // once.
                        foreach (var el in codigos.SelectMany(cd => _calculator.ElementIdsDaSubpecaCompleto(cd)).Distinct())
                            if (_doc.GetElement(el) is Conduit)
                                try { vista.SetElementOverrides(el, ogsSub); } catch { }
                    }

                    // Tags nos eletrodutos (por peça ou por subpeça).
                    var colocados = InserirTags(vista, codigos, porSubpeca);

                    // ── Rótulo de cada ambiente, alinhado à esquerda; se houver tags
                    //    perto, o rótulo se afasta delas. ──
                    var tnPeq = TextType(DESLOC_TAG);
                    // If TextType returns null, no labels are placed.
                    if (tnPeq != null)
                        foreach (var (nome, ponto) in _calculator.RotulosAmbientes())
                            try
                            {
                                var tPt = ponto;   // ponto de inserção sobre o ambiente
                                // Nearby means within 1.1 internal length units, as measured by
                                // Dist, of any tag point.
                                var perto = colocados.Where(pt => Dist(pt, tPt) < 1.1).ToList();
                                if (perto.Count > 0)
                                {
                                    // The push direction runs from the centroid of the nearby tags
                                    // to the label point, in XY. If the label sits on the
                                    // centroid, +Y is used. Example: tags at (0,0) and (2,0) with
                                    // a label at (1,0.5) give centroid (1,0) and d=(0,1).
                                    double cx = perto.Average(pt => pt.X), cy = perto.Average(pt => pt.Y);
                                    var d = new XYZ(tPt.X - cx, tPt.Y - cy, 0);
                                    double ln = Math.Sqrt(d.X * d.X + d.Y * d.Y);
                                    d = ln < 1e-6 ? new XYZ(0, 1, 0) : new XYZ(d.X / ln, d.Y / ln, 0);
                                    // k takes the values 0.8, 1.4, 2.0 and 2.6. In the example,
                                    // the first candidate (1,1.3) is about 1.64 from both tags and
                                    // is taken. If no candidate is free, the original point stays.
                                    for (double k = 0.8; k <= 3.0; k += 0.6)
                                    {
                                        var cand = new XYZ(tPt.X + d.X * k, tPt.Y + d.Y * k, tPt.Z);
                                        if (!colocados.Any(pt => Dist(pt, cand) < 1.1)) { tPt = cand; break; }
                                    }
                                }
                                var tn = TextNote.Create(_doc, vista.Id, tPt, nome, tnPeq.Id);
                                try { tn.HorizontalAlignment = HorizontalTextAlignment.Left; } catch { } // gancho à esq.
                            }
                            catch { }

                    // Counts every filter on the view, not only the ones applied in the loop; the
                    // count only matters in piece mode.
                    ncores = vista.GetFilters().Count;
                    t.Commit();
                }
                // The view change is requested only after commit; the messages tell the user the
                // view opens once the window is closed.
                if (vista != null) { try { _uiDoc.RequestViewChange(vista); } catch { } }
                // Sub-piece mode always ends with the progress message. Piece mode warns when the
                // view has no filters and appends the first failure reason.
                if (porSubpeca)
                    ProgressoFim($"'{nomeVista}' criada (eletrodutos laranja + tags de subpeça + ambientes) — feche a janela p/ o Revit abrir a vista.");
                else if (ncores == 0)
                    Aviso($"'{nomeVista}' criada, mas SEM cores{(aviso != null ? " — " + aviso : ".")}");
                else
                    ProgressoFim($"'{nomeVista}' criada · {ncores} cor(es) + legenda — feche a janela p/ o Revit abrir a vista.");
            }
            catch (Exception ex) { Erro($"Erro ao gerar a planta geral de {alvo}s", ex); }
        }

        // Coloca uma tag em cada eletroduto do kit, num ponto livre junto ao eletroduto;
        // devolve os pontos das tags colocadas.
        private System.Collections.Generic.List<XYZ> InserirTags(View vista, List<string> codigos, bool porSubpeca)
        {
            // Uses the first conduit tag symbol whose family name equals TagFamilyName. Without
            // one, the empty result leaves the labels unshifted.
            var tag = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_ConduitTags)
                .Cast<FamilySymbol>().FirstOrDefault(f => f.FamilyName == TagFamilyName);
            if (tag == null) return new List<XYZ>();
            // An inactive symbol is activated and the document regenerated before tagging. If that
            // fails, each IndependentTag.Create may throw and be swallowed.
            if (!tag.IsActive)
            {
                try { tag.Activate(); _doc.Regenerate(); } catch { }
            }

            // Each point is stored with its code, so the proximity check below only suppresses
            // repeats of the same code.
            var colocados = new List<(XYZ P, string Code)>();   // tags já postas: ponto + código

            foreach (var code in codigos)
            {
                // Keeps only conduits with a curve location, since the tag position is computed
                // along that curve.
                var conduites = (porSubpeca
                        ? _calculator.ElementIdsDaSubpecaCompleto(code)
                        : _calculator.ElementIdsDaPecaCompleto(code))
                    .Select(id => _doc.GetElement(id)).Where(el => el is Conduit && el.Location is LocationCurve).ToList();
                foreach (var el in conduites)
                    try
                    {
                        var cv = ((LocationCurve)el.Location).Curve;
                        // Short curves are skipped, and so are runs whose XY span is under 0.5. A
                        // riser from (0,0,0) to (0.1,0.1,3) is long, but its XY span of about 0.14
                        // gets no tag.
                        if (cv == null || cv.Length < 1.2139107611548556) continue;
                        var p0 = cv.GetEndPoint(0); var p1 = cv.GetEndPoint(1);
                        double ci_dx = Math.Abs(p1.X - p0.X), ci_dy = Math.Abs(p1.Y - p0.Y);
                        if (Math.Sqrt(ci_dx*ci_dx+ci_dy*ci_dy) < 0.5) continue;
                        var mid = cv.Evaluate(0.5, true);

                        // já tagueado NA PROXIMIDADE: evita tag empilhada na emenda de dois
                        // trechos do mesmo caminho (que ficariam idênticos)
                        if (colocados.Any(t => t.Code == code && Dist(t.P, mid) < 1.5)) continue;

                        // The larger plan extent decides the layout: dx=1 and dy=2 make it
                        // vertical, so the tag is vertical and offset along X.
                        bool vertical = Math.Abs(p1.Y - p0.Y) > Math.Abs(p1.X - p0.X);
                        // Tag alinhada ao eletroduto.
                        var orient = vertical ? TagOrientation.Vertical : TagOrientation.Horizontal;

                        // Primeiro ponto livre ao longo do eletroduto, de um lado ou do outro.
                        XYZ best = null;
                        // Tries the normalized parameters from the middle outward and, at each
                        // one, offsets 0.3 to one side and then the other; the first point
                        // LivreDeConduites accepts wins.
                        foreach (double u in new[] { 0.5, 0.35, 0.65, 0.2, 0.8 })
                        {
                            var b = cv.Evaluate(u, true);
                            var c1 = vertical ? new XYZ(b.X + 0.3, b.Y, b.Z) : new XYZ(b.X, b.Y + 0.3, b.Z);
                            var c2 = vertical ? new XYZ(b.X - 0.3, b.Y, b.Z) : new XYZ(b.X, b.Y - 0.3, b.Z);
                            if (LivreDeConduites(c1)) { best = c1; break; }
                            if (LivreDeConduites(c2)) { best = c2; break; }
                        }
                        // If no candidate is free, the tag goes 0.3 off the midpoint anyway.
                        if (best == null) best = vertical ? new XYZ(mid.X + 0.3, mid.Y, mid.Z) : new XYZ(mid.X, mid.Y + 0.3, mid.Z);
                        // The point is recorded before the tag is created, so it still counts for
                        // later proximity checks and is still returned if creation throws.
                        colocados.Add((best, code));

                        // Sem linha-guia.
                        IndependentTag.Create(_doc, tag.Id, vista.Id,
                            new Reference(el), false, orient, best);
                    }
                    catch { }
            }

            // Only the points are returned; the caller moves its labels away from them.
            return colocados.Select(t => t.P).ToList();
        }

        // Quanto as tags da vista passam à direita da caixa de corte, em unidades de
        // papel (0 se não passam ou se não há caixa de corte / tags).
        private double OverhangTagsDireita(View3D v)
        {
            try
            {
                // Extents are compared by projecting points onto the view's right direction.
                var right = v.RightDirection;
                double extMaxDir = double.MinValue;
                // The section box corners are mapped to model coordinates through its Transform
                // before projecting.
                if (v.IsSectionBoxActive)
                {
                    var sb = v.GetSectionBox();
                    foreach (var cn in Cantos(sb.Min, sb.Max))
                    {
                        double dd = sb.Transform.OfPoint(cn).DotProduct(right);
                        if (dd > extMaxDir) extMaxDir = dd;
                    }
                }
                double tagsMaxDir = double.MinValue;
                // Only tags owned by this view are measured, using their bounding boxes in the
                // view; identity is assumed when a box has no transform.
                foreach (var e in new FilteredElementCollector(_doc, v.Id).OfClass(typeof(IndependentTag)))
                {
                    var bb = e.get_BoundingBox(v);
                    if (bb == null) continue;
                    var tr = bb.Transform ?? Transform.Identity;
                    foreach (var cn in Cantos(bb.Min, bb.Max))
                    {
                        double dd = tr.OfPoint(cn).DotProduct(right);
                        if (dd > tagsMaxDir) tagsMaxDir = dd;
                    }
                }
                // MinValue still means no section box or no tag box, so there is no overhang to
                // report.
                if (tagsMaxDir == double.MinValue || extMaxDir == double.MinValue) return 0;
                int escala = v.Scale > 0 ? v.Scale : 1;
                // Dividing by the scale converts model distance to paper distance. At scale 50, a
                // tag 5 past the box gives 0.1; at scale 25, 10 past gives 0.4, capped to 0.2.
                // Scale 0 is treated as 1.
                double emPapel = (tagsMaxDir - extMaxDir) / escala;
                return emPapel > 0 ? Math.Min(emPapel, 0.2) : 0;   // folga máx. 0.2 no papel
            }
            catch { return 0; }
        }

        // Tipo de viewport SEM título.
        private ElementId TipoViewportSemTitulo(Viewport vp)
        {
            try
            {
                // Returns the first valid type whose upper-cased name has "SEM" plus TITULO or
                // TÍTULO, or NO TITLE or NOTITLE. If there is none or an error occurs, an invalid
                // id is returned.
                foreach (var id in vp.GetValidTypes())
                {
                    var nome = (_doc.GetElement(id) as ElementType)?.Name?.ToUpperInvariant() ?? "";
                    if ((nome.Contains("SEM") && (nome.Contains("TITULO") || nome.Contains("TÍTULO")))
                        || nome.Contains("NO TITLE") || nome.Contains("NOTITLE")) return id;
                }
            }
            catch { }
            return ElementId.InvalidElementId;
        }

        // Tipo de viewport COM título (preferência: um com "título" no nome; senão
        // qualquer outro que não seja o "sem título")
        private ElementId TipoViewportComTitulo(Viewport vp)
        {
            var fallback = ElementId.InvalidElementId;
            try
            {
                // "No title" names are excluded first, because "NO TITLE" also contains "TITLE".
                // The first remaining name with a title word wins; otherwise the first other valid
                // type is used.
                foreach (var id in vp.GetValidTypes())
                {
                    var nome = (_doc.GetElement(id) as ElementType)?.Name?.ToUpperInvariant() ?? "";
                    if (nome.Contains("SEM") && (nome.Contains("TITULO") || nome.Contains("TÍTULO"))
                        || nome.Contains("NO TITLE") || nome.Contains("NOTITLE")) continue;
                    if (nome.Contains("TITULO") || nome.Contains("TÍTULO") || nome.Contains("TITLE")) return id;
                    if (fallback == ElementId.InvalidElementId) fallback = id;
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Yields the eight corners of an axis-aligned box in the box's own coordinates; the
        /// callers apply the transform.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<XYZ> Cantos(XYZ mn, XYZ mx)
        {
            yield return new XYZ(mn.X, mn.Y, mn.Z); yield return new XYZ(mx.X, mn.Y, mn.Z);
            yield return new XYZ(mn.X, mx.Y, mn.Z); yield return new XYZ(mx.X, mx.Y, mn.Z);
            yield return new XYZ(mn.X, mn.Y, mx.Z); yield return new XYZ(mx.X, mn.Y, mx.Z);
            yield return new XYZ(mn.X, mx.Y, mx.Z); yield return new XYZ(mx.X, mx.Y, mx.Z);
        }
    }
}
