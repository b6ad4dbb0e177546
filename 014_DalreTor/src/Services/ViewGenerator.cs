/*
 * Creates plan and isometric 3D views for each room and discipline, cropped to the room's bounding
 * box grown by the configured margin, with other elements hidden. Gerar looks up the plan and 3D
 * view family types once, then runs one transaction per room and calls GerarParaAmbiente. That
 * method calls CriarPlanta and CriarIsometrico for each non-empty discipline set. Every step
 * writes into one shared Resultado that collects counts, warnings, errors and the names of the
 * views created. A failure in one view is recorded while that room's transaction still commits,
 * and an exception escaping a room is recorded without reaching Commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using DalreTor.Models;

namespace DalreTor.Services
{
    public class ViewGenerator
    {
        /// <summary>
        /// Revit stores lengths in feet, so metre settings are multiplied by this value.
        /// </summary>
        private const double METRO_EM_PES = 3.280839895013123; // ≈ 3.28084

        private readonly Document _doc;
        private readonly DisciplinaConfig _cfg;

        public ViewGenerator(Document doc, DisciplinaConfig cfg)
        {
            _doc = doc;
            _cfg = cfg;
        }

        /// <summary>
        /// Collects the counters, warnings, errors and view names, and is filled in place by every
        /// helper during one Gerar call.
        /// </summary>
        public class Resultado
        {
            public int PlantasHid;
            public int PlantasSan;
            public int IsoHid;
            public int IsoSan;
            public int AmbientesProcessados;
            public int TotalVistas => PlantasHid + PlantasSan + IsoHid + IsoSan;
            public List<string> Avisos = new List<string>();
            public List<string> Erros = new List<string>();
            public List<string> VistasCriadas = new List<string>();
        }

        /// <summary>Gera vistas secionadas por ambiente e disciplina.</summary>
        public Resultado Gerar(IEnumerable<AmbienteInfo> ambientes, bool gerarPlanta, bool gerarIso)
        {
            var r = new Resultado();

            // A null result only adds a warning and disables that kind of view for every room.
            ViewFamilyType vftPlanta = ObterViewFamilyType(ViewFamily.FloorPlan);
            ViewFamilyType vft3d = ObterViewFamilyType(ViewFamily.ThreeDimensional);

            if (gerarPlanta && vftPlanta == null)
                r.Avisos.Add("Nenhum tipo de vista de Planta Baixa encontrado — plantas não serão geradas.");
            if (gerarIso && vft3d == null)
                r.Avisos.Add("Nenhum tipo de vista 3D encontrado — isométricos não serão gerados.");

            // Converted once for all rooms, for example 0.30 m × 3.2808 ≈ 0.984 ft.
            double margem = _cfg.MargemMetros * METRO_EM_PES;

            foreach (var amb in ambientes)
            {
                // This counts rooms that were attempted, including those skipped for missing
                // geometry or that failed.
                r.AmbientesProcessados++;
                try
                {
                    // One transaction per room, so a failure in one room does not undo views
                    // already committed for other rooms.
                    using (var t = new Transaction(_doc, $"BC - Vistas {amb.Nome}"))
                    {
                        t.Start();
                        GerarParaAmbiente(amb, vftPlanta, vft3d, gerarPlanta, gerarIso, margem, r);
                        t.Commit();
                    }
                }
                catch (Exception ex)
                {
                    r.Erros.Add($"Ambiente '{amb.Nome}': {ex.Message}");
                }
            }

            return r;
        }

        private void GerarParaAmbiente(
            AmbienteInfo amb,
            ViewFamilyType vftPlanta,
            ViewFamilyType vft3d,
            bool gerarPlanta,
            bool gerarIso,
            double margem,
            Resultado r)
        {
            // A room without a box gets no views at all.
            if (amb.Caixa == null)
            {
                r.Avisos.Add($"Ambiente '{amb.Nome}' sem geometria — ignorado.");
                return;
            }

            // The same expanded box serves as the plan crop box and the 3D section box.
            BoundingBoxXYZ caixa = ComMargem(amb.Caixa, margem);

            // ---------------------------------------------------------------
            // Plantas
            // ---------------------------------------------------------------
            if (gerarPlanta && vftPlanta != null)
            {
                // Only plans need a level. Isometric views are still made for a room without one.
                if (amb.NivelId == null || amb.NivelId == ElementId.InvalidElementId)
                {
                    r.Avisos.Add($"Ambiente '{amb.Nome}' sem nível definido — plantas ignoradas.");
                }
                else
                {
                    // The && short-circuits, so an empty discipline set creates no view and leaves
                    // its counter unchanged.
                    if (amb.HidIds.Count > 0 && CriarPlanta(amb, vftPlanta, caixa, "HID", amb.HidIds, r))
                        r.PlantasHid++;
                    if (amb.SanIds.Count > 0 && CriarPlanta(amb, vftPlanta, caixa, "SAN", amb.SanIds, r))
                        r.PlantasSan++;
                }
            }

            // ---------------------------------------------------------------
            // Vistas 3D isométricas (section box por disciplina)
            // ---------------------------------------------------------------
            if (gerarIso && vft3d != null)
            {
                if (amb.HidIds.Count > 0 && CriarIsometrico(amb, vft3d, caixa, "HID", amb.HidIds, r))
                    r.IsoHid++;
                if (amb.SanIds.Count > 0 && CriarIsometrico(amb, vft3d, caixa, "SAN", amb.SanIds, r))
                    r.IsoSan++;
            }
        }

        private bool CriarPlanta(
            AmbienteInfo amb,
            ViewFamilyType vft,
            BoundingBoxXYZ caixa,
            string disciplina,
            HashSet<ElementId> idsDisciplina,
            Resultado r)
        {
            try
            {
                // The plan is placed on the room's own level.
                ViewPlan view = ViewPlan.Create(_doc, vft.Id, amb.NivelId);

                DefinirNome(view, MontarNome(amb.Nome, disciplina, "PLANTA"));
                AplicarComum(view, _cfg.EscalaPlanta);

                // Crop box retangular no nível
                view.CropBoxActive = true;
                view.CropBoxVisible = true;
                view.CropBox = caixa;

                // Oculta os elementos das DEMAIS disciplinas (fica só a disciplina atual)
                var ocultar = amb.TodosIds.Where(id => !idsDisciplina.Contains(id)).ToList();
                // Only IDs linked to this room are hidden, so unrelated elements inside the crop
                // region stay visible.
                OcultarSeguro(view, ocultar);

                // The name is read back after DefinirNome, so it includes any "(n)" suffix.
                r.VistasCriadas.Add(view.Name);
                return true;
            }
            catch (Exception ex)
            {
                // A view created before the exception stays in the model, because the room's
                // transaction still commits, but the counter is not incremented.
                r.Erros.Add($"Planta {disciplina} '{amb.Nome}': {ex.Message}");
                return false;
            }
        }

        private bool CriarIsometrico(
            AmbienteInfo amb,
            ViewFamilyType vft,
            BoundingBoxXYZ caixa,
            string disciplina,
            HashSet<ElementId> idsDisciplina,
            Resultado r)
        {
            try
            {
                // Isometric views need no level, only the 3D view family type.
                View3D view = View3D.CreateIsometric(_doc, vft.Id);

                DefinirNome(view, MontarNome(amb.Nome, disciplina, "ISO"));
                AplicarComum(view, _cfg.EscalaIsometrico);

                // Section box do ambiente — mostra o ambiente "recortado"
                view.SetSectionBox(caixa);
                // The section box is turned on after it is set.
                view.IsSectionBoxActive = true;

                // Oculta as DEMAIS disciplinas dentro da caixa
                var ocultar = ElementosNaCaixa(caixa).Where(id => !idsDisciplina.Contains(id)).ToList();
                // Unlike plans, this hides every non-type element intersecting the box that is
                // outside the discipline set, including elements not linked to the room.
                OcultarSeguro(view, ocultar);

                r.VistasCriadas.Add(view.Name);
                return true;
            }
            catch (Exception ex)
            {
                r.Erros.Add($"Isométrico {disciplina} '{amb.Nome}': {ex.Message}");
                return false;
            }
        }

        // ==================================================================
        // Auxiliares
        // ==================================================================

        private void AplicarComum(View view, int escala)
        {
            // Escala — Custom: o valor pode rejeitar escalas inválidas; guarda no try
            try { view.Scale = escala; } catch (Exception) { /* escala inválida/bloqueada — ignora */ }

            // Nível de detalhe: Fino
            try { view.DetailLevel = ViewDetailLevel.Fine; } catch (Exception) { /* parâmetro read-only */ }

            // Estilo gráfico — cores consistentes: vistas técnicas deixam as peças coloridas e legíveis
            try { view.DisplayStyle = DisplayStyle.FlatColors; } catch (Exception) { /* view template manda sozinho */ }
        }

        private string MontarNome(string ambiente, string disciplina, string tipo)
        {
            // With prefix "BC", room "Banho", HID and PLANTA this gives "BC - Banho - HID -
            // PLANTA". With a blank prefix it gives "Banho - HID - PLANTA".
            string pref = string.IsNullOrWhiteSpace(_cfg.PrefixoVista) ? string.Empty : _cfg.PrefixoVista.Trim() + " - ";
            return $"{pref}{ambiente} - {disciplina} - {tipo}";
        }

        private void DefinirNome(View view, string baseName)
        {
            // Revit não aceita nomes duplicados — acrescenta sufixo se preciso
            string nome = baseName;
            // Each rejected name is replaced by the next suffix. It tries baseName, then "(2)" up
            // to "(99)", which is 99 attempts. If all fail, the view silently keeps Revit's
            // default name.
            for (int i = 1; i <= 99; i++)
            {
                try
                {
                    view.Name = nome;
                    return;
                }
                catch (Exception)
                {
                    nome = $"{baseName} ({i + 1})";
                }
            }
        }

        private void OcultarSeguro(View view, ICollection<ElementId> ids)
        {
            // An empty or null list returns early with no document lookups.
            if (ids == null || ids.Count == 0) return;

            // HideElements falha se elemento não suporta ocultação na vista (ex.: template)
            var validos = new List<ElementId>();
            foreach (var id in ids)
            {
                try
                {
                    var el = _doc.GetElement(id);
                    // IDs whose element no longer exists, or cannot be hidden in this view, are
                    // dropped before the bulk call.
                    if (el != null && el.CanBeHidden(view)) validos.Add(id);
                }
                catch (Exception) { /* ignora */ }
            }

            if (validos.Count > 0)
            {
                // Everything is hidden in a single call, so if it throws, nothing at all is hidden
                // in this view.
                try { view.HideElements(validos); }
                catch (Exception) { /* falha total de HideElements — segue sem ocultar nada */ }
            }
        }

        /// <summary>
        /// Returns the IDs of all non-type elements whose bounding boxes intersect the box. On any
        /// error it returns an empty list, which means nothing gets hidden.
        /// </summary>
        private List<ElementId> ElementosNaCaixa(BoundingBoxXYZ caixa)
        {
            try
            {
                var outline = new Outline(caixa.Min, caixa.Max);
                var filtro = new BoundingBoxIntersectsFilter(outline);

                return new FilteredElementCollector(_doc)
                    .WhereElementIsNotElementType()
                    .WherePasses(filtro)
                    .ToElementIds()
                    .ToList();
            }
            catch (Exception)
            {
                return new List<ElementId>();
            }
        }

        /// <summary>Expande a caixa em X, Y e Z (margem).</summary>
        private BoundingBoxXYZ ComMargem(BoundingBoxXYZ origem, double margem)
        {
            // Builds a new box and leaves amb.Caixa unchanged. Each side moves out by margem, so
            // 0.984 ft per side makes each dimension about 1.97 ft larger.
            return new BoundingBoxXYZ
            {
                Min = new XYZ(origem.Min.X - margem, origem.Min.Y - margem, origem.Min.Z - margem),
                Max = new XYZ(origem.Max.X + margem, origem.Max.Y + margem, origem.Max.Z + margem)
            };
        }

        /// <summary>
        /// Returns whichever matching type the collector yields first, or null if the model has
        /// none of that family.
        /// </summary>
        private ViewFamilyType ObterViewFamilyType(ViewFamily familia)
        {
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(v => v.ViewFamily == familia);
        }
    }
}
