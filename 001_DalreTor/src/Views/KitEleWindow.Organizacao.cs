/*
 * This part of the window gathers the view set-up for the electrical kit. Thin private wrappers
 * forward to KitEleVistas, passing the window's _doc or storing the result in _ultimaFaixa.
 * AplicarVisibilidadeKit configures a 3D kit view from the scale and orientation combos.
 * InserirTagsNaVista replaces a view's tags following REGRAS_TAG and builds a report. The
 * sheet-fitting wrappers copy their ref counters and title type ids into the Contadores and
 * TiposTitulo structs, call the layout routine, then copy the values back, sharing _areaPrancha as
 * the sheet state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using DalreTor.Services;

namespace DalreTor.Views
{
    public partial class KitEleWindow : Window
    {
        // Família de tag de eletroduto da planta geral (a mesma da regra de tags de eletroduto).
        private const string TagFamilyName = "Ralnetix_fiação";

        // Área útil da prancha A4 em montagem (limites e ocupados), para o encaixe das vistas.
        private AreaFolha _areaPrancha;

        #region Organização e visibilidade das vistas

        /// <summary>
        /// With the default arguments, the call only sets the discipline to Electrical.
        /// </summary>
        private void OrganizarVista(View v, bool incluirTags = false, bool travarOrientacao = false, bool temporaria = false)
            => KitEleVistas.OrganizarVista(v, incluirTags, travarOrientacao, temporaria);

        private void LimparVisibilidadeHerdada(View v) => KitEleVistas.LimparVisibilidadeHerdada(v);

        /// <summary>
        /// This wrapper accepts only a View3D, although KitEleVistas takes any view.
        /// </summary>
        private void GarantirTagsVisiveis(View3D v) => KitEleVistas.GarantirTagsVisiveis(v);

        private string ResumoCategorias(List<ElementId> ids) => KitEleVistas.ResumoCategorias(_doc, ids);

        private ElementId NivelDeReferencia(Element el) => KitEleVistas.NivelDeReferencia(el);

        private bool LivreDeConduites(XYZ p) => KitEleVistas.LivreDeConduites(_doc, p);

        /// <summary>
        /// The range text is stored in _ultimaFaixa instead of being returned.
        /// </summary>
        private void AjustarFaixaAosElementos(ViewPlan plan, List<ElementId> idsKit, bool esconderLajes)
            => _ultimaFaixa = KitEleVistas.AjustarFaixaAosElementos(plan, idsKit, esconderLajes);

        /// <summary>
        /// Vista 3D do kit sem modelo de vista: detalhe, escala e orientação escolhidos na janela,
        /// sombreado com arestas, sem filtros, categorias do kit e worksets visíveis, caixa de corte
        /// sem contorno, e os elementos do kit reexibidos se estavam ocultos.
        /// </summary>
        private void AplicarVisibilidadeKit(View3D v, List<ElementId> ids, ViewDetailLevel detalhe)
        {
            if (v == null) return;
            // Each setting sits in its own try, so one refused change does not stop the rest.
            try { v.DetailLevel = detalhe; } catch { }
            try { v.Scale = EscalaEscolhida(); } catch { }
            // Orientation changes only on an unlocked view; a locked view keeps its saved angle.
            try { if (!v.IsLocked) v.SetOrientation(OrientacaoEscolhida()); } catch { }
            try { v.ViewTemplateId = ElementId.InvalidElementId; } catch { }
            try { v.DisplayStyle = DisplayStyle.ShadingWithEdges; } catch { }
            // Every filter is removed, and a failure on one filter does not stop the others.
            try { foreach (var f in v.GetFilters().ToList()) { try { v.RemoveFilter(f); } catch { } } } catch { }
            foreach (var cat in _calculator.CategoriasKitIds())
                try { if (v.CanCategoryBeHidden(cat)) v.SetCategoryHidden(cat, false); } catch { }
            GarantirWorksetsVisiveis(v);
            // Hiding the section box category removes the box outline; the box itself still clips
            // the view.
            try { v.SetCategoryHidden(new ElementId(BuiltInCategory.OST_SectionBox), true); } catch { }
            // Kit elements that were hidden are shown again last, after category and workset
            // visibility are set.
            ReexibirSeOcultos(v, ids);
        }

        /// <summary>Escala do combo ("1:25" → 25); 25 se não houver escolha legível.</summary>
        private int EscalaEscolhida()
        {
            // Reads the Content of the selected ComboBoxItem. A missing combo, no selection or
            // non-string content gives "".
            var txt = (CboEscala?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content as string ?? "";
            var partes = txt.Split(':');
            // For example, "1:50" gives 50, while "1:0", "1/50" and "" all fall back to 25.
            return partes.Length == 2 && int.TryParse(partes[1].Trim(), out int e) && e > 0 ? e : 25;
        }

        /// <summary>Isométrica do combo (0 NE, 1 NO, 2 SE, 3 SO): o olho fica no canto escolhido, olhando para baixo.</summary>
        private ViewOrientation3D OrientacaoEscolhida()
        {
            // The direction points from the eye into the model. Index 0, with (-1,-1,-1), puts the
            // eye at the +X +Y corner looking down.
            XYZ frente;
            switch (CboOrientacao?.SelectedIndex)
            {
                case 1: frente = new XYZ(1, -1, -1); break;
                case 2: frente = new XYZ(-1, 1, -1); break;
                case 3: frente = new XYZ(1, 1, -1); break;
                default: frente = new XYZ(-1, -1, -1); break;
            }
            frente = frente.Normalize();
            // The up vector is Z with its component along the view direction removed. For
            // (-1,-1,-1)/√3 this gives about (-0.41,-0.41,0.82), perpendicular to the view
            // direction.
            var cima = (XYZ.BasisZ - frente * XYZ.BasisZ.DotProduct(frente)).Normalize();
            // The eye is placed 100 ft from the origin, opposite the view direction.
            return new ViewOrientation3D(frente * -100.0, cima, frente);
        }

        #endregion

        #region Tags da vista 3D travada

        /// <summary>
        /// Uma tag por elemento do kit conforme REGRAS_TAG (categoria + família → família/tipo de
        /// tag), um eletroduto por trecho contínuo, sem as famílias de FAMILIAS_NAO_TAGUEAR nem os
        /// eletrodutos de comunicação. As tags anteriores da vista saem antes. Devolve o relatório.
        /// </summary>
        private string InserirTagsNaVista(View3D v, List<ElementId> ids, out int tagsCriadas, out List<ElementId> deletadas)
        {
            tagsCriadas = 0;
            deletadas = new List<ElementId>();
            // _leaderErros is also read by the report below, so it is emptied first.
            _leaderErros.Clear();
            // Every tag owned by this view is deleted before new ones are created. Deleted ids go
            // to the out list for the caller.
            foreach (var id in new FilteredElementCollector(_doc, v.Id).OfClass(typeof(IndependentTag)).ToElementIds().ToList())
                try { _doc.Delete(id); deletadas.Add(id); } catch { }
            GarantirTagsVisiveis(v);

            // Family symbols are loaded once and then searched for each element.
            var simbolos = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList();
            // UmConduitePorRun decides which conduit ids get a tag; the other conduits count as
            // skipped.
            var umPorRun = UmConduitePorRun(ids);
            var semTipo = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            int semRegra = 0, pulados = 0;
            // A cabeça da tag fica DESLOC_TAG mm (no papel) acima e à direita do ponto do elemento.
            double desloc = DESLOC_TAG / 304.8 * (v.Scale > 0 ? v.Scale : 1);
            // The offset converts paper mm to model feet at the view scale, e.g. 5 mm at 1:25 is 5
            // / 304.8 × 25 ≈ 0.41 ft. The direction points diagonally up and right in the view
            // plane.
            var direcao = (v.UpDirection + v.RightDirection).Normalize();

            foreach (var id in ids)
            {
                var el = _doc.GetElement(id);
                if (el?.Category == null) continue;
                string fam = (el as FamilyInstance)?.Symbol?.FamilyName ?? "";
                if (el is Conduit)
                {
                    // A conduit is skipped unless it stands for its run. Conduits whose type name
                    // matches the communication type are also skipped.
                    if (!umPorRun.Contains(id) || NomeNorm(_doc.GetElement(el.GetTypeId())?.Name) == NomeNorm(TIPO_COND_COMUNICACAO)) { pulados++; continue; }
                }
                else if (FAMILIAS_NAO_TAGUEAR.Any(f => NormContains(fam, f))) { pulados++; continue; }

                // The first matching rule wins, so rules for specific families must come before an
                // empty-family rule for the same category.
                var regra = REGRAS_TAG.FirstOrDefault(r => (long)r.Item1 == el.Category.Id.Value && (r.Item2 == "" || NormContains(fam, r.Item2)));
                // When no rule matches, the result is the default tuple, whose tag family is null.
                if (regra.Item3 == null) { semRegra++; continue; }
                var sim = simbolos.FirstOrDefault(s => NormContains(s.FamilyName, regra.Item3) && (regra.Item4 == "" || NomeNorm(s.Name) == NomeNorm(regra.Item4)));
                // Each missing tag family is listed once, case-insensitively, in the report.
                if (sim == null) { semTipo.Add(regra.Item3 + (regra.Item4 == "" ? "" : " : " + regra.Item4)); continue; }
                var ponto = PontoTag(el);
                if (ponto == null) { pulados++; continue; }
                try
                {
                    // An inactive symbol is activated and the document regenerated before the
                    // symbol is used for a tag.
                    if (!sim.IsActive) { sim.Activate(); _doc.Regenerate(); }
                    IndependentTag.Create(_doc, sim.Id, v.Id, new Reference(el), true, TagOrientation.Horizontal, ponto + direcao * desloc);
                    tagsCriadas++;
                }
                catch (Exception ex) { _leaderErros.Add($"{id}: {ex.Message}"); }
            }

            var rel = new StringBuilder();
            rel.AppendLine($"Tags na vista '{v.Name}': {tagsCriadas} criada(s)" + (deletadas.Count > 0 ? $", {deletadas.Count} antiga(s) removida(s)" : ""));
            rel.AppendLine($"Sem tag por regra (trecho repetido, família sem tag, comunicação): {pulados}");
            if (semRegra > 0) rel.AppendLine($"Sem regra de tag para a categoria/família: {semRegra}");
            foreach (var t in semTipo) rel.AppendLine($"Família de tag não carregada: {t}");
            foreach (var erro in _leaderErros) rel.AppendLine($"ERRO: {erro}");
            // The overhang is converted to mm by 304.8 and reported only when positive.
            double sobra = OverhangTagsDireita(v);
            if (sobra > 0) rel.AppendLine($"As tags passam {sobra * 304.8:0} mm (no papel) à direita da caixa de corte.");
            return rel.ToString();
        }

        #endregion

        #region Encaixe das vistas na prancha A4

        private static double Dist(XYZ a, XYZ b) => DistanciaXY(a, b);

        private static double TamanhoTextoMm(TextNoteType t) => TextoMmDoTipo(t);

        /// <summary>
        /// Title type ids travel in and out through TiposTitulo, so ids chosen by SecaoNaFolha
        /// carry over to later placements.
        /// </summary>
        private (Viewport, double, double, double) ColocarNaFolha(ViewSheet f, ElementId vid, double x, double y, bool comTitulo,
            ref ElementId semTituloId, ref ElementId comTituloId)
        {
            var tipos = new TiposTitulo { semTituloId = semTituloId, comTituloId = comTituloId };
            var r = SecaoNaFolha(f, vid, x, y, comTitulo, ref tipos);
            semTituloId = tipos.semTituloId;
            comTituloId = tipos.comTituloId;
            return r;
        }

        private bool PosicionarEmVaga((Viewport vp, double, double, double) it, double[][] cands, List<double[]> ocupados,
            ref int naoCouberam, ref int sobrepostas)
        {
            var cont = new Contadores { naoCouberam = naoCouberam, sobrepostas = sobrepostas };
            // The occupied rectangles are stored in _areaPrancha before the call, so the layout
            // routine sees this list.
            _areaPrancha.ocupados = ocupados;
            bool ok = RetCouberamGrade(it, cands, ref cont, ref _areaPrancha);
            naoCouberam = cont.naoCouberam;
            sobrepostas = cont.sobrepostas;
            return ok;
        }

        private static double AproveitamentoVaga((Viewport vp, double w, double h, double sobreTopoCentro) k, double[] r) => FatorEncaixe(k, r);

        /// <summary>
        /// Follows the same pattern as PosicionarEmVaga, but also carries the title type ids
        /// through CaiuProxEscala.
        /// </summary>
        private bool EncaixarPlanta((Viewport vp, double w, double h, double sobreTopoCentro) k, View planta, double[] lugar, List<double[]> ocupados,
            ref int naoCouberam, ref int sobrepostas, ref ElementId semTituloId, ref ElementId comTituloId)
        {
            var cont = new Contadores { naoCouberam = naoCouberam, sobrepostas = sobrepostas };
            var tipos = new TiposTitulo { semTituloId = semTituloId, comTituloId = comTituloId };
            _areaPrancha.ocupados = ocupados;
            bool ok = CaiuProxEscala(k, planta, lugar, ref cont, ref tipos, ref _areaPrancha);
            naoCouberam = cont.naoCouberam;
            sobrepostas = cont.sobrepostas;
            semTituloId = tipos.semTituloId;
            comTituloId = tipos.comTituloId;
            return ok;
        }

        #endregion
    }
}
