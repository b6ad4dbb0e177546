/*
 * Runs a WPF window inside Revit that reads a load-forecast spreadsheet into panel records, lists
 * them in a grid for the user to check and edit, and hands the marked ones to Unifilar to create
 * or refresh drafting views. The constructor builds the controls, restores the last spreadsheet
 * path and DPS breaker rating from a per-user ini file, then loads that spreadsheet if it still
 * exists. Carregar replaces the shared _quadros, _dps and _planilha together, and AtualizarTabela
 * then rebuilds the grid rows from _quadros. Gerar and Diagnostico both read the typed DPS fields
 * first, then write their results to the log box and to a text file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalreTor.Services;
using Grid = System.Windows.Controls.Grid;
using Color = System.Windows.Media.Color;
using TextBox = System.Windows.Controls.TextBox;

namespace DalreTor.Views
{
    public class UnifilarWindow : Window
    {
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        /// <summary>
        /// Panels from the last successful read; stays empty until a spreadsheet loads, which makes
        /// the footer prompt for one.
        /// </summary>
        private List<Quadro> _quadros = new List<Quadro>();
        /// <summary>
        /// Surge-protector settings: comes from the spreadsheet on each load, except the breaker
        /// rating, which is kept from the fields or the ini file.
        /// </summary>
        private ParametrosDps _dps = new ParametrosDps();
        /// <summary>
        /// Empty string means no spreadsheet chosen yet; callers test Length &gt; 0 rather than
        /// null.
        /// </summary>
        private string _planilha = "";

        private TextBox _txtPlanilha, _txtImax, _txtDisjDps, _txtLog;
        private TextBlock _lblPlanilha, _lblResumo;
        private DataGrid _grid;
        private Button _btnGerar;

        public UnifilarWindow(UIDocument uidoc)
        {
            _uidoc = uidoc;
            _doc = uidoc.Document;
            Title = "Diagrama Unifilar — Norvel";
            Width = 1180; Height = 760; MinWidth = 900; MinHeight = 560;
            Background = FUNDO;
            FontFamily = new FontFamily("Segoe UI"); FontSize = 12.5;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            // Montar must run before LerConfig, because LerConfig writes into _txtPlanilha and the
            // DPS text boxes that Montar creates.
            Content = Montar();
            LerConfig();

            // On close, typed DPS values are taken in first so the saved breaker rating matches
            // what the user last entered.
            Closing += (s, a) => { LerCampos(); GravarConfig(); };

            // A saved path whose file has since been moved or deleted is skipped, and an empty
            // table with the prompt text is shown instead.
            if (_planilha.Length > 0 && File.Exists(_planilha)) Carregar(_planilha);
            else AtualizarTabela();
        }

        // ---------- interface ----------

        private UIElement Montar()
        {
            // Six rows: header, step 1, step 2, the panel grid, the log and the footer.
            var principal = new Grid { Margin = new Thickness(18, 14, 18, 14) };
            for (int n = 0; n < 4; n++) principal.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Only the grid row stretches, so resizing the window grows or shrinks the table while
            // the other rows keep their size.
            principal.RowDefinitions[3].Height = new GridLength(1, GridUnitType.Star);
            // The log gets a fixed 120-pixel height and scrolls inside it.
            principal.RowDefinitions.Add(new RowDefinition { Height = new GridLength(120) });
            principal.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // cabeçalho
            var cabec = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            var logo = Logo();
            // When the embedded image is missing, the header shows only the title texts.
            if (logo != null)
                cabec.Children.Add(new System.Windows.Controls.Image
                {
                    Source = logo, Width = 40, Height = 40, Margin = new Thickness(0, 0, 12, 0)
                });
            var textos = new StackPanel();
            textos.Children.Add(new TextBlock { Text = "Diagrama Unifilar", FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = AZUL_ESC });
            textos.Children.Add(new TextBlock { Text = "Monta o unifilar de cada quadro a partir da planilha de previsão de cargas, com as famílias da template.", Foreground = CINZA });
            cabec.Children.Add(textos);
            Grid.SetRow(cabec, 0);
            principal.Children.Add(cabec);

            // --- passo 1: planilha ---
            var passo1 = Etapa("1", "Planilha de previsão de cargas (.xlsx)");
            var linha1 = new DockPanel { LastChildFill = true };
            var btnEscolher = Botao("Escolher planilha...", (s, a) => Escolher(), true);
            var btnRecarregar = Botao("Recarregar", (s, a) => { if (_planilha.Length > 0) Carregar(_planilha); }, false);
            // Right-docked children are placed from the outside in, in the order they are added:
            // Recarregar ends up rightmost, Escolher to its left, and the path box fills what
            // remains.
            DockPanel.SetDock(btnEscolher, Dock.Right); DockPanel.SetDock(btnRecarregar, Dock.Right);
            btnEscolher.Margin = new Thickness(8, 0, 0, 4); btnRecarregar.Margin = new Thickness(8, 0, 0, 4);
            linha1.Children.Add(btnRecarregar); linha1.Children.Add(btnEscolher);
            _txtPlanilha = new TextBox { IsReadOnly = true, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 3, 4, 3), Margin = new Thickness(0, 0, 0, 4), Background = Brushes.White };
            linha1.Children.Add(_txtPlanilha);
            passo1.Children.Add(linha1);
            _lblPlanilha = new TextBlock { Foreground = CINZA, Margin = new Thickness(2, 4, 0, 0), TextWrapping = TextWrapping.Wrap };
            passo1.Children.Add(_lblPlanilha);
            Grid.SetRow(passo1, 1);
            principal.Children.Add(passo1);

            // --- passo 2: quadros ---
            var passo2 = Etapa("2", "Quadros — confira e marque o que vai em cada um");
            var parametros = new WrapPanel();
            parametros.Children.Add(Campo("DPS: corrente máxima de descarga Imax (kA)", out _txtImax, 50));
            parametros.Children.Add(Campo("Disjuntor do DPS (A)", out _txtDisjDps, 50));
            passo2.Children.Add(parametros);
            passo2.Children.Add(new TextBlock
            {
                Text = "Uma vista de desenho por quadro (\"DIAGRAMA UNIFILAR - <nome>\"); gerar de novo atualiza a vista. " +
                       "Reservas: 25% dos circuitos, no mínimo 3 (edite na tabela). O Uc do DPS sai por quadro, da série da aba " +
                       "DPS (≥ fator × tensão fase-neutro).",
                Foreground = CINZA, Margin = new Thickness(2, 2, 0, 0), TextWrapping = TextWrapping.Wrap
            });
            Grid.SetRow(passo2, 2);
            principal.Children.Add(passo2);

            // --- tabela ---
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
            // Column order sets the on-screen order; each property name must match a property on
            // QuadroVM for the binding to show a value.
            Marcar("Gerar", "Gerar", 48);
            Coluna("Aba da planilha", "Aba", 200, true);
            Coluna("Nome do Painel", "Nome", 230, false);
            Coluna("Vem de", "VemDe", 200, false);
            Coluna("Fases", "Fases", 75, true);
            Coluna("Potência (VA)", "Potencia", 90, true);
            Coluna("Disj. geral", "Geral", 75, true);
            Coluna("Circuitos", "Circuitos", 65, true);
            Coluna("Reservas", "Reservas", 65, false);
            Marcar("DPS", "Dps", 42);
            Marcar("Disj. DPS", "DisjDps", 66);
            Coluna("Barramento", "Barramento", 170, false);
            Coluna("Vista", "Vista", 75, true);
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Situação",
                Binding = new System.Windows.Data.Binding("Situacao"),
                IsReadOnly = true,
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
            // CellEditEnding fires before the edited value reaches the bound object, so the button
            // refresh is queued at Background priority to run after the commit.
            _grid.CellEditEnding += (s, a) =>
                Dispatcher.BeginInvoke(new Action(AtualizarBotao), System.Windows.Threading.DispatcherPriority.Background);
            Grid.SetRow(_grid, 3);
            principal.Children.Add(_grid);

            // --- histórico ---
            _txtLog = new TextBox
            {
                IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new FontFamily("Consolas"), FontSize = 11.5,
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225))
            };
            Grid.SetRow(_txtLog, 4);
            principal.Children.Add(_txtLog);

            // --- rodapé ---
            var rodape = new DockPanel { Margin = new Thickness(0, 10, 0, 0), LastChildFill = true };
            _btnGerar = Botao("Gerar diagramas", (s, a) => Gerar(), true);
            _btnGerar.Padding = new Thickness(18, 7, 18, 7);
            // As in step 1, the first right-docked button sits at the far right: Gerar, then
            // Fechar, then Diagnóstico, with the summary text filling the rest.
            DockPanel.SetDock(_btnGerar, Dock.Right);
            var btnFechar = Botao("Fechar", (s, a) => Close(), false);
            DockPanel.SetDock(btnFechar, Dock.Right);
            var btnDiagnostico = Botao("Diagnóstico", (s, a) => Diagnostico(), false);
            DockPanel.SetDock(btnDiagnostico, Dock.Right);
            foreach (var b in new[] { _btnGerar, btnFechar, btnDiagnostico })
            {
                b.VerticalAlignment = VerticalAlignment.Center;
            }
            rodape.Children.Add(_btnGerar);
            rodape.Children.Add(btnFechar);
            rodape.Children.Add(btnDiagnostico);
            _lblResumo = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, Foreground = AZUL_ESC, Margin = new Thickness(0, 0, 12, 0) };
            rodape.Children.Add(_lblResumo);
            Grid.SetRow(rodape, 5);
            principal.Children.Add(rodape);

            return principal;
        }

        /// <summary>
        /// Read-only columns bind OneWay, so they also work with properties that have no setter;
        /// editable columns bind TwoWay so edits flow back into the row object.
        /// </summary>
        private void Coluna(string titulo, string prop, double largura, bool soLeitura)
        {
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = titulo,
                Width = largura,
                IsReadOnly = soLeitura,
                Binding = new System.Windows.Data.Binding(prop) { Mode = soLeitura ? System.Windows.Data.BindingMode.OneWay : System.Windows.Data.BindingMode.TwoWay }
            });
        }

        /// <summary>
        /// The PropertyChanged trigger writes a checkbox change to the row object on the click
        /// itself, without waiting for the row to be committed.
        /// </summary>
        private void Marcar(string titulo, string prop, double largura)
        {
            _grid.Columns.Add(new DataGridCheckBoxColumn
            {
                Header = titulo,
                Width = largura,
                Binding = new System.Windows.Data.Binding(prop)
                {
                    Mode = System.Windows.Data.BindingMode.TwoWay,
                    UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
                }
            });
        }

        /// <summary>
        /// Returns the step panel with only its numbered header, so callers append their own
        /// controls below it.
        /// </summary>
        private StackPanel Etapa(string n, string titulo)
        {
            var painel = new StackPanel { Margin = new Thickness(0, 4, 0, 8) };
            var cab = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            cab.Children.Add(new Border
            {
                Background = AZUL, CornerRadius = new CornerRadius(10), Width = 20, Height = 20, Margin = new Thickness(0, 0, 8, 0),
                Child = new TextBlock { Text = n, Foreground = Brushes.White, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            });
            cab.Children.Add(new TextBlock { Text = titulo, FontWeight = FontWeights.SemiBold, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center });
            painel.Children.Add(cab);
            return painel;
        }

        /// <summary>
        /// The principal flag swaps between a filled blue button and a white outlined one.
        /// </summary>
        private static Button Botao(string texto, System.Windows.RoutedEventHandler clique, bool principal)
        {
            var b = new Button
            {
                Content = texto, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 4),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            b.Background = principal ? AZUL : Brushes.White;
            b.Foreground = principal ? Brushes.White : AZUL_ESC;
            b.BorderBrush = principal ? AZUL : new SolidColorBrush(Color.FromRgb(203, 213, 225));
            b.Click += clique;
            return b;
        }

        /// <summary>
        /// The created box is handed back through out so the caller can keep it in a field while
        /// the returned panel goes into the layout.
        /// </summary>
        private static StackPanel Campo(string rotulo, out TextBox caixa, double largura)
        {
            var painel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 0, 16, 4), VerticalAlignment = VerticalAlignment.Center };
            painel.Children.Add(new TextBlock { Text = rotulo, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            caixa = new TextBox { Width = largura, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(3, 2, 3, 2) };
            painel.Children.Add(caixa);
            return painel;
        }

        /// <summary>
        /// Returns null when the resource is missing or decoding throws, and the header then simply
        /// has no image.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapImage Logo()
        {
            try
            {
                var asm = typeof(UnifilarWindow).Assembly;
                using (var fluxo = asm.GetManifestResourceStream("DiagramaUnifilar.logo.png"))
                {
                    if (fluxo == null) return null;
                    var png = new System.Windows.Media.Imaging.BitmapImage();
                    png.BeginInit();
                    png.StreamSource = fluxo;
                    // OnLoad decodes the whole image during EndInit, so the bitmap stays usable
                    // after the using block disposes the stream.
                    png.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    // Decoding at 80 pixels wide gives twice the 40-pixel display width.
                    png.DecodePixelWidth = 80;
                    png.EndInit();
                    // Freezing makes the bitmap read-only, so it can be shared across threads.
                    png.Freeze();
                    return png;
                }
            }
            catch { return null; }
        }

        // ---------- configuração ----------

        private static string ArquivoConfig
        {
            // Lives in a subfolder of the user's roaming application-data folder, so each Windows
            // user keeps their own settings.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelvoNix", "unifilar.ini"); }
        }

        /// <summary>
        /// Parses key=value lines: lines with no '=' or starting with it are skipped, unknown keys
        /// are ignored, and a repeated key keeps its last value. A missing or unreadable file
        /// leaves the defaults in place.
        /// </summary>
        private void LerConfig()
        {
            try
            {
                if (File.Exists(ArquivoConfig))
                {
                    foreach (var linha in File.ReadAllLines(ArquivoConfig))
                    {
                        int igual = linha.IndexOf('=');
                        if (igual <= 0) continue;
                        string chave = linha.Substring(0, igual).Trim();
                        string valor = linha.Substring(igual + 1).Trim();
                        if (chave == "Planilha") _planilha = valor;
                        else if (chave == "DisjuntorDpsA" && Num(valor, out double disj) && disj > 0) _dps.DisjuntorA = disj;
                    }
                }
            }
            catch { }
            // Runs even when reading fails, so the fields always show the current values.
            _txtPlanilha.Text = _planilha;
            MostrarDps();
        }

        /// <summary>
        /// Writes with the invariant culture, so 2.5 is saved as "2.5", which Num reads back.
        /// Failures are silently ignored, and the previous file then stays as it was.
        /// </summary>
        private void GravarConfig()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ArquivoConfig));
                File.WriteAllLines(ArquivoConfig, new[]
                {
                    "Planilha=" + _planilha,
                    "DisjuntorDpsA=" + _dps.DisjuntorA.ToString(CultureInfo.InvariantCulture)
                });
            }
            catch { }
        }

        /// <summary>
        /// Shows values in Brazilian format: 2.5 displays as "2,5" and 50.0 as "50". Num turns the
        /// comma back into a dot, so the text round-trips.
        /// </summary>
        private void MostrarDps()
        {
            _txtImax.Text = _dps.ImaxKA.ToString("0.##", PT);
            _txtDisjDps.Text = _dps.DisjuntorA.ToString("0.##", PT);
        }

        /// <summary>
        /// Only positive numbers replace the current settings; blank or invalid text leaves the
        /// previous value in place.
        /// </summary>
        private void LerCampos()
        {
            if (Num(_txtImax.Text, out double i) && i > 0) _dps.ImaxKA = i;
            if (Num(_txtDisjDps.Text, out double d) && d > 0) _dps.DisjuntorA = d;
        }

        private static bool Num(string s, out double v)
        {
            // Commas are turned into dots before invariant parsing, so "2,5" and "2.5" both give
            // 2.5, while "1.000,5" becomes "1.000.5" and is rejected.
            return double.TryParse((s ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        // ---------- ações ----------

        private void Escolher()
        {
            var ofd = new OpenFileDialog
            {
                Title = "Planilha de previsão de cargas",
                Filter = "Planilha do Excel (*.xlsx)|*.xlsx",
                CheckFileExists = true
            };
            // Opens in the folder of the last spreadsheet; a malformed saved path just leaves the
            // dialog's default folder.
            try { if (_planilha.Length > 0) ofd.InitialDirectory = Path.GetDirectoryName(_planilha); } catch { }
            // ShowDialog returns a nullable bool, and only an explicit true, meaning a file was
            // picked, triggers a load.
            if (ofd.ShowDialog(this) == true) Carregar(ofd.FileName);
        }

        private void Carregar(string caminho)
        {
            try
            {
                // o disjuntor do DPS é da instalação, não da planilha: vale o que está nos campos
                double disjDps = _dps.DisjuntorA;
                string nota;
                // If Ler throws, these assignments never happen, so _quadros, _dps, _planilha and
                // the text box keep the previous spreadsheet's values.
                ParametrosDps dps;
                var quadros = QuadroCargas.Ler(caminho, out dps, out nota);
                // Puts the remembered breaker rating back onto the freshly read settings, which
                // otherwise replace every DPS value.
                dps.DisjuntorA = disjDps;
                _quadros = quadros;
                _dps = dps;
                _planilha = caminho;
                _txtPlanilha.Text = caminho;
                MostrarDps();
                // Besides the counts, each line of the reader's note that contains the warning
                // sign is appended on its own line.
                _lblPlanilha.Text = _quadros.Count + " quadro(s) · "
                    + _quadros.Sum(q => q.Circuitos.Count) + " circuito(s) com carga. "
                    + "Abas escondidas e abas sem a linha TOTAL ficam de fora."
                    + string.Concat(nota.Split('\n').Where(x => x.Contains("⚠")).Select(x => Environment.NewLine + x.Trim()));
                // Any warning in the note turns the label red; otherwise it uses the usual grey.
                _lblPlanilha.Foreground = nota.Contains("⚠") ? new SolidColorBrush(Color.FromRgb(185, 28, 28)) : CINZA;
                Registrar("Planilha lida: " + Path.GetFileName(caminho) + " — " + nota);
                // Saving right away keeps the new path in the ini file even if Revit closes
                // without this window's Closing handler running.
                GravarConfig();
            }
            catch (IOException e1)
            {
                Registrar("Não consegui abrir a planilha: " + e1.Message);
            }
            catch (Exception e2)
            {
                Registrar("Erro ao ler a planilha: " + e2.Message);
            }
            // Runs after success and after failure alike, so the grid always reflects whatever
            // _quadros now holds.
            AtualizarTabela();
        }

        private void AtualizarTabela()
        {
            // situação = o que já existe no arquivo, pelo nome da vista
            var nomesVistas = new HashSet<string>(
                new FilteredElementCollector(_doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
                    .Where(v => !v.IsTemplate).Select(v => v.Name));

            // Each call builds new row objects, so row state exists only until the next refresh. A
            // view name must match exactly, case included, for the row to say "atualiza".
            _grid.ItemsSource = _quadros.Select(q => new QuadroVM(q)
            {
                EstadoVista = nomesVistas.Contains(Unifilar.NomeVista(q)) ? "atualiza" : "nova"
            }).ToList();
            AtualizarBotao();
        }

        private void AtualizarBotao()
        {
            // Counts marked panels on the model objects. With none marked, the button is disabled
            // and shows no count.
            int n = _quadros.Count(q => q.Gerar);
            _btnGerar.Content = n > 0 ? string.Format("Gerar diagramas ({0})", n) : "Gerar diagramas";
            _btnGerar.IsEnabled = n > 0;
            // The total adds circuits and spares of marked panels only; for example, two marked
            // panels with 12+3 and 8+3 give 26.
            _lblResumo.Text = _quadros.Count == 0
                ? "Escolha a planilha de previsão de cargas."
                : string.Format("{0} de {1} quadro(s) marcados · {2} circuitos e reservas no total",
                    n, _quadros.Count, _quadros.Where(q => q.Gerar).Sum(q => q.Circuitos.Count + q.Reservas));
        }

        private void Registrar(string texto)
        {
            // A newline goes in only when the log already has text, so the first entry does not
            // start with a blank line; each entry gets an hours:minutes stamp.
            _txtLog.AppendText((_txtLog.Text.Length > 0 ? Environment.NewLine : "")
                + string.Format("[{0:HH:mm}] ", DateTime.Now) + texto.TrimEnd());
            _txtLog.ScrollToEnd();
        }

        private void Gerar()
        {
            // Takes in the typed DPS values so this run uses what is on screen, not only what was
            // last loaded.
            LerCampos();
            // Commits any cell still in edit mode, so a value typed but not yet confirmed is
            // included in this run.
            _grid.CommitEdit(DataGridEditingUnit.Row, true);
            var marcados = _quadros.Where(q => q.Gerar).ToList();
            // Nothing marked means nothing to do; the button is normally disabled in this state
            // anyway.
            if (marcados.Count == 0) return;

            var passos = new StringBuilder();
            // Measurement notes go into passos, which is later appended to the report file.
            Molde molde = Unifilar.Medir(_doc, passos);
            // Without a measured example layout, generation only continues if the user answers
            // Yes; No or closing the box returns without changes.
            if (!molde.Medido && MessageBox.Show(this,
                    "Não achei um unifilar de exemplo neste arquivo (um cabeçalho com 2 circuitos ou mais na mesma vista, " +
                    "como o da vista \"Diagrama Unifilar\" da template). Sem ele a posição dos circuitos é estimada.\n\n" +
                    "Gerar assim mesmo?",
                    "Diagrama Unifilar", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            try
            {
                int erros;
                var relatorio = Unifilar.Gerar(_doc, marcados, molde, _dps, out erros, passos);
                // The success count is marked minus errors: 5 marked with 1 error reports "4 de
                // 5".
                string resultado = string.Format("{0} de {1} quadro(s) gerado(s). Molde: {2}", marcados.Count - erros, marcados.Count, molde.Descricao) + Environment.NewLine + relatorio;
                Registrar(resultado);
                // relatório em arquivo, pra abrir sem a tela travada aberta por cima do Revit
                try
                {
                    // A failure here is swallowed, because the same result has already been
                    // written to the log box.
                    string caminho = Path.Combine(DiagramaUnifilarCommand.PastaDiagnostico(), "Unifilar_Geracao.txt");
                    File.WriteAllText(caminho,
                        string.Format("NORVEL — DIAGRAMA UNIFILAR — GERAÇÃO ({0:yyyy-MM-dd HH:mm:ss}) · arquivo '{1}' · planilha '{2}'",
                            DateTime.Now, _doc.Title, _planilha) + Environment.NewLine + resultado
                        + Environment.NewLine + Environment.NewLine + passos,
                        new UTF8Encoding(true));
                }
                catch { }
            }
            catch (Exception e)
            {
                Registrar("Erro ao gerar: " + e.Message);
            }
            // Refreshes the rows so panels whose views were just created now show "atualiza".
            AtualizarTabela();
        }

        /// <summary>
        /// Writes one text report with four sections: the template families, the inside of the
        /// header family, the measured example layout, and the spreadsheet data per panel and
        /// circuit.
        /// </summary>
        private void Diagnostico()
        {
            LerCampos();
            // relatório em arquivo, pra abrir sem a tela travada aberta por cima do Revit
            try
            {
                var r = new StringBuilder();
                r.AppendLine(string.Format("NORVEL — DIAGRAMA UNIFILAR — DIAGNÓSTICO ({0:yyyy-MM-dd HH:mm:ss}) · arquivo '{1}'", DateTime.Now, _doc.Title));
                r.AppendLine();
                r.AppendLine("=== FAMÍLIAS ===");
                // Each family name is looked up as is; a null symbol is reported as not loaded
                // rather than stopping the report.
                foreach (var nome in new[]
                {
                    "x_EM_Diagrama Unifilar",
                    "x_EM_Diagrama Unifilar - Circuitos Terminais",
                    "x_EM_Diagrama Unifilar - Circuitos Reserva",
                    "x_EM_Diagrama Unifilar - DR"
                })
                {
                    var sym = Unifilar.Simbolo(_doc, nome, null);
                    r.AppendLine(sym == null ? "✘ " + nome + ": NÃO carregada" : string.Format("✔ {0} : {1} (id {2})", nome, sym.Name, sym.Id.Value));
                }
                r.AppendLine();
                r.AppendLine("=== FAMÍLIA DO CABEÇALHO POR DENTRO (textos, rótulos, parâmetros e ligações) ===");
                Unifilar.DiagnosticoFamilia(_doc, r);
                r.AppendLine();
                r.AppendLine("=== UNIFILAR DE EXEMPLO (posições) ===");
                // The same measurement used by Gerar writes its notes directly into this report.
                Unifilar.Medir(_doc, r);
                r.AppendLine();
                r.AppendLine("=== PLANILHA === " + _planilha);
                // The Uc/U0 factor shown is the TT one when the TT flag is set and the TN one
                // otherwise.
                r.AppendLine(string.Format("DPS: Imax {0} kA · fator Uc/U0 {1} ({2}) · série Uc {3} · disjuntor {4} A", _dps.ImaxKA, _dps.TT ? _dps.FatorTT : _dps.FatorTN, _dps.TT ? "TT" : "TN", string.Join("/", _dps.SerieUc), _dps.DisjuntorA));
                foreach (var q in _quadros)
                {
                    // Top-level panels have no parent and show "-"; warnings are appended only
                    // when there are any.
                    r.AppendLine(
                        string.Format("[{0}] nome '{1}' · {2}F {3} V · {4:0} VA · geral {5} A {6} · cabo {7} · ",
                            q.Aba, q.Nome, q.Fases, q.Tensao, q.VA, q.DisjGeral, q.Curva, q.Cabo) +
                        string.Format("vem de '{0}' (pai {1}, subordinado {2}) · IDR {3} A {4} '{5}' · Uc DPS {6} V · barramento '{7}' ({8}; disj 1F/2F/3F {9}/{10}/{11}, IDRs {12}) · {13} circ + {14} reservas",
                            q.VemDe, q.Pai?.Aba ?? "-", q.Subordinado ? "sim" : "não", q.IdrIn, q.IdrPolos, q.IdrTopologia, _dps.Uc(q), q.Barramento, q.OrigemBarramento, q.Disj1F, q.Disj2F, q.Disj3F, q.NumIdrs, q.Circuitos.Count, q.Reservas) +
                        (q.Avisos.Length > 0 ? " · " + q.Avisos : ""));
                    // One indented line per circuit follows its panel's line.
                    foreach (var c in q.Circuitos)
                        r.AppendLine("    " + string.Format("{0} · {1} · {2:0} VA · {3}F {4} · {5} A {6} · {7} mm² · ",
                                c.Numero, c.Nome, c.VA, c.NFases, c.Fase, c.Disjuntor, c.Curva, c.Bitola) +
                            string.Format("neutro {0} · DR '{1}'{2} (linha {3})",
                                c.Neutro ? "sim" : "não", c.DR, c.Alimentador ? " · alimenta outro quadro" : "", c.Linha));
                }
                string t = Path.Combine(DiagramaUnifilarCommand.PastaDiagnostico(), "Unifilar_Diagnostico.txt");
                File.WriteAllText(t, r.ToString(), new UTF8Encoding(true));
                Registrar("Diagnóstico salvo em " + t);
            }
            catch (Exception e)
            {
                Registrar("Erro no diagnóstico: " + e.Message);
            }
        }

        /// <summary>
        /// Shared brushes used by every control built here.
        /// </summary>
        private static readonly SolidColorBrush AZUL = new SolidColorBrush(Color.FromRgb(37, 99, 235));
        private static readonly SolidColorBrush AZUL_ESC = new SolidColorBrush(Color.FromRgb(30, 58, 138));
        private static readonly SolidColorBrush CINZA = new SolidColorBrush(Color.FromRgb(100, 116, 139));
        private static readonly SolidColorBrush FUNDO = new SolidColorBrush(Color.FromRgb(248, 250, 252));
        /// <summary>
        /// Used only to format numbers for display; parsing goes through Num, which accepts both
        /// separators.
        /// </summary>
        private static readonly CultureInfo PT = CultureInfo.GetCultureInfo("pt-BR");
    }
}
