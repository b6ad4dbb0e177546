using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using DalreTor.Models;

namespace DalreTor.Services
{
    /// <summary>
    /// Monta/atualiza vistas 3D de trabalho com o detalhe visual dos kits:
    /// isolamento dos componentes do kit + section box ajustada + orientação,
    /// escala e nível de detalhe configuráveis.
    /// Duas famílias de vistas (separadas para o "Gerar todas" não misturar):
    /// peças ("KIT HID - {Peça HID}") e subpeças ("KIT HID - {Sub Peça HID}", que já começa com
    /// "SUB"; só um código de outro formato ganha o "SUB " do prefixo).
    /// </summary>
    public class HidVistas
    {
        private readonly Document _doc;
        public const string NOME_PREVIEW = "Ralnetix_KitHid_3D_Preview";
        public const string PREF_VISTA_PECA = "KIT HID - ";
        public const string PREF_VISTA_SUB = "KIT HID - SUB ";

        // ── Configuração da vista (preenchida pelo formulário WPF) ──
        public ViewDetailLevel Detalhe { get; set; } = ViewDetailLevel.Fine;
        public int Escala { get; set; } = 25;            // 1:25 é a escala típica de detalhes de kit
        public string Orientacao { get; set; } = "Iso NE";
        public bool Enquadrar { get; set; } = true;

        public HidVistas(Document doc) { _doc = doc; }

        // ── API pública ──────────────────────────────────────────

        public View3D CriarVista(string codigo, bool porSubpeca, out string nome)
        {
            nome = null;
            var ids = IncluirSuperComponentes(new HidCalculator(_doc).ElementIdsDe(codigo, porSubpeca));
            // If no elements carry the code, nothing is created and the name stays null.
            if (ids.Count == 0) return null;

            var vft = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
            if (vft == null) return null;

            var view = View3D.CreateIsometric(_doc, vft.Id);
            AplicarVisibilidade(view, ids);
            if (Enquadrar)
            {
                // Section box ajustada ao kit (em vez de zoom na planta inteira).
                var bb = CalcularBoundingBox(ids);
                if (bb != null)
                {
                    try { view.SetSectionBox(bb); view.IsSectionBoxActive = true; } catch { }
                }
            }
            else
            {
                try { view.IsSectionBoxActive = false; } catch { }
            }
            // Making the isolation permanent keeps the kit isolated after the temporary mode is
            // cleared. The preview view, by contrast, keeps only the temporary isolation.
            try { view.IsolateElementsTemporary(ids); view.ConvertTemporaryHideIsolateToPermanent(); } catch { }

            // The sub-piece code already starts with "SUB" ("SUB PEÇA H-01.1"), so it takes the plain
            // prefix: the A4 sheets then find its list, plans and exploded view by that code.
            bool jaSub = (codigo ?? "").TrimStart().StartsWith("SUB", StringComparison.OrdinalIgnoreCase);
            nome = NomeSeguro((porSubpeca && !jaSub ? PREF_VISTA_SUB : PREF_VISTA_PECA) + codigo);
            // The existing view with this name is deleted before renaming, so a regenerated kit
            // takes over its old name instead of getting a "(2)" suffix. The new view itself and
            // the active view are excluded from deletion.
            ApagarVistaPorNome(nome, view.Id);
            try { view.Name = NomeUnicoVista(nome); nome = view.Name; } catch { }
            return view;
        }

        public int GerarTodas(bool porSubpeca, out string msg)
        {
            var dados = new HidCalculator(_doc).ObterEstrutura();
            var codigos = porSubpeca
                ? dados.SelectMany(p => p.SubPecas).Select(s => s.Id).ToList()
                : dados.Select(p => p.Id).ToList();
            if (codigos.Count == 0)
            { msg = "Nenhuma " + (porSubpeca ? "subpeça" : "peça") + " calculada — rode 'Calcular' antes."; return 0; }

            // Views of the chosen family are cleared before the batch runs, so codes that no
            // longer exist do not leave stale views behind.
            ApagarVistasPorPrefixo(porSubpeca ? PREF_VISTA_SUB : PREF_VISTA_PECA, porSubpeca);
            int c = 0;
            foreach (var cod in codigos)
                if (CriarVista(cod, porSubpeca, out _) != null) c++;
            msg = $"{c} vista(s) de {(porSubpeca ? "subpeça" : "peça")} criada(s).";
            return c;
        }

