/*
 * Shows a window for linking riser ends to receiving boxes, with every input and result kept in
 * the shared EstadoLigacao object `_e` rather than in the window. The three numbered steps either
 * act on the Revit document directly, such as marking points, removing marks, writing a diagnostic
 * or generating pipes, or close the window with `Acao` set so the caller can run a model
 * selection. Text fields are copied into the state by LerCampos and copied back by AtualizarTudo,
 * so the state stays the single source of values. Every change ends with `_e.Recalcular()`
 * followed by a refresh of the table, the summary and the log.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using DalreTor.Services;
using Binding = System.Windows.Data.Binding;
using Color = System.Windows.Media.Color;

namespace DalreTor.Views
{
    /// <summary>Janela da ligação de prumadas: marca as pontas, escolhe a caixa,
    /// mostra as rotas calculadas e gera os tubos.</summary>
    public class LigacaoWindow : Window
    {
        /// <summary>
        /// Shared state that outlives this window: position, field values, box, computed rows and
        /// log all live here, so a reopened window shows the same session.
        /// </summary>
        private readonly EstadoLigacao _e;
        private TextBlock _lblMarcas;
        private TextBlock _lblCaixa;
        private TextBlock _lblResumo;
        private CheckBox _chkAprofundar;
        private TextBox _txtCota;
        private TextBox _txtRecob;
        private TextBox _txtAfast;
        private TextBox _txtLog;
        private DataGrid _grid;
        private Button _btnGerar;

        /// <summary>
        /// Read by the code that opened the window once it closes; it says which model selection to
        /// run next, or Nenhuma for a plain close.
        /// </summary>
        public AcaoJanela Acao { get; private set; }

        public LigacaoWindow(EstadoLigacao estado)
        {
            _e = estado;
            Title = "Ligação de Prumadas — Fabrikam";
            Width = 1060;
            Height = 760;
            MinWidth = 820;
            MinHeight = 560;
            Background = FUNDO;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12.5;
            // Restores the position saved by the Closing handler, so a window reopened after a
            // model selection appears where the user left it.
            if (estado.Esquerda.HasValue)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = estado.Esquerda.Value;
                Top = estado.Topo.Value;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
            // Content must be built before the two refresh calls below, because they write into
            // the controls that Montar creates.
            Content = Montar();
            // Saves position and field values on every close, whichever button or the title bar
            // caused it.
            Closing += (object s, CancelEventArgs a) =>
            {
                _e.Esquerda = Left;
                _e.Topo = Top;
                LerCampos();
            };
            AtualizarMarcas();
            AtualizarTudo();
        }

        private UIElement Montar()
        {
            var raiz = new System.Windows.Controls.Grid { Margin = new Thickness(18, 14, 18, 14) };
            // Rows 0–3 hold the header and the three steps at natural height.
            for (int i = 0; i < 5; i++)
                raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Row 4 holds the table, which takes all remaining height when the window is resized.
            raiz.RowDefinitions[4].Height = new GridLength(1, GridUnitType.Star);
            // Row 5 is the log at a fixed 110 units, and row 6 is the footer.
            raiz.RowDefinitions.Add(new RowDefinition { Height = new GridLength(110) });
            raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Cabeçalho
            var cabecalho = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            var logo = Logo();
            if (logo != null)
                cabecalho.Children.Add(new Image { Source = logo, Width = 40, Height = 40, Margin = new Thickness(0, 0, 12, 0) });
            var titulos = new StackPanel();
            titulos.Children.Add(new TextBlock { Text = "Ligação de Prumadas", FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = AZUL_ESC });
            titulos.Children.Add(new TextBlock { Text = "Liga o pé das prumadas do vínculo da torre às caixas da implantação.", Foreground = CINZA });
            cabecalho.Children.Add(titulos);
            System.Windows.Controls.Grid.SetRow(cabecalho, 0);
            raiz.Children.Add(cabecalho);

            // Etapa 1
            var etapa1 = Etapa("1", "Pontos de ligação (uma vez por arquivo)");
            var botoes1 = new WrapPanel();
            botoes1.Children.Add(Botao("Marcar pontos de ligação", (s, a) => MarcarPontos(), true));
            botoes1.Children.Add(Botao("Remover marcas", (s, a) => RemoverMarcas(), false));
            botoes1.Children.Add(Botao("Diagnóstico do modelo", (s, a) => Diagnostico(), false));
            etapa1.Children.Add(botoes1);
            _lblMarcas = new TextBlock { Foreground = CINZA, Margin = new Thickness(2, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
            etapa1.Children.Add(_lblMarcas);
            System.Windows.Controls.Grid.SetRow(etapa1, 1);
            raiz.Children.Add(etapa1);

            // Etapa 2
            var etapa2 = Etapa("2", "Caixa que recebe as prumadas");
            var botoes2 = new WrapPanel();
            // Writes the fields into the state and closes with SelectionarCaixa-style intent,
            // handing control back so the box can be picked in the model.
            botoes2.Children.Add(Botao("Selecionar caixa no modelo", (s, a) =>
            {
                LerCampos();
                Acao = AcaoJanela.SelecionarCaixa;
                Close();
            }, true));
            // The out argument assigns the field directly, so `_txtCota`, `_txtRecob` and
            // `_txtAfast` exist only after these calls run.
            botoes2.Children.Add(Campo("Terreno (m; vazio = topo da caixa)", out _txtCota, 70));
            botoes2.Children.Add(Campo("Recobrimento (cm)", out _txtRecob, 50));
            botoes2.Children.Add(Campo("Afastamento da fachada (cm)", out _txtAfast, 50));
            botoes2.Children.Add(Botao("Recalcular", (s, a) =>
            {
                LerCampos();
                _e.Recalcular();
                AtualizarTudo();
            }, false));
            etapa2.Children.Add(botoes2);
            _chkAprofundar = new CheckBox
            {
                Content = "Aprofundar a caixa quando o tubo chegar abaixo do fundo (só o necessário, arredondado a 5 cm)",
                IsChecked = _e.AprofundarCaixa,
                Margin = new Thickness(2, 4, 0, 0)
            };
            // Toggling the option recomputes the routes immediately, because deepening the box
            // changes the arrival levels shown in the table.
            _chkAprofundar.Click += (s, a) =>
            {
                LerCampos();
                _e.Recalcular();
                AtualizarTudo();
            };
            etapa2.Children.Add(_chkAprofundar);
            _lblCaixa = new TextBlock { Foreground = CINZA, Margin = new Thickness(2, 6, 0, 0), TextWrapping = TextWrapping.Wrap };
            etapa2.Children.Add(_lblCaixa);
            System.Windows.Controls.Grid.SetRow(etapa2, 2);
            raiz.Children.Add(etapa2);

            // Etapa 3
            var etapa3 = Etapa("3", "Pontas que vão para esta caixa");
            var botoes3 = new WrapPanel();
            botoes3.Children.Add(Botao("Selecionar pontas no modelo", (s, a) =>
            {
                LerCampos();
                // Refuses to pick ends before a box is chosen, and keeps the window open with a
                // message instead of closing.
                if (_e.Caixa == null)
                {
                    Avisar("Escolha a caixa primeiro (etapa 2).");
                    return;
                }
                Acao = AcaoJanela.SelecionarPontos;
                Close();
            }, true));
            etapa3.Children.Add(botoes3);
            etapa3.Children.Add(new TextBlock
            {
                Text = "Traçado automático, só com curvas de 45° em planta: cada tubo vai reto, com 1 joelho de 45° apontando para a caixa, com desvio 2×45° ou pela lateral (2×45°) — o que der menos curva e menos tubo —, sem cruzar os outros, e entra 3 cm além da parede de dentro da caixa. Quando dá, liga numa entrada da própria caixa (mesmo Ø). Na descida, os 2 joelhos de 45° da curva de baixo saem encaixados um no outro, com o \"Ligação em Conexão\" ligado nos dois (no PVC marrom, um joelho de 90° só).",
                Foreground = CINZA,
                Margin = new Thickness(2, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            System.Windows.Controls.Grid.SetRow(etapa3, 3);
            raiz.Children.Add(etapa3);

            // Tabela das pontas
            _grid = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                Margin = new Thickness(0, 6, 0, 8),
                RowHeight = 24,
                HorizontalGridLinesBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                Background = Brushes.White
            };
            // The only editable check column; PropertyChanged pushes the tick into the row at once
            // instead of waiting for the cell to lose focus.
            _grid.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = "Gerar",
                Binding = new Binding("Gerar") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
                Width = 48
            });
            Coluna("Ponta", "Ponto", 170, true);
            Coluna("Sistema", "Sistema", 60, true);
            Coluna("Ø (mm)", "Diametro", 55, true);
            // Slope and extra drop are the only editable text columns; Coluna makes them TwoWay,
            // while every other column is OneWay and read-only.
            Coluna("Caimento (%)", "Inclinacao", 85, false);
            Coluna("Descida extra (cm)", "DescidaExtra", 105, false);
            Coluna("Descida (cm)", "Descida", 80, true);
            Coluna("Comp. horiz. (m)", "Comprimento", 100, true);
            Coluna("Chega na cota (m)", "Chegada", 105, true);
            Coluna("Como chega", "Forma", 150, true);
            Coluna("Caixa", "CaixaId", 70, true);
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Situação",
                Binding = new Binding("Situacao"),
                IsReadOnly = true,
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
            // Recalculation is queued at Background priority so it runs after the edit has been
            // committed through the binding; running it inside the event would see the old value.
            _grid.CellEditEnding += (s, a) =>
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _e.Recalcular();
                    // Rebuilds the table from the recomputed rows, so derived columns such as
                    // Descida and Chegada reflect the edit.
                    AtualizarTabela();
                }), DispatcherPriority.Background);
            };
            System.Windows.Controls.Grid.SetRow(_grid, 4);
            raiz.Children.Add(_grid);

            // Log
            _txtLog = new TextBox
            {
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11.5,
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225))
            };
            System.Windows.Controls.Grid.SetRow(_txtLog, 5);
            raiz.Children.Add(_txtLog);

            // Rodapé
            var rodape = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = true };
            // Docked right and added first, so it ends up rightmost with Fechar to its left; the
            // summary TextBlock, added last, fills what remains because LastChildFill is true.
            _btnGerar = Botao("4 · Gerar ligação", (s, a) => Gerar(), true);
            _btnGerar.Padding = new Thickness(18, 7, 18, 7);
            _btnGerar.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(_btnGerar, Dock.Right);
            var btnFechar = Botao("Fechar", (s, a) =>
            {
                // Closing with Nenhuma tells the caller there is nothing further to do; the
                // Closing handler still saves the fields.
                Acao = AcaoJanela.Nenhuma;
                Close();
            }, false);
            btnFechar.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(btnFechar, Dock.Right);
            rodape.Children.Add(_btnGerar);
            rodape.Children.Add(btnFechar);
            _lblResumo = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = AZUL_ESC,
                Margin = new Thickness(0, 0, 12, 0)
            };
            rodape.Children.Add(_lblResumo);
            System.Windows.Controls.Grid.SetRow(rodape, 6);
            raiz.Children.Add(rodape);

            return raiz;
        }

        /// <summary>
        /// Adds a bound text column: read-only columns bind OneWay and editable ones TwoWay, so
        /// only editable cells write back to the row objects.
        /// </summary>
        private void Coluna(string titulo, string prop, double largura, bool soLeitura)
        {
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = titulo,
                Width = largura,
                IsReadOnly = soLeitura,
                Binding = new Binding(prop) { Mode = soLeitura ? BindingMode.OneWay : BindingMode.TwoWay }
            });
        }

        /// <summary>
        /// Builds a step panel headed by a round numbered badge; the caller appends its own
        /// controls to the returned panel.
        /// </summary>
        private StackPanel Etapa(string n, string titulo)
        {
            var painel = new StackPanel { Margin = new Thickness(0, 4, 0, 8) };
            var linha = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            linha.Children.Add(new Border
            {
                Background = AZUL,
                CornerRadius = new CornerRadius(10),
                Width = 20,
                Height = 20,
                Margin = new Thickness(0, 0, 8, 0),
                Child = new TextBlock
                {
                    Text = n,
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            });
            linha.Children.Add(new TextBlock { Text = titulo, FontWeight = FontWeights.SemiBold, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center });
            painel.Children.Add(linha);
            return painel;
        }

        /// <summary>
        /// Primary buttons get a filled blue style, and secondary ones a white background with a
        /// grey border.
        /// </summary>
        private static Button Botao(string texto, RoutedEventHandler clique, bool principal)
        {
            var botao = new Button
            {
                Content = texto,
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(0, 0, 8, 4),
                Cursor = Cursors.Hand
            };
            botao.Background = principal ? AZUL : Brushes.White;
            botao.Foreground = principal ? Brushes.White : AZUL_ESC;
            botao.BorderBrush = principal ? AZUL : new SolidColorBrush(Color.FromRgb(203, 213, 225));
            botao.Click += clique;
            return botao;
        }

        /// <summary>
        /// Returns a label-plus-TextBox pair and hands the TextBox out so the caller can keep it in
        /// a field.
        /// </summary>
        private static StackPanel Campo(string rotulo, out TextBox caixa, double largura)
        {
            var painel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(6, 0, 10, 4),
                VerticalAlignment = VerticalAlignment.Center
            };
            painel.Children.Add(new TextBlock { Text = rotulo, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            caixa = new TextBox { Width = largura, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(3, 2, 3, 2) };
            painel.Children.Add(caixa);
            return painel;
        }

        /// <summary>
        /// Loads the header logo from an embedded resource and returns null on any failure, in
        /// which case the header is shown without an image.
        /// </summary>
        private static BitmapImage Logo()
        {
            try
            {
                using (Stream stream = typeof(LigacaoWindow).Assembly.GetManifestResourceStream("LigacaoPrumadas.logo.png"))
                {
                    if (stream == null) return null;
                    var imagem = new BitmapImage();
                    imagem.BeginInit();
                    imagem.StreamSource = stream;
                    // OnLoad decodes the whole image before the using block disposes the stream;
                    // without it the bitmap would read from a closed stream.
                    imagem.CacheOption = BitmapCacheOption.OnLoad;
                    // Decodes at 80 pixels wide, twice the 40-unit display size.
                    imagem.DecodePixelWidth = 80;
                    imagem.EndInit();
                    // Freezing makes the bitmap immutable and usable from any thread.
                    imagem.Freeze();
                    return imagem;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies the text fields and checkbox into the state, but only accepts values that
        /// LinhaVM.Num parses; anything else leaves the previous state value untouched.
        /// </summary>
        private void LerCampos()
        {
            // Returns early if the controls have not been built yet.
            if (_txtCota == null) return;
            if (string.IsNullOrWhiteSpace(_txtCota.Text))
            {
                // A blank terrain field is stored as NaN, which the field label ties to using the
                // box top.
                _e.CotaTerrenoM = double.NaN;
            }
            else if (LinhaVM.Num(_txtCota.Text, out double cota))
            {
                _e.CotaTerrenoM = cota;
            }
            // Negative cover or offset values are ignored. For example, typing "-5" keeps the old
            // value, and the next AtualizarTudo puts that old value back in the box.
            if (LinhaVM.Num(_txtRecob.Text, out double recob) && recob >= 0)
                _e.RecobrimentoCm = recob;
            if (LinhaVM.Num(_txtAfast.Text, out double afast) && afast >= 0)
                _e.AfastamentoCm = afast;
            if (_chkAprofundar != null)
                _e.AprofundarCaixa = _chkAprofundar.IsChecked.GetValueOrDefault();
        }

        /// <summary>
        /// Summarises the marks stored in the document: the total, how many are already linked, and
        /// a count per tower ordered by tower key, e.g. "3 ponta(s) marcada(s), 1 já ligada(s)
        /// (verde) · T1: 2 · T2: 1".
        /// </summary>
        private void AtualizarMarcas()
        {
            List<PontoLigacao> marcas = Marcas.Ler(_e.Doc);
            int ligados = marcas.Count(m => m.JaLigado);
            _lblMarcas.Text = marcas.Count == 0
                ? "Nenhuma ponta marcada ainda. Clique em \"Marcar pontos de ligação\": o plugin lê as prumadas dos vínculos e marca cada ponta com uma linha rosa."
                : string.Format("{0} ponta(s) marcada(s), {1} já ligada(s) (verde) · ", marcas.Count, ligados)
                  + string.Join(" · ", marcas.GroupBy(m => m.Torre)
                                             .OrderBy(g => g.Key)
                                             .Select(g => string.Format("{0}: {1}", g.Key, g.Count())));
        }

        /// <summary>
        /// Pushes the state back into every control; because the fields are rewritten from the
        /// state, rejected input disappears here.
        /// </summary>
        private void AtualizarTudo()
        {
            var ptBr = CultureInfo.GetCultureInfo("pt-BR");
            // NaN is shown as an empty field, the inverse of the rule in LerCampos, so a blank
            // field survives a round trip.
            _txtCota.Text = double.IsNaN(_e.CotaTerrenoM) ? "" : _e.CotaTerrenoM.ToString("0.00", ptBr);
            _txtRecob.Text = _e.RecobrimentoCm.ToString("0", ptBr);
            _txtAfast.Text = _e.AfastamentoCm.ToString("0", ptBr);
            if (_e.Pegada == null)
            {
                _lblCaixa.Text = "Nenhuma caixa escolhida.";
            }
            else
            {
                Pegada p = _e.Pegada;
                // Document lengths are multiplied by 0.3048 to convert feet to metres, and the
                // half sizes Hx/Hy are doubled. For example, Hx = 1.5 shows 2 × 1.5 × 0.3048 =
                // 0.91 m.
                _lblCaixa.Text = string.Format("{0} (id {1}) · planta {2:0.00} × {3:0.00} m · ",
                                     p.Nome, p.Fi.Id.Value, 2 * p.Hx * 0.3048, 2 * p.Hy * 0.3048)
                                 + string.Format("topo {0:0.00} · fundo {1:0.00} m. O terreno começa igual ao topo da caixa; ajuste se precisar.",
                                     p.ZTopo * 0.3048, p.ZFundo * 0.3048);
            }
            AtualizarTabela();
            _txtLog.Text = _e.Log;
            _txtLog.ScrollToEnd();
        }

        /// <summary>
        /// Wraps each computed row in a new LinhaVM on every call, so the grid is rebuilt rather
        /// than updated in place.
        /// </summary>
        private void AtualizarTabela()
        {
            _grid.ItemsSource = _e.Linhas.Select(l => new LinhaVM(l)).ToList();
            // Only rows that are both valid (Ok) and ticked count. With 2 such rows the button
            // reads "4 · Gerar ligação (2)"; with none it is disabled.
            int marcadas = _e.Linhas.Count(l => l.Ok && l.Gerar);
            _btnGerar.Content = marcadas > 0 ? string.Format("4 · Gerar ligação ({0})", marcadas) : "4 · Gerar ligação";
            _btnGerar.IsEnabled = marcadas > 0;
            _lblResumo.Text = _e.Resumo();
        }

        /// <summary>
        /// Appends a line stamped with hours and minutes to the state's log, adding a newline
        /// separator only when the log already has text.
        /// </summary>
        private void Registrar(string texto)
        {
            // TrimEnd drops the trailing "\n" that callers put after their headline, so a report
            // never leaves a blank line at the end.
            _e.Log = _e.Log + (_e.Log.Length > 0 ? Environment.NewLine : "")
                     + string.Format("[{0:HH:mm}] ", DateTime.Now) + texto.TrimEnd();
            _txtLog.Text = _e.Log;
            _txtLog.ScrollToEnd();
        }

        private void Avisar(string texto)
        {
            MessageBox.Show(this, texto, "Ligação de Prumadas", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Reads connection points from the linked models and records them as marks in the
        /// document; errors are logged in the window rather than thrown.
        /// </summary>
        private void MarcarPontos()
        {
            try
            {
                List<PontoLigacao> pontos = LeitorPrumadas.Coletar(_e.Doc, out string relatorio);
                // With no points found, only the collector's report is logged and no transaction
                // is opened.
                if (pontos.Count == 0)
                {
                    Registrar("Nenhum ponto de ligação nos vínculos carregados. " + relatorio);
                    return;
                }
                int criadas, existentes;
                // Marks are written inside a transaction because changes to the Revit model
                // require one.
                using (var t = new Transaction(_e.Doc, "Marcar pontos de ligação"))
                {
                    t.Start();
                    criadas = Marcas.Criar(_e.Doc, pontos, out existentes);
                    t.Commit();
                }
                Registrar(string.Format("Pontos de ligação: {0} achados — {1} marcados agora, {2} já estavam marcados.\n",
                              pontos.Count, criadas, existentes) + relatorio);
                AtualizarMarcas();
            }
            catch (Exception ex)
            {
                Registrar("Erro ao marcar: " + ex.Message);
            }
        }

        private void RemoverMarcas()
        {
            // Asks first because the removal affects the whole file; any answer other than Yes
            // leaves everything unchanged.
            if (MessageBox.Show(this, "Apagar todas as marcas de ponto de ligação deste arquivo? Os tubos já gerados ficam.",
                    "Ligação de Prumadas", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            try
            {
                int removidas;
                using (var t = new Transaction(_e.Doc, "Remover marcas de ponto de ligação"))
                {
                    t.Start();
                    removidas = Marcas.Remover(_e.Doc);
                    t.Commit();
                }
                // Clears the computed rows so the table no longer lists routes for the removed
                // points.
                _e.Linhas.Clear();
                Registrar(string.Format("{0} marca(s) removida(s).", removidas));
                AtualizarMarcas();
                AtualizarTabela();
            }
            catch (Exception ex)
            {
                Registrar("Erro ao remover: " + ex.Message);
            }
        }

        /// <summary>
        /// Re-reads the fields and recomputes before generating, so the pipes use exactly what the
        /// table shows at the moment of the click.
        /// </summary>
        private void Gerar()
        {
            LerCampos();
            _e.Recalcular();
            AtualizarTabela();
            int marcadas = _e.Linhas.Count(l => l.Ok && l.Gerar);
            // Returns silently when nothing is valid and ticked.
            if (marcadas == 0) return;
            try
            {
                // Gerador returns a text report and, through the out list, the rows it actually
                // generated; that count can be lower than `marcadas`.
                string relatorio = Gerador.Gerar(_e.Doc, _e.Linhas, out List<LinhaRota> geradas);
                Registrar(string.Format("{0} de {1} ponta(s) ligada(s).\n", geradas.Count, marcadas) + relatorio);
                try
                {
                    // Also writes the report as UTF-8 with a byte-order mark into the diagnostics
                    // folder; a write error is swallowed and does not affect the result already
                    // logged.
                    File.WriteAllText(
                        Path.Combine(LigacaoPrumadasCommand.PastaDiagnostico(), "CyneTro_Geracao.txt"),
                        string.Format("FABRIKAM — LIGAÇÃO DE PRUMADAS — GERAÇÃO ({0:yyyy-MM-dd HH:mm:ss}) · arquivo '{1}'\r\n", DateTime.Now, _e.Doc?.Title)
                        + string.Format("{0} de {1} ponta(s) ligada(s).\r\n", geradas.Count, marcadas) + relatorio,
                        new UTF8Encoding(true));
                }
                catch
                {
                }

                // Generated rows are flagged as linked and unticked, so a second click does not
                // build the same pipes again.
                foreach (LinhaRota l in geradas)
                {
                    l.Ponto.JaLigado = true;
                    l.Gerar = false;
                }

                // As caixas podem ter mudado (aprofundadas); relê cada uma uma vez só.
                var relidas = new Dictionary<long, Pegada>();
                // Each distinct box is read only once thanks to the dictionary keyed by Chave. For
                // example, 5 rows feeding 2 boxes cause 2 reads, and all rows of a box share the
                // new object.
                foreach (LinhaRota l in _e.Linhas.Where(x => x.Caixa != null))
                {
                    if (!relidas.TryGetValue(l.Caixa.Chave, out Pegada nova))
                    {
                        try
                        {
                            // If reading the box fails, the old footprint is kept so the row still
                            // has a box.
                            nova = Pegada.De(l.Caixa.Fi);
                        }
                        catch
                        {
                            nova = l.Caixa;
                        }
                        relidas[l.Caixa.Chave] = nova;
                    }
                    l.Caixa = nova;
                }
                // The box chosen in step 2 is replaced too, provided one of the rows used it;
                // otherwise it stays as it was.
                if (_e.Pegada != null && relidas.TryGetValue(_e.Pegada.Chave, out Pegada atual))
                    _e.Pegada = atual;

                // Recomputes after the refresh because deepened boxes change the bottom level that
                // the routes compare against.
                _e.Recalcular();
                AtualizarMarcas();
                AtualizarTabela();
            }
            catch (Exception ex)
            {
                Registrar("Erro ao gerar: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes a text report about the model to the diagnostics folder and logs its path; the
        /// summary returned through the out parameter is discarded.
        /// </summary>
        private void Diagnostico()
        {
            try
            {
                string caminho = Path.Combine(LigacaoPrumadasCommand.PastaDiagnostico(), "CyneTro_Diagnostico.txt");
                File.WriteAllText(caminho, PrumadasDiagnostico.Gerar(_e.Doc, out PrumadasDiagnostico.Resumo _), new UTF8Encoding(true));
                Registrar("Diagnóstico salvo em " + caminho);
            }
            catch (Exception ex)
            {
                Registrar("Erro no diagnóstico: " + ex.Message);
            }
        }

        /// <summary>
        /// Shared brushes used by the window, the step badges and the buttons.
        /// </summary>
        private static readonly SolidColorBrush AZUL = new SolidColorBrush(Color.FromRgb(37, 99, 235));
        private static readonly SolidColorBrush AZUL_ESC = new SolidColorBrush(Color.FromRgb(30, 58, 138));
        private static readonly SolidColorBrush CINZA = new SolidColorBrush(Color.FromRgb(100, 116, 139));
        private static readonly SolidColorBrush FUNDO = new SolidColorBrush(Color.FromRgb(248, 250, 252));
    }
}
