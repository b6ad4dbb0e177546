using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DalreTor.Services;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace DalreTor.Views
{
    public partial class KitEleWindow : Window
    {
        // ── BLOCO DE CHAVE + MAPA — vistas de desenho COM LOCALIZAÇÃO ───────
        //    Para cada kit: uma vista de Desenho com o contorno dos CÔMODOS,
        //    o realce das regiões e das bandas de parede do kit e os TEXTOS
        //    com os nomes dos ambientes.
        private void BtnGerarChave_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                LimparPreviewControl();
                var (loops, ambientes, mapa) = _calculator.MapaChave();
                if (loops.Count == 0)
                {
                    Aviso("Nenhum Cômodo (Room) com contorno encontrado — modele os Cômodos primeiro.");
                    return;
                }
                if (mapa.Count == 0)
                {
                    Aviso("Nenhuma subpeça calculada — rode 'Calcular' antes de gerar a chave.");
                    return;
                }

                // The first drafting type found is used; without one, no view can be made, so the
                // whole run stops before any transaction starts.
                var viewFamilyType = new FilteredElementCollector(_doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting);
                if (viewFamilyType == null) { Aviso("Sem tipo de Vista de Desenho (drafting) no projeto."); return; }

                // The text type chosen is the first by name, so the result is the same on every
                // run; if there is none, the room names are left out.
                var textType = new FilteredElementCollector(_doc)
                    .OfClass(typeof(TextNoteType))
                    .Cast<TextNoteType>()
                    .OrderBy(t => t.Name)
                    .FirstOrDefault();

                int criadas = 0, semLocal = 0;
                using (var tr = new Transaction(_doc, "Gerar Chave de Localização Kit"))
                {
                    tr.Start();
                    // Deleting the old maps inside the same transaction means a failure rolls back
                    // both the deletions and the new views. Running again replaces the maps and
                    // does not duplicate them.
                    ApagarMapasKit();            // rerodar atualiza (não duplica)
                    // ── tipos de preenchimento cheios (cor sólida) ──
                    // realce de cômodos (VERMELHO claro).
                    FilledRegionType frtCom = AcharOuCriarFRT("KIT ELE - Realce Cômodo",   new Color(0xF0, 0x96, 0x96));
                    // realce de banda de parede — VERMELHO forte.
                    FilledRegionType frtBanda = AcharOuCriarFRT("KIT ELE - Realce Parede",  new Color(0xDC, 0x1E, 0x1E));
                    OverrideGraphicSettings ogsLinha = new OverrideGraphicSettings();
                    ogsLinha.SetProjectionLineColor(new Color(0x82, 0x82, 0x82));   // contorno dos cômodos em CINZA MÉDIO
                    ProgressoIniciar("Gerando chaves de localização...", mapa.Count);
                    int iChave = 0;
                    // Kits are sorted case-insensitively so views are created in a stable order
                    // and the progress count matches mapa.Count.
                    foreach (var kv in mapa.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        ProgressoPasso(++iChave, "Chave " + iChave + "/" + mapa.Count + " — " + kv.Key + "...");
                        var vdraft = ViewDrafting.Create(_doc, viewFamilyType.Id);
                        // A name or scale failure is ignored. The view is kept with its default
                        // name or scale, and it still counts as created.
                        try { vdraft.Name = NomeUnicoMapa("KIT ELE - MAPA " + kv.Key); } catch { }
                        try { vdraft.Scale = 100; } catch { }

                        var (regioes, bandas) = kv.Value;
                        // "sem localização" = kit sem nenhuma região de ambiente e sem banda de parede.
                        if (regioes.Count == 0 && bandas.Count == 0) semLocal++;

                        // ── preenche as regiões dos ambientes do kit ──
                        if (frtCom != null)
                            foreach (var regiao in regioes)
                                PreencherRegiao(vdraft, frtCom, regiao);
                        // ── preenche a BANDA DE PAREDE do kit em vermelho — um preenchimento por segmento ──
                        if (frtBanda != null)
                            foreach (var poly in bandas)
                                PreencherBandaParede(vdraft, frtBanda, poly, 0.60);
                        // ── contorno de TODOS os cômodos — detail lines cinzas ──
                        foreach (var loop in loops)
                            DesenharPolyline(vdraft, loop, ogsLinha, fechar: true);
                        // ── TEXTO com o nome de cada ambiente ──
                        if (textType != null)
                            foreach (var t in ambientes) CriarTextoAmbiente(vdraft, textType, t.Item2, t.Item1);
                        criadas++;
                    }
                    tr.Commit();
                }
                SalvarRelatorio("CalvoFen_Chave.txt",
                    "Chaves de localização criadas: " + criadas + "\n" +
                    "Sem localização (nenhum cômodo/parede encontrado): " + semLocal + "\n");
                ProgressoFim(criadas + " chave(s) de localização criada(s) — vistas 'KIT ELE - MAPA ...'." +
                             (semLocal > 0 ? " · " + semLocal + " kit(s) sem cômodo/parede (veja se há Room modelado)." : ""));
            }
            catch (Exception ex) { Erro("Erro ao gerar a chave de localização", ex); }
        }

        // ── CHAVE: desenha uma polyline (aberta ou fechada) como detail-curves do Revit ──
        private void DesenharPolyline(View v, List<XYZ> pts, OverrideGraphicSettings ogs, bool fechar)
        {
            if (pts == null || pts.Count < 2) return;
            int n = pts.Count;
            // A closed polyline adds one more segment, from the last point back to the first
            // through the modulo below. Open ones stop at the last point.
            int segs = fechar ? n : n - 1;
            for (int k = 0; k < segs; k++)
            {
                XYZ p1 = pts[k], p2 = pts[(k + 1) % n];
                // Coincident points are skipped because Line.CreateBound does not accept
                // zero-length lines.
                if (p1.DistanceTo(p2) < 1e-6) continue;
                Line ln;
                try { ln = Line.CreateBound(p1, p2); } catch { continue; }
                DetailCurve dc;
                try { dc = _doc.Create.NewDetailCurve(v, ln); } catch { continue; }
                if (ogs != null) { try { v.SetElementOverrides(dc.Id, ogs); } catch { } }
            }
        }

        // ── CHAVE: preenche uma região plana formada por uma LISTA de loops ──
        //   Os loops inválidos são ignorados; os restantes vão juntos para uma única região.
        private void PreencherRegiao(View v, FilledRegionType frt, List<List<XYZ>> loops)
        {
            if (frt == null || loops == null || loops.Count == 0) return;
            var curveLoopsList = new List<CurveLoop>();
            foreach (var pts in loops)
            {
                var curveLoop = MontarCurveLoop(pts);
                if (curveLoop != null) curveLoopsList.Add(curveLoop);
            }
            if (curveLoopsList.Count == 0) return;
            // All valid loops of an area go into one FilledRegion, so inner loops can become
            // holes. If Revit rejects the set, the whole area is left unfilled.
            try { FilledRegion.Create(_doc, frt.Id, v.Id, curveLoopsList); } catch { /* loop irregular — pula */ }
        }

        // ── Monta um CurveLoop a partir de pontos, removendo duplicatas consecutivas e o
        //    ponto final repetido. Se inválido, retorna null.
        private static CurveLoop MontarCurveLoop(List<XYZ> loop)
        {
            if (loop == null || loop.Count < 3) return null;
            var pts = new List<XYZ>();
            foreach (var pp in loop)
                if (pts.Count == 0 || pts[pts.Count - 1].DistanceTo(pp) > 0.0026) pts.Add(pp);
            while (pts.Count >= 2 && pts[pts.Count - 1].DistanceTo(pts[0]) <= 0.0026) pts.RemoveAt(pts.Count - 1);
            if (pts.Count < 3) return null;
            var curves = new List<Curve>();
            for (int k = 0; k < pts.Count; k++)
            {
                XYZ a = pts[k], b = pts[(k + 1) % pts.Count];
                try { curves.Add(Line.CreateBound(a, b)); } catch { return null; }
            }
            try { return CurveLoop.Create(curves); } catch { return null; }
        }

        // ── CHAVE: PREENCHE A BANDA DE PAREDE DE UM KIT COM COR SÓLIDA ──
        //   Cada segmento da polyline vira um retângulo de largura 'largura'
        //   centrado na linha, com preenchimento SÓLIDO.
        private void PreencherBandaParede(View v, FilledRegionType frt, List<XYZ> poly, double largura)
        {
            if (frt == null || poly == null || poly.Count < 2) return;
            double meio = largura / 2.0;
            // Each segment gets its own rectangle instead of one merged outline, so overlaps at
            // corners are simply painted twice and no self-intersecting loop is built.
            for (int k = 0; k + 1 < poly.Count; k++)
            {
                XYZ a = poly[k], b = poly[k + 1];
                double dx = b.X - a.X, dy = b.Y - a.Y;
                double L = Math.Sqrt(dx * dx + dy * dy);
                if (L < 0.0026) continue;
                // (nx, ny) is the left unit normal scaled to half the width; for a segment along
                // +X with largura 0.60, it is (0, 0.30), giving a 0.60 ft band centred on the
                // line.
                double nx = -(dy / L) * meio, ny = (dx / L) * meio;
                // Z is forced to 0 so all four corners lie in the drafting view plane, whatever Z
                // the polyline points carry.
                XYZ p1 = new XYZ(a.X + nx, a.Y + ny, 0), p2 = new XYZ(b.X + nx, b.Y + ny, 0);
                XYZ p3 = new XYZ(b.X - nx, b.Y - ny, 0), p4 = new XYZ(a.X - nx, a.Y - ny, 0);
                var curves = new List<Curve>();
                try
                {
                    curves.Add(Line.CreateBound(p1, p2));
                    curves.Add(Line.CreateBound(p2, p3));
                    curves.Add(Line.CreateBound(p3, p4));
                    curves.Add(Line.CreateBound(p4, p1));
                }
                catch { continue; }
                CurveLoop loop;
                try { loop = CurveLoop.Create(curves); } catch { continue; }
                try { FilledRegion.Create(_doc, frt.Id, v.Id, new List<CurveLoop> { loop }); } catch { }
            }
        }

        // ── CHAVE: texto com o nome do ambiente no ponto dado ──
        private void CriarTextoAmbiente(View v, TextNoteType tt, XYZ pt, string nome)
        {
            if (tt == null || pt == null || string.IsNullOrWhiteSpace(nome)) return;
            try
            {
                double alt = 0;   // meia altura do texto na escala da vista
                // TEXT_SIZE is paper size, so it is multiplied by the view scale to get model
                // units. With a scale of 100 and 2.5 mm text, the half height is 125 mm. A scale
                // of zero or less falls back to 100.
                try { alt = (tt.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 0) * (v.Scale <= 0 ? 100 : v.Scale) / 2; } catch { }
                XYZ pos = new XYZ(pt.X, pt.Y + alt, 0);
                var tn = TextNote.Create(_doc, v.Id, pos, nome, tt.Id);
                try { tn.HorizontalAlignment = HorizontalTextAlignment.Center; } catch { }
                // The position is set again after the alignment change, so the centred text stays
                // anchored at pos.
                try { tn.Coord = pos; } catch { }
            }
            catch { /* ignora texto inválido */ }
        }

        // ── CHAVE: cria/encontra um tipo de preenchimento SÓLIDO com a cor dada.
        //   Procura primeiro um FRT existente com o nome; caso contrário duplica o 1º
        //   FRT do projeto e troca o preenchimento (foreground) para sólido + cor.
        private FilledRegionType AcharOuCriarFRT(string nome, Color cor)
        {
            try
            {
                var lista  = new FilteredElementCollector(_doc).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
                var existente = lista.FirstOrDefault(t => t.Name == nome);
                if (existente != null) return existente;
                // Duplicate needs an existing type, so a project with no FilledRegionType gets
                // null and the callers skip filling.
                var baseT = lista.FirstOrDefault();
                if (baseT == null) return null;
                var fpSold = new FilteredElementCollector(_doc).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
                             .FirstOrDefault(f => f.GetFillPattern()?.IsSolidFill == true);
                var novo = baseT.Duplicate(nome) as FilledRegionType;
                // If the cast fails, the base type is returned with its own pattern and colour,
                // not the requested ones.
                if (novo == null) return baseT;
                try { if (fpSold != null) novo.ForegroundPatternId = fpSold.Id; } catch { }
                try { novo.ForegroundPatternColor = cor; } catch { }
                // Masking is turned off so the fill does not hide the lines and text drawn later
                // in the same view.
                try { novo.IsMasking = false; } catch { }
                return novo;
            }
            catch { return null; }
        }

        // ── CHAVE: apaga as vistas "KIT ELE - MAPA ..." geradas em rerun ──
        private void ApagarMapasKit()
        {
            try
            {
                var velhas = new FilteredElementCollector(_doc).OfClass(typeof(ViewDrafting)).Cast<View>()
                             .Where(v => v.Name.StartsWith("KIT ELE - MAPA", StringComparison.OrdinalIgnoreCase))
                             .Select(v => v.Id).ToList();
                foreach (var id in velhas) { try { _doc.Delete(id); } catch { } }
            }
            catch { /* ignora */ }
        }

        // ── CHAVE: garante nome único para a nova vista "KIT ELE - MAPA ..." ──
        private string NomeUnicoMapa(string baseNome)
        {
            // The names are taken from all views, not only drafting views, because view names must
            // be unique across the whole document.
            var existentes = new HashSet<string>(
                new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Select(v => v.Name),
                StringComparer.OrdinalIgnoreCase);
            if (!existentes.Contains(baseNome)) return baseNome;
            // Suffixes run from (2) to (998). If all of them are taken, the base name is returned,
            // so the name assignment can fail and is caught by the caller.
            for (int i = 2; i < 999; i++)
            {
                string c = baseNome + " (" + i + ")";
                if (!existentes.Contains(c)) return c;
            }
            return baseNome;
        }
    }
}