        /// <summary>
        /// Vista de preview do detalhe: reutilizada (identificada pelo nome).
        /// Atualiza isolamento, orientação e escala.
        /// </summary>
        public View3D ObterOuCriarPreview(List<ElementId> ids)
        {
            var preview = new FilteredElementCollector(_doc).OfClass(typeof(View3D))
                .Cast<View3D>().FirstOrDefault(v => !v.IsTemplate
                    && v.Name.Equals(NOME_PREVIEW, StringComparison.OrdinalIgnoreCase));
            if (preview == null)
            {
                var vft = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
                if (vft == null) return null;
                preview = View3D.CreateIsometric(_doc, vft.Id);
                try { preview.Name = NOME_PREVIEW; } catch { }
            }
            else
            {
                // A reused preview has its previous temporary isolation cleared first, so the new
                // set replaces the old one instead of being applied inside it.
                try { if (preview.IsTemporaryHideIsolateActive()) preview.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate); } catch { }
                // A locked 3D view rejects SetOrientation, so it is unlocked before the visibility
                // step reorients it.
                try { if (preview.IsLocked) preview.Unlock(); } catch { }
            }
            AplicarVisibilidade(preview, ids);
            // With an empty list, the preview gets only the visibility settings. The section box
            // and isolation from the previous run are left as they were.
            if (ids.Count > 0)
            {
                if (Enquadrar)
                {
                    // Section box ajustada ao kit em vez do zoom na planta inteira.
                    var bb = CalcularBoundingBox(ids);
                    if (bb != null) { try { preview.SetSectionBox(bb); preview.IsSectionBoxActive = true; } catch { } }
                }
                else
                {
                    try { preview.IsSectionBoxActive = false; } catch { }
                }
                try { preview.IsolateElementsTemporary(ids); } catch { }
            }
            return preview;
        }

        /// <summary>Sem template: visibilidade por categoria (garante as categorias
        /// mesmo se a vista base estiver restrita), escala, detalhe e orientação.
        /// Seguro para vistas de trabalho nomeadas, onde 'DisableTemporaryViewMode'
        /// gera o dialogo "vista permanente".</summary>
        public void AplicarVisibilidade(View3D view, List<ElementId> alvos)
        {
            if (view == null) return;
            try { view.DetailLevel = Detalhe; } catch { }
            try { view.Scale = Escala; } catch { }
            // Orientation is only changed on unlocked views. A view that stays locked keeps its
            // current camera.
            try { if (!view.IsLocked) view.SetOrientation(OrientacaoEscolhida()); } catch { }
            // The template is removed before the per-view overrides below, because a template
            // would control detail level, filters and categories and would block them.
            try { view.ViewTemplateId = ElementId.InvalidElementId; } catch { }
            try { view.DisplayStyle = DisplayStyle.ShadingWithEdges; } catch { }
            // Remove filtros de visibilidade (senão o detalhe some e fica só o
            // retângulo do section box).
            try { foreach (var f in view.GetFilters().ToList()) { try { view.RemoveFilter(f); } catch { } } } catch { }
            GarantirCategoriasVisiveis(view);
            GarantirWorksetsVisiveis(view);
            // Hiding the section box category leaves the box active but keeps its outline from
            // being drawn around the kit.
            try { view.SetCategoryHidden(new ElementId(BuiltInCategory.OST_SectionBox), true); } catch { }
            // Sem filtro de fase na vista.
            try { var pno = view.get_Parameter(BuiltInParameter.VIEW_PHASE_FILTER); if (pno != null && !pno.IsReadOnly) pno.Set(ElementId.InvalidElementId); } catch { }
            // This runs last, so elements hidden individually in the view are shown again after
            // all the category and workset changes.
            ReexibirSeOcultos(view, alvos);
        }

        /// <summary>Só mexe nas categorias que o kit usa.</summary>
        private void GarantirCategoriasVisiveis(View view)
        {
            foreach (var bic in HidConfig.CATEGORIAS_KIT)
            {
                try
                {
                    var cat = Category.GetCategory(_doc, bic);
                    if (cat == null) continue;
                    if (view.CanCategoryBeHidden(cat.Id)) view.SetCategoryHidden(cat.Id, false);
                }
                catch { }
            }
        }

        /// <summary>Em projetos worksharing, worksets de usuario ocultos na vista fazem os
        /// elementos filtrados sumirem do isolamento. Mostra os worksets.</summary>
        private void GarantirWorksetsVisiveis(View view)
        {
            try
            {
                if (!_doc.IsWorkshared) return;
                foreach (var ws in new FilteredWorksetCollector(_doc).OfKind(WorksetKind.UserWorkset))
                {
                    try { view.SetWorksetVisibility(ws.Id, WorksetVisibility.Visible); } catch { }
                }
            }
            catch { }
        }

