/*
 * Builds an isometric 3D view that colors the elements of the kit categories by the piece or
 * sub-piece code stored in a shared text parameter. Gerar reads each element's code and creates
 * the view. It then limits the view with a section box and permanent isolation to the coded
 * elements. Next it creates or reuses one parameter filter per distinct code and gives each a
 * palette color. Filters belonging to this code are known by a name prefix, so stale ones are
 * deleted and others are left alone. Since it creates and deletes elements, the caller must hold
 * an open Revit transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using DalreTor.Models;

namespace DalreTor.Services
{
    public class HidMapa
    {
        private readonly Document _doc;
        // ◆ prefixo próprio — nunca apagamos filtro que não seja nosso
        private const string PREFIXO_FILTRO_PECA = "KIT HID PEÇA ";
        /// <summary>
        /// Neither prefix starts with the other, so cleaning filters for one mode never deletes
        /// filters of the other mode.
        /// </summary>
        private const string PREFIXO_FILTRO_SUB = "KIT HID SUB ";

        /// <summary>
        /// Every query, creation and deletion below runs against this document.
        /// </summary>
        public HidMapa(Document doc) { _doc = doc; }

        /// <summary>
        /// Gera a vista 3D de peças ou subpeças, a partir do código que
        /// já foi calculado pelo Kit HID.
        /// </summary>
        public View3D Gerar(bool porSubpeca, out string msg)
        {
            // Each of the three early returns leaves msg explaining why and returns null before
            // anything is created in the document.
            msg = "";
            string rotuloTipo = porSubpeca ? "SUBPEÇAS" : "PEÇAS";
            string nomeParam = porSubpeca ? "RALNETIX_Sub Peça HID" : "RALNETIX_Peça HID";
            // The GUID is the authoritative key for the filter rule; the display name is only used
            // to read values and to build messages.
            Guid guidAlvo = porSubpeca ? HidConfig.GUID_SUBPECA : HidConfig.GUID_PECA;

            ElementId paramId = ParamId(guidAlvo);
            // ParamId turns both a missing parameter and a failed lookup into InvalidElementId, so
            // this check covers both.
            if (paramId == null || paramId == ElementId.InvalidElementId)
            {
                msg = "Parâmetro '" + nomeParam + "' não encontrado — rode 'Calcular' antes.";
                return null;
            }

            // ── 1. Descobrir os códigos que realmente existem no projeto
            List<Element> todos = ColetarElementos();
            // Keyed by element id, so an element collected twice through overlapping categories is
            // counted once, keeping its last value.
            var codigosPorElemento = new Dictionary<ElementId, string>();
            foreach (Element el in todos)
            {
                // Blank or whitespace-only values are dropped, so uncoded elements never enter the
                // view isolation or the section box.
                string valor = (LerValor(LookupFlex(el, nomeParam)) ?? "").Trim();
                if (valor.Length > 0) codigosPorElemento[el.Id] = valor;
            }

            // Codes that differ only in case collapse into one entry. Sorting fixes each code's
            // position, and that position is what picks its color.
            List<string> codigos = codigosPorElemento.Values
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.OrdinalIgnoreCase).ToList();
            if (codigos.Count == 0)
            {
                msg = "Nenhuma " + rotuloTipo.ToLowerInvariant() + " calculada — rode 'Calcular' antes.";
                return null;
            }

            // ── 2. Tipo de vista 3D
            ViewFamilyType tipo = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
            if (tipo == null)
            {
                msg = "Nenhum tipo de vista 3D disponível no projeto.";
                return null;
            }

            // Each setting below is wrapped separately so that a property the view refuses does
            // not stop the others or the map itself.
            View3D vista = View3D.CreateIsometric(_doc, tipo.Id);
            // Clearing the template first keeps a template from overriding the detail level, style
            // and filters set next.
            try { vista.ViewTemplateId = ElementId.InvalidElementId; } catch { }
            try { vista.DetailLevel = ViewDetailLevel.Fine; } catch { }
            try { vista.DisplayStyle = DisplayStyle.FlatColors; } catch { }

            // ── 3. Isolar APENAS os elementos desse segmento + section box
            List<ElementId> todosIds = codigosPorElemento.Keys.ToList();
            // Null when none of the coded elements has a model bounding box; the view is then left
            // without a section box.
            BoundingBoxXYZ bb = CalcularBoundingBox(todosIds);
            if (bb != null)
            {
                try { vista.SetSectionBox(bb); vista.IsSectionBoxActive = true; }
                catch { }
            }
            try
            {
                // Temporary isolation alone would not be saved; converting it hides every other
                // element permanently in this view.
                vista.IsolateElementsTemporary(todosIds);
                vista.ConvertTemporaryHideIsolateToPermanent();
            }
            catch { }

            // ── 4. Filtros por código
            ApagarFiltrosOrfaos(porSubpeca, codigos);

            // An empty list does not stop the loop; each new filter then fails in
            // AcharOuCriarFiltro and is skipped.
            List<ElementId> cats = CategoriasFiltraveis(paramId);
            // If no solid fill pattern exists, only line colors are overridden and surfaces keep
            // their normal look.
            ElementId solido = PadraoSolido();
            int coloridos = 0;
            string erroFiltro = null;

            for (int i = 0; i < codigos.Count; i++)
            {
                Color cor = CorDaSerie(i, codigos.Count);
                // The name must match what ApagarFiltrosOrfaos rebuilds from the same prefix and
                // code, or live filters would be deleted as orphans.
                string nomeFiltro = NomeSeguro((porSubpeca ? PREFIXO_FILTRO_SUB : PREFIXO_FILTRO_PECA) + codigos[i]);

                ParameterFilterElement filtro = AcharOuCriarFiltro(nomeFiltro, cats, paramId, codigos[i], ref erroFiltro);
                if (filtro == null) continue;

                try
                {
                    // Adding a filter the view already holds would throw, which the check avoids.
                    if (!vista.GetFilters().Contains(filtro.Id))
                        vista.AddFilter(filtro.Id);

                    var ogs = new OverrideGraphicSettings();
                    ogs.SetProjectionLineColor(cor);
                    ogs.SetCutLineColor(cor);

                    if (solido != ElementId.InvalidElementId)
                    {
                        ogs.SetSurfaceForegroundPatternId(solido);
                        ogs.SetSurfaceForegroundPatternColor(cor);
                        ogs.SetCutForegroundPatternId(solido);
                        ogs.SetCutForegroundPatternColor(cor);
                    }
                    vista.SetFilterOverrides(filtro.Id, ogs);
                    coloridos++;
                }
                catch { }
            }

            // ── 5. Renomear (e limpar duplicata de execução anterior)
            string nomeVista = "KIT HID - MAPA DE " + rotuloTipo;
            // Deletes an older map with the target name, other than this view and the active view,
            // so the rename below can usually take the plain name.
            ApagarVistaPorNome(nomeVista, vista.Id);
            // NomeUnicoVista adds a " (2)" style suffix when a view with that name still exists,
            // for example an old map left open as the active view.
            try { vista.Name = NomeUnicoVista(nomeVista); } catch { }

            int totalFiltros = 0;
            try { totalFiltros = vista.GetFilters().Count; } catch { }

            // Example message: "'KIT HID - MAPA DE PEÇAS' criada · 12 peças · 12 cor(es)", with
            // the first filter error appended if one occurred.
            msg = $"'{vista.Name}' criada · {codigos.Count} {rotuloTipo.ToLowerInvariant()} · {totalFiltros} cor(es)"
                + (erroFiltro != null ? " · atenção: " + erroFiltro : "");

            return vista;
        }

        #region Filtros

        private ElementId ParamId(Guid guid)
        {
            try { return SharedParameterElement.Lookup(_doc, guid)?.Id ?? ElementId.InvalidElementId; }
            catch { return ElementId.InvalidElementId; }
        }

        /// <summary>
        /// Each category is checked on its own rather than all together, so one category lacking
        /// the parameter does not empty the whole list.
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
                    List<ElementId> unica = new List<ElementId> { cat.Id };
                    ICollection<ElementId> comuns = ParameterFilterUtilities
                        .GetFilterableParametersInCommon(_doc, unica);
                    if (comuns != null && comuns.Contains(paramId)) lista.Add(cat.Id);
                }
                catch { }
            }
            return lista;
        }

        /// <summary>
        /// A filter with the same name, compared ignoring case, is returned as is without checking
        /// its categories or rule. erro keeps only the first message across calls.
        /// </summary>
        private ParameterFilterElement AcharOuCriarFiltro(string nome, List<ElementId> cats,
                                                          ElementId paramId, string valor, ref string erro)
        {
            try
            {
                ParameterFilterElement existente = new FilteredElementCollector(_doc)
                    .OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>()
                    .FirstOrDefault(f => f.Name.Equals(nome, StringComparison.OrdinalIgnoreCase));
                if (existente != null) return existente;

                if (cats.Count == 0) { erro = erro ?? "nenhuma categoria aceita o filtro"; return null; }

                // Matches elements whose parameter, identified by its id, equals the code string.
                FilterRule regra = new FilterStringRule(
                    new ParameterValueProvider(paramId), new FilterStringEquals(), valor);
                ElementFilter efiltro = new ElementParameterFilter(regra);
                return ParameterFilterElement.Create(_doc, nome, cats, efiltro);
            }
            catch (Exception ex) { erro = erro ?? ex.Message; return null; }
        }

        private void ApagarFiltrosOrfaos(bool porSubpeca, List<string> codigosVivos)
        {
            try
            {
                string prefixo = porSubpeca ? PREFIXO_FILTRO_SUB : PREFIXO_FILTRO_PECA;
                // Names are built with the same NomeSeguro call used when creating filters, so
                // comparisons line up.
                var vivos = new HashSet<string>(
                    codigosVivos.Select(c => NomeSeguro(prefixo + c)), StringComparer.OrdinalIgnoreCase);
                // Ids are copied into a list first so deleting does not disturb the collector
                // while it is being enumerated.
                foreach (ElementId id in new FilteredElementCollector(_doc)
                        .OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>()
                        .Where(f => f.Name.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase)
                                 && !vivos.Contains(f.Name))
                        .Select(f => f.Id).ToList())
                {
                    try { _doc.Delete(id); } catch { }
                }
            }
            catch { }
        }

        #endregion

        #region Cores

        /// <summary>Paleta: cores bem separadas matizadamente; repetições ficam mais escuras.</summary>
        private static readonly Color[] PALETA = new Color[]
        {
            new Color(230, 0, 0),      // vermelho
            new Color(0, 100, 255),    // azul forte
            new Color(255, 200, 0),    // amarelo
            new Color(0, 180, 60),     // verde
            new Color(255, 0, 200),    // magenta
            new Color(0, 210, 210),    // ciano
            new Color(255, 120, 0),    // laranja
            new Color(130, 0, 220),    // roxo
            new Color(160, 220, 0),    // lima
            new Color(0, 0, 190),      // azul marinho
            new Color(255, 90, 130),   // rosa
            new Color(0, 130, 90),     // verde escuro
            new Color(180, 90, 0),     // marrom
            new Color(90, 200, 255),   // azul ciano
            new Color(170, 0, 90),     // vinho
            new Color(120, 90, 255),   // violeta
        };

        /// <summary>
        /// Colors repeat every 16 codes at lower brightness. For example i=0 gives (230,0,0), and
        /// i=17 is palette entry 1 scaled by 0.55, giving (0,55,140). i=35 is entry 3 scaled by
        /// 0.32, giving (0,57,19). At i=48 the cycle returns to full brightness. The double modulo
        /// wraps a negative i into the palette, so i=-1 picks the last entry.
        /// </summary>
        public static Color CorDaSerie(int i, int n)
        {
            Color basic = PALETA[((i % PALETA.Length) + PALETA.Length) % PALETA.Length];
            int rep = (i / PALETA.Length) % 3;
            double f = rep == 0 ? 1.0 : (rep == 1 ? 0.55 : 0.32);
            return new Color((byte)(basic.Red * f), (byte)(basic.Green * f), (byte)(basic.Blue * f));
        }

        /// <summary>
        /// Returns the first solid fill pattern found, or InvalidElementId, which the caller treats
        /// as no pattern.
        /// </summary>
        private ElementId PadraoSolido()
        {
            try
            {
                FillPatternElement sol = new FilteredElementCollector(_doc)
                    .OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                    .FirstOrDefault(f => f.GetFillPattern()?.IsSolidFill == true);
                return sol?.Id ?? ElementId.InvalidElementId;
            }
            catch { return ElementId.InvalidElementId; }
        }

        #endregion

        #region Section box

        /// <summary>
        /// Collects instances only; element types are excluded because they carry no per-element
        /// code. A category that fails to query is skipped.
        /// </summary>
        private List<Element> ColetarElementos()
        {
            var lista = new List<Element>();
            foreach (BuiltInCategory bic in HidConfig.CATEGORIAS_KIT)
            {
                try
                {
                    lista.AddRange(new FilteredElementCollector(_doc)
                        .OfCategory(bic).WhereElementIsNotElementType().ToElements());
                }
                catch { }
            }
            return lista;
        }

        /// <summary>
        /// Unions the model-space boxes of all given elements, skipping ones without geometry, then
        /// pads every side.
        /// </summary>
        private BoundingBoxXYZ CalcularBoundingBox(List<ElementId> ids)
        {
            // Starting at the extreme values lets the first real box set all six bounds.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool algum = false;

            foreach (ElementId id in ids)
            {
                try
                {
                    BoundingBoxXYZ b = _doc.GetElement(id)?.get_BoundingBox(null);
                    if (b == null) continue;
                    algum = true;
                    minX = Math.Min(minX, b.Min.X); minY = Math.Min(minY, b.Min.Y); minZ = Math.Min(minZ, b.Min.Z);
                    maxX = Math.Max(maxX, b.Max.X); maxY = Math.Max(maxY, b.Max.Y); maxZ = Math.Max(maxZ, b.Max.Z);
                }
                catch { }
            }
            if (!algum) return null;
            // A margin of 1.5 in Revit's internal length unit on each side keeps edge elements
            // from being cut by the box faces.
            const double folga = 1.5;
            return new BoundingBoxXYZ
            {
                Min = new XYZ(minX - folga, minY - folga, minZ - folga),
                Max = new XYZ(maxX + folga, maxY + folga, maxZ + folga)
            };
        }

        #endregion

        #region Nomes

        /// <summary>
        /// Replaces characters that are not allowed in Revit element names with '-'. Null or empty
        /// input becomes "KIT HID".
        /// </summary>
        private static string NomeSeguro(string s)
        {
            if (string.IsNullOrEmpty(s)) return "KIT HID";
            foreach (char c in new[] { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' })
                s = s.Replace(c, '-');
            return s.Trim();
        }

        /// <summary>
        /// Tries the base name, then "base (2)" through "base (998)", comparing without case. If
        /// all are taken it returns the base name, and the rename in Gerar may then throw and be
        /// ignored.
        /// </summary>
        private string NomeUnicoVista(string baseNome)
        {
            HashSet<string> usados = new HashSet<string>(
                new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name),
                StringComparer.OrdinalIgnoreCase);
            if (!usados.Contains(baseNome)) return baseNome;
            for (int i = 2; i < 999; i++)
            {
                string cand = string.Format("{0} ({1})", baseNome, i);
                if (!usados.Contains(cand)) return cand;
            }
            return baseNome;
        }

        private void ApagarVistaPorNome(string nome, ElementId excluir)
        {
            try
            {
                // Templates and the active view are never chosen, and only the first match is
                // deleted.
                View v = new FilteredElementCollector(_doc).OfClass(typeof(View))
                    .Cast<View>()
                    .FirstOrDefault(x => !x.IsTemplate
                                      && x.Name.Equals(nome, StringComparison.OrdinalIgnoreCase)
                                      && x.Id != excluir
                                      && x.Id != _doc.ActiveView.Id);
                if (v != null) _doc.Delete(v.Id);
            }
            catch { }
        }

        #endregion

        /// <summary>
        /// Lookup flexível do parâmetro, normalizando acentos e maiúsculas.
        /// O kit cria "RALNETIX_Peça HID" — vindo de macro que usa ç, o lookup
        /// exato falha por diferença de codificação. Aqui caímos num fallback
        /// por comparação normalizada.
        /// </summary>
        private static Parameter LookupFlex(Element e, string nomeAlvo)
        {
            // Tries the exact name first and falls back to a normalized comparison over all
            // parameters. It returns null on a miss or any error.
            if (e == null) return null;
            try
            {
                Parameter p = e.LookupParameter(nomeAlvo);
                if (p != null) return p;
                string alvo = HidConfig.Norm(nomeAlvo);
                foreach (Parameter par in e.Parameters)
                {
                    string nome = par?.Definition?.Name;
                    if (!string.IsNullOrEmpty(nome) && HidConfig.Norm(nome) == alvo)
                        return par;
                }
            }
            catch { }
            return null;
        }

        private static string LerValor(Parameter p)
        {
            if (p == null) return "";
            try
            {
                string s = p.AsString();
                // Parameters that are not text return nothing from AsString, so their displayed
                // value is used instead. The result is never null.
                if (string.IsNullOrEmpty(s)) s = p.AsValueString();
                return s ?? "";
            }
            catch { return ""; }
        }
    }
}
