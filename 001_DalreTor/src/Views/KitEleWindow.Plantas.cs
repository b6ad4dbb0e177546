using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace DalreTor.Views
{
    public partial class KitEleWindow
    {
        /// <summary>
        /// Uma planta de piso por SubPeça e uma por Peça ('KIT ELE - PLANTA-SUB ...' e
        /// 'KIT ELE - PLANTA-PECA ...'). A planta da Peça fica no nível DAQUELA peça;
        /// a da SubPeça, no nível da SubPeça.
        /// </summary>
        private void BtnGerarPlantas_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                LimparPreviewControl();
                // não dá para gerar planta por cima de uma vista isolada/ocultada
                if (!SairDaVistaDoKit()) return;
                // Codes equal to "Não Definido" in any letter case are placeholders and get no
                // colour or plan; Distinct and OrderBy use the same comparer so codes differing
                // only in case collapse to one.
                var codigos = _pecas.Select(p => p.Id)
                    .Where(c => !string.IsNullOrWhiteSpace(c) && !c.Equals("Não Definido", StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
                var subs = _pecas.SelectMany(p => p.SubPecas).Select(s => s?.Id)
                    .Where(c => !string.IsNullOrWhiteSpace(c) && !c.Equals("Não Definido", StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
                // Only sub-pieces are checked: with sub-pieces but no valid piece codes, every
                // plan still gets colour index 0.
                if (subs.Count == 0) { Aviso("Nenhuma subpeça — rode 'Calcular' antes."); return; }

                var corPeca = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < codigos.Count; i++) corPeca[codigos[i]] = i;

                var paramPeca = _calculator.ParamIdPecaOuSub(false);
                var paramSub = _calculator.ParamIdPecaOuSub(true);
                if (paramPeca == null || paramSub == null)
                {
                    Aviso("Parâmetros RALNETIX_Peça/Sub Peça não injetados — clique em 'Injetar Parâmetros'.");
                    return;
                }
                // tipo: Planta de Piso
                var vft = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(t => t.ViewFamily == ViewFamily.FloorPlan);
                if (vft == null) { Aviso("Sem tipo de Planta de Piso no projeto."); return; }

                var idsKitCats = _calculator.CategoriasKitIds();
                int criadas = 0, semCor = 0;
                var diag = new StringBuilder();
                bool filtrarPorModo = !string.IsNullOrEmpty(_calculator.ModoEscopo);
                // Only the whole-kit reference level is kept for the CAD report after the
                // transaction, even though each plan may sit on a different level.
                var ultimoNivel = ElementId.InvalidElementId;

                using (var t = new Transaction(_doc, "Gerar Plantas do Kit"))
                {
                    t.Start();
                    // regerar descarta as plantas antigas do kit antes de criar as novas
                    ApagarPlantasKit();
                    // envelope de todas as peças (com seus componentes) como recorte de reserva
                    var idsCompleto = IncluirSuperComponentes(_pecas.Where(p => !string.IsNullOrWhiteSpace(p.Id))
                        .SelectMany(p => _calculator.ElementIdsDaPecaCompleto(p.Id)).Distinct().ToList());
                    var bbox = CalcularBoundingBox(idsCompleto);
                    var nivelId = NivelParaPlanta(bbox);
                    // Rolling back here also undoes ApagarPlantasKit, so old plans survive when no
                    // level exists.
                    if (nivelId == ElementId.InvalidElementId) { t.RollBack(); Aviso("Nenhum Nível encontrado p/ a planta."); return; }
                    ultimoNivel = nivelId;

                    // Cada planta pertence ao pavimento REAL dos componentes que compõem o conjunto.
                    var niveis = NiveisParaPlantas();

                    // envelope por nível, como alternativa quando a peça não tem recorte próprio:
                    var bboxPorNivel = idsCompleto.GroupBy(id => NivelDoElemento(id, niveis)).Where(g => g.Key != ElementId.InvalidElementId)
                        .ToDictionary(g => g.Key, g => CalcularBoundingBox(g.ToList()));

                    diag.AppendLine("Pavimento de cada planta (nível de referência dos elementos; os elementos elétricos dos OUTROS pavimentos ficam escondidos na planta):");

                    // ELEMENTOS DE CADA CATEGORIA DO KIT: BoundingBox real e nível de cada um,
                    // para esconder nas plantas os que são de outro pavimento.
                    var outrosCache = new List<(ElementId Id, ElementId NivelId, BoundingBoxXYZ Bbox)>();
                    foreach (var catId in idsKitCats)
                    {
                        try
                        {
                            foreach (var el in new FilteredElementCollector(_doc).OfCategoryId(catId).WhereElementIsNotElementType())
                            {
                                BoundingBoxXYZ elBbox = null;
                                // Some elements throw when asked for a box; they are skipped
                                // rather than stopping the whole cache.
                                try { elBbox = el.get_BoundingBox(null); } catch { }
                                if (elBbox != null)
                                    outrosCache.Add((el.Id, NivelDoElemento(el.Id, niveis), elBbox));
                            }
                        }
                        catch { }
                    }

                    // barra de progresso: um passo por subpeça
                    ProgressoIniciar("Gerando plantas do kit...", subs.Count);
                    // The step count matches subs.Count only when no sub-piece code repeats across
                    // pieces; a repeated code adds extra steps and overwrites the plan name
                    // through NomeUnicoMapa.
                    int passo = 0;

                    foreach (var p in _pecas.Where(x => !string.IsNullOrWhiteSpace(x.Id)))
                    {
                        var idsPecaPlanta = IncluirSuperComponentes(_calculator.ElementIdsDaPecaCompleto(p.Id));
                        // A piece with no elements takes the reference level from the whole-kit
                        // envelope; a sub-piece without elements inherits the piece level on the
                        // line below.
                        var nivelPeca = idsPecaPlanta.Count > 0 ? NivelDosElementos(idsPecaPlanta, niveis, nivelId) : nivelId;
                        // The piece plan is cropped to the envelope of all kit elements on its
                        // storey, not to the piece itself; if that storey has no envelope, the
                        // whole-kit envelope is used.
                        var bbPeca = bboxPorNivel.TryGetValue(nivelPeca, out var bPecaNivel) && bPecaNivel != null ? bPecaNivel : bbox;
                        foreach (var sp in p.SubPecas.Where(s => s != null && !string.IsNullOrWhiteSpace(s.Id)))
                        {
                            passo++;
                            ProgressoPasso(passo, $"Planta {passo}/{subs.Count} — {sp.Id}...");

                            // The colour index is the piece code's position in the sorted,
                            // case-insensitive code list, so the same code keeps the same colour
                            // between runs while the set of codes is unchanged. Max(1, …) keeps
                            // the series size from being zero when no valid piece code exists.
                            var cor = CorDaSerie(corPeca.TryGetValue(p.Id, out var ix) ? ix : 0, Math.Max(1, codigos.Count));
                            // cada planta-sub tem o recorte da SUA caixa (alternativa: o da peça):
                            var idsSub = IncluirSuperComponentes(_calculator.ElementIdsDaSubpecaCompleto(sp.Id));
                            // A sub-piece without elements, or whose box cannot be computed, falls
                            // back to the piece box, which in turn falls back to the envelope of
                            // all pieces.
                            var bbSub = (idsSub.Count > 0 ? CalcularBoundingBox(idsSub) : null) ?? bbPeca;
                            var nivelSub = idsSub.Count > 0 ? NivelDosElementos(idsSub, niveis, nivelPeca) : nivelPeca;
                            var setSub = new HashSet<ElementId>(idsSub);
                            var r = GerarUmaPlanta("KIT ELE - PLANTA-SUB " + sp.Id, vft.Id, nivelSub, bbSub, 0.8, 50, idsKitCats,
                                idsSub, sp.Id, cor, filtrarPorModo, paramSub, true,
                                OutrosPavimentos(outrosCache, nivelSub, setSub, bbSub, 0.8));
                            // _ultimaFaixa is read straight after each GerarUmaPlanta call,
                            // because the next call overwrites it; reading it later would report
                            // the piece plan's range for the sub-piece.
                            var fSub = _ultimaFaixa;
                            // A negative result means ViewPlan.Create failed and no plan exists;
                            // zero means the plan was made but no element took the colour
                            // override, which is counted as "without colour".
                            if (r >= 0) { criadas++; if (r == 0) semCor++; }
                            var setPlanta = new HashSet<ElementId>(idsPecaPlanta);
                            // The piece plan is named after the sub-piece code, so one piece plan
                            // is created per sub-piece, not one per piece.
                            var r2 = GerarUmaPlanta("KIT ELE - PLANTA-PECA " + sp.Id, vft.Id, nivelPeca, bbPeca, 0.8, 100, idsKitCats,
                                idsPecaPlanta, p.Id, cor, filtrarPorModo, paramPeca, false,
                                OutrosPavimentos(outrosCache, nivelPeca, setPlanta, bbPeca, 0.8));
                            var fPecaCor = _ultimaFaixa;
                            if (r2 >= 0) { criadas++; if (r2 == 0) semCor++; }
                            diag.AppendLine($"  {sp.Id}: planta-sub no nível '{NomeNivel(nivelSub)}' ({Math.Max(0, r)} elemento(s) pintado(s); {fSub}) · planta-peça ({p.Id}) no '{NomeNivel(nivelPeca)}' ({Math.Max(0, r2)} pintado(s); {fPecaCor})");
                        }
                    }
                    t.Commit();
                }

                var diagCad = DiagnosticoCad(ultimoNivel, out var cadProblemas);
                SalvarRelatorio("CalvoFen_Plantas.txt",
                    $"Plantas de kit criadas: {criadas}\nSem cor (nenhum elemento pintado): {semCor}\n{diag}{diagCad}");
                if (semCor > 0) Aviso($"{criadas} planta(s) criada(s), mas {semCor} SEM cor — nenhum elemento do kit para pintar (rode 'Calcular' de novo?).");
                else ProgressoFim($"{criadas} planta(s) criada(s) — 'KIT ELE - PLANTA-SUB/PLANTA-PECA ...'.");
                if (cadProblemas > 0)
                    Aviso($"{cadProblemas} CAD não vai aparecer nas plantas geradas.\n\n" +
                          "Motivo mais comum: o DWG foi importado com \"Somente na vista atual\" — nesse modo ele pertence a UMA vista e nenhuma vista nova o enxerga.\n\n" +
                          "Conserto: reimporte o CAD com essa opção DESMARCADA (ou vincule em vez de importar).\n\n" +
                          "Detalhes por arquivo em %TEMP%\\CalvoFen_Plantas.txt");
            }
            catch (Exception ex) { Erro("Erro ao gerar as plantas do kit", ex); }
        }

        private int GerarUmaPlanta(string nome, ElementId vftId, ElementId nivelId, BoundingBoxXYZ bbox, double margemFt, int escala,
            List<ElementId> cats, List<ElementId> idsKit, string codigo, Color cor, bool esconderLajes, ElementId paramId,
            bool porSub, List<ElementId> esconder)
        {
            ViewPlan plan;
            try { plan = ViewPlan.Create(_doc, vftId, nivelId); }
            catch { return -1; }
            OrganizarVista(plan, false);
            // The template is removed before any setting below; a template would lock scale, range
            // and overrides.
            try { plan.ViewTemplateId = ElementId.InvalidElementId; } catch { }
            LimparVisibilidadeHerdada(plan);

            // NomeUnicoMapa is applied because two views cannot share a name; any failure leaves
            // the default name.
            try { plan.Name = NomeUnicoMapa(nome); } catch { }
            try { plan.DetailLevel = ViewDetailLevel.Fine; } catch { }
            try { plan.Scale = escala; } catch { }
            // disciplina Elétrica; estilo de exibição Linhas Ocultas
            try { plan.Discipline = ViewDiscipline.Electrical; } catch { }
            try { plan.DisplayStyle = DisplayStyle.HLR; } catch { }
            // código gravado no parâmetro de descrição da vista
            try { var pMark = plan.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION); if (pMark != null && !pMark.IsReadOnly) pMark.Set(codigo); } catch { }
            // faixa da planta (ver AjustarViewRange)
            AjustarViewRange(plan);
            AjustarFaixaAosElementos(plan, idsKit, esconderLajes);
            if (bbox != null) RecortarPlanta(plan, bbox, margemFt);

            // oculta os elementos dos outros pavimentos
            if (esconder != null && esconder.Count > 0)
            {
                try
                {
                    // Only elements that can be hidden in this plan are passed on, since
                    // HideElements fails as a whole if one of them cannot be hidden.
                    var paraOcultar = esconder.Where(id => { try { return _doc.GetElement(id)?.CanBeHidden(plan) == true; } catch { return false; } }).ToList();
                    if (paraOcultar.Count > 0) plan.HideElements(paraOcultar);
                }
                catch { }
            }

            // linhas das categorias do kit em CINZA, superfícies totalmente transparentes…
            var sh = PadraoSolido();
            var gray = new Color(80, 80, 80);
            var ogsGray = new OverrideGraphicSettings();
            ogsGray.SetProjectionLineColor(gray); ogsGray.SetCutLineColor(gray);
            // Transparency 100 leaves only grey lines for the kit categories so the painted
            // elements stand out.
            ogsGray.SetProjectionLineWeight(1); ogsGray.SetHalftone(false); ogsGray.SetSurfaceTransparency(100);
            foreach (var catId in cats ?? new List<ElementId>())
            { try { if (plan.IsCategoryOverridable(catId)) plan.SetCategoryOverrides(catId, ogsGray); } catch { } }

            // …e os elementos da peça pintados na cor da série, por ELEMENTO (vale também
            // para categorias não filtráveis)
            var ogsCor = new OverrideGraphicSettings();
            ogsCor.SetProjectionLineColor(cor); ogsCor.SetCutLineColor(cor);
            ogsCor.SetProjectionLineWeight(5); ogsCor.SetHalftone(false); ogsCor.SetSurfaceTransparency(0);
            // Without a solid fill pattern only the lines get the colour; surfaces and cuts stay
            // unfilled.
            if (sh != ElementId.InvalidElementId)
            {
                ogsCor.SetSurfaceForegroundPatternId(sh); ogsCor.SetSurfaceForegroundPatternColor(cor);
                ogsCor.SetSurfaceBackgroundPatternId(sh); ogsCor.SetSurfaceBackgroundPatternColor(cor);
                ogsCor.SetCutForegroundPatternId(sh); ogsCor.SetCutForegroundPatternColor(cor);
                ogsCor.SetCutBackgroundPatternId(sh); ogsCor.SetCutBackgroundPatternColor(cor);
            }
            int aplicados = 0;
            foreach (var id in idsKit ?? new List<ElementId>())
            { try { plan.SetElementOverrides(id, ogsCor); aplicados++; } catch { } }

            // …e um FILTRO da vista pelo código, com a mesma cor, somado ao override por elemento.
            // Nomes 'KIT ELE ...' para a reexecução apagar os filtros antigos antes de gerar de novo.
            try
            {
                // 'KIT ELE PLANTA-SUB <código>' ou 'KIT ELE PLANTA-PECA <código>'
                var nomeFiltro = NomeRevitSeguro((porSub ? "KIT ELE PLANTA-SUB " : "KIT ELE PLANTA-PECA ") + codigo);
                // remove o filtro homônimo antes de recriar
                foreach (var oldFilterId in new FilteredElementCollector(_doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>()
                    .Where(f => f.Name.Equals(nomeFiltro, StringComparison.OrdinalIgnoreCase)).Select(f => f.Id).ToList())
                {
                    // The old filter is deleted by name first, so AcharOuCriarFiltro creates a new
                    // one with the current categories and code instead of reusing a stale rule.
                    try { _doc.Delete(oldFilterId); } catch { }
                }
                // Colouring by element is already applied above, so a missing parameter only skips
                // the filter.
                if (paramId != null)
                {
                    var catsFiltro = CategoriasFiltraveis(cats, paramId);
                    var fltPlan = AcharOuCriarFiltro(nomeFiltro, catsFiltro, paramId, codigo, out var erroFiltroPlan);
                    if (fltPlan != null) { plan.AddFilter(fltPlan.Id); plan.SetFilterOverrides(fltPlan.Id, ogsCor); }
                }
            }
            catch { }
            // The count is of element overrides that succeeded; the filter's effect is not
            // included.
            return aplicados;
        }

        /// <summary>
        /// Filtro da vista com a REGRA "valor do parâmetro ≠ valor". Reaproveita um filtro
        /// existente com o mesmo nome; em caso de falha devolve null e a mensagem em 'erro'.
        /// </summary>
        private ParameterFilterElement AcharOuCriarFiltroDif(string nome, List<ElementId> cats, ElementId paramId, string valor, out string erro)
        {
            erro = null;
            try
            {
                var existente = new FilteredElementCollector(_doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>()
                    .FirstOrDefault(f => f.Name.Equals(nome, StringComparison.OrdinalIgnoreCase));
                // An existing filter with the same name is returned unchanged, even if its
                // categories, parameter or value differ from the ones asked for.
                if (existente != null) return existente;
                var val = ParameterFilterRuleFactory.CreateNotEqualsRule(paramId, valor);
                return ParameterFilterElement.Create(_doc, nome, cats, new ElementParameterFilter(val));
            }
            catch (Exception ex) { erro = ex.Message; return null; }
        }

        /// <summary>
        /// Relatório sobre os CAD de fundo: onde ficam na elevação, se entram na faixa da vista
        /// e se são "visíveis só na vista atual" — caso em que não aparecem numa vista nova.
        /// Não conserta, só diagnostica; 'problemas' conta os CADs só de uma vista ou fora da faixa.
        /// </summary>
        private string DiagnosticoCad(ElementId nivelId, out int problemas)
        {
            problemas = 0;
            var sb = new StringBuilder();
            sb.AppendLine("--- CAD DE FUNDO (por que aparece/some) ---");
            try
            {
                // elevação do nível: a faixa da vista é relativa a ele
                double elevacao = 0;
                string nomeNivel = "?";
                try { if (_doc.GetElement(nivelId) is Level lvl) { elevacao = lvl.Elevation; nomeNivel = lvl.Name; } } catch { }
                sb.AppendLine($"Nível das plantas: '{nomeNivel}'");
                sb.AppendLine("Faixa da vista: profundidade -0,30 m · corte +2,75 m · topo +3,05 m (relativo ao nível)");
                var imports = new FilteredElementCollector(_doc).OfClass(typeof(ImportInstance)).Cast<ImportInstance>().ToList();
                if (imports.Count == 0) { sb.AppendLine("Nenhum CAD importado/vinculado neste arquivo."); return sb.ToString(); }
                foreach (var ii in imports)
                {
                    string tipo = "?";
                    try { tipo = _doc.GetElement(ii.GetTypeId())?.Name ?? "?"; } catch { }
                    // A view-specific import has an owner view; such a CAD shows only there, so
                    // any newly created plan cannot show it.
                    bool estaVista = ii.OwnerViewId != ElementId.InvalidElementId && ii.OwnerViewId != null;
                    string visib = "todas as vistas";
                    if (estaVista)
                    {
                        string nomeVista = "?";
                        try { nomeVista = _doc.GetElement(ii.OwnerViewId) is View v ? v.Name : "?"; } catch { }
                        visib = $"SÓ na vista '{nomeVista}'";
                    }
                    string altura = "cota não lida";
                    bool foraFaixa = false;
                    try
                    {
                        var bb = ii.get_BoundingBox(null);
                        if (bb != null)
                        {
                            // Min and Max are in the box's own coordinates and must be transformed
                            // before their Z is compared with the level elevation.
                            var min = bb.Transform.OfPoint(bb.Min);
                            var max = bb.Transform.OfPoint(bb.Max);
                            double de = Math.Min(min.Z, max.Z) - elevacao;
                            double ate = Math.Max(min.Z, max.Z) - elevacao;
                            double dM = UnitUtils.ConvertFromInternalUnits(de, UnitTypeId.Meters);
                            double aM = UnitUtils.ConvertFromInternalUnits(ate, UnitTypeId.Meters);
                            altura = $"de {dM:0.00} m a {aM:0.00} m acima do nível";
                            // Offsets here are raw internal units (feet), matching
                            // AjustarViewRange: the range is -1.0 to 10.0 ft from the level. A CAD
                            // is out of range only if it lies wholly below -1 ft or wholly above
                            // 10 ft; partial overlap counts as inside.
                            foraFaixa = ate < -1.0 || de > 10.0;
                        }
                    }
                    catch { }
                    // An import counts once even if it is both view-specific and out of range.
                    if (estaVista || foraFaixa) problemas++;
                    string veredito = estaVista ? ">> NÃO VAI APARECER: importado com 'Somente na vista atual'. Reimporte sem essa opção."
                        : foraFaixa ? ">> NÃO VAI APARECER: fora da faixa da vista. Mova o CAD para o nível do apto."
                        : "ok: dentro da faixa e visível em qualquer vista";
                    sb.AppendLine($"  '{tipo}' · {visib} · {altura}");
                    sb.AppendLine($"     {veredito}");
                }
            }
            catch (Exception ex) { sb.AppendLine($"Falhou: {ex.Message}"); }
            return sb.ToString();
        }

        private void AjustarViewRange(ViewPlan plan)
        {
            try
            {
                var vr = plan.GetViewRange();
                // faixa relativa ao nível: topo 3,05 m, corte ~2,75 m, fundo e profundidade -30 cm
                vr.SetOffset(PlanViewPlane.TopClipPlane, 10.0);      // topo: 3,05 m do nível
                vr.SetOffset(PlanViewPlane.CutPlane, 9.0);          // corte: 2,75 m do nível
                vr.SetOffset(PlanViewPlane.BottomClipPlane, -1.0);   // fundo da faixa: 30 cm
                vr.SetOffset(PlanViewPlane.ViewDepthPlane, -1.0);    // profundidade: 30 cm
                plan.SetViewRange(vr);
            }
            catch { }
        }
    }
}
