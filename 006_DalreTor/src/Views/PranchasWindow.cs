/*
 * Shows the sheets of an open Revit document in a WPF window, where the user marks sheets, picks
 * PDF and DWG options and a file-name rule, and exports them. Options are loaded from Config when
 * the window is built, copied back from the controls by LerOpcoes, and saved on close and before
 * each export. Export runs on the UI thread in one of two ways: sheet by sheet through Exportador,
 * or in turbo mode, where extra Revit processes share a Turbo job queue with this one. Between
 * steps the code pumps the dispatcher, so the window keeps redrawing and Cancel clicks still get
 * through. When DEV is true the window also offers a session-count selector and a second tab whose
 * changes reload the sheet list through RecarregarFolhas.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using DalreTor.Services;
using Dispatcher = System.Windows.Threading.Dispatcher;
using DispatcherFrame = System.Windows.Threading.DispatcherFrame;
using DispatcherOperationCallback = System.Windows.Threading.DispatcherOperationCallback;
using DispatcherPriority = System.Windows.Threading.DispatcherPriority;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;
using Ctl = System.Windows.Controls;
using Grid = System.Windows.Controls.Grid;
using Binding = System.Windows.Data.Binding;
using Color = System.Windows.Media.Color;
using FBD = System.Windows.Forms.FolderBrowserDialog;
using DR = System.Windows.Forms.DialogResult;

namespace DalreTor.Views
{
    /// <summary>
    /// Builds its whole UI in code through Montar. The controls it keeps in fields are read back
    /// later by LerOpcoes, Travar and the export methods.
    /// </summary>
    public class PranchasWindow : Window
    {
        /// <summary>
        /// The same document is used for the sheet list, file-name generation, export calls and
        /// saving the options.
        /// </summary>
        readonly Document _doc;
        /// <summary>
        /// Serves both as the grid's ItemsSource and as the source of the filter view.
        /// RecarregarFolhas clears and refills this same list so the binding stays on it.
        /// </summary>
        readonly List<FolhaVM> _itens;
        /// <summary>
        /// Options object shared by the controls and the exporters. LerOpcoes overwrites its fields
        /// from the controls, and Config.Gravar persists it.
        /// </summary>
        readonly OpcoesExport _o;

        DataGrid _grid;

        TextBox _txtBusca, _txtPadrao, _txtPasta;
        TextBox _txtLog;
        TextBlock _lblContagem, _lblStatus;
        CheckBox _chkPdf, _chkDwg, _chkOcultar, _chkXref, _chkSubPastas;
        RadioButton _rdVetor, _rdRaster;
        ComboBox _cmbCor, _cmbQualidade, _cmbSetup, _cmbConjunto, _cmbSessoes;
        /// <summary>
        /// Each entry pairs a set name with the element ids of its sheets. In _cmbConjunto these
        /// entries sit one index later than here, because index 0 is the "all sheets" entry.
        /// </summary>
        readonly List<System.ValueTuple<string, System.Collections.Generic.HashSet<Autodesk.Revit.DB.ElementId>>> _conjuntos;
        ProgressBar _barra;
        Button _btnExportar, _btnCancelar, _btnAbrir;
        StackPanel _painelOpcoes;
        StackPanel _botoesLista;

        /// <summary>
        /// _rodando is set only through Travar and blocks a second export and a close. The first
        /// Cancel click (or a close attempt) sets _cancelar. A later click, while _cancelar is
        /// already set, sets _matar, which makes turbo mode kill the extra processes.
        /// </summary>
        bool _rodando;
        bool _cancelar;
        bool _matar;

        /// <summary>
        /// Static, so the tab last chosen is reselected the next time a window is opened in the
        /// same process.
        /// </summary>
        static int _ultimaAba;

        /// <summary>
        /// Order matters here. Options and the sheet list must exist before Montar, because the
        /// controls take their initial values from _o and the header shows _itens.Count.
        /// AplicarRegra runs after Montar, once _txtPadrao exists.
        /// </summary>
        public PranchasWindow(Document doc)
        {
            _doc = doc;
            _o = Config.Ler(doc);
            _itens = Exportador.Folhas(doc).Select(f => new FolhaVM(f)).ToList();
            _conjuntos = Exportador.Conjuntos(doc);

            Title = "Pranchas — Ralnetix";
            Width = 1240;
            Height = 800;
            MinWidth = 980;
            MinHeight = 600;
            Background = FUNDO;
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12.5;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            Content = Montar();
            AplicarRegra(true);
            // Keeps the count label current whenever any sheet's Marcada changes, whether by
            // checkbox, the Space key, the list buttons or a set selection.
            foreach (FolhaVM f in _itens)
            {
                f.PropertyChanged += (s, a) => { if (a.PropertyName == "Marcada") Contar(); };
            }
            Contar();
            _lblStatus.Text = "Marque as folhas e clique em Exportar.";

            // While an export is running, closing only asks it to stop and keeps the window open,
            // so the user has to close again afterwards. Otherwise the current control values are
            // saved for this document.
            Closing += (s, a) =>
            {
                if (_rodando)
                {
                    _cancelar = true;
                    a.Cancel = true;
                    return;
                }
                LerOpcoes();
                Config.Gravar(_doc, _o);
            };
        }

        // ================= montagem da janela =================

        UIElement Montar()
        {
            // Root layout: an auto-height header row, and a body row that takes the rest of the
            // height and holds either the export grid or the tab control.
            Grid raiz = new Grid { Margin = new Thickness(18, 14, 18, 14) };
            raiz.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            raiz.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            StackPanel cab = new StackPanel { Orientation = Ctl.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            // The logo is optional. When Logo returns null the header shows only the titles.
            BitmapImage logo = Logo();
            if (logo != null)
            {
                cab.Children.Add(new Ctl.Image
                {
                    Source = logo,
                    Width = 40,
                    Height = 40,
                    Margin = new Thickness(0, 0, 12, 0)
                });
            }
            StackPanel tit = new StackPanel();
            tit.Children.Add(new TextBlock
            {
                Text = "Pranchas",
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                Foreground = AZUL_ESC
            });
            // The subtitle text depends on DEV and includes the document title and the number of
            // sheets loaded when the window was built.
            tit.Children.Add(new TextBlock
            {
                Text = (DEV ? "Monta as pranchas e exporta" : "Exporta") +
                    " PDF e DWG direto pelo Revit · " + _doc.Title + " · " + _itens.Count + " folha(s)",
                Foreground = CINZA
            });
            cab.Children.Add(tit);
            Grid.SetRow(cab, 0);
            raiz.Children.Add(cab);

            // ---- corpo: aba de exportação
            Grid aExportar = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            // Body rows in order: list plus options (stretches), progress, a log fixed at 96
            // units, then the button row.
            aExportar.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            aExportar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            aExportar.RowDefinitions.Add(new RowDefinition { Height = new GridLength(96) });
            aExportar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Grid dentro = new Grid();
            dentro.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The options column has a fixed width. The sheet list gets all remaining width.
            dentro.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
            Grid.SetRow(dentro, 0);
            aExportar.Children.Add(dentro);

            // coluna esquerda: busca + tabela
            DockPanel esq = new DockPanel { Margin = new Thickness(0, 0, 14, 0) };

            DockPanel barra = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };

            // Kept in a field so Travar can disable these buttons during an export.
            StackPanel botoesLista = _botoesLista = new StackPanel { Orientation = Ctl.Orientation.Horizontal };
            botoesLista.Children.Add(Botao("Todas", (s, a) => Marcar(true), false));
            botoesLista.Children.Add(Botao("Nenhuma", (s, a) => Marcar(false), false));
            botoesLista.Children.Add(Botao("Inverter", (s, a) => Inverter(), false));
            DockPanel.SetDock(botoesLista, Dock.Right);
            barra.Children.Add(botoesLista);

            barra.Children.Add(new TextBlock { Text = "Conjunto:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            // Index 0 marks every sheet. The combo is disabled when the document has no sets, so
            // only that entry exists then.
            List<string> nomesConj = new List<string> { "(todas as folhas)" };
            nomesConj.AddRange(_conjuntos.Select(c => c.Item1));
            _cmbConjunto = new ComboBox
            {
                ItemsSource = nomesConj,
                SelectedIndex = 0,
                Width = 200,
                Margin = new Thickness(0, 0, 12, 0),
                IsEnabled = _conjuntos.Count > 0
            };
            // Picking a set replaces the current marks on all sheets, not just the visible ones.
            _cmbConjunto.SelectionChanged += (s, a) => MarcarConjunto();
            barra.Children.Add(_cmbConjunto);

            barra.Children.Add(new TextBlock { Text = "Buscar:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
            _txtBusca = new TextBox { VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 3, 4, 3), Margin = new Thickness(0, 0, 8, 0) };
            // The filter is rebuilt on every keystroke.
            _txtBusca.TextChanged += (s, a) => Filtrar();
            barra.Children.Add(_txtBusca);

            DockPanel.SetDock(barra, Dock.Top);
            esq.Children.Add(barra);

            // The DockPanel fills the leftover space with its last child. The toolbar and count
            // label must be added before _grid so the grid takes the middle.
            _lblContagem = new TextBlock { Foreground = CINZA, Margin = new Thickness(2, 6, 0, 0) };
            DockPanel.SetDock(_lblContagem, Dock.Bottom);
            esq.Children.Add(_lblContagem);

            // Extended selection allows the multi-row Space toggle handled below. Editing is
            // limited by each column's IsReadOnly.
            _grid = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserAddRows = false,
                CanUserDeleteRows = false,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                RowHeight = 24,
                Background = Brushes.White,
                HorizontalGridLinesBrush = new SolidColorBrush(Color.FromRgb(0xE2, 0xE8, 0xF0)),
                SelectionMode = DataGridSelectionMode.Extended,
                ItemsSource = _itens
            };

            // coluna da marcação
            FrameworkElementFactory cb = new FrameworkElementFactory(typeof(Ctl.CheckBox));
            // TwoWay with PropertyChanged writes Marcada as soon as the box is clicked, rather
            // than when the cell edit commits, so the count updates immediately.
            cb.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Marcada") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            cb.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cb.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            _grid.Columns.Add(new DataGridTemplateColumn { Header = "✓", Width = 34, CellTemplate = new DataTemplate { VisualTree = cb } });

            // Number, name, size and revision are display-only. The file-name column is the only
            // editable text column, which is how per-sheet names get changed.
            Coluna("Número", "Numero", 90, true);
            Coluna("Nome", "Nome", 260, true);
            Coluna("Papel", "Tamanho", 60, true);
            Coluna("Rev.", "Revisao", 45, true);
            Coluna("Nome do arquivo", "NomeArquivo", 300, false);
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = "Situação",
                Binding = new Binding("Situacao"),
                IsReadOnly = true,
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });

            // Space sets all selected rows to the opposite of the first selected row's state. For
            // example, if the first selected row is marked, every selected row becomes unmarked.
            // Marking the event handled keeps the grid from also acting on the key.
            _grid.PreviewKeyDown += (s, a) =>
            {
                if (a.Key != System.Windows.Input.Key.Space) return;
                if (a.OriginalSource is TextBox) return; // espaço no nome do arquivo edita o texto
                if (_grid.SelectedItems.Count == 0) return;
                List<FolhaVM> sel = _grid.SelectedItems.OfType<FolhaVM>().ToList();
                bool marcar = !sel[0].Marcada;
                foreach (FolhaVM f in sel) f.Marcada = marcar;
                a.Handled = true;
            };
            esq.Children.Add(_grid);

            Grid.SetColumn(esq, 0);
            dentro.Children.Add(esq);

            // coluna direita: formatos, opções, caminho
            ScrollViewer dir = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            StackPanel opc = _painelOpcoes = new StackPanel();
            dir.Content = opc;
            Grid.SetColumn(dir, 1);
            dentro.Children.Add(dir);

            // velocidade (turbo): vários Revits trabalhando a mesma lista. Só no
            // modo DEV: fora dele segue travado em 1.
            if (DEV)
            {
                opc.Children.Add(Titulo("Velocidade"));
                var mem = Turbo.Memoria();
                // A saved value of 0 or less counts as 1. The index is clamped to 0..3, so a saved
                // 6 selects "4 (turbo)" and a saved 1 selects "1 (só este)".
                int sel = _o.Sessoes > 0 ? _o.Sessoes : 1;
                _cmbSessoes = Combo(new[] { "1 (só este)", "2 (turbo)", "3 (turbo)", "4 (turbo)" },
                    Math.Max(0, Math.Min(3, sel - 1)));
                opc.Children.Add(Rotulado("Revits juntos", _cmbSessoes));
                opc.Children.Add(new TextBlock
                {
                    Text = "No turbo, os Revits a mais abrem o arquivo SALVO em segundo plano e " +
                        "dividem as folhas. Cada um usa ~" + mem.Item2.ToString("0") + " GB de RAM " +
                        "(livre agora: " + mem.Item1.ToString("0") + " GB). Recomendado nesta máquina: " +
                        mem.Item3 + ".",
                    Foreground = CINZA,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 0),
                    FontSize = 11.5
                });
            }

            opc.Children.Add(Titulo("Formatos"));
            StackPanel lin = new StackPanel { Orientation = Ctl.Orientation.Horizontal };
            _chkPdf = new CheckBox { Content = "PDF", IsChecked = _o.Pdf, Margin = new Thickness(0, 0, 18, 0) };
            _chkDwg = new CheckBox { Content = "DWG", IsChecked = _o.Dwg };
            lin.Children.Add(_chkPdf);
            lin.Children.Add(_chkDwg);
            opc.Children.Add(lin);

            opc.Children.Add(Titulo("PDF"));
            _rdVetor = new RadioButton { Content = "Vetor (recomendado: mais rápido e nítido)", IsChecked = _o.PdfVetor, GroupName = "proc" };
            _rdRaster = new RadioButton { Content = "Raster (só se o vetor sair errado)", IsChecked = !_o.PdfVetor, GroupName = "proc", Margin = new Thickness(0, 2, 0, 4) };
            opc.Children.Add(_rdVetor);
            opc.Children.Add(_rdRaster);
            // Index order must match LerOpcoes: 1 is BlackLine, 2 is GrayScale, and anything else
            // maps to Color.
            _cmbCor = Combo(new[] { "Colorido", "Preto", "Tons de cinza" },
                _o.Cor == ColorDepthType.BlackLine ? 1 : _o.Cor == ColorDepthType.GrayScale ? 2 : 0);
            opc.Children.Add(Rotulado("Cor", _cmbCor));
            // The index is picked by comparing the enum's integer value with 600 and 300, and
            // anything lower lands on index 2. LerOpcoes maps the index back to the enum.
            _cmbQualidade = Combo(new[] { "Apresentação (600 dpi)", "Alta (300 dpi)", "Média (144 dpi)" },
                (int)_o.Qualidade >= 600 ? 0 : (int)_o.Qualidade >= 300 ? 1 : 2);
            opc.Children.Add(Rotulado("Qualidade", _cmbQualidade));
            _chkOcultar = new CheckBox { Content = new TextBlock { Text = "Ocultar planos de referência, caixas de escopo, recortes e tags sem referência", TextWrapping = TextWrapping.Wrap }, IsChecked = _o.Ocultar, Margin = new Thickness(0, 4, 0, 0) };
            opc.Children.Add(_chkOcultar);

            opc.Children.Add(Titulo("DWG"));
            // Entry 0 stands for the Revit default. The real setup names from the document follow
            // it.
            List<string> setups = new List<string> { "(padrão do Revit)" };
            setups.AddRange(Exportador.SetupsDwg(_doc));
            _cmbSetup = new ComboBox { ItemsSource = setups, MinWidth = 200 };
            string[] preferidos = { "Configuração 1", "DWG", "DiRoots default" };
            // Fallback chain: the saved setup name if it is still present; otherwise the first
            // preferred name found case-insensitively, checked in the array's order; otherwise the
            // first real setup; or the default entry when the document has none.
            _cmbSetup.SelectedItem = setups.FirstOrDefault(s => s == _o.SetupDwg)
                ?? preferidos.Select(p => setups.FirstOrDefault(s => string.Equals(s, p, StringComparison.OrdinalIgnoreCase))).FirstOrDefault(s => s != null)
                ?? (setups.Count > 1 ? setups[1] : setups[0]);
            opc.Children.Add(Rotulado("Configuração", _cmbSetup));
            _chkXref = new CheckBox { Content = new TextBlock { Text = "Vistas e vínculos como xref (1 arquivo por vista e por vínculo: muitos arquivos e bem mais lento)", TextWrapping = TextWrapping.Wrap }, IsChecked = _o.DwgXref, Margin = new Thickness(0, 4, 0, 0) };
            opc.Children.Add(_chkXref);

            opc.Children.Add(Titulo("Nome do arquivo"));
            _txtPadrao = new TextBox { Text = _o.Padrao, Padding = new Thickness(4, 3, 4, 3) };
            // Editing the pattern regenerates only names the user has not edited in the grid.
            _txtPadrao.TextChanged += (s, a) => AplicarRegra(true);
            opc.Children.Add(_txtPadrao);
            opc.Children.Add(new TextBlock
            {
                Text = "Campos: {Número} {Nome} {Revisão} {Projeto} {NúmeroProjeto} {Arquivo} {Data} e " +
                    "{P:nome do parâmetro}. O nome também pode ser editado folha a folha na lista " +
                    "(a regra não mexe nos editados).",
                Foreground = CINZA,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 4),
                FontSize = 11.5
            });
            // This button regenerates every name, including hand-edited ones, and clears their
            // edited flag.
            opc.Children.Add(Botao("Refazer todos pela regra", (s, a) => AplicarRegra(false), false));

            opc.Children.Add(Titulo("Pasta"));
            // The folder text box is added last so the DockPanel stretches it, with the browse
            // button docked to its right.
            DockPanel folha = new DockPanel();
            Button bFolha = Botao("…", (s, a) => EscolherPasta(), false);
            bFolha.Margin = new Thickness(6, 0, 0, 0);
            DockPanel.SetDock(bFolha, Dock.Right);
            folha.Children.Add(bFolha);
            _txtPasta = new TextBox { Text = _o.Pasta, Padding = new Thickness(4, 3, 4, 3) };
            folha.Children.Add(_txtPasta);
            opc.Children.Add(folha);
            // When checked, ExportarFolhas writes into PDF and DWG subfolders of the chosen
            // folder.
            _chkSubPastas = new CheckBox { Content = "Separar em pastas PDF e DWG", IsChecked = _o.SubPastas, Margin = new Thickness(0, 6, 0, 0) };
            opc.Children.Add(_chkSubPastas);

            // andamento
            StackPanel status = new StackPanel { Margin = new Thickness(0, 10, 0, 6) };
            // Maximum starts at 1 and is set to the number of marked sheets when an export begins.
            _barra = new ProgressBar { Height = 14, Minimum = 0, Maximum = 1, Value = 0, Foreground = AZUL };
            _lblStatus = new TextBlock { Foreground = AZUL_ESC, Margin = new Thickness(0, 4, 0, 0) };
            status.Children.Add(_barra);
            status.Children.Add(_lblStatus);
            Grid.SetRow(status, 1);
            aExportar.Children.Add(status);

            // Read-only log that Registrar appends to. It keeps messages from every export made
            // while the window is open.
            _txtLog = new TextBox
            {
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11.5,
                Background = Brushes.White,
                BorderBrush = BORDA
            };
            Grid.SetRow(_txtLog, 2);
            aExportar.Children.Add(_txtLog);

            StackPanel linB = new StackPanel { Orientation = Ctl.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
            _btnAbrir = Botao("Abrir pasta", (s, a) => AbrirPasta(), false);
            // A click while _cancelar is already true also sets _matar. Only turbo mode acts on
            // _matar; the single-process loop stops after the current sheet either way.
            _btnCancelar = Botao("Cancelar", (s, a) => { if (_cancelar) { _matar = true; } _cancelar = true; }, false);
            _btnCancelar.IsEnabled = false;
            _btnExportar = Botao("Exportar", (s, a) => Exportar(), true);
            _btnExportar.Padding = new Thickness(22, 7, 22, 7);
            linB.Children.Add(_btnAbrir);
            linB.Children.Add(_btnCancelar);
            linB.Children.Add(Botao("Fechar", (s, a) => Close(), false));
            linB.Children.Add(_btnExportar);
            Grid.SetRow(linB, 3);
            aExportar.Children.Add(linB);

            // Outside DEV the export body goes straight into the root, with no tabs and no
            // sheet-building tab.
            if (!DEV)
            {
                Grid.SetRow(aExportar, 1);
                raiz.Children.Add(aExportar);
                return raiz;
            }

            TabControl abas = new TabControl
            {
                Background = FUNDO,
                BorderBrush = BORDA
            };
            abas.Items.Add(new TabItem { Header = Aba("Exportar PDF e DWG"), Content = aExportar });
            // The sheet-building tab gets RecarregarFolhas as a callback, so sheets it creates or
            // changes appear in the export list.
            abas.Items.Add(new TabItem { Header = Aba("Montar pranchas"),
                Content = new MontarAba(_doc, RecarregarFolhas).Conteudo });
            abas.SelectedIndex = _ultimaAba;
            // SelectionChanged is a routed event that also bubbles up from ComboBoxes and the
            // DataGrid inside the tabs. Checking the source keeps those from overwriting the
            // remembered tab index.
            abas.SelectionChanged += (s, a) => { if (a.Source == abas) _ultimaAba = abas.SelectedIndex; };
            Grid.SetRow(abas, 1);
            raiz.Children.Add(abas);

            return raiz;
        }

        static TextBlock Aba(string t)
        {
            return new TextBlock { Text = t, FontSize = 13, Margin = new Thickness(8, 2, 8, 2) };
        }

        /// <summary>
        /// Rebuilds the list in place after the other tab changes sheets. Marks are carried over by
        /// element id. Sheets without an earlier entry keep whatever Marcada their FolhaInfo came
        /// with.
        /// </summary>
        void RecarregarFolhas()
        {
            // monta a lista de novo depois de mexer no Montar pranchas
            var marcarPor = _itens.ToDictionary(v => v.F.Folha.Id, v => v.Marcada);
            _itens.Clear();
            foreach (FolhaInfo f in Exportador.Folhas(_doc))
            {
                // o que já estava marcado segue marcado (atualizar não deve desmarcar)
                if (marcarPor.TryGetValue(f.Folha.Id, out bool ma)) f.Marcada = ma;
                FolhaVM v = new FolhaVM(f);
                v.PropertyChanged += (s, a) => { if (a.PropertyName == "Marcada") Contar(); };
                _itens.Add(v);
            }
            // File names are regenerated for non-edited sheets. Items.Refresh is needed because a
            // List raises no change notifications for the grid.
            AplicarRegra(true);
            _grid.Items.Refresh();
            Contar();
        }

        /// <summary>
        /// Adds a text column bound to a FolhaVM property. Read-only columns bind OneWay, editable
        /// ones TwoWay so edits reach the view model.
        /// </summary>
        void Coluna(string titulo, string prop, double largura, bool soLeitura)
        {
            _grid.Columns.Add(new DataGridTextColumn
            {
                Header = titulo,
                Width = largura,
                IsReadOnly = soLeitura,
                Binding = new Binding(prop) { Mode = soLeitura ? BindingMode.OneWay : BindingMode.TwoWay }
            });
        }

        static TextBlock Titulo(string t)
        {
            return new TextBlock
            {
                Text = t,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13.5,
                Margin = new Thickness(0, 12, 0, 6),
                Foreground = AZUL_ESC
            };
        }

        /// <summary>
        /// The label has a fixed width of 120, so controls in different rows line up. The control
        /// fills the rest of the row.
        /// </summary>
        static DockPanel Rotulado(string rotulo, FrameworkElement el)
        {
            DockPanel p = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            TextBlock t = new TextBlock { Text = rotulo, Width = 120, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(t, Dock.Left);
            p.Children.Add(t);
            p.Children.Add(el);
            return p;
        }

        static ComboBox Combo(string[] itens, int sel)
        {
            return new ComboBox { ItemsSource = itens, SelectedIndex = sel };
        }

        /// <summary>
        /// The main button is filled blue with white text; the others are white with a border. The
        /// click handler is attached directly.
        /// </summary>
        static Button Botao(string texto, RoutedEventHandler clique, bool principal)
        {
            Button b = new Button
            {
                Content = texto,
                Padding = new Thickness(12, 5, 12, 5),
                Margin = new Thickness(0, 0, 8, 0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            b.Background = principal ? AZUL : Brushes.White;
            b.Foreground = principal ? Brushes.White : AZUL_ESC;
            b.BorderBrush = principal ? AZUL : BORDA;
            b.VerticalAlignment = VerticalAlignment.Center;
            b.Click += clique;
            return b;
        }

        /// <summary>
        /// Loads an embedded PNG and returns null if the resource is missing or anything fails.
        /// OnLoad caching reads the whole stream during EndInit, so the stream can be disposed
        /// afterwards. Freeze makes the image immutable.
        /// </summary>
        static BitmapImage Logo()
        {
            try
            {
                using (Stream s = typeof(PranchasWindow).Assembly.GetManifestResourceStream("Pranchas.logo.png"))
                {
                    if (s == null) return null;
                    BitmapImage b = new BitmapImage();
                    b.BeginInit();
                    b.StreamSource = s;
                    b.CacheOption = BitmapCacheOption.OnLoad;
                    // Decodes at 80 pixels wide, twice the 40-unit width it is shown at.
                    b.DecodePixelWidth = 80;
                    b.EndInit();
                    b.Freeze();
                    return b;
                }
            }
            catch { return null; }
        }

        // ================= lógica de tela =================

        void Filtrar()
        {
            // An empty or whitespace query removes the filter. Otherwise a sheet stays visible
            // when its number or name contains the text, ignoring case; "a1" matches "A101".
            string f = (_txtBusca.Text ?? "").Trim();
            ICollectionView v = CollectionViewSource.GetDefaultView(_itens);
            v.Filter = f.Length == 0 ? (Predicate<object>)null
                : (o => { FolhaVM x = (FolhaVM)o;
                          return x.Numero.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0
                              || x.Nome.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0; });
            Contar();
        }

        /// <summary>
        /// Enumerates the filtered default view, so Marcar and Inverter change only the rows the
        /// search leaves visible. MarcarConjunto and the Space key are not limited this way.
        /// </summary>
        IEnumerable<FolhaVM> Visiveis()
        {
            return CollectionViewSource.GetDefaultView(_itens).Cast<FolhaVM>();
        }

        void Marcar(bool v)
        {
            foreach (FolhaVM f in Visiveis()) f.Marcada = v;
        }

        void Inverter()
        {
            foreach (FolhaVM f in Visiveis()) f.Marcada = !f.Marcada;
        }

        void MarcarConjunto()
        {
            // Combo index 2 reads _conjuntos[1], because of the leading "all sheets" entry. Index
            // -1 means nothing is selected and changes nothing.
            int i = _cmbConjunto.SelectedIndex; // 0 = todas
            if (i < 0) return;
            if (i == 0)
            {
                foreach (FolhaVM f in _itens) f.Marcada = true;
                return;
            }
            HashSet<ElementId> ids = _conjuntos[i - 1].Item2;
            // Sheets in the set are marked and every other sheet is unmarked. Each change fires
            // Contar through the handlers set in the constructor.
            foreach (FolhaVM f in _itens) f.Marcada = ids.Contains(f.F.Folha.Id);
        }

        void Contar()
        {
            // conta sobre todas as folhas, mesmo as escondidas pelo filtro de busca
            int n = _itens.Count(f => f.Marcada);
            // The count covers all sheets; the text also carries a usage tip about the Space key.
            _lblContagem.Text = n + " de " + _itens.Count + " folha(s) marcada(s) · "
                + "dica: selecione várias linhas (Shift/Ctrl) e aperte Espaço para marcar ou desmarcar todas";
        }

        void AplicarRegra(bool soNaoEditados)
        {
            // Falls back to the saved pattern when the text box has not been built yet.
            string padrao = _txtPadrao != null ? _txtPadrao.Text : _o.Padrao;
            foreach (FolhaVM f in _itens)
            {
                // With soNaoEditados false every name is regenerated. With true, names marked as
                // edited are left alone.
                if (!soNaoEditados || !f.F.NomeEditado)
                {
                    f.F.NomeArquivo = Exportador.Nome(_doc, f.F, padrao);
                    f.F.NomeEditado = false;
                    // FolhaInfo changes do not notify on their own, so the view model is told
                    // explicitly to refresh the file-name cell.
                    f.Avisar("NomeArquivo");
                }
            }
        }

        /// <summary>
        /// Inverse of the initial values set in Montar. An unexpected index falls to Color or
        /// DPI600. Without the session combo, Sessoes stays 1, so turbo mode never starts.
        /// </summary>
        void LerOpcoes()
        {
            _o.Pdf = _chkPdf.IsChecked == true;
            _o.Dwg = _chkDwg.IsChecked == true;
            _o.PdfVetor = _rdVetor.IsChecked == true;
            _o.Cor = _cmbCor.SelectedIndex == 1 ? ColorDepthType.BlackLine
                   : _cmbCor.SelectedIndex == 2 ? ColorDepthType.GrayScale : ColorDepthType.Color;
            _o.Qualidade = _cmbQualidade.SelectedIndex == 1 ? PDFExportQualityType.DPI300
                        : _cmbQualidade.SelectedIndex == 2 ? PDFExportQualityType.DPI144 : PDFExportQualityType.DPI600;
            _o.Ocultar = _chkOcultar.IsChecked == true;
            _o.SetupDwg = _cmbSetup.SelectedItem as string ?? "";
            _o.DwgXref = _chkXref.IsChecked == true;
            _o.Padrao = _txtPadrao.Text ?? "";
            _o.Pasta = (_txtPasta.Text ?? "").Trim();
            _o.SubPastas = _chkSubPastas.IsChecked == true;
            _o.Sessoes = _cmbSessoes != null ? _cmbSessoes.SelectedIndex + 1 : 1;
        }

        void EscolherPasta()
        {
            // Cancelling the dialog leaves the folder text unchanged.
            using (FBD dlg = new FBD())
            {
                dlg.Description = "Pasta das pranchas";
                dlg.SelectedPath = _txtPasta.Text;
                if (dlg.ShowDialog() == DR.OK) _txtPasta.Text = dlg.SelectedPath;
            }
        }

        /// <summary>
        /// Opens the folder in the shell only if it exists. Any failure is ignored.
        /// </summary>
        void AbrirPasta()
        {
            try
            {
                string p = (_txtPasta.Text ?? "").Trim();
                if (Directory.Exists(p))
                    Process.Start(new ProcessStartInfo(p) { UseShellExecute = true });
            }
            catch { }
        }

        void Registrar(string t)
        {
            // A line break is added only between entries, so the log never starts with an empty
            // line.
            _txtLog.AppendText((_txtLog.Text.Length > 0 ? Environment.NewLine : "") + t);
            _txtLog.ScrollToEnd();
        }

        /// <summary>Deixa a interface respirar entre folhas (sem isso a janela
        /// parece travada durante a exportação).</summary>
        static void Bombear()
        {
            // Queues a Background-priority callback that ends a nested frame. PushFrame processes
            // the pending input and rendering work, which has higher priority, before that
            // callback runs.
            DispatcherFrame f = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(x =>
            {
                ((DispatcherFrame)x).Continue = false;
                return null;
            }), f);
            Dispatcher.PushFrame(f);
        }

        /// <summary>Espera sem travar a interface (leitura da fila dos outros Revits).</summary>
        static void Esperar(int ms)
        {
            // A Background-priority timer ends the nested frame after ms milliseconds. Until then
            // the dispatcher keeps handling input, including Cancel clicks.
            DispatcherFrame f = new DispatcherFrame();
            DispatcherTimer t = new DispatcherTimer(DispatcherPriority.Background);
            t.Interval = TimeSpan.FromMilliseconds(ms);
            t.Tick += (s, a) => { t.Stop(); f.Continue = false; };
            t.Start();
            Dispatcher.PushFrame(f);
        }

        /// <summary>
        /// Besides enabling and disabling controls, this sets _rodando, which Exportar and the
        /// Closing handler check. The set combo stays disabled when the document has no sets.
        /// </summary>
        void Travar(bool rodando)
        {
            _rodando = rodando;
            _btnExportar.IsEnabled = !rodando;
            _btnCancelar.IsEnabled = rodando;
            _grid.IsReadOnly = rodando;
            _painelOpcoes.IsEnabled = _botoesLista.IsEnabled = !rodando;
            _cmbConjunto.IsEnabled = !rodando && _conjuntos.Count > 0;
        }

        /// <summary>
        /// Any exception from the export is logged rather than thrown. The finally block unlocks
        /// the window if ExportarFolhas left it locked.
        /// </summary>
        void Exportar()
        {
            if (_rodando) return;
            try { ExportarFolhas(); }
            catch (Exception e) { Registrar("Erro inesperado na exportação: " + e.Message); }
            finally { if (_rodando) Travar(false); }   // nenhum caminho (ex.: turbo) deixa a janela travada
        }

        void ExportarFolhas()
        {
            // Commits an in-progress cell edit and row edit, so a file name still being typed
            // reaches FolhaInfo before names are checked and files are written.
            _grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
            _grid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
            LerOpcoes();

            // Checks run in order, and the first failure stops the export with a log message: no
            // marked sheets, no format, no folder.
            List<FolhaVM> sel = _itens.Where(f => f.Marcada).ToList();
            if (sel.Count == 0) { Registrar("Marque as folhas que vão ser exportadas."); return; }
            if (!_o.Pdf && !_o.Dwg) { Registrar("Marque PDF e/ou DWG."); return; }
            if (_o.Pasta.Length == 0) { Registrar("Escolha a pasta."); return; }

            // no turbo os outros Revits abrem o arquivo que está no DISCO:
            // mudança não salva neste aqui não chegaria neles.
            bool turbo = _o.Sessoes > 1;
            if (turbo)
            {
                // sem arquivo no disco (modelo na nuvem, arquivo nunca salvo) não dá
                if (_doc.IsModelInCloud || string.IsNullOrEmpty(_doc.PathName))
                {
                    Registrar("O modo turbo precisa do arquivo salvo no disco (modelo na nuvem ainda não). " +
                        "Escolha 1 em \"Revits juntos\".");
                    return;
                }
            }
            if (turbo && _doc.IsModified)
            {
                Registrar("Salve o arquivo antes (Ctrl+S): no turbo, os outros Revits abrem o arquivo " +
                    "SALVO, e o que não foi salvo ficaria de fora.");
                return;
            }

            // desempata nomes de arquivo repetidos entre as folhas marcadas
            Exportador.Desempatar(sel.Select(v => v.F).ToList());
            foreach (FolhaVM f in sel) f.Avisar(nameof(FolhaVM.NomeArquivo)); // mostra nomes desempatados

            // com separação, PDF e DWG vão cada um para a sua subpasta
            string pastaPdf = _o.SubPastas ? Path.Combine(_o.Pasta, "PDF") : _o.Pasta;
            string pastaDwg = _o.SubPastas ? Path.Combine(_o.Pasta, "DWG") : _o.Pasta;

            try
            {
                if (_o.Pdf) Directory.CreateDirectory(pastaPdf);
                if (_o.Dwg) Directory.CreateDirectory(pastaDwg);
            }
            catch (Exception e)
            {
                Registrar("Não consegui criar a pasta: " + e.Message);
                return;
            }

            // Options are saved before the run starts, so they persist even if Revit is closed
            // during the export.
            Config.Gravar(_doc, _o);
            // Marked sheets start as "na fila" and the others are cleared. Sheets still showing
            // "na fila" afterwards are the ones that never ran.
            foreach (FolhaVM f in _itens) f.Situacao = f.Marcada ? "na fila" : "";
            Travar(rodando: true);
            _cancelar = false;
            _matar = false;
            _barra.Maximum = sel.Count;
            _barra.Value = 0;

            Stopwatch relogio = Stopwatch.StartNew();
            int comErro = 0;
            int feitas = 0;
            StringBuilder rel = new StringBuilder();
            // The report is semicolon-separated, one line per finished sheet. Turbo adds a column
            // naming the Revit that exported the sheet.
            rel.AppendLine("RALNETIX — PRANCHAS — exportação de " + DateTime.Now.ToString("yyyy-MM-dd HH:mm")
                + " · arquivo '" + _doc.Title + "'");
            rel.AppendLine("Formatos: " + (_o.Pdf ? "PDF " : "") + (_o.Dwg ? "DWG" : "")
                + " · PDF " + (_o.PdfVetor ? "vetor" : "raster") + " " + _o.Cor + " " + _o.Qualidade
                + " · DWG '" + _o.SetupDwg + "' xref=" + _o.DwgXref + " · pasta " + _o.Pasta);
            rel.AppendLine("número;nome;arquivo;seg PDF;seg DWG;situação" + (turbo ? ";revit" : ""));

            // In turbo mode the loop below is skipped by its !turbo condition. ExportarTurbo
            // updates feitas and comErro through ref.
            if (turbo) ExportarTurbo(sel, pastaPdf, pastaDwg, rel, relogio, ref feitas, ref comErro);
            else Registrar("Exportando " + sel.Count + " folha(s)…");

            Bombear();

            // Each pass exports one sheet, then updates its status, the report line and the
            // progress estimate.
            for (int i = 0; i < sel.Count && !turbo; i++)
            {
                FolhaVM fvm = sel[i];
                _grid.ScrollIntoView(fvm);
                fvm.Situacao = "exportando…";
                _lblStatus.Text = "Folha " + (i + 1) + " de " + sel.Count + ": " + fvm.Numero + " " + fvm.Nome;
                Bombear();

                List<string> erratas = new List<string>();
                if (_o.Pdf)
                {
                    Stopwatch cr = Stopwatch.StartNew();
                    string erro;
                    // A PDF failure is recorded and the DWG export still runs for the same sheet.
                    if (!Exportador.Pdf(_doc, fvm.F, pastaPdf, _o, out erro)) erratas.Add("PDF: " + erro);
                    fvm.F.SegPdf = cr.Elapsed.TotalSeconds;
                }
                // Once cancel has been requested, DWG is skipped for the current sheet, but the
                // sheet is still counted as done.
                if (_o.Dwg && !_cancelar)
                {
                    Stopwatch cr = Stopwatch.StartNew();
                    string erro;
                    if (!Exportador.Dwg(_doc, fvm.F, pastaDwg, _o, out erro)) erratas.Add("DWG: " + erro);
                    fvm.F.SegDwg = cr.Elapsed.TotalSeconds;
                }

                feitas++;
                if (erratas.Count > 0) comErro++;

                // resumo da linha: situação e os tempos de cada formato
                List<string> partes = new List<string>();
                if (_o.Pdf) partes.Add("PDF " + Exportador.Seg(fvm.F.SegPdf));
                if (_o.Dwg) partes.Add("DWG " + Exportador.Seg(fvm.F.SegDwg));
                fvm.Situacao = (erratas.Count == 0 ? "✔ " : "✘ " + string.Join("; ", erratas) + " · ")
                    + string.Join(" · ", partes);
                rel.AppendLine(fvm.Numero + ";" + fvm.Nome + ";" + fvm.NomeArquivo + ";"
                    + fvm.F.SegPdf.ToString("0.0") + ";" + fvm.F.SegDwg.ToString("0.0") + ";"
                    + (erratas.Count == 0 ? "ok" : string.Join(" | ", erratas)));

                _barra.Value = i + 1;
                // Average over sheets done so far. For example, 90 s after 3 of 10 sheets gives 30
                // s per sheet and about 210 s left.
                double media = relogio.Elapsed.TotalSeconds / feitas;
                _lblStatus.Text = feitas + " de " + sel.Count + " · média " + Exportador.Seg(media)
                    + " por folha · faltam ~" + Exportador.Seg(media * (sel.Count - feitas));
                Bombear();
                // Cancel is checked only after a sheet finishes, so the sheet in progress always
                // completes.
                if (_cancelar) break;
            }

            // o que não rodou (cancelado antes da vez) fica igual nos dois caminhos
            foreach (FolhaVM f in sel) if (f.Situacao == "na fila") f.Situacao = "não exportada (cancelado)";

            double tot = relogio.Elapsed.TotalSeconds;
            // The average is guarded for zero sheets done, and the error count is added only when
            // there were errors.
            string fim = (_cancelar ? "Cancelado" : "Pronto") + ": " + feitas + " de " + sel.Count + " folha(s) em "
                + Exportador.Seg(tot) + " " + "(média " + Exportador.Seg(feitas > 0 ? tot / feitas : 0) + " por folha)"
                + (comErro > 0 ? " · " + comErro + " com erro (veja a coluna Situação)" : "") + ".";
            rel.AppendLine(fim);
            _lblStatus.Text = fim;
            Registrar(fim);
            try
            {
                // o relatório vai com as pranchas e numa cópia na pasta de diagnóstico
                string nome = "Relatorio exportacao " + DateTime.Now.ToString("yyyy-MM-dd HHmm") + ".txt";
                // The report goes into the chosen folder itself, not a subfolder. The `true`
                // argument makes the UTF-8 encoding write a byte-order mark. The copy in the
                // diagnostics folder uses a fixed name, so each export replaces it.
                File.WriteAllText(Path.Combine(_o.Pasta, nome), rel.ToString(), new UTF8Encoding(true));
                File.WriteAllText(Path.Combine(PranchasCommand.PastaDiagnostico(),
                    "LanleTra_UltimaExportacao.txt"), rel.ToString(), new UTF8Encoding(true));
                Registrar("Relatório: " + Path.Combine(_o.Pasta, nome));
            }
            catch (Exception e) { Registrar("Não consegui gravar o relatório: " + e.Message); }

            // Unlocks the window on the normal path. The early returns above happen before the
            // window is locked.
            Travar(false);
        }

        /// <summary>Exportação com vários Revits em paralelo (fila de arquivos).
        /// Este processo é o capitão: ele tem o documento aberto, monta a lista de
        /// trabalho e também exporta; os trabalhadores pegam as folhas da fila,
        /// exportam, e o capitão mostra tudo na tabela.</summary>
        void ExportarTurbo(List<FolhaVM> sel, string pastaPdf, string pastaDwg,
            StringBuilder rel, Stopwatch relogio, ref int feitas, ref int comErro)
        {
            // Creates the shared job for all marked sheets. The return value's Pasta is the
            // control folder used for the logs and the cancel request.
            TurboJob job = Turbo.CriarJob(_doc, _o, pastaPdf, pastaDwg,
                sel.Select(v => v.F).ToList());

            // Results and in-progress entries are matched against these keys: the 1-based position
            // formatted with four digits, so the third marked sheet is "0003". Keys not found are
            // ignored.
            Dictionary<string, FolhaVM> porChave = new Dictionary<string, FolhaVM>();
            for (int i = 0; i < sel.Count; i++) porChave[(i + 1).ToString("0000")] = sel[i];

            // The process id separates this window's own sheets from those held by the workers.
            int meuPid = Process.GetCurrentProcess().Id;
            string erro;
            // Asks for one fewer process than the session count, because this Revit also exports.
            // The list can come back shorter or empty, with erro explaining why.
            List<Process> sessoes = Turbo.AbrirRevits(job, _o.Sessoes - 1, out erro);

            // capitão é "este Revit"; os trabalhadores "Revit 2", "3"…
            Dictionary<int, string> nomeDe = new Dictionary<int, string> { { meuPid, "este Revit" } };
            for (int i = 0; i < sessoes.Count; i++) nomeDe[sessoes[i].Id] = "Revit " + (i + 2);
            // A process id with no assigned label is shown as "PID" plus the number.
            Func<int, string> rotuloDe = pid => { string nome; return nomeDe.TryGetValue(pid, out nome) ? nome : "PID " + pid; };

            Registrar(sessoes.Count > 0
                ? "Turbo: abrindo " + sessoes.Count + " Revit(s) a mais em segundo plano com o arquivo salvo "
                    + "(leva uns 2 a 3 min até eles começarem). Este Revit já começa."
                : "Turbo: não consegui abrir Revits a mais (" + erro + "); sigo só com este.");
            rel.AppendLine("Turbo: " + (sessoes.Count + 1) + " Revit(s) · controle em " + job.Pasta);
            Bombear();

            // ---- a fila
            double segMaisLenta = 0;
            // A key already in prontas is skipped, so a result reported again on a later pass is
            // not counted twice.
            HashSet<string> prontas = new HashSet<string>();
            HashSet<int> contadas = new HashSet<int>(); // erro antigo é contado uma vez só
            bool aMatar = false;

            // Each pass reads results, stops when every sheet is done, requeues stalled or
            // vanished work, refreshes statuses, takes a sheet for this Revit or passes on a
            // cancel, and then waits a second.
            while (true)
            {
                // resultados novos
                foreach (KeyValuePair<string, TurboResultado> kv in Turbo.LerResultados(job))
                {
                    FolhaVM v;
                    if (!porChave.TryGetValue(kv.Key, out v) || !prontas.Add(kv.Key)) continue;
                    TurboResultado r = kv.Value;
                    v.F.SegPdf = r.SegPdf;
                    v.F.SegDwg = r.SegDwg;
                    // segMaisLenta keeps the slowest sheet seen so far, not an average. Example: sheets
                    // of 30 s, 200 s and 90 s leave segMaisLenta = 200.
                    segMaisLenta = Math.Max(segMaisLenta, r.SegPdf + r.SegDwg);
                    feitas++;
                    if (r.Erro.Length > 0) comErro++;
                    List<string> partes = new List<string>();
                    if (_o.Pdf) partes.Add("PDF " + Exportador.Seg(r.SegPdf));
                    if (_o.Dwg) partes.Add("DWG " + Exportador.Seg(r.SegDwg));
                    v.Situacao = (r.Erro.Length == 0 ? "✔ " : "✘ " + r.Erro + " · ") + string.Join(" · ", partes)
                        + " · " + rotuloDe(r.Pid);
                    rel.AppendLine(v.Numero + ";" + v.Nome + ";" + v.NomeArquivo + ";"
                        + r.SegPdf.ToString("0.0") + ";" + r.SegDwg.ToString("0.0") + ";"
                        + (r.Erro.Length == 0 ? "ok" : r.Erro) + ";" + rotuloDe(r.Pid));
                }
                _barra.Value = feitas;

                // Leaves the loop as soon as every marked sheet has a result, even if workers are
                // still running. The code after the loop stops them.
                if (feitas >= sel.Count) break;

                // recovery: quem passou do tempo de uma folha (travado de verdade) é
                // fechado à força e a folha volta para a fila; quem sumiu também
                double tolerancia = Math.Max(15 * 60, 4 * segMaisLenta); // arquivo grande demora MUITO
                foreach (KeyValuePair<string, System.ValueTuple<int, DateTime>> kv in Turbo.EmAndamento(job))
                {
                    if (kv.Value.Item1 == meuPid) continue; // minha, não mexo aqui
                    Process p = sessoes.FirstOrDefault(x => x.Id == kv.Value.Item1);
                    // A sheet held by a process id not in this window's session list also counts
                    // as vanished, so it gets requeued too.
                    bool sumiu = p == null || p.HasExited;
                    bool travou = !sumiu && (DateTime.Now - kv.Value.Item2).TotalSeconds > tolerancia;
                    if (travou)
                    {
                        // Killing can fail when the process has already ended. That failure is
                        // ignored and the sheet is requeued anyway.
                        try { p.Kill(); } catch { }
                        Registrar(rotuloDe(kv.Value.Item1) + " passou de " + Exportador.Seg(tolerancia)
                            + " numa folha só: fechei ele e a folha voltou para a fila.");
                    }
                    if (sumiu || travou)
                    {
                        Turbo.Devolver(job, kv.Key);
                        FolhaVM v;
                        if (porChave.TryGetValue(kv.Key, out v)) v.Situacao = "na fila (de novo)";
                    }
                }


                // andamento dos trabalhadores
                foreach (KeyValuePair<string, System.ValueTuple<int, DateTime>> kv in Turbo.EmAndamento(job))
                {
                    // a folha deste Revit aparece quando ele a pega (abaixo)
                    if (kv.Value.Item1 == meuPid) continue;
                    FolhaVM v;
                    if (porChave.TryGetValue(kv.Key, out v))
                        v.Situacao = "exportando… · " + rotuloDe(kv.Value.Item1);
                }
                // trabalhador que parou com erro: avisa UMA vez só e segue
                // com os outros (a folha dele voltou para a fila e outro Revit pega)
                Dictionary<int, string> estados = Turbo.Estados(job);
                // contadas ensures each exited worker is logged at most once, and only when its
                // last state starts with "erro".
                foreach (Process p in sessoes)
                {
                    string est;
                    if (p.HasExited && contadas.Add(p.Id) && estados.TryGetValue(p.Id, out est)
                        && est.StartsWith("erro"))
                        Registrar(rotuloDe(p.Id) + " parou com " + est + ". Diário: "
                            + Path.Combine(job.Pasta, "trabalhador-" + p.Id + ".log"));
                }
                // A worker that exited with a state not starting with "erro" or "terminou" shows
                // as "fechado". A worker with no state yet shows "abrindo o Revit" while running,
                // or "fechado" once exited.
                var status = sessoes.Select(fn => rotuloDe(fn.Id) + ": " + (estados.TryGetValue(fn.Id, out string e)
                    ? (fn.HasExited && !e.StartsWith("erro") && !e.StartsWith("terminou") ? "fechado" : e)
                    : (fn.HasExited ? "fechado" : "abrindo o Revit")));
                double media = feitas > 0 ? relogio.Elapsed.TotalSeconds / feitas : 0;
                _lblStatus.Text = feitas + " de " + sel.Count + " prontas"
                    + (feitas > 0 ? " · faltam ~" + Exportador.Seg(media * (sel.Count - feitas)) : "")
                    + (sessoes.Count > 0 ? " · " + string.Join(" · ", status) : "");

                // este Revit também pega uma folha da fila e exporta
                if (!_cancelar)
                {
                    // Exporting here blocks the UI until the sheet is done. The continue skips the
                    // one-second wait, so the results are read and the next sheet taken right
                    // away.
                    TurboFolha minha = Turbo.Pegar(job, meuPid);
                    FolhaVM v;
                    if (minha != null && porChave.TryGetValue(minha.Chave, out v))
                    {
                        _grid.ScrollIntoView(v);
                        v.Situacao = "exportando… · este Revit";
                        Bombear();
                        Turbo.Exportar(_doc, job, minha, meuPid);
                        continue; // varre resultados antes de pausar
                    }
                }
                else if (!Turbo.Cancelado(job.Pasta))
                {
                    // cada Revit termina a folha em que está e para
                    Turbo.PedirCancelamento(job);
                    Registrar("Cancelando: cada Revit termina a folha em que está e para. " +
                        "Clique em Cancelar de novo para fechar os Revits extras na hora.");
                }

                // segunda passada (Matar): fecha o que ficou travado no meio de uma coisa
                if (_matar && !aMatar)
                {
                    aMatar = true;
                    foreach (Process p in sessoes)
                        try { if (!p.HasExited) p.Kill(); } catch { }
                }
                // Ends the loop once no worker is alive. With no extra sessions this happens as
                // soon as this Revit finds nothing to take, or once cancel is set.
                if (!sessoes.Any(p => !p.HasExited)) break;
                Esperar(1000);
            }

            // After the loop, remaining workers are asked to stop and then killed. Sheets still
            // queued or in progress are marked "não exportada".
            Turbo.PedirCancelamento(job); // libera quem estiver sobrando
            foreach (Process p in sessoes)
                try { if (!p.HasExited) p.Kill(); } catch { }
            foreach (FolhaVM v in sel)
                if (v.Situacao.StartsWith("na fila") || v.Situacao.StartsWith("exportando"))
                    v.Situacao = "não exportada";
        }

        /// <summary>
        /// True when the assembly reports an empty or null Location. This gates the session
        /// selector, the second tab and the subtitle wording.
        /// </summary>
        private static readonly bool DEV = string.IsNullOrEmpty(typeof(PranchasWindow).Assembly.Location);

        /// <summary>
        /// Static brushes shared by every window instance and by the static builder helpers.
        /// </summary>
        static readonly SolidColorBrush AZUL = new SolidColorBrush(Color.FromRgb(0x25, 0x63, 0xEB));
        static readonly SolidColorBrush AZUL_ESC = new SolidColorBrush(Color.FromRgb(0x1E, 0x3A, 0x8A));
        static readonly SolidColorBrush CINZA = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B));
        static readonly SolidColorBrush BORDA = new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1));
        static readonly SolidColorBrush FUNDO = new SolidColorBrush(Color.FromRgb(0xF8, 0xFA, 0xFC));
    }
}