        private void ReexibirSeOcultos(View view, List<ElementId> ids)
        {
            try
            {
                var ocultos = ids.Where(id => { try { return _doc.GetElement(id)?.IsHidden(view) == true; } catch { return false; } }).ToList();
                if (ocultos.Count > 0) view.UnhideElements(ocultos);
            }
            catch { }
        }

        /// <summary>Inclui super-componentes e sub-componentes dos elementos
        /// que não têm código de kit próprio.</summary>
        public List<ElementId> IncluirSuperComponentes(List<ElementId> ids)
        {
            // The HashSet removes duplicates when a super- or sub-component is reached from more
            // than one member. The returned order does not follow the input order.
            var extra = new HashSet<ElementId>(ids);
            foreach (var id in ids)
            {
                try
                {
                    var fi = _doc.GetElement(id) as FamilyInstance;
                    // Sobe LIMITADO até o codigo de kit, SEM ir para os vizinhos hospedeiros
                    // (parede/piso).
                    var super = fi?.SuperComponent as FamilyInstance;
                    int sg = 0;
                    // Climbing stops after 6 levels, or at the first ancestor that carries its own
                    // kit code. That keeps a nested kit from pulling in its parent kit's parts.
                    while (super != null && sg++ < 6)
                    {
                        if (TemCodigoDeKit(super)) break;   // é um kit — não sobe mais
                        extra.Add(super.Id);
                        super = super.SuperComponent as FamilyInstance;
                    }
                    foreach (var sid in fi?.GetSubComponentIds() ?? new List<ElementId>())
                    {
                        var sub = _doc.GetElement(sid);
                        // Sub-components that carry their own kit code are left out, because they
                        // belong to a different kit or sub-kit.
                        if (sub != null && !TemCodigoDeKit(sub)) extra.Add(sid);
                    }
                }
                catch { }
            }
            return extra.ToList();
        }

        private bool TemCodigoDeKit(Element e)
        {
            if (e == null) return false;
            try
            {
                var p = e.LookupParameter("RALNETIX_Sub Peça HID");
                if (p != null && !string.IsNullOrWhiteSpace(p.AsString())) return true;
                p = e.LookupParameter("RALNETIX_Peça HID");
                if (p != null && !string.IsNullOrWhiteSpace(p.AsString())) return true;
            }
            catch { }
            return false;
        }

        /// <summary>Orientação iso da planta (direção DA vista→peça),
        /// com ViewDir normalizado e UpDir perpendicular.</summary>
        public ViewOrientation3D OrientacaoEscolhida()
        {
            XYZ dir;   // direção da vista para a peça
            // The window offers "Iso NE/NO/SE/SO" (Portuguese: NO = NW, SO = SW); the English forms
            // are accepted too. A null or unrecognised value falls through to the default, so any
            // unknown setting gives Iso NE. The match ignores case and surrounding spaces.
            switch ((Orientacao ?? "").Trim().ToUpperInvariant())
            {
                case "ISO NO":
                case "ISO NW": dir = new XYZ(1, -1, -1); break;
                case "ISO SE": dir = new XYZ(-1, 1, -1); break;
                case "ISO SO":
                case "ISO SW": dir = new XYZ(1, 1, -1); break;
                case "SUPERIOR": dir = new XYZ(0, 0, -1); break;
                default: dir = new XYZ(-1, -1, -1); break;   // Iso NE
            }
            dir = dir.Normalize();
            var eye = dir.Negate();   // olho fica no lado oposto da direção
            // This removes the part of world Z that lies along the view direction, which leaves an
            // up vector perpendicular to it. For the iso directions, Z·dir is -1/√3. When looking
            // straight down, the result is zero, and the next line falls back to BasisY.
            var up = XYZ.BasisZ - dir.Multiply(XYZ.BasisZ.DotProduct(dir));
            if (up.GetLength() < 1e-6) up = XYZ.BasisY;
            up = up.Normalize();
            // The eye sits 100 units opposite the view direction. The section box and framing
            // decide what is visible, so this distance only needs to place the eye outside the
            // kit.
            return new ViewOrientation3D(eye.Multiply(100.0), up, dir);
        }

