/*
 * Builds the kit's Revit sheets. Gerar deletes earlier kit sheets and creates one sheet per 3D
 * subpiece view, placing that view and companion views with the same code into a grid of cells;
 * the companions are the exploded view, DN legend, subpiece plan, list and piece plan, found
 * through Indexar. GerarGeral reuses or creates one general sheet, empties it, and stacks two
 * plans, two code-to-colour legends, the map and the quantity view in two columns from the top
 * down. Each placement helper creates a viewport, gives it a titled or untitled viewport type,
 * regenerates, then measures the box outline and moves it. The viewport types are looked up once
 * by TipoViewport and shared through ref parameters across all placements in a run. Both entry
 * points return null with a reason in msg when the title block or required views are missing;
 * otherwise msg holds a summary of counts and warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using DalreTor.Models;

namespace DalreTor.Services
{
    /// <summary>
    /// Módulo HID — Pranchas: monta uma folha por vista de subpeça (vista + explodida + legenda DN +
    /// planta + lista), cada bloco reduzido até caber na sua célula, e a prancha geral A1
    /// (plantas gerais + legendas código→cor + mapa + quantitativo).
    /// </summary>
    public class HidPranchas
    {
        /// <summary>
        /// Document used for every query, creation and deletion; set once in the constructor.
        /// </summary>
        private readonly Document _doc;
        /// <summary>
        /// Fallback sheet name prefix, used when the code can't be set as the name.
        /// ApagarPranchasKit also treats any sheet starting with it as a kit sheet.
        /// </summary>
        private const string PRANCHA_PREFIXO = "KIT HID - FOLHA-";
        /// <summary>
        /// Prefix of the drafting views that Indexar keys by code; they fill the bottom-left list
        /// cell.
        /// </summary>
        private const string PREF_LISTA = "KIT HID - LISTA ";
        /// <summary>
        /// Prefix shared by the kit views. 3D views with this prefix followed by SUB each get a
        /// sheet, and any sheet showing a view with this prefix counts as a kit sheet during
        /// cleanup.
        /// </summary>
        private const string PREF_VISTA = "KIT HID - ";
        /// <summary>
        /// Name that identifies the general sheet. Gerar's cleanup skips it, and GerarGeral finds
        /// and reuses it by this name, ignoring case.
        /// </summary>
        public const string NOME_PRANCHA_GERAL = "KIT HID - PRANCHA GERAL";

        public HidPranchas(Document doc) { _doc = doc; }

        /// <summary>
        /// Rebuilds every subpiece sheet from scratch and returns the first sheet created. It
        /// returns null with msg set when there is no title block or no subpiece view, and
        /// otherwise fills msg with counts per companion view.
        /// </summary>
        public ViewSheet Gerar(out string msg)
        {
            msg = "";
            List<FamilySymbol> carimbos = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .Cast<FamilySymbol>().ToList();
            // Picks the title block by family name, most specific match first: the HID A4 family,
            // then FOLHA-A4, A4 and FOLHA, and finally any loaded title block. Both sides pass
            // through Norm, so they compare under the same normalisation.
            FamilySymbol carimbo = carimbos.FirstOrDefault(s => Norm(s.Family?.Name).Contains(Norm("FOLHA-A4_2021_HID")));
            if (carimbo == null)
            {
                carimbo = carimbos.FirstOrDefault(s => Norm(s.Family?.Name).Contains(Norm("FOLHA-A4")))
                    ?? carimbos.FirstOrDefault(s => Norm(s.Family?.Name).Contains(Norm("A4")))
                    ?? carimbos.FirstOrDefault(s => Norm(s.Family?.Name).Contains(Norm("FOLHA")))
                    ?? carimbos.FirstOrDefault();
            }
            if (carimbo == null)
            {
                msg = "Nenhum carimbo (title block) carregado no projeto.";
                return null;
            }

            // Keeps only non-template 3D views whose name after PREF_VISTA starts with SUB, such
            // as "KIT HID - SUB 03". Sorting by name fixes the sheet order and so the numbers
            // KH-01, KH-02 and on.
            List<View3D> vistas = new FilteredElementCollector(_doc).OfClass(typeof(View3D)).Cast<View3D>()
                .Where(v => !v.IsTemplate
                    && v.Name.StartsWith(PREF_VISTA, StringComparison.OrdinalIgnoreCase)
                    && v.Name.Substring(PREF_VISTA.Length).TrimStart().StartsWith("SUB", StringComparison.OrdinalIgnoreCase))
                .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (vistas.Count == 0)
            {
                msg = "Nenhuma vista de subpeça encontrada — gere as Vistas (Subpeças) primeiro.";
                return null;
            }

            // Each companion view is keyed by the text left after its prefix, ignoring case. "KIT
            // HID - EXPLODIDA SUB 03" gets the key "SUB 03", which matches cod for the 3D view
            // "KIT HID - SUB 03".
            Dictionary<string, ViewDrafting> listas = Indexar<ViewDrafting>(PREF_LISTA);
            Dictionary<string, ViewPlan> plantasSub = Indexar<ViewPlan>("KIT HID - PLANTA-SUB ");
            Dictionary<string, ViewPlan> plantasPeca = Indexar<ViewPlan>("KIT HID - PLANTA-PECA ");
            Dictionary<string, View3D> explodidas = Indexar<View3D>("KIT HID - EXPLODIDA ");
            Dictionary<string, ViewDrafting> legendas = Indexar<ViewDrafting>("KIT HID - LEGENDA DN ");

            // An inactive symbol is activated and the document regenerated before sheets use it. A
            // failure here is ignored and sheet creation is tried anyway.
            if (!carimbo.IsActive)
            {
                try { carimbo.Activate(); _doc.Regenerate(); } catch { }
            }

            // Old kit sheets go before the new ones are made, so a rerun leaves no duplicates and
            // numbering restarts at KH-01.
            ApagarPranchasKit();

            int nFolhas = 0, nPlanta = 0, nLista = 0, nExplodida = 0, nPuladas = 0, nLegenda = 0;
            ViewSheet primeira = null;
            // Left invalid until the first placement looks the types up, then reused for every
            // later viewport on every sheet.
            ElementId tipoSem = ElementId.InvalidElementId;
            ElementId tipoCom = ElementId.InvalidElementId;

            foreach (View3D vista in vistas)
            {
                // For example "SUB 03". It becomes the sheet name and the key into all five
                // companion dictionaries.
                string cod = vista.Name.Substring(PREF_VISTA.Length).Trim();
                XYZ min, max;
                // The counter goes up before creation so the sheet number equals the count of kept
                // sheets. Each skip below undoes it, so the next sheet reuses that number.
                nFolhas++;
                ViewSheet folha = CriarFolha(carimbo, nFolhas, cod, out min, out max);
                if (folha == null)
                {
                    nFolhas--;
                    nPuladas++;
                    continue;
                }

                // Usable area inside the title block's bounding box, inset by fixed margins in
                // sheet feet, with a larger margin at the top than at the bottom.
                double xEsq = min.X + 0.033;
                double xDir = max.X - 0.033;
                double yCima = max.Y - 0.09;
                double yBaixo = min.Y + 0.06;
                double largura = xDir - xEsq;
                double altura = yCima - yBaixo;

                // When the main view can't go on this sheet, the sheet would stay empty, so it is
                // deleted and counted as skipped.
                if (!Viewport.CanAddViewToSheet(_doc, folha.Id, vista.Id))
                {
                    try { _doc.Delete(folha.Id); } catch { }
                    nFolhas--;
                    nPuladas++;
                    continue;
                }

                // Three columns and two rows with gaps of 0.02. For example, width 0.90 and height
                // 0.60 give columns of (0.90 − 0.04) / 3 ≈ 0.287 and rows of (0.60 − 0.02) / 2 =
                // 0.29. Column 3 ends exactly on xDir.
                double larguraCol = (largura - 0.04) / 3.0;
                double alturaLin = (altura - 0.02) / 2.0;
                double col1X0 = xEsq;
                double col1X1 = xEsq + larguraCol;
                double col2X0 = col1X1 + 0.02;
                double col2X1 = col2X0 + larguraCol;
                double col3X0 = col2X1 + 0.02;
                double col3X1 = xDir;
                double cimaY0 = yCima - alturaLin;
                double cimaY1 = yCima;
                double baixoY0 = yBaixo;
                double baixoY1 = yBaixo + alturaLin;

                // The main view goes in the top-left cell and is the only required one: failing
                // here deletes the sheet, while a missing companion just leaves its cell empty.
                if (ColocarNaCelula(folha, vista, col1X0, cimaY0, col1X1, cimaY1, true, true, ref tipoSem, ref tipoCom) == null)
                {
                    try { _doc.Delete(folha.Id); } catch { }
                    nFolhas--;
                    nPuladas++;
                    continue;
                }

                // Exploded view in the top-middle cell. The && chain stops at the first false
                // test, so a missing entry or a view that can't be added is simply not counted.
                View3D explodida;
                if (explodidas.TryGetValue(cod, out explodida) && explodida != null
                    && Viewport.CanAddViewToSheet(_doc, folha.Id, explodida.Id)
                    && ColocarNaCelula(folha, explodida, col2X0, cimaY0, col2X1, cimaY1, true, true, ref tipoSem, ref tipoCom) != null)
                {
                    nExplodida++;
                }

                ViewDrafting legenda;
                if (legendas.TryGetValue(cod, out legenda) && legenda != null
                    && Viewport.CanAddViewToSheet(_doc, folha.Id, legenda.Id))
                {
                    try
                    {
                        // The DN legend isn't fitted into a cell. It sits in the bottom margin
                        // strip below yBaixo with its left edge on xEsq, using the untitled type.
                        double yLegenda = min.Y + 0.03;
                        Viewport vpLegenda = Viewport.Create(_doc, folha.Id, legenda.Id, new XYZ(xEsq, yLegenda, 0));
                        if (vpLegenda != null)
                        {
                            if (tipoSem == ElementId.InvalidElementId) tipoSem = TipoViewport(vpLegenda, false);
                            if (tipoSem != ElementId.InvalidElementId)
                            {
                                try { vpLegenda.ChangeTypeId(tipoSem); } catch { }
                            }
                            _doc.Regenerate();
                            try
                            {
                                // Width is read only after Regenerate. Centring at xEsq plus half
                                // the width puts the left edge on xEsq: a width of 0.2 gives a
                                // centre at xEsq + 0.1.
                                Outline caixa = vpLegenda.GetBoxOutline();
                                double larguraLeg = caixa.MaximumPoint.X - caixa.MinimumPoint.X;
                                vpLegenda.SetBoxCenter(new XYZ(xEsq + larguraLeg / 2.0, yLegenda, 0));
                            }
                            catch { }
                            nLegenda++;
                        }
                    }
                    catch { }
                }

                // Subpiece plan in the top-right cell. It shares nPlanta with the piece plan, so
                // nPlanta counts placed plans and can reach twice the number of sheets.
                ViewPlan plantaSub;
                if (plantasSub.TryGetValue(cod, out plantaSub) && plantaSub != null
                    && Viewport.CanAddViewToSheet(_doc, folha.Id, plantaSub.Id)
                    && ColocarNaCelula(folha, plantaSub, col3X0, cimaY0, col3X1, cimaY1, true, true, ref tipoSem, ref tipoCom) != null)
                {
                    nPlanta++;
                }

                // The list spans the first two columns of the bottom row (col1X0 to col2X1). It is
                // untitled and never rescaled, so the drafting view keeps its scale.
                ViewDrafting lista;
                if (listas.TryGetValue(cod, out lista) && lista != null
                    && Viewport.CanAddViewToSheet(_doc, folha.Id, lista.Id)
                    && ColocarNaCelula(folha, lista, col1X0, baixoY0, col2X1, baixoY1, false, false, ref tipoSem, ref tipoCom) != null)
                {
                    nLista++;
                }

                // Piece plan in the bottom-right cell, with the same optional handling as the
                // other companions.
                ViewPlan plantaPeca;
                if (plantasPeca.TryGetValue(cod, out plantaPeca) && plantaPeca != null
                    && Viewport.CanAddViewToSheet(_doc, folha.Id, plantaPeca.Id)
                    && ColocarNaCelula(folha, plantaPeca, col3X0, baixoY0, col3X1, baixoY1, true, true, ref tipoSem, ref tipoCom) != null)
                {
                    nPlanta++;
                }

                // The first sheet that kept its main view is returned to the caller.
                if (primeira == null) primeira = folha;
            }

            string avisoTags = "";
            try
            {
                // Runs once after all sheets are built, with 25 and false. An exception only adds
                // a warning to msg; the sheets already created stay.
                HidExplodida.AjustarColunas(_doc, 25, false);
            }
            catch (Exception ex)
            {
                avisoTags = " · ⚠ re-layout das tags FALHOU: " + ex.Message;
            }

            // Builds a message like "3 prancha(s) · 2 com vista explodida · …". It adds a hint
            // when some sheet lacks an exploded view and a skip count when sheets were dropped.
            msg = string.Format("{0} prancha(s) · {1} com vista explodida · {2} com planta · ", nFolhas, nExplodida, nPlanta)
                + string.Format("{0} com lista · {1} com legenda DN", nLista, nLegenda)
                + (nExplodida < nFolhas ? " · gere as Vistas Explodidas p/ completar" : "")
                + (nPuladas > 0 ? string.Format(" · {0} pulada(s)", nPuladas) : "")
                + avisoTags + ".";
            return primeira;
        }

        /// <summary>
        /// Builds or refreshes the single general sheet and returns it. It returns null with msg
        /// set when there is no title block, when any of the four required views is missing, or
        /// when a new sheet can't be created; the two legends are optional.
        /// </summary>
        public ViewSheet GerarGeral(out string msg)
        {
            msg = "";
            List<FamilySymbol> carimbos = new FilteredElementCollector(_doc)
                .OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .Cast<FamilySymbol>().ToList();
            // Title block search in order: family containing FOLHA-A1; an ABNT family with type
            // "folha a1"; a type named "folha a1" ignoring spaces; a family containing "Formato
            // A1"; any type containing "a1"; and finally the first one loaded.
            FamilySymbol carimbo = carimbos.FirstOrDefault(s => Norm(s.Family?.Name).Contains(Norm("FOLHA-A1")));
            if (carimbo == null)
            {
                carimbo = carimbos.FirstOrDefault(s => Norm(s.Family?.Name).Contains(Norm("ABNT")) && Norm(s.Name) == Norm("folha a1"))
                    ?? carimbos.FirstOrDefault(s => Norm(s.Name).Replace(" ", "") == "folhaa1")
                    ?? carimbos.FirstOrDefault(s => Norm(s.Family?.Name).Contains(Norm("Formato A1")))
                    ?? carimbos.FirstOrDefault(s => Norm(s.Name).Contains("a1"))
                    ?? carimbos.FirstOrDefault();
            }

            // Local helper returning the non-template view of the given class whose name starts
            // with nome and has the highest element id, or null if none matches.
            View PorNome(Type tipo, string nome)
            {
                return new FilteredElementCollector(_doc).OfClass(tipo).Cast<View>()
                    .Where(v => !v.IsTemplate && v.Name.StartsWith(nome, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(v => v.Id.Value)
                    .FirstOrDefault();
            }

            if (carimbo == null)
            {
                msg = "Nenhum carimbo (title block) carregado no projeto.";
                return null;
            }

            View plantaPecas = PorNome(typeof(ViewPlan), "KIT HID - PLANTA GERAL PEÇAS");
            View plantaSubpecas = PorNome(typeof(ViewPlan), "KIT HID - PLANTA GERAL SUBPEÇAS");
            View mapa = PorNome(typeof(View3D), "KIT HID - MAPA DE PEÇAS");
            // Same lookup as PorNome, but typed as ViewDrafting.
            ViewDrafting quantitativo = new FilteredElementCollector(_doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
                .Where(v => !v.IsTemplate && v.Name.StartsWith("KIT HID - QUANTITATIVO GERAL", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(v => v.Id.Value)
                .FirstOrDefault();

            // Collects all missing views so msg names them together instead of stopping at the
            // first.
            var faltando = new List<string>();
            if (plantaPecas == null) faltando.Add("Planta Geral (Peças)");
            if (plantaSubpecas == null) faltando.Add("Planta Geral (Subpeças)");
            if (mapa == null) faltando.Add("Mapa de Peças");
            if (quantitativo == null) faltando.Add("Quantitativo Geral");
            if (faltando.Count > 0)
            {
                msg = "Gere primeiro estas vistas: " + string.Join(" · ", faltando) + ".";
                return null;
            }

            if (!carimbo.IsActive)
            {
                try { carimbo.Activate(); _doc.Regenerate(); } catch { }
            }

            ViewSheet folha;
            ViewSheet existente = new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
                .FirstOrDefault(s => s.Name.Equals(NOME_PRANCHA_GERAL, StringComparison.OrdinalIgnoreCase));
            // An existing sheet is reused, so its number and id stay. All its viewports are
            // removed, and its title block is replaced only when missing or of a different type
            // than the one chosen.
            if (existente != null)
            {
                folha = existente;
                foreach (ElementId id in folha.GetAllViewports().ToList())
                {
                    try { _doc.Delete(id); } catch { }
                }
                Element carimboAtual = new FilteredElementCollector(_doc, folha.Id)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().FirstElement();
                if (carimboAtual == null || carimboAtual.GetTypeId() != carimbo.Id)
                {
                    if (carimboAtual != null)
                    {
                        try { _doc.Delete(carimboAtual.Id); } catch { }
                    }
                    // The new title block instance is placed at the sheet origin; a failure is
                    // ignored.
                    try { _doc.Create.NewFamilyInstance(XYZ.Zero, carimbo, folha); } catch { }
                }
                _doc.Regenerate();
            }
            else
            {
                try
                {
                    // Failing to create the sheet is the only fatal step after the view checks.
                    folha = ViewSheet.Create(_doc, carimbo.Id);
                }
                catch
                {
                    msg = "Não consegui criar a folha A1.";
                    return null;
                }
                try { folha.Name = NOME_PRANCHA_GERAL; } catch { }
                // Uses KH-GERAL, or the next free suffixed number when KH-GERAL is taken.
                try { folha.SheetNumber = ProximoNumeroFolha("KH-GERAL"); } catch { }
            }

            XYZ min = XYZ.Zero;
            // Fallback extents, kept when the title block's bounding box can't be read.
            XYZ max = new XYZ(2.759, 1.949, 0);
            try
            {
                BoundingBoxXYZ bb = new FilteredElementCollector(_doc, folha.Id)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().FirstElement()
                    ?.get_BoundingBox(folha);
                if (bb != null)
                {
                    min = bb.Min;
                    max = bb.Max;
                }
            }
            catch { }

            // Two columns of equal width with a gap of 0.033, inside margins of 0.13. Both plans
            // hang from the same top line, yCima.
            double xEsq = min.X + 0.13;
            double xDir = max.X - 0.13;
            double yCima = max.Y - 0.13;
            double larguraCol = (xDir - xEsq - 0.033) / 2.0;
            int nQuadros = 0;
            ElementId tipoSem = ElementId.InvalidElementId;
            ElementId tipoCom = ElementId.InvalidElementId;

            // Each call returns the height of the placed box, or 0 when nothing was placed. The
            // plans are set to scale 25.
            double hPecas = ColocarNoTopo(folha, plantaPecas, xEsq, xEsq + larguraCol, yCima, 25, ref tipoSem, ref tipoCom);
            double hSubpecas = ColocarNoTopo(folha, plantaSubpecas, xDir - larguraCol, xDir, yCima, 25, ref tipoSem, ref tipoCom);
            if (hPecas > 0) nQuadros++;
            if (hSubpecas > 0) nQuadros++;

            // The next row starts below the taller plan plus a gap. For example, yCima 1.82 with
            // heights 0.7 and 0.5 gives y = 1.82 − 0.7 − 0.033 = 1.087.
            double y = yCima - Math.Max(hPecas, hSubpecas) - 0.033;
            int nLegendas = 0;
            double hLegPecas = ColocarLegenda(folha, PorNome(typeof(ViewDrafting), "KIT HID - LEGENDA PEÇAS"), xEsq, y, ref tipoSem);
            double hLegSubpecas = ColocarLegenda(folha, PorNome(typeof(ViewDrafting), "KIT HID - LEGENDA SUBPEÇAS"), xDir - larguraCol, y, ref tipoSem);
            if (hLegPecas > 0) nLegendas++;
            if (hLegSubpecas > 0) nLegendas++;
            // The gap is added only when at least one legend was placed, so missing legends leave
            // no blank band.
            y -= Math.Max(hLegPecas, hLegSubpecas) + (nLegendas > 0 ? 0.033 : 0);

            // The map and quantity views hang from the line below the legends, with the scales
            // passed here.
            double hMapa = ColocarNoTopo(folha, mapa, xEsq, xEsq + larguraCol, y, 50, ref tipoSem, ref tipoCom);
            double hQuant = ColocarNoTopo(folha, quantitativo, xDir - larguraCol, xDir, y, 1, ref tipoSem, ref tipoCom);
            if (hMapa > 0) nQuadros++;
            if (hQuant > 0) nQuadros++;

            // Warns when the last row runs past the bottom margin. The overrun in feet is shown in
            // mm using 304.8: 0.05 ft shows as about 15 mm.
            double yFim = y - Math.Max(hMapa, hQuant);
            string avisos = "";
            if (Math.Max(hMapa, hQuant) > 0 && yFim < min.Y + 0.13)
            {
                avisos += string.Format(" · ⚠ conteúdo passa da folha em ~{0:0} mm", (min.Y + 0.13 - yFim) * 304.8)
                    + " (quantitativo grande — divida os itens ou use folha maior)";
            }

            // Lists every block whose helper returned 0, meaning not placed.
            var semQuadro = new List<string>();
            if (hPecas <= 0) semQuadro.Add("Planta Peças");
            if (hSubpecas <= 0) semQuadro.Add("Planta Subpeças");
            if (hMapa <= 0) semQuadro.Add("Mapa");
            if (hQuant <= 0) semQuadro.Add("Quantitativo");
            if (nLegendas < 2)
            {
                avisos += string.Format(" · ⚠ {0} legenda(s) código→cor de fora", 2 - nLegendas)
                    + " (regere as Plantas Gerais para criá-las)";
            }
            if (semQuadro.Count > 0)
            {
                avisos += " · sem: " + string.Join(", ", semQuadro) + " (provável: vista já colocada em outra folha)";
            }
            // Flags a fallback title block whose family name has no A1.
            if (!Norm(carimbo.Family?.Name).Contains(Norm("A1")))
            {
                avisos += " · ⚠ carimbo usado: '" + carimbo.Family?.Name + "' (não achei folha A1)";
            }

            // The reported box size is the taller plan's height converted to mm.
            msg = string.Format("Prancha Geral (A1) criada/atualizada com {0} quadro(s) + {1} legenda(s) código→cor", nQuadros, nLegendas)
                + string.Format(" — plantas 1:25 (caixa ~{0:0} mm){1}.", Math.Max(hPecas, hSubpecas) * 304.8, avisos);
            return folha;
        }

        // Coloca a vista centrada entre x0 e x1 com o topo da caixa em yTopo; devolve a altura ocupada (0 = não colocou).
        private double ColocarNoTopo(ViewSheet folha, View v, double x0, double x1, double yTopo, int escala,
                                     ref ElementId tSem, ref ElementId tCom)
        {
            // A null view, a null sheet or a view that can't be added yields 0 before anything is
            // created.
            if (v == null || folha == null) return 0;
            if (!Viewport.CanAddViewToSheet(_doc, folha.Id, v.Id)) return 0;

            double xCentro = (x0 + x1) / 2.0;
            Viewport vp = null;
            // The viewport is created at the target point first. Its final position needs the box
            // outline, which is only valid after the type and scale are set and the document
            // regenerated.
            try { vp = Viewport.Create(_doc, folha.Id, v.Id, new XYZ(xCentro, yTopo, 0)); } catch { }
            if (vp == null) return 0;

            if (tCom == ElementId.InvalidElementId) tCom = TipoViewport(vp, true);
            if (tCom != ElementId.InvalidElementId)
            {
                try { vp.ChangeTypeId(tCom); } catch { }
            }
            // The scale is applied to the view before Regenerate so the measured outline reflects
            // it; a failure keeps the view's current scale.
            try { v.Scale = escala; } catch { }
            _doc.Regenerate();

            try
            {
                Outline caixa = vp.GetBoxOutline();
                double altura = caixa.MaximumPoint.Y - caixa.MinimumPoint.Y;
                double xMeio = (caixa.MinimumPoint.X + caixa.MaximumPoint.X) / 2.0;
                double yMax = caixa.MaximumPoint.Y;
                XYZ centro = vp.GetBoxCenter();
                // Moves the centre by the gap between wanted and measured positions. If the box
                // top is at 1.5 and yTopo is 1.8, the centre rises 0.3; the horizontal midpoint
                // moves onto xCentro the same way.
                vp.SetBoxCenter(new XYZ(centro.X + (xCentro - xMeio), centro.Y + (yTopo - yMax), 0));
                try
                {
                    _doc.Regenerate();
                    Outline novaCaixa = vp.GetBoxOutline();
                    Outline rotulo = vp.GetLabelOutline();
                    // Moves the label so its left edge sits 0.02 right of the box's left edge and
                    // its top sits 0.008 below the box bottom. A failure keeps the default label
                    // position, and the viewport stays.
                    double dx = novaCaixa.MinimumPoint.X + 0.02 - rotulo.MinimumPoint.X;
                    double dy = novaCaixa.MinimumPoint.Y - 0.008 - rotulo.MaximumPoint.Y;
                    vp.LabelOffset = vp.LabelOffset + new XYZ(dx, dy, 0);
                }
                catch { }
                // Height was measured before the move; moving doesn't change the box size.
                return altura;
            }
            catch
            {
                // If the outline can't be read, the viewport is deleted and 0 returned, so the
                // caller treats the block as not placed.
                try { _doc.Delete(vp.Id); } catch { }
                return 0;
            }
        }

        // Coloca a legenda com o canto superior-esquerdo em (x0, yTopo); devolve a altura ocupada.
        private double ColocarLegenda(ViewSheet folha, View v, double x0, double yTopo, ref ElementId tSem)
        {
            if (v == null || folha == null) return 0;
            if (!Viewport.CanAddViewToSheet(_doc, folha.Id, v.Id)) return 0;

            Viewport vp = null;
            try { vp = Viewport.Create(_doc, folha.Id, v.Id, new XYZ(x0, yTopo, 0)); } catch { }
            if (vp == null) return 0;

            // Legends always use the untitled type, shared with the other untitled placements
            // through tSem.
            if (tSem == ElementId.InvalidElementId) tSem = TipoViewport(vp, false);
            if (tSem != ElementId.InvalidElementId)
            {
                try { vp.ChangeTypeId(tSem); } catch { }
            }
            _doc.Regenerate();

            try
            {
                Outline caixa = vp.GetBoxOutline();
                double altura = caixa.MaximumPoint.Y - caixa.MinimumPoint.Y;
                XYZ centro = vp.GetBoxCenter();
                // Shifts the box so its minimum X equals x0 and its maximum Y equals yTopo, making
                // (x0, yTopo) the top-left corner.
                vp.SetBoxCenter(new XYZ(centro.X + (x0 - caixa.MinimumPoint.X), centro.Y + (yTopo - caixa.MaximumPoint.Y), 0));
                return altura;
            }
            catch
            {
                try { _doc.Delete(vp.Id); } catch { }
                return 0;
            }
        }

        /// <summary>
        /// Returns baseNum if unused, else the first free number from baseNum-2 to baseNum-99,
        /// ignoring case. If all are taken it returns baseNum anyway, and the caller ignores a
        /// failed assignment.
        /// </summary>
        private string ProximoNumeroFolha(string baseNum)
        {
            var usados = new HashSet<string>(
                new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Select(s => s.SheetNumber ?? ""),
                StringComparer.OrdinalIgnoreCase);
            if (!usados.Contains(baseNum)) return baseNum;
            for (int i = 2; i < 100; i++)
            {
                string num = string.Format("{0}-{1}", baseNum, i);
                if (!usados.Contains(num)) return num;
            }
            return baseNum;
        }

        // Centra a vista na célula (x0,y0)-(x1,y1); se não couber e puder, aumenta a escala até caber.
        private Viewport ColocarNaCelula(ViewSheet folha, View v, double x0, double y0, double x1, double y1,
                                         bool comTitulo, bool podeReescalar, ref ElementId tipoSem, ref ElementId tipoCom)
        {
            double largura = x1 - x0;
            double altura = y1 - y0;
            // Cells with no width or height are rejected before any viewport is created.
            if (largura <= 0 || altura <= 0) return null;

            double cx = (x0 + x1) / 2.0;
            double cy = (y0 + y1) / 2.0;
            Viewport vp = null;
            try { vp = Viewport.Create(_doc, folha.Id, v.Id, new XYZ(cx, cy, 0)); } catch { }
            if (vp == null) return null;

            // The titled or untitled type is picked by comTitulo and cached through ref, so later
            // calls skip the search.
            if (comTitulo)
            {
                if (tipoCom == ElementId.InvalidElementId) tipoCom = TipoViewport(vp, true);
                if (tipoCom != ElementId.InvalidElementId)
                {
                    try { vp.ChangeTypeId(tipoCom); } catch { }
                }
            }
            else
            {
                if (tipoSem == ElementId.InvalidElementId) tipoSem = TipoViewport(vp, false);
                if (tipoSem != ElementId.InvalidElementId)
                {
                    try { vp.ChangeTypeId(tipoSem); } catch { }
                }
            }

            // Titled viewports keep 0.03 of the cell height free for the title under the box.
            double alturaUtil = comTitulo ? altura - 0.03 : altura;
            if (podeReescalar)
            {
                // Up to six rounds: regenerate, measure and, if too big, raise the scale by the
                // worst overflow ratio plus 5%. Example: scale 25, box 0.40×0.20 in a 0.28 by 0.26
                // space gives max(1.43, 0.77) → ceil(25 × 1.43 × 1.05) = 38. A scale of 0 or less
                // counts as 25.
                for (int tentativa = 0; tentativa < 6; tentativa++)
                {
                    _doc.Regenerate();
                    Outline caixa;
                    try { caixa = vp.GetBoxOutline(); } catch { break; }
                    double w = caixa.MaximumPoint.X - caixa.MinimumPoint.X;
                    double h = caixa.MaximumPoint.Y - caixa.MinimumPoint.Y;
                    if (w <= largura && h <= alturaUtil) break;
                    int escalaAtual = v.Scale > 0 ? v.Scale : 25;
                    int novaEscala = (int)Math.Ceiling(escalaAtual * Math.Max(w / largura, h / alturaUtil) * 1.05);
                    // Stops when rounding gives no increase, so the loop can't repeat the same
                    // scale.
                    if (novaEscala <= escalaAtual) break;
                    try { v.Scale = novaEscala; } catch { break; }
                }
            }
            _doc.Regenerate();
            // The final centre is raised by half the title allowance for titled views, so box plus
            // title stay centred in the cell. The viewport is returned even if it still doesn't
            // fit.
            try { vp.SetBoxCenter(new XYZ(cx, cy + (comTitulo ? 0.015 : 0), 0)); } catch { }
            return vp;
        }

        // Tipo de viewport "com título" ou "sem título", escolhido pelo nome do tipo.
        private ElementId TipoViewport(Viewport vp, bool comTitulo)
        {
            ElementId primeiroComTitulo = ElementId.InvalidElementId;
            try
            {
                foreach (ElementId id in vp.GetValidTypes())
                {
                    string nome = (_doc.GetElement(id) as ElementType)?.Name?.ToUpperInvariant() ?? "";
                    bool semTitulo = (nome.Contains("SEM") && (nome.Contains("TITULO") || nome.Contains("TÍTULO")))
                        || nome.Contains("NO TITLE") || nome.Contains("NOTITLE");
                    if (comTitulo)
                    {
                        if (!semTitulo)
                        {
                            if (nome.Contains("TITULO") || nome.Contains("TÍTULO") || nome.Contains("TITLE")) return id;
                            if (primeiroComTitulo == ElementId.InvalidElementId) primeiroComTitulo = id;
                        }
                    }
                    else if (semTitulo)
                    {
                        return id;
                    }
                }
            }
            catch { }
            return primeiroComTitulo;
        }

        /// <summary>
        /// Creates a sheet and returns null if that fails. It names the sheet after the code or,
        /// failing that, prefix plus a two-digit number such as "KIT HID - FOLHA-03", and numbers
        /// it KH-03. min and max come from the title block's bounding box, or fixed fallback
        /// extents.
        /// </summary>
        private ViewSheet CriarFolha(FamilySymbol carimbo, int numero, string cod, out XYZ min, out XYZ max)
        {
            min = XYZ.Zero;
            max = new XYZ(0.97, 0.69, 0);
            ViewSheet folha;
            try
            {
                folha = ViewSheet.Create(_doc, carimbo.Id);
            }
            catch
            {
                return null;
            }
            // When the code can't be set as the name, the numbered fallback name is tried.
            if (!TrySetNome(folha, cod))
                TrySetNome(folha, string.Format("{0}{1:00}", PRANCHA_PREFIXO, numero));
            try { folha.SheetNumber = string.Format("KH-{0:00}", numero); } catch { }
            try
            {
                BoundingBoxXYZ bb = new FilteredElementCollector(_doc, folha.Id)
                    .OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().FirstElement()
                    ?.get_BoundingBox(folha);
                if (bb != null)
                {
                    min = bb.Min;
                    max = bb.Max;
                }
            }
            catch { }
            return folha;
        }

        private static bool TrySetNome(ViewSheet folha, string nome)
        {
            // A blank name returns false so the caller uses the fallback; any exception from
            // setting the name also returns false.
            if (string.IsNullOrWhiteSpace(nome)) return false;
            try
            {
                folha.Name = NomeSeguro(nome);
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Apaga as folhas do kit (por prefixo ou por conter vista do kit); a folha ativa só é esvaziada.
        private void ApagarPranchasKit()
        {
            var apagar = new List<ElementId>();
            foreach (ViewSheet folha in new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
            {
                // The general sheet is never removed here, so Gerar keeps GerarGeral's sheet.
                if (folha.Name.Equals(NOME_PRANCHA_GERAL, StringComparison.OrdinalIgnoreCase)) continue;

                // A sheet counts as a kit sheet by name prefix, or when any of its viewports shows
                // a view named with PREF_VISTA. An error reading viewports leaves it as not a kit
                // sheet.
                bool doKit = folha.Name.StartsWith(PRANCHA_PREFIXO, StringComparison.OrdinalIgnoreCase);
                if (!doKit)
                {
                    try
                    {
                        foreach (ElementId id in folha.GetAllViewports())
                        {
                            Viewport vp = _doc.GetElement(id) as Viewport;
                            View vista = vp == null ? null : _doc.GetElement(vp.ViewId) as View;
                            if (vista != null && vista.Name.StartsWith(PREF_VISTA, StringComparison.OrdinalIgnoreCase))
                            {
                                doKit = true;
                                break;
                            }
                        }
                    }
                    catch { }
                }
                if (!doKit) continue;

                // The active sheet stays and only its viewports are deleted. ToList copies the ids
                // before deleting.
                if (folha.Id == _doc.ActiveView.Id)
                {
                    try
                    {
                        foreach (ElementId id in folha.GetAllViewports().ToList())
                        {
                            try { _doc.Delete(id); } catch { }
                        }
                    }
                    catch { }
                    continue;
                }
                apagar.Add(folha.Id);
            }
            // Deletion waits until the scan ends, so sheets aren't removed while the collector is
            // being walked.
            foreach (ElementId id in apagar)
            {
                try { _doc.Delete(id); } catch { }
            }
        }

        /// <summary>
        /// Maps the trimmed text after the prefix to a view, ignoring case. When several views
        /// share a key, the first in collector order wins. Any exception yields an empty map, and
        /// every companion of that kind is then treated as absent.
        /// </summary>
        private Dictionary<string, T> Indexar<T>(string prefixo) where T : View
        {
            try
            {
                return new FilteredElementCollector(_doc).OfClass(typeof(T)).Cast<T>()
                    .Where(v => !v.IsTemplate && v.Name.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
                    .GroupBy(v => v.Name.Substring(prefixo.Length).Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Null-safe wrapper so Norm can be called on a missing family name.
        /// </summary>
        private static string Norm(string s)
        {
            return HidConfig.Norm(s ?? "");
        }

        /// <summary>
        /// An empty input becomes "KIT HID". Each listed character is replaced by '-' and the
        /// result trimmed, so "SUB:03" becomes "SUB-03".
        /// </summary>
        private static string NomeSeguro(string s)
        {
            if (string.IsNullOrEmpty(s)) return "KIT HID";
            foreach (char c in new[] { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' })
                s = s.Replace(c, '-');
            return s.Trim();
        }
    }
}
