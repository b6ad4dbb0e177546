/*
 * Builds and tidies the floor plans for an electrical kit in the Revit document held in _doc.
 * Level helpers decide which level a plan or a piece belongs to: NivelDoElemento combines a
 * piece's reference level with its height from CotaDoElemento, NivelDosElementos takes a majority
 * vote over the kit, and NivelNaCota is the shared fallback by height. RecortarPlanta fits a
 * plan's crop to the pieces and hides unwanted categories, while OutrosPavimentos lists pieces on
 * other levels inside that crop. Before kit views are deleted, SairDaVistaDoKit moves the active
 * view elsewhere, because Revit refuses to delete an open view. Most Revit calls are wrapped so
 * that failures are swallowed rather than raised.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using WPF = System.Windows.Controls;

namespace DalreTor.Views
{
    public partial class KitEleWindow : Window
    {
        // Recorta a vista (área ao redor das peças do kit) e esconde categorias
        // e anotações que não interessam.
        private void RecortarPlanta(ViewPlan plan, BoundingBoxXYZ bbox, double margem)
        {
            try
            {
                // The crop box has its own transform, so the piece bounds, given in model
                // coordinates, are mapped into the crop's local frame before the min and max are
                // taken.
                var crop = plan.CropBox;
                var t = crop.Transform;
                // Only the four XY corners of bbox are used, at Z = 0. The crop's own Min.Z and
                // Max.Z are kept below, so the view depth does not change.
                var cantos = new[] {
                    new XYZ(bbox.Min.X, bbox.Min.Y, 0), new XYZ(bbox.Max.X, bbox.Min.Y, 0),
                    new XYZ(bbox.Max.X, bbox.Max.Y, 0), new XYZ(bbox.Min.X, bbox.Max.Y, 0) };
                // Starting from the extreme doubles means the first corner sets all four bounds.
                double mnx = double.MaxValue, mny = double.MaxValue, mxx = double.MinValue, mxy = double.MinValue;
                foreach (var c in cantos)
                {
                    var lp = t.Inverse.OfPoint(c);
                    mnx = Math.Min(mnx, lp.X); mny = Math.Min(mny, lp.Y);
                    mxx = Math.Max(mxx, lp.X); mxy = Math.Max(mxy, lp.Y);
                }
                // Margem is added on every side in local coordinates. For example, local corners
                // spanning X 2..8 with margem 1 give a crop from 1 to 9.
                crop.Min = new XYZ(mnx - margem, mny - margem, crop.Min.Z);
                crop.Max = new XYZ(mxx + margem, mxy + margem, crop.Max.Z);
                // Assigning the edited box back to CropBox applies the new bounds to the view.
                plan.CropBox = crop;
                // The view is clipped to the crop, but the crop frame itself is not drawn.
                plan.CropBoxActive = true;
                plan.CropBoxVisible = false;

                try
                {
                    // The parameter may be absent, hence the null check. Any failure here is
                    // ignored and the crop already set stays in place.
                    var p = plan.get_Parameter((BuiltInParameter)(-1005094));
                    p?.Set(1);
                }
                catch { }

                // Anotação próxima do recorte.
                try
                {
                    // The same offset is set on all four sides. Each side has its own try, so one
                    // rejected value does not stop the others.
                    var m = plan.GetCropRegionShapeManager();
                    try { m.LeftAnnotationCropOffset   = 0.12; } catch { }
                    try { m.RightAnnotationCropOffset  = 0.12; } catch { }
                    try { m.TopAnnotationCropOffset    = 0.12; } catch { }
                    try { m.BottomAnnotationCropOffset = 0.12; } catch { }
                }
                catch { }

                // Esconder na vista as categorias específicas.
                try { plan.SetCategoryHidden(new ElementId((BuiltInCategory)(-2008101)), true); } catch { }
                try { plan.SetCategoryHidden(new ElementId(BuiltInCategory.OST_ElectricalCircuit), true); } catch { }

                // Esconder também os elementos dessas categorias e os de
                // "Sistema de comando" e "Circuitos".
                try
                {
                    // The collector is scoped to the plan, so only elements in that view are
                    // considered. An element matches by category id or by a category name
                    // containing either text, ignoring case.
                    var hide = new FilteredElementCollector(_doc, plan.Id)
                               .WhereElementIsNotElementType()
                               .Where(e =>
                               {
                                   var cat = e.Category;
                                   // Elements without a category cannot match any rule and are
                                   // left out.
                                   if (cat == null) return false;
                                   // As mesmas categorias escondidas acima via
                                   // SetCategoryHidden, aqui elemento a elemento.
                                   var id = cat.Id.Value;
                                   if (id == -2008101L || id == (long)BuiltInCategory.OST_ElectricalCircuit) return true;
                                   var cn = cat.Name ?? "";
                                   return cn.IndexOf("Sistema de comando", StringComparison.OrdinalIgnoreCase) >= 0
                                       || cn.IndexOf("Circuitos", StringComparison.OrdinalIgnoreCase) >= 0;
                               })
                               .Where(e => { try { return e.CanBeHidden(plan); } catch { return false; } })
                               .Select(e => e.Id)
                               .ToList();
                    // Elements that fail CanBeHidden were already dropped, and HideElements is
                    // skipped when nothing matched.
                    if (hide.Count > 0) plan.HideElements(hide);
                }
                catch { }
            }
            catch { }
        }

        // Nivel da planta a partir da cota da base das pecas.
        private ElementId NivelParaPlanta(BoundingBoxXYZ bbox)
        {
            try
            {
                // Levels are sorted by ascending elevation, so niveis.First() below is the lowest
                // level.
                var niveis = new FilteredElementCollector(_doc).OfClass(typeof(Level))
                             .Cast<Level>().OrderBy(l => l.Elevation).ToList();
                if (niveis.Count == 0) return ElementId.InvalidElementId;

                // Without a bbox, the base height is taken as 0.
                double zBase = bbox?.Min.Z ?? 0;
                // Nivel imediatamente abaixo da base com folga para arredondamento
                var candidato = niveis.Where(l => l.Elevation <= zBase + 0.25)
                                      .OrderByDescending(l => l.Elevation)
                                      .FirstOrDefault()
                                ?? niveis.First();
                // Example: with levels at 0, 10 and 20 and a base of 9.8, levels up to 10.05
                // qualify and the highest, 10, wins. A base of -3 matches none and falls back to
                // the lowest level, 0.
                return candidato.Id;
            }
            catch { return ElementId.InvalidElementId; }
        }

        // Niveis do projeto, exceto os marcados com "REMOVER".
        private List<Level> NiveisParaPlantas()
        {
            var niveis = new FilteredElementCollector(_doc).OfClass(typeof(Level))
                         .Cast<Level>().OrderBy(l => l.Elevation).ToList();
            var semRemover = niveis.Where(l => (l.Name ?? "").IndexOf("REMOVER", StringComparison.OrdinalIgnoreCase) < 0).ToList();
            // If every level name contains REMOVER, the full list is returned rather than an empty
            // one.
            return semRemover.Count > 0 ? semRemover : niveis;
        }

        /// <summary>
        /// The height is the Z of a point location, else the middle of the element's model bounding
        /// box. It is null when the element is missing, has neither, or a call throws.
        /// </summary>
        private double? CotaDoElemento(ElementId id)
        {
            try
            {
                var el = _doc.GetElement(id);
                if (el == null) return null;
                if (el.Location is LocationPoint lp) return lp.Point.Z;
                var bb = el.get_BoundingBox(null);
                if (bb != null) return (bb.Min.Z + bb.Max.Z) / 2.0;
            }
            catch { }
            return null;
        }

        // Nivel do projeto mais proximo logo abaixo da cota absoluta.
        private static ElementId NivelNaCota(double z, List<Level> niveis)
        {
            // Same rule as NivelParaPlanta on a caller's list. First() is the lowest level only if
            // the list is sorted ascending, as NiveisParaPlantas returns it.
            if (niveis.Count == 0) return ElementId.InvalidElementId;
            return (niveis.Where(l => l.Elevation <= z + 0.25)
                          .OrderByDescending(l => l.Elevation).FirstOrDefault()
                    ?? niveis.First()).Id;
        }

        // Nivel real do pavimento da peca: primeiro o nivel que a familia marca
        // como referencia; quando a cota da peca fica fora desse nivel, cai para
        // o nivel do projeto na cota.
        private ElementId NivelDoElemento(ElementId id, List<Level> niveis)
        {
            Element el = null;
            try { el = _doc.GetElement(id); } catch { }
            if (el == null) return ElementId.InvalidElementId;
            var z = CotaDoElemento(id);

            var lid = NivelDeReferencia(el);
            // The reference level counts only if it appears in niveis; otherwise the piece falls
            // through to the height rule at the end.
            Level lv = lid == ElementId.InvalidElementId ? null : niveis.FirstOrDefault(l => l.Id == lid);
            if (lv != null)
            {
                if (!z.HasValue) return lv.Id;
                // Acima is the next level more than 0.5 above the reference. The accepted band
                // runs from 0.5 below the reference to 0.5 above that next level, and has no top
                // at the highest level. For example, with reference 10 and next 20, z from 9.5 to
                // 20.5 keeps 10, while z = 25 goes to NivelNaCota and gives 20.
                var acima = niveis.Where(l => l.Elevation > lv.Elevation + 0.5)
                                  .OrderBy(l => l.Elevation).FirstOrDefault();
                double teto = acima != null ? acima.Elevation + 0.5 : double.MaxValue;
                if (z.Value >= lv.Elevation - 0.5 && z.Value <= teto) return lv.Id;
            }
            // With no usable reference level and no height, the piece gets no level.
            return z.HasValue ? NivelNaCota(z.Value, niveis) : ElementId.InvalidElementId;
        }

        // Nivel predominante entre as pecas do kit; reserva quando nao consegue ler.
        private ElementId NivelDosElementos(List<ElementId> ids, List<Level> niveis, ElementId reserva)
        {
            // Counts votes per level. Pieces whose level cannot be resolved do not vote.
            var contagem = new Dictionary<ElementId, int>();
            foreach (var idItem in ids)
            {
                var n = NivelDoElemento(idItem, niveis);
                if (n == ElementId.InvalidElementId) continue;
                contagem[n] = contagem.TryGetValue(n, out var c) ? c + 1 : 1;
            }
            if (contagem.Count == 0) return reserva;
            // Example: three pieces on level A and one on B return A. When no piece voted, the
            // caller's reserva is returned.
            return contagem.OrderByDescending(kv => kv.Value).First().Key;
        }

        // Outras peças do projeto em outros níveis dentro da área de planta do
        // kit. As peças do próprio kit ficam de fora.
        private static List<ElementId> OutrosPavimentos(List<(ElementId id, ElementId nivel, BoundingBoxXYZ bb)> todos,
                                                           ElementId nivel, HashSet<ElementId> kit, BoundingBoxXYZ crop, double margem)
        {
            var ids = new List<ElementId>();
            if (todos == null || crop == null) return ids;
            // The search rectangle is the crop widened by margem in X and Y. Only plan overlap is
            // tested; heights are ignored.
            double minx = crop.Min.X - margem, miny = crop.Min.Y - margem;
            double maxx = crop.Max.X + margem, maxy = crop.Max.Y + margem;
            foreach (var (id, lvl, bb) in todos)
            {
                // Pieces on the kit's own level and the kit's own pieces are skipped.
                if (lvl == nivel || kit.Contains(id)) continue;
                // Any overlap is enough, even partial. For example, with crop X 0..10 and margem
                // 1, a box at X 10.5..12 is kept.
                if (bb.Max.X < minx || bb.Min.X > maxx || bb.Max.Y < miny || bb.Min.Y > maxy) continue;
                ids.Add(id);
            }
            return ids;
        }

        private string NomeNivel(ElementId id)
        {
            // Returns "?" when the id is not a level or the lookup throws, so callers always get
            // text.
            try { return (_doc.GetElement(id) as Level)?.Name ?? "?"; } catch { return "?"; }
        }

        // O Revit não deixa apagar uma vista aberta em uma janela. Antes de
        // apagar, se a vista ativa for uma das do kit, abrimos outra planta
        // normal.
        private bool SairDaVistaDoKit()
        {
            View ativa = null;
            try { ativa = _uiDoc?.ActiveView; } catch { }
            // Returns true when nothing needs to change: there is no active view, or it is not a
            // kit view.
            if (ativa == null || !EhVistaDoKit(ativa)) return true;

            // Candidates are printable, non-template floor or ceiling plans that are not kit
            // views. Floor plans come first, then names in case-insensitive order.
            var outra = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                        .Where(v => !v.IsTemplate && !(v is ViewSheet) && v.CanBePrinted && !EhVistaDoKit(v)
                                    && (v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.CeilingPlan))
                        .OrderBy(v => v.ViewType == ViewType.FloorPlan ? 0 : 1)
                        .ThenBy(v => v.Name, StringComparer.OrdinalIgnoreCase)
                        .ToList();
            foreach (var v in outra)
            {
                // Activation can throw for a view; the next candidate is then tried.
                try { _uiDoc.ActiveView = v; return true; } catch { }
            }
            // The user is asked to close the view only if no candidate could be activated. False
            // tells the caller not to delete.
            Aviso("Feche a vista '" + ativa.Name + "' (abra uma planta comum) e clique de novo — o Revit não deixa apagar a vista que está aberta.");
            return false;
        }

        private bool EhVistaDoKit(View v)
        {
            if (v == null) return false;
            // Any view whose name starts with PREFIXO_FILTRO_LEGADO counts, whatever its type.
            if ((v.Name ?? "").StartsWith(PREFIXO_FILTRO_LEGADO, StringComparison.OrdinalIgnoreCase)) return true;
            // Uma prancha conta como do kit quando alguma das vistas das suas
            // viewports é do kit.
            var sheet = v as ViewSheet;
            if (sheet == null) return false;
            try
            {
                // Viewports whose element or view cannot be read are skipped. An exception ends
                // the scan, and the sheet then counts as not a kit view.
                foreach (var vpId in sheet.GetAllViewports())
                {
                    var vp = _doc.GetElement(vpId) as Viewport;
                    var vista = vp != null ? _doc.GetElement(vp.ViewId) as View : null;
                    if (vista != null && (vista.Name ?? "").StartsWith(PREFIXO_FILTRO_LEGADO, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        private void ApagarPlantasKit()
        {
            try
            {
                // Only plans named with this prefix are removed. The active view is excluded
                // because Revit will not delete it.
                var planos = new FilteredElementCollector(_doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                             .Where(v => v.Name.StartsWith("KIT ELE - PLANTA-", StringComparison.OrdinalIgnoreCase) && v.Id != _doc.ActiveView.Id)
                             .Select(v => v.Id).ToList();
                foreach (var idItem in planos)
                {
                    // Each deletion has its own try, so one failure does not stop the rest.
                    try { _doc.Delete(idItem); } catch { }
                }
            }
            catch { }
        }

        // ================================================================
        // PLANTA GERAL DO KIT
        //   só as peças, ou peças + sub peças
        // ================================================================

        private void BtnPlantaGeralPecas_Click(object sender, RoutedEventArgs e)
        {
            // False builds the general plan with the pieces only.
            GerarPlantaGeral(false);
        }

        private void BtnPlantaGeralSubpecas_Click(object sender, RoutedEventArgs e)
        {
            // True builds the general plan with the pieces plus their sub-pieces.
            GerarPlantaGeral(true);
        }
    }
}
