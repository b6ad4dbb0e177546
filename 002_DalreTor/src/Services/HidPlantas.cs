/*
 * Builds Revit floor plans and drafting legends for the kit pieces and sub-pieces that
 * HidCalculator has computed. GerarPlantasPorKit gives each sub-piece two plans, one with only the
 * sub-piece and one with the whole piece, both coloured with the piece's series colour.
 * GerarPlantaGeral makes one plan holding every code, with one parameter filter and colour per
 * code, then draws the code→colour legend and labels the rooms. Both entry points first delete
 * earlier views with the same name prefix and then call GerarUmaPlanta, which picks the level and
 * sets the view range, crop, transparency and overrides. No transaction is opened here, so the
 * caller must already have one open on _doc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using DalreTor.Models;

namespace DalreTor.Services
{
    /// <summary>
    /// Plantas dos kits: por subpeça, a planta da subpeça ("KIT HID - PLANTA-SUB {sub}", recortada nela)
    /// e a da peça inteira ("KIT HID - PLANTA-PECA {sub}"), no nível da maioria dos elementos, com o kit
    /// pintado na cor da peça; e as plantas gerais ("KIT HID - PLANTA GERAL PEÇAS/SUBPEÇAS") com um filtro
    /// e uma cor por código, a legenda código→cor ("KIT HID - LEGENDA PEÇAS/SUBPEÇAS") e o nome dos
    /// ambientes. O fundo (paredes, pisos…) fica transparente. Não abre transação (a janela abre).
    /// </summary>
    public class HidPlantas
    {
        /// <summary>
        /// Every collector, creation and deletion in this class runs against this document.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Name prefixes are matched with a case-insensitive StartsWith when deleting, so numbered
        /// copies such as "… (2)" are removed as well.
        /// </summary>
        private const string PREF_PLANTA_SUB = "KIT HID - PLANTA-SUB ";
        private const string PREF_PLANTA_PECA = "KIT HID - PLANTA-PECA ";
        /// <summary>
        /// The label "PEÇAS" or "SUBPEÇAS" is appended to this prefix, and deletion matches on that
        /// full string.
        /// </summary>
        private const string PREF_PLANTA_GERAL = "KIT HID - PLANTA GERAL ";
        private const string PREF_LEGENDA = "KIT HID - LEGENDA ";
        // Os mesmos filtros do mapa de cores (mesma regra: parâmetro = código).
        private const string PREFIXO_FILTRO_PECA = "KIT HID PEÇA ";
        /// <summary>
        /// Filter names are this prefix plus the code, passed through NomeSeguro, and an existing
        /// filter with that name is reused.
        /// </summary>
        private const string PREFIXO_FILTRO_SUB = "KIT HID SUB ";

        public HidPlantas(Document doc) { _doc = doc; }

        /// <summary>
        /// Copied into planta.Scale for every new plan; 25 means 1:25.
        /// </summary>
        public int Escala { get; set; } = 25;

        /// <summary>
        /// Returns how many plans were created and hands back the first one through aberta so the
        /// caller can open it; msg always receives a summary or the reason it stopped.
        /// </summary>
        public int GerarPlantasPorKit(out ViewPlan aberta, out string msg)
        {
            aberta = null;
            var calc = new HidCalculator(_doc);
            var pecas = calc.ObterEstrutura();
            // Stops before deleting anything when no piece has sub-pieces, so earlier plans are
            // kept.
            if (!pecas.Any(p => p.SubPecas.Count > 0)) { msg = "Nenhuma subpeça calculada — rode 'Calcular' antes."; return 0; }
            ViewFamilyType vft = TipoPlanta();
            if (vft == null) { msg = "Sem tipo de Planta de Piso no projeto."; return 0; }

            // Old kit plans are deleted before the new ones are created, so NomeUnicoVista can
            // hand back the plain names instead of "(2)" variants; the active view is skipped, so
            // a new plan that clashes with it gets a suffix.
            ApagarPlantas(v => v.Name.StartsWith(PREF_PLANTA_SUB, StringComparison.OrdinalIgnoreCase)
                            || v.Name.StartsWith(PREF_PLANTA_PECA, StringComparison.OrdinalIgnoreCase));
            var vistas = new HidVistas(_doc);
            int criadas = 0;
            for (int i = 0; i < pecas.Count; i++)
            {
                // The colour depends on the piece's index i among pecas.Count, so every sub-piece
                // of the same piece shares one colour.
                Color cor = HidMapa.CorDaSerie(i, pecas.Count);
                // Computed once per piece and reused for each sub-piece's PECA plan, so a piece
                // with three sub-pieces yields three whole-piece plans, each named after a
                // different sub-piece.
                var idsPeca = vistas.IncluirSuperComponentes(calc.ElementIdsDe(pecas[i].Id, false));
                foreach (var sp in pecas[i].SubPecas)
                {
                    var idsSub = vistas.IncluirSuperComponentes(calc.ElementIdsDe(sp.Id, true));
                    // Each pair is (view name, elements); the SUB plan shows only the sub-piece's
                    // elements and the PECA plan the whole piece, and each is cropped to the
                    // bounding box of its own element list.
                    foreach (var (nome, ids) in new[] { (PREF_PLANTA_SUB + sp.Id, idsSub), (PREF_PLANTA_PECA + sp.Id, idsPeca) })
                    {
                        // These per-kit plans get the stage value "Trabalho"; a null result (no
                        // level in the project, or creation failed) is skipped and not counted.
                        ViewPlan planta = GerarUmaPlanta(nome, vft, ids, vistas.CalcularBoundingBox(ids), cor, "Trabalho");
                        if (planta == null) continue;
                        criadas++;
                        // Keeps the first plan created, not the last.
                        if (aberta == null) aberta = planta;
                    }
                }
            }
            msg = $"{criadas} planta(s) de kit criada(s) — '{PREF_PLANTA_SUB}…' e '{PREF_PLANTA_PECA}…'";
            return criadas;
        }

        /// <summary>
        /// Returns the new plan or null; every early exit fills msg with the reason and leaves
        /// existing views in place.
        /// </summary>
        public ViewPlan GerarPlantaGeral(bool porSubpeca, out string msg)
        {
            string rotuloTipo = porSubpeca ? "SUBPEÇAS" : "PEÇAS";
            string nomeParam = porSubpeca ? HidConfig.PARAM_SUBPECA : HidConfig.PARAM_PECA;
            // The parameter is looked up by its shared-parameter GUID; an invalid id means the
            // parameter is not in the project yet.
            ElementId paramId = ParamId(porSubpeca ? HidConfig.GUID_SUBPECA : HidConfig.GUID_PECA);
            if (paramId == ElementId.InvalidElementId)
            {
                msg = "Parâmetro '" + nomeParam + "' não encontrado — rode 'Calcular' antes.";
                return null;
            }
            var quant = new HidQuantitativos(_doc);
            List<string> codigos = quant.CodigosNoModelo(porSubpeca);
            if (codigos.Count == 0) { msg = "Nenhuma " + (porSubpeca ? "subpeça" : "peça") + " calculada — rode 'Calcular' antes."; return null; }
            ViewFamilyType vft = TipoPlanta();
            if (vft == null) { msg = "Sem tipo de Planta de Piso no projeto."; return null; }

            var calc = new HidCalculator(_doc);
            var vistas = new HidVistas(_doc);
            // Element ids of all codes are merged and Distinct drops repeats before
            // super-components are added.
            var ids = vistas.IncluirSuperComponentes(codigos.SelectMany(c => calc.ElementIdsDe(c, porSubpeca)).Distinct().ToList());
            string nomeVista = PREF_PLANTA_GERAL + rotuloTipo;
            // Deletion uses the full name including the label, so a PEÇAS run leaves the SUBPEÇAS
            // plan alone.
            ApagarPlantas(v => v.Name.StartsWith(nomeVista, StringComparison.OrdinalIgnoreCase));
            // Passing no box and no colour skips the per-element colouring and the tight crop;
            // colour comes from the filters below and the crop from rooms plus kit.
            ViewPlan planta = GerarUmaPlanta(nomeVista, vft, ids, null, null, "Documentação");
            if (planta == null) { msg = "Não consegui criar a planta geral (sem nível?)."; return null; }

            // Recorte: os ambientes do nível e o kit.
            var ambientes = new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType()
                .OfType<Room>().Where(r => r.LevelId == planta.LevelId && r.Area > 0).ToList();
            // The crop is the union of the boxes of the rooms with positive area on the plan's
            // level and the kit's box, plus a 1 ft margin; if every box is null, Recortar leaves
            // the crop untouched.
            Recortar(planta, Uniao(ambientes.Select(r => r.get_BoundingBox(null)).Append(vistas.CalcularBoundingBox(ids))), 1.0);

            // Um filtro e uma cor por código.
            var cats = CategoriasFiltraveis(paramId);
            // Without a solid fill pattern, Pintura colours lines only.
            ElementId solido = PadraoSolido();
            // Only the first filter error is kept, because AcharOuCriarFiltro assigns with erro ??
            // ….
            string erroFiltro = null;
            var cores = new List<Color>();
            for (int i = 0; i < codigos.Count; i++)
            {
                // The colour is added before the filter is tried, so cores stays index-aligned
                // with codigos and the legend still shows a colour for a code whose filter failed.
                Color cor = HidMapa.CorDaSerie(i, codigos.Count);
                cores.Add(cor);
                var filtro = AcharOuCriarFiltro(NomeSeguro((porSubpeca ? PREFIXO_FILTRO_SUB : PREFIXO_FILTRO_PECA) + codigos[i]),
                                                cats, paramId, codigos[i], ref erroFiltro);
                if (filtro == null) continue;
                try
                {
                    // A reused filter may already be on the view; the Contains check avoids adding
                    // it twice.
                    if (!planta.GetFilters().Contains(filtro.Id)) planta.AddFilter(filtro.Id);
                    planta.SetFilterOverrides(filtro.Id, Pintura(cor, solido, 5));
                }
                catch { }
            }
            int nCores = 0;
            // Counts every filter on the view, which is the number reported as colours.
            try { nCores = planta.GetFilters().Count; } catch { }

            // The legend is built from the same cores list, so legend swatches match the filter
            // colours code by code.
            DesenharLegenda(porSubpeca, codigos, cores, quant);
            int nomeados = NomearAmbientes(planta, ambientes);

            msg = $"'{planta.Name}' criada · {codigos.Count} {rotuloTipo.ToLowerInvariant()} · {nCores} cor(es) + legenda"
                + $" · {nomeados} ambiente(s) nomeado(s)" + (erroFiltro != null ? " · atenção: " + erroFiltro : "");
            return planta;
        }

        // ── uma planta ─────────────────────────────────────────
        /// <summary>
        /// Planta no nível da maioria dos elementos, com a faixa cobrindo o kit, recorte na caixa dada,
        /// fundo transparente e, com cor, as categorias do kit em cinza e os elementos do kit pintados.
        /// </summary>
        private ViewPlan GerarUmaPlanta(string nome, ViewFamilyType vft, List<ElementId> ids, BoundingBoxXYZ caixa, Color cor, string etapa)
        {
            // NivelDaMaioria returns an invalid id only when the project has no levels at all.
            ElementId nivel = NivelDaMaioria(ids);
            if (nivel == ElementId.InvalidElementId) return null;
            ViewPlan planta;
            try { planta = ViewPlan.Create(_doc, vft.Id, nivel); } catch { return null; }
            // The template is cleared so that the detail level, scale and overrides set below are
            // not controlled by a template.
            try { planta.ViewTemplateId = ElementId.InvalidElementId; } catch { }
            // The name is sanitised first and then made unique; if renaming fails, the view keeps
            // the name Revit gave it.
            try { planta.Name = NomeUnicoVista(NomeSeguro(nome)); } catch { }
            try { planta.DetailLevel = ViewDetailLevel.Fine; } catch { }
            try { planta.Scale = Escala; } catch { }
            try { planta.Discipline = HidConfig.DISCIPLINA_PLANTA; } catch { }
            DefinirParametro(planta, "Subdisciplina", "KIT HID");
            DefinirParametro(planta, "Etapa de Projeto", etapa);
            // The view range is set from the kit's heights relative to the chosen level, before
            // the crop is applied.
            AjustarFaixa(planta, ids);
            if (caixa != null) Recortar(planta, caixa, 0.8);

            // Background categories only get surface transparency, so their lines remain visible.
            var fundo = new OverrideGraphicSettings().SetSurfaceTransparency(HidConfig.TRANSPARENCIA_FUNDO);
            foreach (var bic in HidConfig.CATEGORIAS_FUNDO)
                try { var id = new ElementId(bic); if (planta.IsCategoryOverridable(id)) planta.SetCategoryOverrides(id, fundo); } catch { }

            if (cor != null)
            {
                // Other elements of the kit categories drop to grey lines with fully transparent
                // surfaces; the kit's own elements then get element overrides, which take
                // precedence over these category overrides.
                var cinza = new Color(80, 80, 80);
                var ogsCinza = new OverrideGraphicSettings().SetProjectionLineColor(cinza).SetCutLineColor(cinza)
                    .SetProjectionLineWeight(1).SetSurfaceTransparency(100);
                foreach (var bic in HidConfig.CATEGORIAS_KIT)
                    try { var id = new ElementId(bic); if (planta.IsCategoryOverridable(id)) planta.SetCategoryOverrides(id, ogsCinza); } catch { }
                var ogsCor = Pintura(cor, PadraoSolido(), 5);
                foreach (var id in ids)
                    try { planta.SetElementOverrides(id, ogsCor); } catch { }
            }
            return planta;
        }

        /// <summary>
        /// Line colour and projection weight are always set; surface and cut fills are added only
        /// when a solid pattern id is valid.
        /// </summary>
        private static OverrideGraphicSettings Pintura(Color cor, ElementId solido, int espessura)
        {
            var ogs = new OverrideGraphicSettings();
            ogs.SetProjectionLineColor(cor);
            ogs.SetCutLineColor(cor);
            ogs.SetProjectionLineWeight(espessura);
            if (solido != ElementId.InvalidElementId)
            {
                ogs.SetSurfaceForegroundPatternId(solido);
                ogs.SetSurfaceForegroundPatternColor(cor);
                ogs.SetCutForegroundPatternId(solido);
                ogs.SetCutForegroundPatternColor(cor);
            }
            return ogs;
        }

        /// <summary>O nível que a maioria dos elementos usa; sem nenhum, o nível logo abaixo da base do kit.</summary>
        private ElementId NivelDaMaioria(List<ElementId> ids)
        {
            // Levels are sorted by elevation because the fallback below takes the last level at or
            // below the kit base.
            var niveis = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
            if (niveis.Count == 0) return ElementId.InvalidElementId;
            // Elements whose level is not a real Level (for example an invalid id) are ignored;
            // the most frequent level wins, and ties go to the smallest id value.
            var contagem = ids.Select(id => _doc.GetElement(id)?.LevelId)
                .Where(l => l != null && niveis.Any(n => n.Id == l))
                .GroupBy(l => l).OrderByDescending(g => g.Count()).ThenBy(g => g.Key.Value).FirstOrDefault();
            if (contagem != null) return contagem.Key;
            // Fallback example: kit base Z = 9.9 ft with levels at 0 and 10 → 10 ≤ 10.15, so the
            // level at 10 is chosen; with no box, zBase is 0.
            double zBase = new HidVistas(_doc).CalcularBoundingBox(ids)?.Min.Z ?? 0;
            // If every level lies above the base plus 0.25 ft, the lowest level is used.
            return (niveis.LastOrDefault(l => l.Elevation <= zBase + 0.25) ?? niveis[0]).Id;
        }

        /// <summary>Faixa da vista relativa ao nível: pelo menos de -1 a 10 pés, alargada até cobrir o kit.</summary>
        private void AjustarFaixa(ViewPlan planta, List<ElementId> ids)
        {
            try
            {
                double elev = (_doc.GetElement(planta.LevelId) as Level)?.Elevation ?? 0;
                var bb = new HidVistas(_doc).CalcularBoundingBox(ids);
                // Top offset is at least 10 ft above the level; example: level at 0 and kit top at
                // 14 → max(10, 15) = 15.
                double topo = Math.Max(10.0, (bb?.Max.Z ?? 0) - elev + 1.0);
                // Bottom offset is at most −1 ft; example: kit bottom at −3 → min(−1, −4) = −4,
                // while a kit between 0 and 5 keeps −1.
                double fundo = Math.Min(-1.0, (bb?.Min.Z ?? 0) - elev - 1.0);
                var vr = planta.GetViewRange();
                vr.SetOffset(PlanViewPlane.TopClipPlane, topo);
                // The cut plane sits 1 ft under the top clip, so it always stays inside the range.
                vr.SetOffset(PlanViewPlane.CutPlane, topo - 1.0);
                vr.SetOffset(PlanViewPlane.BottomClipPlane, fundo);
                // View depth equals the bottom clip, so nothing is shown below the range.
                vr.SetOffset(PlanViewPlane.ViewDepthPlane, fundo);
                planta.SetViewRange(vr);
            }
            catch { }
        }

        private static void Recortar(ViewPlan planta, BoundingBoxXYZ caixa, double margem)
        {
            if (caixa == null) return;
            try
            {
                // Only X and Y come from the box widened by margem (in feet); the crop's current Z
                // values are kept.
                var crop = planta.CropBox;
                crop.Min = new XYZ(caixa.Min.X - margem, caixa.Min.Y - margem, crop.Min.Z);
                crop.Max = new XYZ(caixa.Max.X + margem, caixa.Max.Y + margem, crop.Max.Z);
                planta.CropBox = crop;
                planta.CropBoxActive = true;
                // Cropping stays active while the crop frame is hidden.
                planta.CropBoxVisible = false;
            }
            catch { }
        }

        private static BoundingBoxXYZ Uniao(IEnumerable<BoundingBoxXYZ> caixas)
        {
            // Null boxes are dropped; with none left the union is null and Recortar then does
            // nothing.
            var lista = caixas.Where(b => b != null).ToList();
            if (lista.Count == 0) return null;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(lista.Min(b => b.Min.X), lista.Min(b => b.Min.Y), lista.Min(b => b.Min.Z)),
                Max = new XYZ(lista.Max(b => b.Max.X), lista.Max(b => b.Max.Y), lista.Max(b => b.Max.Z)),
            };
        }

        /// <summary>Parâmetro de vista por nome ("Subdisciplina", "Etapa de Projeto"), quando o projeto o tem.</summary>
        private static void DefinirParametro(View v, string nome, string valor)
        {
            // Parameters the project does not have, or read-only ones, are left unchanged without
            // an error.
            try { var p = v.LookupParameter(nome); if (p != null && !p.IsReadOnly) p.Set(valor); } catch { }
        }

        // ── ambientes ─────────────────────────────────────────
        /// <summary>Etiqueta de ambiente (a primeira carregada) em cada ambiente nomeado do nível; sem etiqueta, texto de 3 mm.</summary>
        private int NomearAmbientes(ViewPlan planta, List<Room> ambientes)
        {
            // The first room-tag type found is used for every tag; the 3.0 text type is requested
            // only when no tag type exists.
            FamilySymbol etiqueta = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_RoomTags).Cast<FamilySymbol>().FirstOrDefault();
            TextNoteType texto = etiqueta == null ? new HidQuantitativos(_doc).TipoDeTexto(3.0) : null;
            int n = 0;
            // Rooms with an empty or blank name get no label.
            foreach (Room r in ambientes.Where(a => !string.IsNullOrWhiteSpace(a.Name)))
            {
                var bb = r.get_BoundingBox(null);
                // The location point is preferred; otherwise the centre of the bounding box is
                // used, and a room with neither is skipped.
                XYZ p = (r.Location as LocationPoint)?.Point ?? (bb == null ? null : (bb.Min + bb.Max) / 2.0);
                if (p == null) continue;
                try
                {
                    if (etiqueta != null)
                    {
                        RoomTag tag = _doc.Create.NewRoomTag(new LinkElementId(r.Id), new UV(p.X, p.Y), planta.Id);
                        // NewRoomTag creates the tag with the default type, so it is switched to
                        // the chosen type when they differ.
                        if (tag.GetTypeId() != etiqueta.Id) tag.ChangeTypeId(etiqueta.Id);
                    }
                    else if (texto != null) TextNote.Create(_doc, planta.Id, new XYZ(p.X, p.Y, 0), r.Name, texto.Id);
                    else continue;
                    // Counts only labels that were actually created, and this count goes into the
                    // message.
                    n++;
                }
                catch { }
            }
            return n;
        }

        // ── legenda código → cor ─────────────────────────────
        private ViewDrafting DesenharLegenda(bool porSubpeca, List<string> codigos, List<Color> cores, HidQuantitativos quant)
        {
            // Without a drafting view type or a 1.5 text type, no legend is made, but the plan is
            // still returned.
            var vft = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting);
            TextNoteType texto = quant.TipoDeTexto(1.5);
            if (vft == null || texto == null) return null;
            string rotulo = porSubpeca ? "SUBPEÇAS" : "PEÇAS";
            string nome = PREF_LEGENDA + rotulo;
            // Earlier legends are matched by exact name (case-insensitive), not by prefix, and the
            // active view is kept.
            foreach (var id in new FilteredElementCollector(_doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
                         .Where(v => v.Name.Equals(nome, StringComparison.OrdinalIgnoreCase) && v.Id != _doc.ActiveView?.Id)
                         .Select(v => v.Id).ToList())
                try { _doc.Delete(id); } catch { }
            var vista = ViewDrafting.Create(_doc, vft.Id);
            try { vista.Name = NomeUnicoVista(nome); } catch { }
            // At scale 1, model feet equal paper size: a 0.009 ft square is about 2.7 mm, and rows
            // are spaced 0.013 ft apart, about 4 mm.
            try { vista.Scale = 1; } catch { }
            ElementId solido = PadraoSolido();
            var tipos = new FilteredElementCollector(_doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
            // A filled-region type whose foreground is the solid pattern is preferred; otherwise
            // any type is used, and the override below supplies the colour.
            FilledRegionType regiao = tipos.FirstOrDefault(t => t.ForegroundPatternId == solido) ?? tipos.FirstOrDefault();
            ColocarTexto(vista, texto, XYZ.Zero, "LEGENDA - " + rotulo);
            for (int i = 0; i < codigos.Count; i++)
            {
                // Row i starts at y = −0.013·(i+1); example: i = 0 → square from y −0.013 down to
                // −0.022, with text at x 0.014, y −0.012.
                double y = -0.013 * (i + 1);
                FilledRegion quadrado = null;
                if (regiao != null)
                {
                    try
                    {
                        XYZ p1 = new XYZ(0, y, 0), p2 = new XYZ(0.009, y, 0), p3 = new XYZ(0.009, y - 0.009, 0), p4 = new XYZ(0, y - 0.009, 0);
                        var loop = new CurveLoop();
                        loop.Append(Line.CreateBound(p1, p2));
                        loop.Append(Line.CreateBound(p2, p3));
                        loop.Append(Line.CreateBound(p3, p4));
                        loop.Append(Line.CreateBound(p4, p1));
                        quadrado = FilledRegion.Create(_doc, regiao.Id, vista.Id, new List<CurveLoop> { loop });
                    }
                    catch { }
                }
                if (quadrado != null)
                    try { vista.SetElementOverrides(quadrado.Id, Pintura(cores[i], solido, 1)); } catch { }
                // The code's room name is appended in parentheses only when it is not empty.
                string amb = quant.AmbienteDe(codigos[i], porSubpeca);
                ColocarTexto(vista, texto, new XYZ(0.014, y + 0.001, 0), codigos[i] + (amb.Length > 0 ? "  (" + amb + ")" : ""));
            }
            return vista;
        }

        // ── filtros (como no mapa) ───────────────────────────
        private ElementId ParamId(Guid guid)
        {
            // A GUID that is not in the project, or a failed lookup, both give an invalid id,
            // which GerarPlantaGeral reports as a missing parameter.
            try { return SharedParameterElement.Lookup(_doc, guid)?.Id ?? ElementId.InvalidElementId; }
            catch { return ElementId.InvalidElementId; }
        }

        /// <summary>
        /// Keeps only the kit categories on which the parameter can be filtered, because
        /// ParameterFilterElement.Create needs the rule parameter to be filterable on every
        /// category it receives.
        /// </summary>
        private List<ElementId> CategoriasFiltraveis(ElementId paramId)
        {
            var lista = new List<ElementId>();
            foreach (BuiltInCategory bic in HidConfig.CATEGORIAS_KIT)
            {
                try
                {
                    Category cat = Category.GetCategory(_doc, bic);
                    if (cat == null) continue;
                    var comuns = ParameterFilterUtilities.GetFilterableParametersInCommon(_doc, new List<ElementId> { cat.Id });
                    if (comuns != null && comuns.Contains(paramId)) lista.Add(cat.Id);
                }
                catch { }
            }
            return lista;
        }

        private ParameterFilterElement AcharOuCriarFiltro(string nome, List<ElementId> cats, ElementId paramId, string valor, ref string erro)
        {
            try
            {
                var existente = new FilteredElementCollector(_doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>()
                    .FirstOrDefault(f => f.Name.Equals(nome, StringComparison.OrdinalIgnoreCase));
                // An existing filter with the same name is returned as it is, without comparing
                // its categories or its rule.
                if (existente != null) return existente;
                // With no valid category, no filter can be created; the first such message is
                // kept.
                if (cats.Count == 0) { erro = erro ?? "nenhuma categoria aceita o filtro"; return null; }
                // The rule matches elements whose parameter string equals the code.
                FilterRule regra = new FilterStringRule(new ParameterValueProvider(paramId), new FilterStringEquals(), valor);
                return ParameterFilterElement.Create(_doc, nome, cats, new ElementParameterFilter(regra));
            }
            catch (Exception ex) { erro = erro ?? ex.Message; return null; }
        }

        // ── helpers ─────────────────────────────────────────
        private ViewFamilyType TipoPlanta() => new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.FloorPlan);

        /// <summary>Apaga as plantas do kit que atendem ao critério; a vista ativa fica.</summary>
        private void ApagarPlantas(Func<ViewPlan, bool> doKit)
        {
            // View templates and the active view are never deleted; the ids are gathered with
            // ToList before deleting so the collector is not iterated while deleting.
            foreach (var id in new FilteredElementCollector(_doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                         .Where(v => !v.IsTemplate && doKit(v) && v.Id != _doc.ActiveView?.Id).Select(v => v.Id).ToList())
                try { _doc.Delete(id); } catch { }
        }

        private ElementId PadraoSolido()
        {
            try
            {
                // The first fill pattern marked as solid fill is used; when there is none, the
                // result is an invalid id.
                return new FilteredElementCollector(_doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                    .FirstOrDefault(f => f.GetFillPattern()?.IsSolidFill == true)?.Id ?? ElementId.InvalidElementId;
            }
            catch { return ElementId.InvalidElementId; }
        }

        private void ColocarTexto(View vista, TextNoteType tipo, XYZ p, string txt)
        {
            // Blank text creates no note.
            if (string.IsNullOrWhiteSpace(txt)) return;
            try { TextNote.Create(_doc, vista.Id, p, txt, tipo.Id); } catch { }
        }

        private string NomeUnicoVista(string baseNome)
        {
            // Names are compared case-insensitively across every view, not only plans.
            var usados = new HashSet<string>(new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name),
                                             StringComparer.OrdinalIgnoreCase);
            if (!usados.Contains(baseNome)) return baseNome;
            // Tries "(2)" up to "(998)"; if all are taken, the base name is returned, and the
            // caller's rename fails inside its catch.
            for (int i = 2; i < 999; i++) { string c = $"{baseNome} ({i})"; if (!usados.Contains(c)) return c; }
            return baseNome;
        }

        private static string NomeSeguro(string s)
        {
            // Empty input becomes "KIT HID"; otherwise each listed character becomes '-', for
            // example "A:1" → "A-1", and the ends are trimmed.
            if (string.IsNullOrEmpty(s)) return "KIT HID";
            foreach (char c in new[] { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' })
                s = s.Replace(c, '-');
            return s.Trim();
        }
    }
}