        public BoundingBoxXYZ CalcularBoundingBox(List<ElementId> ids)
        {
            double mnx = double.MaxValue, mny = double.MaxValue, mnz = double.MaxValue;
            double mxx = double.MinValue, mxy = double.MinValue, mxz = double.MinValue;
            bool any = false;
            void Expandir(XYZ p) { if (p == null) return; mnx = Math.Min(mnx, p.X); mny = Math.Min(mny, p.Y); mnz = Math.Min(mnz, p.Z); mxx = Math.Max(mxx, p.X); mxy = Math.Max(mxy, p.Y); mxz = Math.Max(mxz, p.Z); any = true; }
            foreach (var id in ids)
            {
                try
                {
                    var el = _doc.GetElement(id);
                    if (el == null) continue;
                    var b = el.get_BoundingBox(null);
                    if (b != null) { Expandir(b.Min); Expandir(b.Max); }
                    if (el.Location is LocationCurve lc && lc.Curve != null)
                    { Expandir(lc.Curve.GetEndPoint(0)); Expandir(lc.Curve.GetEndPoint(1)); }
                    else if (el.Location is LocationPoint lp) Expandir(lp.Point);
                }
                catch { }
            }
            // If no element gave a bounding box or location, the result is null and callers leave
            // the section box unchanged.
            if (!any) return null;
            // tamanho mínimo em cada eixo (kits planos teriam caixa sem espessura).
            if (mxx - mnx < 1.5) { var mx = (mxx + mnx) / 2.0; mnx = mx - 0.75; mxx = mx + 0.75; }
            if (mxy - mny < 1.5) { var my = (mxy + mny) / 2.0; mny = my - 0.75; mxy = my + 0.75; }
            if (mxz - mnz < 1.5) { var mz = (mxz + mnz) / 2.0; mnz = mz - 0.75; mxz = mz + 0.75; }
            // The padding grows with the box diagonal: 8% of it, but never less than 1 unit. A 1.5
            // x 1.5 x 1.5 box has a diagonal of about 2.6, which gives 0.21, so it still gets 1
            // unit of margin. A 30 x 20 x 5 box has a diagonal of about 36.4, so it gets about 2.9
            // of margin.
            var diag = Math.Sqrt((mxx - mnx) * (mxx - mnx) + (mxy - mny) * (mxy - mny) + (mxz - mnz) * (mxz - mnz));
            var m = Math.Max(1.0, diag * 0.08);
            return new BoundingBoxXYZ { Min = new XYZ(mnx - m, mny - m, mnz - m), Max = new XYZ(mxx + m, mxy + m, mxz + m) };
        }

        // ── helpers ──────────────────────────────────────────────
        private void ApagarVistasPorPrefixo(string prefixo, bool porSubpeca)
        {
            try
            {
                foreach (var id in new FilteredElementCollector(_doc).OfClass(typeof(View3D))
                    .Cast<View3D>()
                    .Where(v => !v.IsTemplate
                        && v.Name.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase)
                        && (porSubpeca || !v.Name.StartsWith(PREF_VISTA_SUB, StringComparison.OrdinalIgnoreCase))
                        && !v.Name.Equals(NOME_PREVIEW, StringComparison.OrdinalIgnoreCase)
                        && v.Id != _doc.ActiveView.Id)
                    .Select(v => v.Id).ToList())
                    try { _doc.Delete(id); } catch { }
            }
            catch { }
        }

        private void ApagarVistaPorNome(string nome, ElementId excluir)
        {
            try
            {
                var exist = new FilteredElementCollector(_doc).OfClass(typeof(View))
                    .Cast<View>().FirstOrDefault(x => !x.IsTemplate
                        && x.Name.Equals(nome, StringComparison.OrdinalIgnoreCase)
                        && x.Id != excluir && x.Id != _doc.ActiveView.Id);
                if (exist != null) _doc.Delete(exist.Id);
            }
            catch { }
        }

        private string NomeUnicoVista(string baseNome)
        {
            var usados = new HashSet<string>(new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name), StringComparer.OrdinalIgnoreCase);
            if (!usados.Contains(baseNome)) return baseNome;
            // Suffixes run from "(2)" to "(998)". If every one is taken, the base name is returned
            // anyway and the rename in CriarVista fails silently.
            for (int i = 2; i < 999; i++) { var c = $"{baseNome} ({i})"; if (!usados.Contains(c)) return c; }
            return baseNome;
        }

        private static string NomeSeguro(string s)
        {
            // A null or empty input gets a fixed fallback name. The listed characters are replaced
            // with '-' before the name is assigned to the view.
            if (string.IsNullOrEmpty(s)) return "KIT HID";
            foreach (var ch in new[] { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' })
                s = s.Replace(ch, '-');
            return s.Trim();
        }
    }
}
