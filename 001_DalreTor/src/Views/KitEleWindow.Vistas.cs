/*
 * Builds permanent isometric 3D views that show only the elements of a selected piece or
 * sub-piece, with an optional section box, locked orientation and tags, and handles the buttons
 * that create one view or all of them. Each handler opens one Revit transaction, calls
 * CriarVistaPermanente for each item and commits. It then asks the UI to switch to the new view
 * and saves a tag report. The batch handlers first delete earlier views by name prefix. Helpers
 * pick one conduit per connected conduit and cable-tray run, find a tag anchor point and build
 * accent-insensitive name keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalreTor.Models;

namespace DalreTor.Views
{
    public partial class KitEleWindow : Window
    {
        #region Unicidade do conduíte em runs compartilhados

        /// <summary>
        /// Returns exactly one conduit for each connected group of conduits and cable trays among
        /// ids. The winner is the conduit with wiring text, then the longest, then the lowest id.
        /// Groups made only of trays add nothing, and ids of other categories are ignored. Example:
        /// conduit A (no wiring, 10 ft) and conduit B (wiring, 2 ft) joined directly through a tray
        /// give {B}.
        /// </summary>
        private HashSet<ElementId> UmConduitePorRun(List<ElementId> ids)
        {
            const long CAT_CONDUITE = (long)BuiltInCategory.OST_Conduit;
            const long CAT_ELETROCALHA = -2008130L;  // OST_CableTray

            var conduites = new HashSet<ElementId>();
            var pool = new HashSet<ElementId>();

            foreach (var id in ids)
            {
                // Elements missing from the document, or without a category, give 0 and so fall
                // into neither branch.
                long catId = _doc.GetElement(id)?.Category?.Id.Value ?? 0L;
                if (catId == CAT_CONDUITE) { conduites.Add(id); pool.Add(id); }
                else if (catId == CAT_ELETROCALHA) { pool.Add(id); }
            }

            // Only pool members can be neighbours, so a link through a fitting or any other
            // category does not join groups. Two conduits joined only by an elbow therefore form
            // two components and each keeps its own winner.
            var adjacencia = new Dictionary<ElementId, List<ElementId>>();
            foreach (var id in pool) adjacencia[id] = new List<ElementId>();
            foreach (var id in pool)
                foreach (var viz in Conectados(_doc.GetElement(id)))
                    if (pool.Contains(viz)) adjacencia[id].Add(viz);

            var vencedores = new HashSet<ElementId>();
            var visitados = new HashSet<ElementId>();

            foreach (var semente in pool)
            {
                // Nodes are marked when they are enqueued, not when they are dequeued, so each
                // element lands in exactly one component even when it is reached from several
                // neighbours.
                if (!visitados.Add(semente)) continue;

                var componente = new List<ElementId>();
                var fila = new Queue<ElementId>();
                fila.Enqueue(semente);
                while (fila.Count > 0)
                {
                    var atual = fila.Dequeue();
                    componente.Add(atual);
                    foreach (var viz in adjacencia[atual])
                        if (visitados.Add(viz)) fila.Enqueue(viz);
                }

                var conduitesDoComp = componente.Where(conduites.Contains).ToList();
                // A component made only of cable trays has no candidate and is skipped.
                if (conduitesDoComp.Count == 0) continue;

                // Descending on a bool puts true (has wiring) first. Length breaks ties, and the
                // numeric id makes the choice deterministic when everything else is equal.
                vencedores.Add(conduitesDoComp
                    .OrderByDescending(c => TemFiacaoCalc(c))
                    .ThenByDescending(c => CompConduite(c))
                    .ThenBy(c => c.Value)
                    .First());
            }
            return vencedores;
        }

        /// <summary>
        /// Any failure reading the parameter counts as no wiring. A conduit without the parameter
        /// then only ranks lower; it is never dropped.
        /// </summary>
        private bool TemFiacaoCalc(ElementId id)
        {
            try
            {
                var e = _doc.GetElement(id);
                var fiacaoParam = e?.LookupParameter("RALNETIX_Fiação");
                return !string.IsNullOrWhiteSpace(fiacaoParam?.AsString());
            }
            catch { return false; }
        }

        /// <summary>
        /// Elements that are not curve-based, or that throw, count as length 0 and lose length
        /// ties.
        /// </summary>
        private double CompConduite(ElementId id)
        {
            try
            {
                var e = _doc.GetElement(id);
                var loc = e?.Location as LocationCurve;
                return loc?.Curve?.Length ?? 0;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Lazily yields the owner of every connector reference except the element itself. The same
        /// neighbour can come back more than once, which the search above tolerates. Elements that
        /// are neither MEP curves nor family instances with an MEP model yield nothing.
        /// </summary>
        private static IEnumerable<ElementId> Conectados(Element e)
        {
            ConnectorManager mgr = null;
            if (e is MEPCurve m) mgr = m.ConnectorManager;
            else if (e is FamilyInstance fi) mgr = fi.MEPModel?.ConnectorManager;
            if (mgr == null) yield break;

            foreach (Connector c in mgr.Connectors)
                foreach (Connector r in c.AllRefs)
                {
                    var oe = r.Owner;
                    if (oe != null && oe.Id != e.Id) yield return oe.Id;
                }
        }

        #endregion

        #region Ponto de ancoragem robusto para a tag

        /// <summary>
        /// Tries three anchors in order: the midpoint of the location curve (normalized parameter
        /// 0.5), the centre of the model bounding box, then the location point. Each attempt
        /// swallows its own exception so the next one can run, and null comes back when all three
        /// fail.
        /// </summary>
        private XYZ PontoTag(Element el)
        {
            try
            {
                if (el.Location is LocationCurve lc && lc.Curve != null)
                    return lc.Curve.Evaluate(0.5, normalized: true);
            }
            catch { }

            try
            {
                // Passing null asks for the model bounding box rather than the box in a particular
                // view.
                var bb = el.get_BoundingBox(null);
                if (bb != null && bb.Min != null && bb.Max != null)
                    return (bb.Min + bb.Max) * 0.5;
            }
            catch { }

            try
            {
                if (el.Location is LocationPoint lp) return lp.Point;
            }
            catch { }

            return null;
        }
        #endregion


        #region ── Eventos dos botões de interface ──

        /// <summary>
        /// Builds a comparison key. FormD decomposition splits accents into separate marks; those
        /// marks and every non-letter, non-digit character are dropped, and the rest is
        /// lower-cased. Example: "Peça-01 A" becomes "peca01a". Null or empty input gives "".
        /// </summary>
        private static string NomeNorm(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var snorm = s.Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder(snorm.Length);
            foreach (var ch in snorm)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) !=
                    System.Globalization.UnicodeCategory.NonSpacingMark &&
                    char.IsLetterOrDigit(ch))
                    sb.Append(char.ToLowerInvariant(ch));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Both sides pass through the same key, so a needle that normalizes to empty matches any
        /// text.
        /// </summary>
        private static bool NormContains(string hay, string needle)
            => NomeNorm(hay).Contains(NomeNorm(needle));

        private void BtnCriarVista_Click(object sender, RoutedEventArgs e)
        {
            var sel = TreePecas.SelectedItem;
            if (sel == null) { Aviso("Selecione uma peça ou subpeça na lista primeiro."); return; }

            // The label feeds both the messages and the view name; the ids are the elements shown
            // in the view.
            string rotulo = IdDe(sel);
            var ids = IdsDe(sel);
            if (ids.Count == 0) { Aviso($"'{rotulo}' não tem elementos para exportar."); return; }
            try
            {
                LimparPreviewControl();  // preview só existe para o ALVO, nunca na permanente
                ProgressoIniciar($"Criando vista de '{rotulo}'...", 0);

                string nome; int tags; string relatorioTags;
                View3D vista3d;
                // Creation, visibility, isolation, locking and tagging all happen inside this one
                // transaction. If CriarVistaPermanente throws, the transaction is disposed without
                // a commit and none of it is kept.
                using (var trans = new Transaction(_doc, "Criar Vista 3D Kit"))
                {
                    trans.Start();
                    vista3d = CriarVistaPermanente(rotulo, ids, out nome, out tags, out relatorioTags);
                    trans.Commit();
                }
                // A failed view switch is ignored because the view already exists, and the status
                // text tells the user to close the window to see it.
                try { _uiDoc.RequestViewChange(vista3d); } catch { }
                SalvarRelatorio("CalvoFen_Tags.txt", relatorioTags);
                RecarregarPreviewAtual();
                ProgressoFim($"Vista '{nome}' criada · {tags} tag(s) — feche a janela para o Revit abri-la.");
            }
            catch (Exception ex) { Erro("Erro ao criar a vista 3D", ex); }
        }

        private void BtnGerarTodasVistas_Click(object sender, RoutedEventArgs e)
        {
            // Skips pieces with a blank id and the "Não Definido" group, in any letter case.
            var todas = _pecas
                .Where(p => !string.IsNullOrWhiteSpace(p.Id)
                         && !p.Id.Equals("Não Definido", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (todas.Count == 0) { Aviso("Nenhuma peça para exportar — rode 'Calcular' primeiro."); return; }

            try
            {
                LimparPreviewControl();

                int ok = 0, semEle = 0, apagadas = 0, totalTags = 0;
                string primeiraRelTags = null;
                View3D primeira = null;
                using (var trans = new Transaction(_doc, "Gerar Todas as Vistas Kit"))
                {
                    trans.Start();
                    ProgressoIniciar("Removendo vistas de peça obsoletas...", todas.Count);
                    // The deletion runs inside the same transaction, so an exception later in the
                    // loop rolls the deletions back too.
                    apagadas = ApagarVistasKitEle("KIT ELE - PEÇA-");

                    int i = 0;
                    foreach (var peca in todas)
                    {
                        i++;
                        ProgressoPasso(i, $"Gerando vista {i}/{todas.Count} — {peca.Id}...");

                        var ids = GetElementIdsForPeca(peca);
                        // Pieces without elements are counted instead of created, so ok + semEle
                        // equals todas.Count at the end of the loop.
                        if (ids.Count == 0) { semEle++; continue; }

                        string nome;
                        var vista3dNova = CriarVistaPermanente(peca.Id, ids, out nome,
                            out int tags, out string relatorioTags);
                        ok++;
                        totalTags += tags;
                        // Only the first created view is opened and only its tag report is saved;
                        // the reports of later views are discarded.
                        if (primeira == null) { primeira = vista3dNova; primeiraRelTags = relatorioTags; }
                    }

                    trans.Commit();
                }

                if (primeira != null) { try { _uiDoc.RequestViewChange(primeira); } catch { } }

                SalvarRelatorio("CalvoFen_Tags.txt", primeiraRelTags);
                ProgressoFim($"{ok} vista(s) criada(s) · {totalTags} tag(s)"
                    + (apagadas > 0 ? $" · {apagadas} obsoleta(s) removida(s)" : "")
                    + (semEle > 0 ? $" · {semEle} sem elementos" : "")
                    + " — feche a janela para abrir a 1ª vista.");
            }
            catch (Exception ex) { Erro("Erro ao gerar as vistas", ex); }
        }

        private void BtnGerarTodasVistasSub_Click(object sender, RoutedEventArgs e)
        {
            // The batch does not start when SairDaVistaDoKit returns false.
            if (!SairDaVistaDoKit()) return;

            // Sub-pieces are collected from every valid piece and deduplicated by id, so a
            // sub-piece shared by several pieces gets one view, built from its first occurrence.
            var todas = _pecas
                .Where(p => !string.IsNullOrWhiteSpace(p.Id)
                         && !p.Id.Equals("Não Definido", StringComparison.OrdinalIgnoreCase))
                .SelectMany(p => p.SubPecas)
                .Where(s => s != null && !string.IsNullOrWhiteSpace(s.Id))
                .GroupBy(s => s.Id)
                .Select(g => g.First())
                .ToList();

            if (todas.Count == 0) { Aviso("Nenhuma subpeça para exportar — rode 'Calcular' primeiro."); return; }

            try
            {
                LimparPreviewControl();

                int ok = 0, semEle = 0, apagadas = 0, totalTags = 0;
                string primeiraRelTags = null;
                View3D primeira = null;
                using (var trans = new Transaction(_doc, "Gerar Todas as Vistas Subpeças Kit"))
                {
                    trans.Start();
                    ProgressoIniciar("Removendo vistas de subpeça obsoletas...", todas.Count);
                    apagadas = ApagarVistasKitEle("KIT ELE - SUB PEÇA-");

                    int i = 0;
                    foreach (var sub in todas)
                    {
                        i++;
                        ProgressoPasso(i, $"Gerando vista {i}/{todas.Count} — {sub.Id}...");

                        var ids = GetElementIdsForSubpeca(sub);
                        if (ids.Count == 0) { semEle++; continue; }

                        string nome;
                        var vista3dNova = CriarVistaPermanente(sub.Id, ids, out nome,
                            out int stags, out string relatorioTags);
                        ok++;
                        totalTags += stags;
                        if (primeira == null) { primeira = vista3dNova; primeiraRelTags = relatorioTags; }
                    }

                    trans.Commit();
                }

                if (primeira != null) { try { _uiDoc.RequestViewChange(primeira); } catch { } }

                SalvarRelatorio("CalvoFen_Tags.txt", primeiraRelTags);
                ProgressoFim($"{ok} vista(s) de subpeça criada(s) · {totalTags} tag(s)"
                    + (apagadas > 0 ? $" · {apagadas} obsoleta(s) removida(s)" : "")
                    + (semEle > 0 ? $" · {semEle} sem elementos" : "")
                    + " — feche a janela para abrir a 1ª vista.");
            }
            catch (Exception ex) { Erro("Erro ao gerar as vistas de subpeça", ex); }
        }
        #endregion

        #region ── Vista permanente (lógica central) ──

        /// <summary>
        /// Uses the first 3D view family type found and throws when there is none; the callers
        /// catch that and report it. Steps: organize the view without tags, apply kit visibility,
        /// set the section box, isolate ids permanently, optionally lock and tag, then name the
        /// view.
        /// </summary>
        private View3D CriarVistaPermanente(
            string rotulo, List<ElementId> ids,
            out string nome, out int tagsCriadas, out string relatorioTags)
        {
            var viewTypeVazio = new FilteredElementCollector(_doc)
                .OfClass(typeof(ViewFamilyType))
                .Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);

            if (viewTypeVazio == null)
                throw new InvalidOperationException("Nenhum tipo de vista 3D disponível no projeto.");

            var vista3d = View3D.CreateIsometric(_doc, viewTypeVazio.Id);

            OrganizarVista(vista3d, incluirTags: false);  // tags sempre em vista LISTADA
            AplicarVisibilidadeKit(vista3d, ids, DetalheEscolhido());

            // The section box is used when the checkbox is checked or absent (null). When no
            // bounding box is produced, the box is switched off instead.
            var bb = (ChkSectionBox?.IsChecked != false) ? CalcularBoundingBox(ids) : null;
            if (bb != null)
            {
                vista3d.SetSectionBox(bb);
                vista3d.IsSectionBoxActive = true;
            }
            else { try { vista3d.IsSectionBoxActive = false; } catch { } }

            // Temporary isolation is converted to permanent so the view keeps showing only ids
            // after this code finishes.
            vista3d.IsolateElementsTemporary(ids);
            vista3d.ConvertTemporaryHideIsolateToPermanent();

            tagsCriadas = 0;
            relatorioTags = null;

            bool gerarTags = ChkTags?.IsChecked == true;
            bool autoTravar = ChkTravar?.IsChecked == true;

            // Tags need a locked view, so the view is also locked when only tags are requested. A
            // lock failure fills the report, and the non-null report then stops tagging below.
            if ((autoTravar || gerarTags) && !vista3d.IsLocked)
            {
                try { vista3d.SaveOrientationAndLock(); }
                catch (Exception ex) { relatorioTags = "ERRO ao travar (tags exigem vista travada): " + ex.Message; }
            }

            if (gerarTags && relatorioTags == null)
            {
                // The document is regenerated so that tag placement works on the state left by the
                // isolation and locking above; a regeneration failure does not stop tagging.
                try { _doc.Regenerate(); } catch { }
                try
                {
                    List<ElementId> deletadas;
                    relatorioTags = InserirTagsNaVista(vista3d, ids, out tagsCriadas, out deletadas);
                }
                catch (Exception ex) { relatorioTags = "ERRO ao inserir tags: " + ex.Message; }
            }

            // Sempre legado + rotulo: a criação manual é reconhecida pelo mapa/refresh/"Gerar todas"
            var nomeBase = PREFIXO_FILTRO_LEGADO + rotulo;
            // Any older view with the base name is deleted first, excluding the new view's own id,
            // so the new view can take the base name instead of a suffixed one.
            ApagarVistaPorNome(nomeBase, vista3d.Id);
            nome = NomeUnicoVista(nomeBase);

            // If renaming fails, the view keeps its automatic name, and that name is what nome
            // returns.
            try { vista3d.Name = nome; }
            catch { nome = vista3d.Name; }

            return vista3d;
        }
        private static string PrefixoFiltro(bool porSubpeca)
            => porSubpeca ? PREFIXO_FILTRO_SUB : PREFIXO_FILTRO_PECA;

        /// <summary>
        /// Replaces each character of the listed set with a hyphen, then trims surrounding
        /// whitespace. Example: "A:B [1]" becomes "A-B -1-". Null or empty input is returned
        /// unchanged.
        /// </summary>
        private static string NomeRevitSeguro(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (var ch in s)
                sb.Append(":{}[]|;<>?`~".IndexOf(ch) >= 0 ? '-' : ch);
            return sb.ToString().Trim();
        }
        #endregion

        #region ── Mapa de cores por peça ──
        /// <summary>
        /// Both map buttons share GerarMapaCores; the flag selects sub-piece (true) or piece
        /// (false) grouping.
        /// </summary>
        private void BtnMapaPecas_Click(object sender, RoutedEventArgs e) => GerarMapaCores(false);
        private void BtnMapaSubpecas_Click(object sender, RoutedEventArgs e) => GerarMapaCores(true);
        #endregion
    }
}
