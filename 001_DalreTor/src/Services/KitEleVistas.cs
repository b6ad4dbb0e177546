using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace DalreTor.Services
{
    /// <summary>
    /// Ajustes das vistas do Kit Elétrico que a janela chama (organização, limpeza da vista nova,
    /// faixa da planta, pontos livres para tags). Tudo dentro da transação de quem chama.
    /// </summary>
    internal static class KitEleVistas
    {
        /// <summary>
        /// Organiza a vista nova do kit: disciplina Elétrica; categorias de anotação do kit
        /// (tags de eletroduto e textos) visíveis quando incluirTags; orientação travada numa
        /// vista 3D quando travarOrientacao, salvo numa vista temporária (mapa/legenda, recriados a
        /// cada geração). Uma planta já fica orientada pelo próprio projeto.
        /// </summary>
        internal static void OrganizarVista(View v, bool incluirTags, bool travarOrientacao, bool temporaria)
        {
            if (v == null) return;
            try { v.Discipline = ViewDiscipline.Electrical; } catch { }
            if (incluirTags)
                foreach (var bic in new[] { BuiltInCategory.OST_ConduitTags, BuiltInCategory.OST_TextNotes })
                    try { v.SetCategoryHidden(new ElementId(bic), false); } catch { }
            if (travarOrientacao && !temporaria && v is View3D v3 && !v3.IsLocked)
                try { v3.SaveOrientationAndLock(); } catch { }
        }

        /// <summary>Tira da vista nova o que ela herdou: filtros, categorias ocultas e sobreposições de categoria.</summary>
        internal static void LimparVisibilidadeHerdada(View v)
        {
            if (v == null) return;
            try { foreach (var f in v.GetFilters().ToList()) { try { v.RemoveFilter(f); } catch { } } } catch { }
            foreach (BuiltInCategory bic in Enum.GetValues(typeof(BuiltInCategory)))
            {
                try
                {
                    var id = new ElementId(bic);
                    if (!v.CanCategoryBeHidden(id)) continue;
                    if (v.GetCategoryHidden(id)) v.SetCategoryHidden(id, false);
                    if (v.IsCategoryOverridable(id)) v.SetCategoryOverrides(id, new OverrideGraphicSettings());
                }
                catch { }
            }
        }

        /// <summary>Mostra as tags de eletroduto na vista.</summary>
        internal static void GarantirTagsVisiveis(View v)
        {
            try { v.SetCategoryHidden(new ElementId(BuiltInCategory.OST_ConduitTags), false); } catch { }
        }

        /// <summary>"3 Conduítes · 1 Luminárias": quantos elementos de cada categoria, da maior contagem para a menor.</summary>
        internal static string ResumoCategorias(Document doc, List<ElementId> ids)
        {
            var grupos = ids.Select(doc.GetElement).Where(e => e != null)
                .GroupBy(e => e.Category?.Name ?? "Sem categoria")
                .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.Count() + " " + g.Key);
            return string.Join(" · ", grupos);
        }

        /// <summary>
        /// O nível que a família marca como referência: o nível do elemento, senão o do parâmetro de
        /// nível da instância (ou o nível inicial do eletroduto); InvalidElementId quando não há.
        /// </summary>
        internal static ElementId NivelDeReferencia(Element el)
        {
            if (el == null) return ElementId.InvalidElementId;
            if (el.LevelId != null && el.LevelId != ElementId.InvalidElementId && el.Document.GetElement(el.LevelId) is Level) return el.LevelId;
            foreach (var bip in new[] { BuiltInParameter.FAMILY_LEVEL_PARAM, BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, BuiltInParameter.RBS_START_LEVEL_PARAM })
            {
                var id = el.get_Parameter(bip)?.AsElementId();
                if (id != null && id != ElementId.InvalidElementId && el.Document.GetElement(id) is Level) return id;
            }
            return ElementId.InvalidElementId;
        }

        /// <summary>Verdadeiro quando nenhum eletroduto passa (em planta) a menos de 'raio' pés do ponto.</summary>
        internal static bool LivreDeConduites(Document doc, XYZ p, double raio = 0.25)
        {
            foreach (var c in new FilteredElementCollector(doc).OfClass(typeof(Conduit)).WhereElementIsNotElementType())
            {
                var cv = (c.Location as LocationCurve)?.Curve;
                if (cv == null) continue;
                XYZ a = cv.GetEndPoint(0), b = cv.GetEndPoint(1);
                double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
                // Projeção do ponto no segmento, em planta (XY).
                double t = l2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2));
                double ex = a.X + t * dx - p.X, ey = a.Y + t * dy - p.Y;
                if (Math.Sqrt(ex * ex + ey * ey) < raio) return false;
            }
            return true;
        }

        /// <summary>
        /// Abre a faixa da planta para conter os elementos do kit (0,5 pé de folga acima e abaixo,
        /// corte mantido dentro da faixa), oculta os pisos quando esconderLajes e devolve o texto
        /// da faixa para o relatório.
        /// </summary>
        internal static string AjustarFaixaAosElementos(ViewPlan plan, List<ElementId> idsKit, bool esconderLajes)
        {
            var doc = plan.Document;
            var pt = CultureInfo.GetCultureInfo("pt-BR");
            try
            {
                double elev = plan.GenLevel?.Elevation ?? 0;
                var vr = plan.GetViewRange();
                double topo = vr.GetOffset(PlanViewPlane.TopClipPlane), corte = vr.GetOffset(PlanViewPlane.CutPlane);
                double fundo = vr.GetOffset(PlanViewPlane.BottomClipPlane), prof = vr.GetOffset(PlanViewPlane.ViewDepthPlane);

                var caixas = (idsKit ?? new List<ElementId>()).Select(doc.GetElement).Where(e => e != null)
                    .Select(e => e.get_BoundingBox(null)).Where(b => b != null).ToList();
                if (caixas.Count > 0)
                {
                    double zMin = caixas.Min(b => b.Min.Z) - elev, zMax = caixas.Max(b => b.Max.Z) - elev;
                    topo = Math.Max(topo, zMax + 0.5);
                    fundo = Math.Min(fundo, zMin - 0.5);
                    prof = Math.Min(prof, fundo);
                    corte = Math.Min(Math.Max(corte, fundo), topo);
                    vr.SetOffset(PlanViewPlane.TopClipPlane, topo);
                    vr.SetOffset(PlanViewPlane.CutPlane, corte);
                    vr.SetOffset(PlanViewPlane.BottomClipPlane, fundo);
                    vr.SetOffset(PlanViewPlane.ViewDepthPlane, prof);
                    plan.SetViewRange(vr);
                }
                if (esconderLajes)
                    try { plan.SetCategoryHidden(new ElementId(BuiltInCategory.OST_Floors), true); } catch { }

                string M(double ft) => UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Meters).ToString("0.00", pt);
                return $"faixa {M(fundo)} m a {M(topo)} m, corte {M(corte)} m" + (esconderLajes ? ", lajes ocultas" : "");
            }
            catch (Exception ex) { return "faixa não ajustada: " + ex.Message; }
        }
    }
}
