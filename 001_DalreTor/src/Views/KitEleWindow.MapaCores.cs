/*
 * Builds a colour-coded 3D map of the electrical kit in Revit, keyed either by part codes or by
 * sub-part codes taken from _pecas, plus a drafting-view legend and conduit tags. GerarMapaCores
 * drives the whole process inside one transaction. It gathers and sorts the codes, creates an
 * isometric view and isolates the kit's elements. It then colours each code either through one
 * parameter filter per code or, above 60 codes, through per-element overrides. The helpers find or
 * create filters, prune stale ones by a shared name prefix, and choose filterable categories.
 * Colours come from each code's index in the sorted list, so the legend, filters and overrides for
 * the same code get the same colour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using DalreTor.Models;
using DalreTor.Services;
using Color = Autodesk.Revit.DB.Color;

namespace DalreTor.Views
{
    public partial class KitEleWindow : Window
    {
        /// <summary>
        /// Entry point for both map kinds: porSubpeca selects sub-part codes and the sub-part
        /// parameter, otherwise part codes are used. Validation failures return with a warning
        /// before any transaction opens, and later exceptions are reported through Erro.
        /// </summary>
        private void GerarMapaCores(bool porSubpeca)
        {
            var nomeUnidade = porSubpeca ? "subpeça" : "peça";
            // Drops blank codes, null sub-parts and the "Não Definido" placeholder, then removes
            // duplicates and sorts case-insensitively. A code's position in this list fixes its
            // colour. For example, ["b2","A1","a1"] becomes ["A1","b2"], with A1 at index 0.
            var codigos = _pecas.SelectMany(p => porSubpeca ? p.SubPecas.Select(s => s?.Id) : new[] { p.Id })
                .Where(c => !string.IsNullOrWhiteSpace(c) && !c.Equals("Não Definido", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (codigos.Count == 0)
            {
                Aviso($"Nenhuma {nomeUnidade} para colorir — rode 'Calcular' primeiro.");
                return;
            }

            // Null means the RALNETIX parameter for this mode is absent, so no filter rule could
            // be built.
            var paramId = _calculator.ParamIdPecaOuSub(porSubpeca);
            if (paramId == null)
            {
                Aviso($"Parâmetro RALNETIX_{(porSubpeca ? "Sub Peça" : "Peça")} não encontrado — clique em 'Injetar Parâmetros'.");
                return;
            }

            // 61 or more codes switch to per-element overrides; 60 or fewer get one view filter
            // per code.
            var modoRapido = codigos.Count > 60; // a partir daqui o que pesa é um filtro por código

            try
            {
                LimparPreviewControl();
                ProgressoIniciar($"Montando o mapa de {nomeUnidade}s...", codigos.Count);

                // Só as categorias do kit que aceitam filtro por esse parâmetro — passar uma categoria
                // inválida faz o Revit JOGAR EXCEÇÃO e o mapa inteiro falhava.
                var cats = CategoriasFiltraveis(_calculator.CategoriasKitIds(), paramId);
                // This list is empty when none of the kit categories is filterable at all.
                if (cats.Count == 0)
                {
                    Erro("Nenhuma categoria do kit aceita filtro por RALNETIX_" + (porSubpeca ? "Sub Peça" : "Peça") + ".", null);
                    return;
                }

                var nomeVista = "KIT ELE - MAPA DE " + (porSubpeca ? "SUBPEÇAS" : "PEÇAS");
                View3D vista = null;
                var aplicados = 0;
                string primeiroErro = null;

                // The view, filters, tags and legend are all created in this one transaction. If
                // an exception escapes before Commit, the using block disposes it uncommitted and
                // Revit discards the changes.
                using (var t = new Transaction(_doc, "Kit Elétrico — Mapa de cores"))
                {
                    t.Start();

                    // Takes the first 3D view family type found; a project without one aborts the
                    // map through the outer catch.
                    var typeId = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                        .FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional)?.Id
                        ?? throw new InvalidOperationException("Nenhum tipo de vista 3D disponível no projeto.");
                    vista = View3D.CreateIsometric(_doc, typeId);
                    OrganizarVista(vista, temporaria: true);

                    // Dois modos. O por FILTRO cria um filtro de vista por código; o modo RÁPIDO pinta
                    // elemento a elemento com SetElementOverrides, sem criar filtros. Então o por filtro
                    // só vale com POUCOS códigos; com muitos, cai no rápido.

                    // Coleta, de uma vez, os elementos de cada código (vão para o set de isolamento final).
                    var idsPorCodigo = new Dictionary<string, List<ElementId>>(StringComparer.OrdinalIgnoreCase);
                    // Merges element ids under a code key case-insensitively, so codes differing
                    // only in case share one list. Blank codes are skipped, but "Não Definido" is
                    // not, so its elements still enter the isolation set.
                    void Junta(string cod, List<ElementId> idsCod)
                    {
                        if (string.IsNullOrWhiteSpace(cod)) return;
                        if (!idsPorCodigo.TryGetValue(cod, out var lst)) idsPorCodigo[cod] = lst = new List<ElementId>();
                        lst.AddRange(idsCod);
                    }

                    // Each code's ids come from the calculator's complete lookup passed through
                    // IncluirSuperComponentes. Repeated ids are tolerated here and removed later
                    // with Distinct.
                    if (porSubpeca)
                    {
                        foreach (var sq in _pecas.SelectMany(p => p.SubPecas).Where(sq => sq != null && !string.IsNullOrWhiteSpace(sq.Id)))
                            Junta(sq.Id, IncluirSuperComponentes(_calculator.ElementIdsDaSubpecaCompleto(sq.Id)));
                    }
                    else
                    {
                        foreach (var pq in _pecas.Where(pq => !string.IsNullOrWhiteSpace(pq.Id)))
                            Junta(pq.Id, IncluirSuperComponentes(_calculator.ElementIdsDaPecaCompleto(pq.Id)));
                    }

                    // Isola na vista o kit inteiro (junto com os quadros) para o mapa mostrar só ele.
                    var idsIsolar = idsPorCodigo.Values.SelectMany(x => x).Distinct().ToList();
                    // The quadros join the isolation set, but they belong to no code and so get no
                    // colour.
                    var idsQuadros = IncluirSuperComponentes(_calculator.ElementIdsDosQuadros());
                    if (idsQuadros.Count > 0) idsIsolar = idsIsolar.Concat(idsQuadros).Distinct().ToList();
                    if (idsIsolar.Count > 0)
                        AplicarVisibilidadeKit(vista, idsIsolar, ViewDetailLevel.Fine);

                    // Sombreado com arestas, para as cores aparecerem nas superfícies.
                    try { vista.DisplayStyle = DisplayStyle.ShadingWithEdges; } catch { }
                    // Runs before any filter is created, so a leftover filter for a code that no
                    // longer exists is deleted while filters for current codes survive to be
                    // reused.
                    ApagarFiltrosKitOrfaos(porSubpeca, codigos); // limpa filtros de mapa antigo / de códigos que sumiram

                    // InvalidElementId when the project has no solid fill; the overrides then
                    // colour only lines, not surfaces.
                    var cheioId = PadraoSolido();
                    for (var i = 0; i < codigos.Count; i++)
                    {
                        ProgressoPasso(i + 1, $"Colorindo {i + 1}/{codigos.Count} — {codigos[i]}...");
                        var cor = CorDaSerie(i, codigos.Count);
                        // In fast mode this loop stops on its first pass after one progress step;
                        // the per-element block below does the colouring.
                        if (modoRapido) break;
                        // Filter names are the prefix plus the code, passed through
                        // NomeRevitSeguro. ApagarFiltrosKitOrfaos builds names the same way, so
                        // reuse and pruning look at identical names.
                        var filtro = AcharOuCriarFiltro(NomeRevitSeguro(PrefixoFiltro(porSubpeca) + codigos[i]), cats, paramId,
                            codigos[i], out var erroFiltro);
                        // Only the first failure message is kept for the final status; the failing
                        // code is skipped and stays uncoloured.
                        if (filtro == null) { if (primeiroErro == null) primeiroErro = erroFiltro; continue; }
                        try
                        {
                            // This check stops a filter from being added twice, which matters when
                            // AcharOuCriarFiltro returned a filter that is already on the view.
                            if (!vista.GetFilters().Contains(filtro.Id)) vista.AddFilter(filtro.Id);
                            var ogs = new OverrideGraphicSettings();
                            ogs.SetProjectionLineColor(cor);
                            ogs.SetCutLineColor(cor);
                            if (cheioId != ElementId.InvalidElementId)
                            {
                                ogs.SetSurfaceForegroundPatternId(cheioId);
                                ogs.SetSurfaceForegroundPatternColor(cor);
                                ogs.SetCutForegroundPatternId(cheioId);
                                ogs.SetCutForegroundPatternColor(cor);
                            }
                            // A failure here is swallowed, and the code is simply not counted in
                            // aplicados.
                            vista.SetFilterOverrides(filtro.Id, ogs);
                            aplicados++;
                        }
                        catch { }
                    }

                    // Modo rápido: muitas peças → pinta cada elemento direto, sem criar um filtro por código.
                    if (modoRapido)
                    {
                        for (var i = 0; i < codigos.Count; i++)
                        {
                            ProgressoPasso(i + 1, $"Colorindo {i + 1}/{codigos.Count} — {codigos[i]}...");
                            // Codes with no collected id list are skipped and not counted. Colours
                            // still come from the code's index, so a skipped code does not shift
                            // the others.
                            if (!idsPorCodigo.TryGetValue(codigos[i], out var ids)) continue;
                            var cor = CorDaSerie(i, codigos.Count);
                            var ogs = new OverrideGraphicSettings();
                            ogs.SetProjectionLineColor(cor);
                            ogs.SetCutLineColor(cor);
                            if (cheioId != ElementId.InvalidElementId)
                            {
                                ogs.SetSurfaceForegroundPatternId(cheioId);
                                ogs.SetSurfaceForegroundPatternColor(cor);
                                ogs.SetCutForegroundPatternId(cheioId);
                                ogs.SetCutForegroundPatternColor(cor);
                            }
                            // Distinct removes ids that arrived more than once for this code. An
                            // element shared by two codes ends up with the later code's colour,
                            // because each SetElementOverrides call replaces the previous one.
                            foreach (var id in ids.Distinct())
                            {
                                try { vista.SetElementOverrides(id, ogs); } catch { }
                            }
                            aplicados++;
                        }
                    }

                    // Isola o kit de novo + enquadra a seção de trabalho.
                    if ((idsIsolar?.Count ?? 0) > 0)
                    {
                        // The section box is fitted only when CalcularBoundingBox yields a box;
                        // otherwise the view is isolated but not boxed.
                        var bb = CalcularBoundingBox(idsIsolar);
                        if (bb != null)
                        {
                            vista.SetSectionBox(bb);
                            vista.IsSectionBoxActive = true;
                        }
                        // Temporary isolation is converted to permanent so it outlasts the
                        // temporary hide/isolate mode.
                        vista.IsolateElementsTemporary(idsIsolar);
                        vista.ConvertTemporaryHideIsolateToPermanent();
                    }

                    // Any older view with the target name, other than the new one, is deleted
                    // first so the name can be reused. NomeUnicoVista then resolves any remaining
                    // clash, and if renaming still fails, the view's current name is used in the
                    // messages.
                    ApagarVistaPorNome(nomeVista, vista.Id);
                    nomeVista = NomeUnicoVista(nomeVista);
                    try { vista.Name = nomeVista; }
                    catch { nomeVista = vista.Name; }

                    // Tags e legenda só no modo por filtro; no modo rápido ficam de fora.
                    if (!modoRapido)
                        InserirTagsPecaNoMapa(vista, codigos, porSubpeca);

                    // The legend reuses the same codes list and index-based colours, so its
                    // squares match the map.
                    if (!modoRapido)
                    {
                        ProgressoPasso(codigos.Count, "Desenhando a legenda...");
                        DesenharLegendaMapa(porSubpeca, codigos);
                    }

                    // In filter mode, the reported count is the number of filters now on the view,
                    // not the loop counter.
                    if (!modoRapido) aplicados = vista.GetFilters().Count;
                    t.Commit();
                }

                // Pede ao Revit para abrir a vista criada.
                if (vista != null)
                {
                    // Requested after Commit, outside the transaction. A refusal is ignored, and
                    // the view stays in the project.
                    try { _uiDoc.RequestViewChange(vista); } catch { }
                }

                // Zero means no colour was set at all; the first filter error, when present, is
                // shown as the reason.
                if (aplicados == 0)
                    Aviso($"'{nomeVista}' criada, mas SEM cores" + (primeiroErro != null ? " — " + primeiroErro : " — nenhum filtro pôde ser aplicado."));
                else
                    ProgressoFim($"'{nomeVista}' criada · {aplicados} cor(es)" + (modoRapido ? $" · MODO RÁPIDO ({codigos.Count} códigos): cor por elemento, sem filtros/tags/legenda" : " + legenda") + (primeiroErro != null ? " · atenção: " + primeiroErro : "") + " — feche a janela para o Revit abrir a vista.");
            }
            catch (Exception ex) { Erro("Erro ao gerar o mapa de " + nomeUnidade + "s", ex); }
        }

        // -------- mapa de cores: helpers --------

        /// <summary>
        /// Coloca uma tag (número da peça/subpeça) por código na vista do mapa — no ponto médio do
        /// eletroduto mais longo do código. Exige uma família de tag de eletroduto com 'ralnetix' e 'peça'
        /// no nome (com 'sub' para subpeça). Se faltar ou falhar, segue sem tag.
        /// </summary>
        private void InserirTagsPecaNoMapa(View3D vista, List<string> codigos, bool porSubpeca)
        {
            // Picks the tag type by lower-cased family name. The name must contain "ralnetix" and
            // "peça" or "peca", and must contain "sub" exactly when tagging sub-parts. So
            // "RALNETIX Sub Peça" serves sub-parts and "RALNETIX Peça" serves parts.
            var tagType = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_ConduitTags)
                .Cast<FamilySymbol>().FirstOrDefault(s =>
                {
                    var n = (s.Family?.Name ?? "").ToLowerInvariant();
                    return n.Contains("ralnetix") && (n.Contains("peça") || n.Contains("peca")) && n.Contains("sub") == porSubpeca;
                });
            if (tagType == null) return;
            // An inactive symbol is activated and the document regenerated before tagging; this
            // relies on the caller's open transaction.
            if (!tagType.IsActive) { try { tagType.Activate(); _doc.Regenerate(); } catch { } }
            try { GarantirTagsVisiveis(vista); } catch { }

            foreach (var codigo in codigos)
            {
                try
                {
                    // Only conduits with a curve location are considered. The longest curve
                    // receives the tag, and codes without such a conduit get no tag.
                    var cond = (porSubpeca ? _calculator.ElementIdsDaSubpecaCompleto(codigo) : _calculator.ElementIdsDaPecaCompleto(codigo))
                        .Select(id => _doc.GetElement(id))
                        .Where(el => el is Conduit && el.Location is LocationCurve && ((LocationCurve)el.Location).Curve != null)
                        .OrderByDescending(el => ((LocationCurve)el.Location).Curve.Length)
                        .FirstOrDefault();
                    if (cond == null) continue;
                    // Parameter 0.5 with normalized set to true gives the curve midpoint, e.g. 5
                    // ft from either end of a 10 ft conduit.
                    var ponto = ((LocationCurve)cond.Location).Curve.Evaluate(0.5, true);
                    IndependentTag.Create(_doc, tagType.Id, vista.Id, new Autodesk.Revit.DB.Reference(cond), false, TagOrientation.Horizontal, ponto);
                }
                catch { }
            }
        }

        /// <summary>
        /// Cria uma vista de desenho com a legenda do mapa: para cada peça/subpeça, um quadrado
        /// sólido colorido + o número ao lado. Cores via overrides de elemento. Tudo na vista, nada no modelo.
        /// </summary>
        private ViewDrafting DesenharLegendaMapa(bool porSubpeca, List<string> codigos)
        {
            try
            {
                // When there is no drafting view type, or TextType(1.5) yields null, the legend is
                // skipped and null is returned.
                var typeId = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting)?.Id;
                var textType = TextType(1.5);
                if (typeId == null || textType == null) return null;
                var nomeVistaLeg = "KIT ELE - LEGENDA DE " + (porSubpeca ? "SUBPEÇAS" : "PEÇAS");
                var vista = ViewDrafting.Create(_doc, typeId);
                OrganizarVista(vista, temporaria: true);
                try { vista.Scale = 1; } catch { }
                var cheioId = PadraoSolido();
                var regionType = TipoRegiaoSolida(cheioId);
                ColocarTexto(vista, textType, new XYZ(0, 0, 0), "LEGENDA - " + (porSubpeca ? "SUBPEÇAS" : "PEÇAS"));
                // The title sits at the origin, and rows run downward from it.
                for (var i = 0; i < codigos.Count; i++)
                {
                    // Rows are spaced 0.013 apart: row 0 at y -0.013, row 1 at -0.026. The label
                    // sits at x 0.014, just right of the 0.009-wide square, and 0.001 above the
                    // square's top edge.
                    var y = -0.013 * (i + 1);
                    // Uses the same index and count as the map, so each legend colour equals its
                    // map colour.
                    var cor = CorDaSerie(i, codigos.Count);
                    var region = RegiaoQuadrada(vista, regionType, new XYZ(0, y, 0), 0.009);
                    if (region != null)
                    {
                        var ogs = new OverrideGraphicSettings();
                        ogs.SetProjectionLineColor(cor);
                        if (cheioId != ElementId.InvalidElementId) { ogs.SetSurfaceForegroundPatternId(cheioId); ogs.SetSurfaceForegroundPatternColor(cor); }
                        try { vista.SetElementOverrides(region.Id, ogs); } catch { }
                    }
                    ColocarTexto(vista, textType, new XYZ(0.014, y + 0.001, 0), codigos[i]);
                }
                // An older legend with the same name is deleted before renaming; unlike the map
                // view, no unique-name fallback is tried.
                ApagarVistaPorNome(nomeVistaLeg, vista.Id);
                try { vista.Name = nomeVistaLeg; } catch { }
                return vista;
            }
            catch { return null; }
        }

        /// <summary>Tipo de região preenchida com o padrão sólido (ou o primeiro que houver) — para o quadrado da legenda.</summary>
        private FilledRegionType TipoRegiaoSolida(ElementId solido)
        {
            try
            {
                var tipos = new FilteredElementCollector(_doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
                if (tipos.Count == 0) return null;
                // When solido is InvalidElementId or no type uses it, the first type is returned,
                // and the colour override then tints that type's pattern.
                return tipos.FirstOrDefault(t => t.ForegroundPatternId == solido) ?? tipos[0];
            }
            catch { return null; }
        }

        /// <summary>
        /// Draws a filled square of side lado with p as its top-left corner, tracing right, down,
        /// left and back up as one closed loop. It returns null when there is no region type or
        /// creation throws. For example, p (0,-0.013) with lado 0.009 gives corners (0,-0.013),
        /// (0.009,-0.013), (0.009,-0.022) and (0,-0.022).
        /// </summary>
        private FilledRegion RegiaoQuadrada(ViewDrafting view, FilledRegionType tipo, XYZ p, double lado)
        {
            if (tipo == null) return null;
            try
            {
                var p1 = p;
                var p2 = new XYZ(p.X + lado, p.Y, 0);
                var p3 = new XYZ(p.X + lado, p.Y - lado, 0);
                var p4 = new XYZ(p.X, p.Y - lado, 0);
                var loop = new CurveLoop();
                loop.Append(Line.CreateBound(p1, p2));
                loop.Append(Line.CreateBound(p2, p3));
                loop.Append(Line.CreateBound(p3, p4));
                loop.Append(Line.CreateBound(p4, p1));
                return FilledRegion.Create(_doc, tipo.Id, view.Id, new List<CurveLoop> { loop });
            }
            catch { return null; }
        }

        /// <summary>
        /// Apaga filtros de vista de mapa que sobraram de códigos cujas peças/subpeças sumiram.
        /// </summary>
        private int ApagarFiltrosKitOrfaos(bool porSubpeca, List<string> codigosAtuais)
        {
            // Counts deleted filters; it stays 0 if the lookup itself throws.
            var apagados = 0;
            try
            {
                var prefixo = PrefixoFiltro(porSubpeca);
                // Live names are rebuilt with the same prefix and NomeRevitSeguro transform as
                // AcharOuCriarFiltro, so they compare like with like, case-insensitively.
                var vivos = new HashSet<string>(codigosAtuais.Select(x => NomeRevitSeguro(prefixo + x)), StringComparer.OrdinalIgnoreCase);
                // Any filter whose name starts with this mode's prefix and is not a live name
                // counts as stale, including filters made by hand that share the prefix.
                var caducos = new FilteredElementCollector(_doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>()
                    .Where(f => f.Name.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
                    .Where(f => !vivos.Contains(f.Name))
                    .Select(f => f.Id)
                    .ToList();
                foreach (var id in caducos)
                {
                    try { _doc.Delete(id); apagados++; }
                    catch { /* ainda aplicado em alguma vista — deixa quieto */ }
                }
            }
            catch { }
            return apagados;
        }

        /// <summary>Filtro deste código: reaproveita o que já existe no projeto ou cria um novo.</summary>
        private ParameterFilterElement AcharOuCriarFiltro(string nome, List<ElementId> cats, ElementId paramId, string valor, out string erro)
        {
            erro = null;
            try
            {
                // Lookup is by name only: an existing filter is returned as it is, without
                // checking its categories or rule against cats, paramId or valor.
                var existente = new FilteredElementCollector(_doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>()
                    .FirstOrDefault(f => f.Name.Equals(nome, StringComparison.OrdinalIgnoreCase));
                if (existente != null) return existente;

                // New filters use an equals rule comparing the parameter with the code text.
                var regra = ParameterFilterRuleFactory.CreateEqualsRule(paramId, valor);
                // If creation throws, the exception message is returned through erro and the
                // filter is null.
                return ParameterFilterElement.Create(_doc, nome, cats, new ElementParameterFilter(regra));
            }
            catch (Exception ex) { erro = ex.Message; return null; }
        }

        /// <summary>Só as categorias deste projeto que aceitam filtro por esse parâmetro. Se incluir uma
        /// que não aceita, a API JOGA EXCEÇÃO e o filtro inteiro falha. Se nenhuma categoria tem o
        /// parâmetro, fica com as categorias filtráveis.</summary>
        private List<ElementId> CategoriasFiltraveis(List<ElementId> cats, ElementId paramId)
        {
            try
            {
                // Categories outside the filterable set are dropped first; if none remain, the
                // empty list goes back and the caller aborts.
                var filtraveis = new HashSet<ElementId>(ParameterFilterUtilities.GetAllFilterableCategories());
                var dasCats = cats.Where(filtraveis.Contains).ToList();
                if (dasCats.Count == 0) return dasCats;
                var comParam = dasCats.Where(c =>
                {
                    // Each category is tested on its own, and a test that throws counts as not
                    // having the parameter.
                    try { return ParameterFilterUtilities.GetFilterableParametersInCommon(_doc, new List<ElementId> { c }).Contains(paramId); }
                    catch { return false; }
                }).ToList();
                // Categories that carry the parameter are preferred; if none do, all filterable
                // kit categories are returned. If the outer code throws, the input list comes back
                // unchanged.
                return comParam.Count > 0 ? comParam : dasCats;
            }
            catch { return cats; }
        }

        /// <summary>
        /// Returns the first fill pattern that is a solid fill, or InvalidElementId when none
        /// exists or the lookup throws; callers check for InvalidElementId before setting surface
        /// patterns.
        /// </summary>
        private ElementId PadraoSolido()
        {
            try
            {
                return new FilteredElementCollector(_doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                    .FirstOrDefault(f => f.GetFillPattern()?.IsSolidFill == true)?.Id ?? ElementId.InvalidElementId;
            }
            catch { return ElementId.InvalidElementId; }
        }

        /// <summary>Cor da série #n de N: o matiz é espalhado pelo ângulo de ouro (máxima diferença entre
        /// vizinhos), com valor alternado entre vizinhos.</summary>
        private static Color CorDaSerie(int i, int n)
        {
            // Golden-angle hues: i=0 gives 0°, i=1 gives 137.508°, i=2 gives 275.016° and i=3
            // gives 52.524°, so consecutive codes land far apart on the colour wheel.
            var h = (i * 137.508) % 360.0;
            const double s = 0.72;
            // Even indexes are brighter (0.9) and odd ones darker (0.7), so neighbours also differ
            // in brightness.
            var v = (i % 2 == 0) ? 0.9 : 0.7;
            HsvParaRgb(h, s, v, out var r, out var g, out var b);
            return new Color((byte)r, (byte)g, (byte)b);
        }

        /// <summary>
        /// HSV-to-RGB conversion with h in degrees and s and v from 0 to 1. For example, h=137.508,
        /// s=0.72, v=0.7 gives sector 2, f≈0.2918, p=0.196 and t≈0.343. The result is (p,v,t)·255,
        /// about (50, 178, 87).
        /// </summary>
        private static void HsvParaRgb(double h, double s, double v, out int r, out int g, out int b)
        {
            // hi is the 60° sector of the hue and f is the fraction within it. CorDaSerie always
            // passes h below 360, so hi stays within 0–5, and % 6 also keeps it there.
            int hi = (int)Math.Floor(h / 60) % 6;
            double f = h / 60 - Math.Floor(h / 60);
            double p = v * (1 - s), q = v * (1 - f * s), t = v * (1 - (1 - f) * s);
            double rr, gg, bb;
            switch (hi)
            {
                case 0: rr = v; gg = t; bb = p; break;
                case 1: rr = q; gg = v; bb = p; break;
                case 2: rr = p; gg = v; bb = t; break;
                case 3: rr = p; gg = q; bb = v; break;
                case 4: rr = t; gg = p; bb = v; break;
                default: rr = v; gg = p; bb = q; break;
            }
            // Channels are scaled to 0–255 and rounded. With v at most 0.9, no channel exceeds
            // 230, so the byte casts in CorDaSerie keep the values as they are.
            r = (int)Math.Round(rr * 255); g = (int)Math.Round(gg * 255); b = (int)Math.Round(bb * 255);
        }
    }
}
