/*
 * Builds a colour legend from the active view's pipe filters. Execute keeps filters that touch a
 * pipe category, are switched on in the view and carry a colour override, and sorts them by name.
 * Inside one transaction it obtains a view named NOME_LEGENDA, empties it and draws one coloured
 * square plus a text note for each filter. A duplicated Legend view is preferred; a Drafting view
 * is the fallback. Every return path reports Succeeded, and all feedback goes through TaskDialog
 * instead of the message parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;

namespace DalreTor
{
    /// <summary>
    /// Manual mode is required because Execute opens and commits its own Transaction around the
    /// view creation and drawing.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class LegendaTubosCommand : IExternalCommand
    {
        // Nome estável da vista de legenda — reaproveitada e limpa a cada execução (sem acumular)
        private const string NOME_LEGENDA = "LEGENDA - FILTROS DE TUBOS";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            View view = uidoc.ActiveView;

            if (view == null) { TaskDialog.Show("Legenda de Tubos", "Nenhuma vista ativa."); return Result.Succeeded; }

            // ---------- 1) Lê filtros aplicados na vista ----------
            List<(string nome, Color cor)> entradas = new List<(string, Color)>();
            List<string> semCor = new List<string>();
            List<ElementId> filtros;
            // GetFilters throws for view types that cannot hold filters, such as schedules or
            // legends, so that case is reported instead of crashing.
            try
            {
                filtros = view.GetFilters().ToList();
            }
            catch
            {
                TaskDialog.Show("Legenda de Tubos", $"A vista '{view.Name}' não suporta filtros de vista.\n\nAbra a planta/corte com os filtros de tubulação aplicados e rode de novo.");
                return Result.Succeeded;
            }

            // An id that does not resolve to a ParameterFilterElement is skipped. So is a filter
            // with no pipe category or one hidden in the view. A visible pipe filter with no
            // usable colour is kept aside in semCor, only for the report.
            foreach (ElementId fid in filtros)
            {
                if (!(doc.GetElement(fid) is ParameterFilterElement pfe)) continue;
                if (!AfetaTubo(pfe)) continue;
                if (!VisivelNaVista(view, fid)) continue;       // respeita o checkbox de visibilidade do filtro na vista
                Color cor = CorDoOverride(view.GetFilterOverrides(fid));
                if (cor == null) { semCor.Add(pfe.Name); continue; }
                entradas.Add((pfe.Name, cor));
            }

            if (entradas.Count == 0)
            {
                StringBuilder sb = new StringBuilder($"A vista '{view.Name}' não tem filtro de TUBULAÇÃO com cor.\n");
                if (semCor.Count > 0) sb.AppendLine($"\nFiltros de tubo SEM cor de override ({semCor.Count}): {string.Join(", ", semCor)}");
                sb.AppendLine("\nAbra a vista onde os filtros de tubo coloridos estão aplicados e rode de novo.");
                TaskDialog.Show("Legenda de Tubos", sb.ToString());
                return Result.Succeeded;
            }

            // ordena alfabeticamente
            entradas = entradas.OrderBy(e => e.nome, StringComparer.OrdinalIgnoreCase).ToList();

            // ---------- 2) Prepara vista de legenda + desenha ----------
            View viewLegenda = null;
            bool fallback = false;
            using (Transaction t = new Transaction(doc, "Legenda de Filtros de Tubos"))
            {
                t.Start();
                viewLegenda = ObterVistaLegenda(doc, out fallback);
                // Rolling back here also undoes any old legend view that ObterVistaLegenda already
                // deleted.
                if (viewLegenda == null || !viewLegenda.IsValidObject)
                {
                    t.RollBack();
                    TaskDialog.Show("Legenda de Tubos", "Não foi possível criar/obter a vista da legenda.");
                    return Result.Succeeded;
                }
                // The flag is recomputed from the real view type. When an old Drafting legend is
                // reused because no Legend exists, ObterVistaLegenda leaves the out value false.
                fallback = viewLegenda.ViewType != ViewType.Legend;
                doc.Regenerate();
                Desenhar(doc, viewLegenda, entradas);
                t.Commit();
            }

            // ---------- 3) Mostra a legenda ----------
            try { uidoc.RequestViewChange(viewLegenda); } catch { /* não estando suportado, segue */ }

            StringBuilder resumo = new StringBuilder();
            resumo.AppendLine($"Legenda '{viewLegenda.Name}' criada com {entradas.Count} filtro(s):");
            foreach (var x in entradas) resumo.AppendLine($"   • {x.nome}");
            if (semCor.Count > 0) resumo.AppendLine($"\nIgnorados (sem cor): {string.Join(", ", semCor)}");
            if (fallback) resumo.AppendLine("\nOBS: não havia Vista de Legenda no projeto para duplicar (a API não cria uma do zero), então a legenda saiu como VISTA DE DESENHO. Para usar Legenda nativa, crie 1 legenda manualmente e rode de novo.");

            TaskDialog.Show("Legenda de Tubos", resumo.ToString());
            return Result.Succeeded;
        }

        // ================== HELPERS ==================

        private static readonly HashSet<long> CATS_TUBO = new HashSet<long>
        {
            (long)BuiltInCategory.OST_PipeCurves,         // Tubos
            (long)BuiltInCategory.OST_PipeFitting,        // Conexões de tubo
            (long)BuiltInCategory.OST_PipeAccessory,      // Acessórios de tubo
            (long)BuiltInCategory.OST_FlexPipeCurves,     // Tubos flexíveis
            (long)BuiltInCategory.OST_PipeInsulations,    // Isolamentos de tubo
        };

        /// <summary>
        /// One pipe category among the filter's categories is enough. Ids are compared by numeric
        /// value against CATS_TUBO. If reading the categories throws, the filter is excluded.
        /// </summary>
        private static bool AfetaTubo(ParameterFilterElement f)
        {
            try { return f.GetCategories().Any(id => CATS_TUBO.Contains(id.Value)); }
            catch { return false; }
        }

        /// <summary>
        /// If the visibility query throws, the filter is treated as visible and still listed.
        /// </summary>
        private static bool VisivelNaVista(View v, ElementId fid)
        {
            try { return v.GetFilterVisibility(fid); }
            catch { return true; }
        }

        /// <summary>
        /// The first non-null, valid colour wins, in this priority: projection line, surface
        /// foreground, surface background, cut foreground, cut line. For example, a filter
        /// overriding both the projection line and the surface pattern uses the line colour. A
        /// filter overriding only the cut line uses that colour.
        /// </summary>
        private static Color CorDoOverride(OverrideGraphicSettings ogs)
        {
            if (ogs == null) return null;
            Color[] candidatos = {
                ogs.ProjectionLineColor,
                ogs.SurfaceForegroundPatternColor,
                ogs.SurfaceBackgroundPatternColor,
                ogs.CutForegroundPatternColor,
                ogs.CutLineColor
            };
            foreach (Color c in candidatos) if (c != null && c.IsValid) return c;
            return null;
        }

        /// <summary>
        /// The first non-template Legend view serves as the template for duplication. An existing
        /// view named NOME_LEGENDA is cleared and kept when it is a Legend, or when there is no
        /// Legend to duplicate. Otherwise it is deleted so it can be rebuilt as a Legend. If
        /// duplication fails, a Drafting view is created instead, and ehDrafting is set true only
        /// on that path. Null comes back when no Drafting view family type exists.
        /// </summary>
        private static View ObterVistaLegenda(Document doc, out bool ehDrafting)
        {
            ehDrafting = false;

            View template = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .FirstOrDefault(v => !v.IsTemplate && v.ViewType == ViewType.Legend);

            // Já existe a "nossa" vista antiga — aproveita ou recria limpa
            View ours = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name.Equals(NOME_LEGENDA, StringComparison.OrdinalIgnoreCase));

            if (ours != null)
            {
                if (ours.ViewType == ViewType.Legend || template == null)
                {
                    LimparVista(doc, ours);
                    doc.Regenerate();
                    return ours;
                }
                // era Drafting mas agora existe Legenda → recria como Legenda
                try { doc.Delete(ours.Id); doc.Regenerate(); } catch { }
            }

            // Duplica vista de legenda existente
            if (template != null)
            {
                try
                {
                    // The copy is passed through LimparVista, so anything it inherits from the
                    // template is removed before drawing.
                    ElementId newId = template.Duplicate(ViewDuplicateOption.Duplicate);
                    doc.Regenerate();
                    if (doc.GetElement(newId) is View nv)
                    {
                        LimparVista(doc, nv);
                        doc.Regenerate();
                        // re-adquire após regenerate
                        if (doc.GetElement(newId) is View nv2)
                        {
                            // NomeUnico adds a numbered suffix if the base name is still taken. A
                            // rename failure is ignored, and the view keeps the name Revit gave
                            // the duplicate.
                            try { nv2.Name = NomeUnico(doc, NOME_LEGENDA); } catch { }
                            return nv2;
                        }
                    }
                }
                catch { /* fallback adiante */ }
            }

            // Fallback: cria Drafting View (sempre suportada via API, mas NÃO tem legend components nativo)
            ehDrafting = true;
            ViewFamilyType vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting);
            if (vft == null) return null;

            // Regenerate runs before the new view is fetched and renamed, like the other creation
            // paths here.
            ElementId nid = ViewDrafting.Create(doc, vft.Id).Id;
            doc.Regenerate();
            View nv3 = doc.GetElement(nid) as View;
            try { if (nv3 != null) nv3.Name = NomeUnico(doc, NOME_LEGENDA); } catch { }
            return nv3;
        }

        /// <summary>
        /// The collector is scoped to the view, so it returns the view's own non-type elements; the
        /// view itself is filtered out. Each delete is tried separately, so one element that cannot
        /// be deleted does not stop the rest.
        /// </summary>
        private static void LimparVista(Document doc, View v)
        {
            try
            {
                var ids = new FilteredElementCollector(doc, v.Id).WhereElementIsNotElementType().ToElementIds()
                         .Where(id => id != v.Id).ToList();
                foreach (ElementId id in ids)
                {
                    try { doc.Delete(id); } catch { /* discarta erro individual */ }
                }
            }
            catch { /* sem elementos? ok */ }
        }

        /// <summary>
        /// The comparison ignores case. For example, if "X" and "X (2)" already exist, the result
        /// is "X (3)".
        /// </summary>
        private static string NomeUnico(Document doc, string baseNome)
        {
            HashSet<string> existentes = new HashSet<string>(
                new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .Where(v => !v.IsTemplate).Select(v => v.Name),
                StringComparer.OrdinalIgnoreCase);

            if (!existentes.Contains(baseNome)) return baseNome;
            int i = 2;
            while (existentes.Contains($"{baseNome} ({i})")) i++;
            return $"{baseNome} ({i})";
        }

        /// <summary>
        /// The title sits at y = passo, and each row's square has its top-left corner at (0,
        /// -passo*i). The text starts at x = lado + gap. With the 0.0082 ft (about 2.5 mm) fallback
        /// height, lado ≈ 0.0107, passo = 0.0164 and gap ≈ 0.0057 ft. Scale 1 makes detail geometry
        /// drawn in model feet match the text's paper size.
        /// </summary>
        private static void Desenhar(Document doc, View v, List<(string nome, Color cor)> entradas)
        {
            try { v.Scale = 1; } catch { /* tipos de vista não suportam */ }

            // Tipo de texto disponível no projeto — menor que tem
            TextNoteType tipoTexto = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>()
                .OrderBy(TamanhoTextoFt).FirstOrDefault();

            // The sort puts types with a missing or zero TEXT_SIZE first, since they read as 0.
            // The check below replaces such a zero with the 0.0082 ft default.
            double alturaFt = tipoTexto != null ? TamanhoTextoFt(tipoTexto) : 0.0082;
            if (alturaFt <= 0) alturaFt = 0.0082;  // fallback ~2.5mm

            // Padrão SÓLIDO e tipo de Filled Region com esse padrão
            ElementId solid = PadraoSolido(doc);
            // A region type whose foreground pattern is the solid fill is preferred; otherwise the
            // first type found is used.
            FilledRegionType frt = TipoRegiaoSolida(doc, solid);

            double lado = alturaFt * 1.3;     // lado do quadrado colorido
            double passo = alturaFt * 2.0;    // espaçamento vertical entre linhas
            double gap = alturaFt * 0.7;      // distância horizontal entre o quadrado e o texto

            ElementId viewId = v.Id;
            ElementId idTipoTexto = tipoTexto?.Id;

            // Título no topo
            try
            {
                if (idTipoTexto != null)
                    TextNote.Create(doc, viewId, new XYZ(0, passo, 0), "LEGENDA - TUBULAÇÃO", idTipoTexto);
            }
            catch { /* continua sem título */ }

            for (int i = 0; i < entradas.Count; i++)
            {
                // Rows go downward. For example, the third entry (i = 2) with passo 0.0164 sits at
                // y = -0.0328.
                double y = -passo * i;
                var (nome, cor) = entradas[i];

                // Filled region + texto
                try
                {
                    FilledRegion fr = RegiaoQuadrada(doc, frt, viewId, new XYZ(0, y, 0), lado);
                    if (fr != null && fr.IsValidObject)
                    {
                        // The per-element override paints the outline in the filter colour. When a
                        // solid pattern exists, it also fills the square with that colour,
                        // whatever the region type's own colours are. Without a solid pattern,
                        // only the outline is coloured.
                        OverrideGraphicSettings ogs = new OverrideGraphicSettings();
                        ogs.SetProjectionLineColor(cor);
                        if (solid != ElementId.InvalidElementId)
                        {
                            ogs.SetSurfaceForegroundPatternId(solid);
                            ogs.SetSurfaceForegroundPatternColor(cor);
                        }
                        v.SetElementOverrides(fr.Id, ogs);
                    }

                    // With no text type, the squares are still drawn but have no labels. The label
                    // is nudged 0.001 ft below the square's top edge.
                    if (idTipoTexto != null)
                        TextNote.Create(doc, viewId, new XYZ(lado + gap, y - 0.001, 0), nome, idTipoTexto);
                }
                catch { /* continua sem essa linha */ }
            }
        }

        /// <summary>
        /// TEXT_SIZE is read in Revit internal units (feet). If the parameter is missing or
        /// unreadable, the result is 0.
        /// </summary>
        private static double TamanhoTextoFt(TextNoteType t)
        {
            try
            {
                Parameter p = t.get_Parameter(BuiltInParameter.TEXT_SIZE);
                return p?.AsDouble() ?? 0.0;
            }
            catch { return 0.0; }
        }

        /// <summary>
        /// Returns the first fill pattern flagged as solid. InvalidElementId means none was found
        /// or the lookup failed, and Desenhar then skips the fill override.
        /// </summary>
        private static ElementId PadraoSolido(Document doc)
        {
            try
            {
                FillPatternElement fp = new FilteredElementCollector(doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                    .FirstOrDefault(f => f.GetFillPattern()?.IsSolidFill ?? false);
                return fp?.Id ?? ElementId.InvalidElementId;
            }
            catch { return ElementId.InvalidElementId; }
        }

        /// <summary>
        /// Null, when no region type exists or the lookup throws, makes RegiaoQuadrada return null,
        /// so the legend then has text without squares.
        /// </summary>
        private static FilledRegionType TipoRegiaoSolida(Document doc, ElementId solido)
        {
            try
            {
                var lista = new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
                if (lista.Count == 0) return null;
                if (solido != ElementId.InvalidElementId)
                {
                    FilledRegionType com = lista.FirstOrDefault(t => t.ForegroundPatternId == solido);
                    if (com != null) return com;
                }
                return lista[0];
            }
            catch { return null; }
        }

        /// <summary>
        /// The four bound lines run clockwise from the top-left origin: right, down by lado, left,
        /// and back up, closing the loop that FilledRegion.Create needs. Any failure returns null,
        /// and that row's square is skipped.
        /// </summary>
        private static FilledRegion RegiaoQuadrada(Document doc, FilledRegionType tipo, ElementId viewId, XYZ origem, double lado)
        {
            if (tipo == null) return null;
            try
            {
                XYZ p1 = origem;
                XYZ p2 = new XYZ(origem.X + lado, origem.Y, 0);
                XYZ p3 = new XYZ(origem.X + lado, origem.Y - lado, 0);
                XYZ p4 = new XYZ(origem.X,        origem.Y - lado, 0);

                CurveLoop loop = new CurveLoop();
                loop.Append(Line.CreateBound(p1, p2));
                loop.Append(Line.CreateBound(p2, p3));
                loop.Append(Line.CreateBound(p3, p4));
                loop.Append(Line.CreateBound(p4, p1));

                return FilledRegion.Create(doc, tipo.Id, viewId, new List<CurveLoop> { loop });
            }
            catch { return null; }
        }
    }
}
