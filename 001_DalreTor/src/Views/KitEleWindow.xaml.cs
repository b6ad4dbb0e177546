/*
 * Hosts a WPF window inside Revit that shows the piece/subpiece tree built by PecaCalculator, runs
 * its validation, parameter, calculation, diagnostic and manual-fill operations, and previews the
 * selected tree item in an embedded 3D view. Most button handlers follow one pattern: enter busy
 * mode with ProgressoIniciar, call the calculator (inside a Transaction when parameters are
 * injected), reload the tree, write a text report to the temp folder, and finish with
 * ProgressoFim, Aviso or Erro, each of which clears the busy flag. While that flag is set, the
 * window refuses to close. Selecting a tree item collects its element ids plus parent and nested
 * family instances, prepares one reusable 3D view by name inside a transaction, isolates the ids
 * there with an optional section box, and then embeds a PreviewControl for that view. Handlers run
 * synchronously, so Bombear forces a render pass to make progress text appear between steps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using DalreTor.Models;
using DalreTor.Services;

namespace DalreTor.Views
{
    public partial class KitEleWindow : Window
    {
        private readonly UIApplication _uiApp;
        private readonly UIDocument _uiDoc;
        /// <summary>
        /// The calculator and document are fixed when the window opens; switching the active
        /// document in Revit later does not change them.
        /// </summary>
        private readonly Document _doc;
        private readonly PecaCalculator _calculator;
       /// <summary>
       /// Replaced as a whole by CarregarPecas and bound directly as the tree's ItemsSource, so the
       /// tree always shows the list from the latest reload.
       /// </summary>
       private List<PecaModel> _pecas = new();
        private readonly List<string> _leaderErros = new();
        private string _ultimaFaixa = "";

        // Preview
        private PreviewControl? _previewControl;
        /// <summary>
        /// The named preview view, looked up or created again on every CarregarPreview call and
        /// then handed to the PreviewControl.
        /// </summary>
        private View3D? _previewView;
        /// <summary>
        /// Reentrancy guard: while a preview is loading, further CarregarPreview calls return at
        /// once instead of nesting a second transaction.
        /// </summary>
        private bool _carregandoPreview;

        // Estado da UI
        private bool _ocupado;
        /// <summary>
        /// Set in the Closed handler so RecarregarPreviewAtual does nothing once the window is
        /// gone.
        /// </summary>
        private bool _fechada;
        /// <summary>
        /// Step count for a determinate progress bar; zero means the bar stays indeterminate and
        /// ProgressoPasso only updates the text.
        /// </summary>
        private int _progTotal;

        private const double DESLOC_TAG = 2.5;
        private const string TIPO_COND_COMUNICACAO = "ELETRODUTO - DIAM - PAVIMENTO - CABOS";
        private const string PREFIXO_FILTRO_PECA = "KIT ELE PEÇA - ";
        private const string PREFIXO_FILTRO_SUB = "KIT ELE SUBPEÇA - ";
        private const string PREFIXO_FILTRO_LEGADO = "KIT ELE - ";

        private const string PRANCHA_TITLEBLOCK = "ZENMEVEX_INS_FOLHA-A4_2021";
        private const string PRANCHA_PREFIXO = "KIT ELE - FOLHA-";
        internal const string PREF_PLANTA_PECA = "KIT ELE - PLANTA-PECA ";
        internal const string PREF_PLANTA_SUB = "KIT ELE - PLANTA-SUB ";

        public KitEleWindow(UIApplication uiApp)
        {
            InitializeComponent();
            // The active UI document and its Document are captured here, and the calculator is
            // created against that document.
            _uiApp = uiApp ?? throw new ArgumentNullException(nameof(uiApp));
            _uiDoc = _uiApp.ActiveUIDocument;
            _doc = _uiDoc.Document;
            _calculator = new PecaCalculator(_doc);
            CarregarLogo();
            // The tree is filled only after the window is loaded, so the first model query happens
            // once the UI is on screen.
            Loaded += KitEleWindow_Loaded;
            Closing += KitEleWindow_Closing;
            Closed += KitEleWindow_Closed;
        }

        /// <summary>Carrega o logo embutido no assembly.</summary>
        private void CarregarLogo()
        {
            try
            {
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                var recurso = asm.GetManifestResourceNames()
                                 .FirstOrDefault(n => n.EndsWith("logo.png", StringComparison.OrdinalIgnoreCase));
                // A missing resource or stream simply leaves the logo empty.
                if (recurso == null) return;
                using var stream = asm.GetManifestResourceStream(recurso);
                if (stream == null) return;
                var bmp = new System.Windows.Media.Imaging.BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = stream;
                // OnLoad makes EndInit read the whole stream immediately, which lets the using
                // declaration dispose the stream without breaking the image.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.EndInit();
                // Freezing makes the bitmap immutable.
                bmp.Freeze();
                ImgLogo.Source = bmp;
            }
            catch
            {
                // logo é opcional — falha de decodificação não impede o plugin
            }
        }

        // ==================================================================
        // CICLO DE VIDA E PROGRESSO
        // ==================================================================

        private void KitEleWindow_Loaded(object sender, RoutedEventArgs e)
        {
            CarregarPecas();
        }

        private void KitEleWindow_Closing(object? sender, CancelEventArgs e)
        {
            // Closing is cancelled while an operation is running, because the busy flag is cleared
            // only by ProgressoOcultar when an operation ends.
            if (_ocupado)
            {
                e.Cancel = true;
                Aviso("Aguarde o término da operação em andamento antes de fechar.");
            }
        }

        private void KitEleWindow_Closed(object? sender, EventArgs? e)
        {
            _fechada = true;
            // Resets the wait cursor set by ProgressoIniciar and releases the embedded preview
            // control before the window disappears.
            System.Windows.Input.Mouse.OverrideCursor = null;
            LimparPreviewControl();
        }

        private void CarregarPecas()
        {
            try
            {
                _pecas = _calculator.ObterEstruturaPecas();
                // Clearing the source first makes the TreeView drop its old item containers before
                // the new list is bound.
                TreePecas.ItemsSource = null;
                TreePecas.ItemsSource = _pecas;

                var totalSubpecas = _pecas.Sum(p => p.SubPecas.Count);
                LblStatus.Text = $"Estrutura carregada: {_pecas.Count} peça(s), {totalSubpecas} subpeça(s).";
            }
            catch (Exception ex)
            {
                Erro("Erro ao carregar peças", ex);
            }
        }

        private void BtnValidar_Click(object sender, RoutedEventArgs e)
        {
            // ValidarPremissas reports success as its return value and fills the problem list when
            // it fails; the problems are saved one per line and shown joined by middle dots.
            if (_calculator.ValidarPremissas(out var problemas))
            {
                Status("Premissas validadas com sucesso — o modelo está pronto para o cálculo.");
            }
            else
            {
                var lista = string.Join("\n", problemas);
                SalvarRelatorio("RalnetixKitEle_Premissas.txt", lista);
                Aviso($"{problemas.Count} problema(s) nas premissas: {string.Join(" · ", problemas)}");
            }
        }

        private void BtnInjetarParametros_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The embedded preview is disposed before the model is changed, so no
                // PreviewControl is showing the document while the transaction runs.
                LimparPreviewControl();
                ProgressoIniciar("Injetando parâmetros RALNETIX no modelo...");
                string relatorio;
                // The parameter changes are committed in one transaction; if GarantirParametrosKit
                // throws, the using block disposes the started, uncommitted transaction and Revit
                // rolls it back.
                using (var t = new Transaction(_doc, "Injetar Parâmetros RALNETIX"))
                {
                    t.Start();
                    relatorio = _calculator.GarantirParametrosKit();
                    t.Commit();
                }
                CarregarPecas();   // a árvore depende dos parâmetros principal/subpeça
                var arq = SalvarRelatorio("RalnetixKitEle_Parametros.txt", relatorio);
                var cats = _calculator.CategoriasVinculadasPeca().Count;
                // arq is null when the report could not be written, and the message then leaves
                // out the file path.
                ProgressoFim($"Parâmetros RALNETIX garantidos em {cats} categoria(s) — já pode clicar em 'Calcular'." +
                             (arq != null ? $"  (detalhe: {arq})" : ""));
            }
            catch (Exception ex)
            {
                Erro("Erro ao injetar parâmetros", ex);
            }
        }

        /// <summary>Entra em modo ocupado (barra indeterminada + cursor de espera).</summary>
        private void ProgressoIniciar(string texto, int total = 0)
        {
            _ocupado = true;
            _progTotal = total;
            PnlProgresso.Visibility = Visibility.Visible;
            // With the default total of 0 the bar runs as indeterminate until ProgressoPasso gets
            // a positive total.
            PrgTrabalho.IsIndeterminate = total <= 0;
            PrgTrabalho.Value = 0;
            LblPct.Text = string.Empty;
            LblStatus.Foreground = COR_NORMAL;
            LblStatus.Text = texto;
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            Bombear();
        }

        /// <summary>Avança a barra (0‑100%) e atualiza o texto.</summary>
        private void ProgressoPasso(int atual, string texto)
        {
            if (_progTotal > 0)
            {
                // Percentage of steps done, capped at 100: for example atual 1 with _progTotal 4
                // gives 25, shown as "25%"; atual 6 of 4 still shows 100%.
                var pct = Math.Min(100.0, 100.0 * atual / _progTotal);
                PrgTrabalho.IsIndeterminate = false;
                PrgTrabalho.Value = pct;
                LblPct.Text = ((int)pct) + "%";
            }
            LblStatus.Text = texto;
            Bombear();
        }

        private void ProgressoFim(string texto)
        {
            ProgressoOcultar();
            Status(texto);
        }

        /// <summary>Status normal e aviso. Ambos substituem o tooltip pelo texto novo.</summary>
        private void Status(string texto)
        {
            // Unlike Aviso and Erro, Status leaves the busy flag and progress panel unchanged, so
            // ProgressoFim hides them first.
            LblStatus.Foreground = COR_NORMAL;
            LblStatus.Text = texto;
            LblStatus.ToolTip = texto;
            Bombear();
        }

        private void Aviso(string texto)
        {
            ProgressoOcultar();
            LblStatus.Foreground = COR_AVISO;
            LblStatus.Text = "⚠  " + texto;
            LblStatus.ToolTip = texto;
            Bombear();
        }

        private void Erro(string texto, Exception? ex = null)
        {
            ProgressoOcultar();
            // The on-screen text adds only the exception message; the full exception, including
            // its stack trace, goes to the error report.
            var completo = ex != null ? texto + " — " + ex.Message : texto;
            if (ex != null) SalvarRelatorio("RalnetixKitEle_Erro.txt", texto + "\n\n" + ex.ToString());
            LblStatus.Foreground = COR_ERRO;
            LblStatus.Text = "✖  " + completo;
            LblStatus.ToolTip = completo + (ex != null ? "\n\nDetalhe salvo em RalnetixKitEle_Erro.txt" : "");
            Bombear();
        }

        private void ProgressoOcultar()
        {
            // Clearing the busy flag here is what allows the window to close again.
            _ocupado = false;
            PnlProgresso.Visibility = Visibility.Collapsed;
            PrgTrabalho.IsIndeterminate = false;
            PrgTrabalho.Value = 0;
            LblPct.Text = string.Empty;
            _progTotal = 0;
            System.Windows.Input.Mouse.OverrideCursor = null;
        }

        /// <summary>Dá tempo à UI de pintar a barra de progresso durante o processamento.</summary>
        private void Bombear()
        {
            try
            {
                // Synchronously invoking an empty action at Render priority makes the dispatcher
                // run pending work of that priority and higher, such as layout and rendering,
                // before returning.
                Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
            }
            catch
            {
                // não fatal
            }
        }

        /// <summary>Grava o relatório em %TEMP% e devolve o caminho.</summary>
        private static string SalvarRelatorio(string arquivo, string conteudo)
        {
            try
            {
                // Fixed file names in the user's temp folder, so each run overwrites the previous
                // report of the same kind.
                var caminho = System.IO.Path.Combine(System.IO.Path.GetTempPath(), arquivo);
                System.IO.File.WriteAllText(caminho, conteudo ?? string.Empty, System.Text.Encoding.UTF8);
                return caminho;
            }
            catch
            {
                // On any write failure the caller receives null and shows its message without a
                // path.
                return null;
            }
        }

        // ==================================================================
        // DIAGNÓSTICO
        // ==================================================================

        private void BtnDiagnostico_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                LimparPreviewControl();
                ProgressoIniciar("Varrendo o modelo (famílias, tags, carimbos)...");
                var relatorio = _calculator.DiagnosticoModelo();
                var caminho = SalvarRelatorio("RalnetixKitEle_Diagnostico.txt", relatorio);
                if (caminho != null)
                {
                    try
                    {
                        // UseShellExecute opens the report with whatever program Windows
                        // associates with .txt files.
                        System.Diagnostics.Process.Start(
                            new System.Diagnostics.ProcessStartInfo(caminho) { UseShellExecute = true });
                    }
                    catch
                    {
                        // sem editor de texto associado — segue, o arquivo já foi gerado
                    }
                }
                ProgressoFim("Diagnóstico gerado — abriu no Bloco de Notas" + (caminho != null ? $" ({caminho})" : "") + ".");
            }
            catch (Exception ex)
            {
                Erro("Erro ao gerar o diagnóstico", ex);
            }
        }

        // ==================================================================
        // ETAPA 2
        // ==================================================================

        private void BtnCalcular_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Read before anything else; an unchecked or absent checkbox counts as "do not
                // overwrite".
                var sobrescrever = ChkSobrescrever?.IsChecked == true;
                LimparPreviewControl();
                ProgressoIniciar("Calculando peças e subpeças (fiação, segmentação)...");

                var resultado = _calculator.CalcularPecas(sobrescrever);
                // No total was passed to ProgressoIniciar, so this call only changes the status
                // text.
                ProgressoPasso(1, "Carregando a árvore de peças...");
                CarregarPecas();

                SalvarRelatorio("RalnetixKitEle_Calculo.txt", resultado.Relatorio());

                // For example 3 pieces, 5 subpieces, 40 elements written and NumFiacao 0 give "3
                // peça(s) · 5 subpeça(s) · 40 elemento(s) gravados", with no wiring part.
                var resumo = resultado.NumPecas > 0
                    ? $"{resultado.NumPecas} peça(s) · {resultado.NumSubpecas} subpeça(s) · " +
                      $"{resultado.ElementosGravados} elemento(s) gravados" +
                      (resultado.NumFiacao > 0 ? $" · fiação em {resultado.NumFiacao}" : "")
                    : "Nenhuma peça calculada";

                // Zero pieces takes priority as a warning, then any calculator warnings are
                // appended to the summary; only a clean result ends as a normal status.
                if (resultado.NumPecas == 0)
                    Aviso(resumo + " — veja RalnetixKitEle_Calculo.txt.");
                else if (resultado.Avisos.Count > 0)
                    Aviso(resumo + " · " + string.Join(" · ", resultado.Avisos));
                else
                    ProgressoFim(resumo + ".");
            }
            catch (Exception ex)
            {
                Erro("Erro ao calcular peças", ex);
            }
        }

        private void BtnPreencherManual_Click(object sender, RoutedEventArgs e)
        {
            // Both codes are trimmed; an empty subpiece code is allowed and is left out of the
            // success message.
            var pecaId = TxtPecaManual.Text.Trim();
            var subId = TxtSubPecaManual.Text.Trim();

            if (string.IsNullOrEmpty(pecaId))
            {
                Aviso("O código da peça não pode ser vazio.");
                return;
            }

            try
            {
                // Works on whatever is currently selected in Revit, not on the tree selection.
                var selecionados = _uiDoc.Selection.GetElementIds().ToList();
                if (!selecionados.Any())
                {
                    Aviso("Selecione os conduítes ou conexões no Revit antes de clicar em aplicar.");
                    return;
                }

                string erro;
                // PreencherManualmente reports failure through its return value and puts the
                // reason in erro; the tree is reloaded only on success.
                if (_calculator.PreencherManualmente(selecionados, pecaId, subId, out erro))
                {
                    CarregarPecas();
                    Status($"{selecionados.Count} elemento(s) preenchidos manualmente com '{pecaId}'" +
                           (string.IsNullOrWhiteSpace(subId) ? "" : $" / '{subId}'") + ".");
                }
                else
                {
                    Aviso("Não foi possível preencher: " + erro);
                }
            }
            catch (Exception ex)
            {
                Erro("Falha ao preencher manualmente", ex);
            }
        }

        // ==================================================================
        // PREVIEW 3D — Ralnetix_KitEle_3D_Preview
        // ==================================================================

        /// <summary>Elementos da peça ou subpeça selecionada na árvore, com supercomponentes.</summary>
        private List<ElementId> IdsDe(object sel)
        {
            List<ElementId> ids;
            // Anything other than a piece or subpiece model yields an empty list, which skips the
            // supercomponent expansion.
            if (sel is SubPecaModel sub)
                ids = _calculator.ElementIdsDaSubpecaCompleto(sub.Id);
            else if (sel is PecaModel peca)
                ids = _calculator.ElementIdsDaPecaCompleto(peca.Id);
            else
                return new List<ElementId>();
            return IncluirSuperComponentes(ids);
        }

        /// <summary>
        /// Acrescenta aos elementos os supercomponentes e a subgeometria das instâncias de família
        /// (exceto o que já pertence a outra subpeça).
        /// </summary>
        private List<ElementId> IncluirSuperComponentes(List<ElementId> ids)
        {
            // The set removes duplicates between the original ids, their parents and their nested
            // parts; the returned list does not keep the input order.
            var set = new HashSet<ElementId>(ids);
            foreach (var id in ids)
            {
                if (_doc.GetElement(id) is FamilyInstance fi)
                {
                    var pai = fi;
                    // Walks up the nesting chain: if A is nested in B, which is nested in C,
                    // starting from A adds B and then C.
                    while (pai.SuperComponent is FamilyInstance f) { set.Add(f.Id); pai = f; }
                    // Nested geometry is collected only for the original instances, not for the
                    // parents added by the walk above.
                    IncluirSubGeometria(fi, set);
                }
            }
            return set.ToList();
        }

        private void IncluirSubGeometria(FamilyInstance fi, HashSet<ElementId> set)
        {
            List<ElementId> subs;
            // If subcomponents cannot be read, this instance contributes no nested geometry.
            try { subs = fi.GetSubComponentIds()?.ToList() ?? new List<ElementId>(); }
            catch { return; }
            foreach (var subId in subs)
            {
                if (_calculator.TemSubpeca(subId)) continue;   // subpeça pertence a outra SUBPEÇA
                // A false Add means the id was already collected, which also stops the recursion
                // from visiting the same instance twice.
                if (!set.Add(subId)) continue;
                if (_doc.GetElement(subId) is FamilyInstance subFi) IncluirSubGeometria(subFi, set);
            }
        }

        // ==================================================================
        // VISUALIZAÇÃO 3D — PreviewControl embutido
        // ==================================================================

        private static string NomeDe(object sel) =>
            (sel as PecaModel)?.Nome ?? (sel as SubPecaModel)?.Nome ?? string.Empty;

        private static string IdDe(object sel) =>
            (sel as PecaModel)?.Id ?? (sel as SubPecaModel)?.Id ?? string.Empty;

        private void TreePecas_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var sel = TreePecas.SelectedItem;
            if (sel == null)
            {
                LimparPreviewControl();
                return;
            }
            CarregarPreview(IdsDe(sel), NomeDe(sel));
        }

        /// <summary>Recarrega a vista da seleção atual da árvore.</summary>
        private void RecarregarPreviewAtual()
        {
            // Skips the reload once the window is closed or not yet loaded.
            if (_fechada || !IsLoaded) return;
            var sel = TreePecas.SelectedItem;
            if (sel != null) CarregarPreview(IdsDe(sel), NomeDe(sel));
        }

        private void CarregarPreview(List<ElementId> elementIds, string nome)
        {
            if (_carregandoPreview) return;
            _carregandoPreview = true;
            try
            {
                LimparPreviewControl();
                TxtPreviewPlaceholder.Text = "Carregando visualizador 3D...";
                TxtPreviewPlaceholder.Visibility = Visibility.Visible;

                // One transaction covers creating or duplicating the preview view, unlocking it
                // and changing its visibility, section box and isolation.
                using (var t = new Transaction(_doc, "Criar Vista Preview"))
                {
                    t.Start();
                    _previewView = ObterOuCriarPreviewView();
                    if (_previewView != null)
                    {
                        // A locked 3D view is unlocked so its section box and isolation can be
                        // changed.
                        if (_previewView.IsLocked) _previewView.Unlock();
                        // desfaz o isolamento temporário anterior antes de reaplicar
                        try { _previewView.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate); }
                        catch { }
                        // Visibility settings and the detail level chosen in the combo box are
                        // applied before the section box and isolation.
                        AplicarVisibilidadeKit(_previewView, elementIds, DetalheEscolhido());

                        // `!= false` treats a checked box and a missing checkbox alike, so
                        // cropping is on by default.
                        var recortar = ChkSectionBox?.IsChecked != false;
                        if (elementIds.Count > 0)
                        {
                            // A null box, when no element gave a single point, turns the section
                            // box off instead of applying one.
                            var bbox = recortar ? CalcularBoundingBox(elementIds) : null;
                            if (bbox != null)
                            {
                                _previewView.SetSectionBox(bbox);
                                _previewView.IsSectionBoxActive = true;
                            }
                            else
                                _previewView.IsSectionBoxActive = false;
                            _previewView.IsolateElementsTemporary(elementIds);
                        }
                        else
                        {
                            _previewView.IsSectionBoxActive = false;
                        }
                    }
                    t.Commit();
                }

                if (_previewView != null)
                {
                    // The control is created only after the commit, on the view committed by the
                    // transaction above.
                    _previewControl = new PreviewControl(_doc, _previewView.Id);
                    PreviewContainer.Child = _previewControl;
                    TxtPreviewPlaceholder.Visibility = Visibility.Collapsed;
                    LblStatus.Text = elementIds.Count > 0
                        ? $"{nome}: {ResumoCategorias(elementIds)}"
                        : $"{nome}: nenhum elemento encontrado.";
                }
                else
                {
                    TxtPreviewPlaceholder.Text = "Erro ao criar visualização 3D do Revit.";
                }
            }
            catch (Exception ex)
            {
                // Preview errors go only to the placeholder and status text; unlike Erro, no
                // report file is written.
                TxtPreviewPlaceholder.Text = "Não foi possível carregar a vista 3D: " + ex.Message;
                LblStatus.Text = "Erro no visualizador: " + ex.Message;
            }
            finally
            {
                // Released in finally so that a failed load does not block later previews.
                _carregandoPreview = false;
            }
        }

        private void LimparPreviewControl()
        {
            if (_previewControl != null)
            {
                try
                {
                    // The control is detached from its container before being disposed; any error
                    // during disposal is ignored, and the field is cleared anyway.
                    PreviewContainer.Child = null;
                    _previewControl.Dispose();
                }
                catch { }
                _previewControl = null;
            }
            // The placeholder text is reset even when there was no control to dispose.
            TxtPreviewPlaceholder.Text = "Selecione uma peça para carregar a vista 3D isolada";
            TxtPreviewPlaceholder.Visibility = Visibility.Visible;
        }

        private List<ElementId> GetElementIdsForPeca(PecaModel peca)
        {
            // Same expansion as IdsDe for a piece; a null piece passes a null id to the
            // calculator.
            return IncluirSuperComponentes(_calculator.ElementIdsDaPecaCompleto(peca?.Id));
        }

        private List<ElementId> GetElementIdsForSubpeca(SubPecaModel sub)
        {
            return IncluirSuperComponentes(_calculator.ElementIdsDaSubpecaCompleto(sub?.Id));
        }

        /// <summary>
        /// Reaproveita a vista de preview existente; senão duplica uma vista 3D do modelo
        /// ou, em último caso, cria uma isométrica nova.
        /// </summary>
        private View3D? ObterOuCriarPreviewView()
        {
            // Reuse is by exact name, taking the first non-template 3D view with that name.
            var existente = new FilteredElementCollector(_doc)
                .OfClass(typeof(View3D))
                .Cast<View3D>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name == "Ralnetix_KitEle_3D_Preview");
            if (existente != null) return existente;

            var origem = _uiDoc.ActiveView as View3D;
            // The active view can be the source only if it is a non-template 3D view other than
            // the preview itself; otherwise the first other non-template 3D view in the document
            // is used.
            if (origem == null || origem.IsTemplate || origem.Name == "Ralnetix_KitEle_3D_Preview")
            {
                origem = new FilteredElementCollector(_doc)
                    .OfClass(typeof(View3D))
                    .Cast<View3D>()
                    .FirstOrDefault(v => !v.IsTemplate && v.Name != "Ralnetix_KitEle_3D_Preview");
            }

            View3D? vista = null;
            if (origem != null)
            {
                try
                {
                    // A plain duplicate copies the view without its detailing; if duplicating
                    // throws, the code falls back to a new isometric view.
                    var novoId = origem.Duplicate(ViewDuplicateOption.Duplicate);
                    vista = _doc.GetElement(novoId) as View3D;
                }
                catch
                {
                    vista = null;
                }
            }

            if (vista == null)
            {
                var tipo = new FilteredElementCollector(_doc)
                    .OfClass(typeof(ViewFamilyType))
                    .Cast<ViewFamilyType>()
                    .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
                // With no three-dimensional view type in the document, null is returned and
                // CarregarPreview shows its error text.
                if (tipo == null) return null;
                vista = View3D.CreateIsometric(_doc, tipo.Id);
                OrganizarVista(vista, false);
            }

            // Giving the view the fixed name lets the next call find and reuse it instead of
            // creating another; a rename failure is ignored.
            try { vista.Name = "Ralnetix_KitEle_3D_Preview"; }
            catch { }
            return vista;
        }

        /// <summary>
        /// Caixa envolvente dos elementos (bounding box, localização e geometria), com no mínimo
        /// 1,5 pé por eixo e folga de 8% da diagonal (mínimo 1 pé).
        /// </summary>
        private BoundingBoxXYZ? CalcularBoundingBox(List<ElementId> ids)
        {
            // Sentinel extremes, so the first point expands every axis; algum records that at
            // least one point was seen.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool algum = false;

            // Local function that updates the captured min/max variables; null points are skipped.
            void Expandir(XYZ? q)
            {
                if (q == null) return;
                if (q.X < minX) minX = q.X;
                if (q.X > maxX) maxX = q.X;
                if (q.Y < minY) minY = q.Y;
                if (q.Y > maxY) maxY = q.Y;
                if (q.Z < minZ) minZ = q.Z;
                if (q.Z > maxZ) maxZ = q.Z;
                algum = true;
            }

            foreach (var id in ids)
            {
                var el = _doc.GetElement(id);
                if (el == null) continue;

                // Passing null requests the model bounding box rather than one for a particular
                // view.
                var bb = el.get_BoundingBox(null);
                if (bb != null)
                {
                    Expandir(bb.Min);
                    Expandir(bb.Max);
                }

                // Curve endpoints or the insertion point are added even when a bounding box
                // exists.
                var loc = el.Location;
                if (loc is LocationCurve lc && lc.Curve != null)
                {
                    Expandir(lc.Curve.GetEndPoint(0));
                    Expandir(lc.Curve.GetEndPoint(1));
                }
                else if (loc is LocationPoint lp)
                {
                    Expandir(lp.Point);
                }

                // Geometry bounds and the family transform origin are used only as fallbacks for
                // elements without a bounding box.
                if (bb == null)
                {
                    try
                    {
                        var geoBox = el.get_Geometry(new Options())?.GetBoundingBox();
                        if (geoBox != null)
                        {
                            Expandir(geoBox.Min);
                            Expandir(geoBox.Max);
                        }
                    }
                    catch { }
                    if (el is FamilyInstance fi)
                    {
                        try { Expandir(fi.GetTransform().Origin); }
                        catch { }
                    }
                }
            }

            // No point from any element means there is no box to apply.
            if (!algum) return null;

            // Each axis is widened to at least 1.5 ft around its midpoint: a span from 9.8 to 10.2
            // becomes 9.25 to 10.75.
            if (maxX - minX < 1.5)
            {
                var meio = (maxX + minX) / 2.0;
                minX = meio - 0.75;
                maxX = meio + 0.75;
            }
            if (maxY - minY < 1.5)
            {
                var meio = (maxY + minY) / 2.0;
                minY = meio - 0.75;
                maxY = meio + 0.75;
            }
            if (maxZ - minZ < 1.5)
            {
                var meio = (maxZ + minZ) / 2.0;
                minZ = meio - 0.75;
                maxZ = meio + 0.75;
            }

            // Padding is 8% of the box diagonal, at least 1 ft: a 30×20×10 ft box has a diagonal
            // of about 37.4 ft, so 2.99 ft goes on every side; a 1.5 ft cube only reaches 0.21 ft
            // and gets 1 ft.
            var diagonal = Math.Sqrt((maxX - minX) * (maxX - minX) +
                                     (maxY - minY) * (maxY - minY) +
                                     (maxZ - minZ) * (maxZ - minZ));
            var folga = Math.Max(1.0, diagonal * 0.08);
            return new BoundingBoxXYZ
            {
                Min = new XYZ(minX - folga, minY - folga, minZ - folga),
                Max = new XYZ(maxX + folga, maxY + folga, maxZ + folga)
            };
        }

        /// <summary>Reexibe na vista os elementos que estiverem ocultos nela.</summary>
        private void ReexibirSeOcultos(View view, List<ElementId> ids)
        {
            if (ids == null || ids.Count == 0) return;
            var ocultos = new List<ElementId>();
            foreach (var id in ids)
            {
                try
                {
                    var el = _doc.GetElement(id);
                    // Only elements that are hidden in this view and can be hidden there are
                    // collected; lookup errors for single ids are skipped.
                    if (el != null && el.IsHidden(view) && el.CanBeHidden(view)) ocultos.Add(id);
                }
                catch { }
            }
            if (ocultos.Count > 0)
            {
                // All collected elements are unhidden in one call; a failure leaves them hidden
                // without raising.
                try { view.UnhideElements(ocultos); }
                catch { }
            }
        }

        /// <summary>Torna visíveis na vista todos os worksets de usuário.</summary>
        private void GarantirWorksetsVisiveis(View view)
        {
            try
            {
                // Non-workshared documents have no user worksets, so nothing is changed.
                if (!_doc.IsWorkshared) return;
                foreach (Workset ws in new FilteredWorksetCollector(_doc).OfKind(WorksetKind.UserWorkset))
                {
                    // Each workset is set on its own so that one failure does not stop the rest.
                    try { view.SetWorksetVisibility(ws.Id, WorksetVisibility.Visible); }
                    catch { }
                }
            }
            catch { }
        }

        private ViewDetailLevel DetalheEscolhido()
        {
            // Index 0 maps to Coarse and 2 to Fine; index 1, any other index, or a missing combo
            // box gives Medium.
            switch (CboDetalhe?.SelectedIndex)
            {
                case 0: return ViewDetailLevel.Coarse;
                case 2: return ViewDetailLevel.Fine;
                default: return ViewDetailLevel.Medium;
            }
        }
    }
}
