/*
 * Builds and runs a WPF tab where the user marks Revit views, previews how they will be packed
 * onto new sheets with a chosen title block, and then creates those sheets. The constructor loads
 * the views, title blocks and saved options, then builds a three-column layout while the
 * _carregando flag keeps handlers from replanning. Marking a view gives it the next order number.
 * Edits to marks, margins or numbering go through PreviaVelha and Replanejar into Previa, which
 * copies the fields into the shared OpcoesMontagem, asks Montador to measure and plan, and draws
 * each planned sheet. Gerar re-measures, asks for confirmation, has Montador create the sheets,
 * saves the options for that title block and removes used non-legend views from the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Document = Autodesk.Revit.DB.Document;
using ElementId = Autodesk.Revit.DB.ElementId;
using DalreTor.Services;

namespace DalreTor.Views
{
    /// <summary>
    /// Aba "Montar folhas": em vez do Revit (drag & drop na ordem que você clica),
    /// o próprio plugin planeja e cria recortes + folhas + vistas com a escala certa.
    /// </summary>
    public class MontarAba
    {
        private readonly Document _doc;
        private readonly Action _aoGerar;
        /// <summary>
        /// Rows of the grid. The same list is the grid's ItemsSource, its default collection view
        /// holds the filter set by Filtrar, and Gerar removes entries from it.
        /// </summary>
        private readonly List<VistaVM> _vistas;
        /// <summary>
        /// Title blocks found in the document. The combo lists their names in the same order, so a
        /// combo index is also an index into this list.
        /// </summary>
        private readonly List<CarimboInfo> _carimbos;
        /// <summary>
        /// Options shared by every step: LerOpcoes overwrites them from the fields, Planejar and
        /// Desenhar read them, and Gerar saves them for the chosen title block.
        /// </summary>
        private readonly OpcoesMontagem _o;

        private DataGrid _grid;
        private TextBox _txtBusca, _txtEsq, _txtDir, _txtTopo, _txtBase, _txtCarimbo,
            _txtEspaco, _txtPrefixo, _txtInicio, _txtDigitos, _txtSufixo, _txtNome;
        private ComboBox _cmbTipo, _cmbCarimbo, _cmbLado;
        private CheckBox _chkCentralizar, _chkPorTamanho, _chkNumerarNome;
        private WrapPanel _previa;
        private TextBlock _lblContagem, _lblStatus;
        private Button _btnGerar;
        /// <summary>
        /// Current plan. Null means there is no preview, and while it is null Replanejar and
        /// PreviaVelha do nothing, so only Atualizar prévia produces a first plan.
        /// </summary>
        private List<FolhaPlano> _plano;
        /// <summary>
        /// Highest order number handed out so far. Marking a view assigns ++_contador, so A, B and
        /// C marked in turn get 1, 2 and 3.
        /// </summary>
        private int _contador;

        public UIElement Conteudo { get; }

        /// <summary>
        /// True while the UI is being built or fields are filled from code, so TextChanged and
        /// SelectionChanged handlers skip replanning during that time.
        /// </summary>
        private bool _carregando = true;

        public MontarAba(Document doc, Action aoGerar)
        {
            _doc = doc;
            _aoGerar = aoGerar;
            _vistas = Montador.Vistas(doc).Select(v => new VistaVM(v)).ToList();
            _carimbos = Montador.Carimbos(doc);
            _o = ConfigMontagem.Ler();
            // The UI is built with _carregando still true. Clearing it only afterwards means later
            // user edits can replan, and Contar fills the count label once it exists.
            Conteudo = Montar();
            _carregando = false;
            Contar();
        }

        private UIElement Montar()
        {
            var raiz = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            raiz.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(400) });                 // vistas
            raiz.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // prévia
            raiz.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });                 // carimbo

            // ---------- 1. vistas ----------
            var painelVistas = new DockPanel { Margin = new Thickness(0, 0, 12, 0) };

            var filtros = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            // The first entry stands for no type filter, because Filtrar treats SelectedIndex 0 as
            // a null type. The other entries are the distinct view types, sorted.
            var tipos = new List<string> { "Todos os tipos" };
            tipos.AddRange(_vistas.Select(v => v.Tipo).Distinct().OrderBy(t => t));
            _cmbTipo = new ComboBox { ItemsSource = tipos, SelectedIndex = 0, Width = 140, Margin = new Thickness(0, 0, 8, 0) };
            _cmbTipo.SelectionChanged += (s, a) => Filtrar();
            DockPanel.SetDock(_cmbTipo, Dock.Left);
            filtros.Children.Add(_cmbTipo);
            _txtBusca = new TextBox { Padding = new Thickness(4, 3, 4, 3), VerticalContentAlignment = VerticalAlignment.Center };
            _txtBusca.TextChanged += (s, a) => Filtrar();
            filtros.Children.Add(_txtBusca);
            DockPanel.SetDock(filtros, Dock.Top);
            painelVistas.Children.Add(filtros);

            var marcar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            marcar.Children.Add(Botao("Marcar visíveis", (s, a) =>
            {
                // Visiveis reads the filtered default view, so only rows that pass the current
                // type and search filter are marked. They are marked in the order the view lists
                // them, and that order becomes their sheet order.
                foreach (var v in Visiveis()) v.Marcada = true;
            }, false));
            marcar.Children.Add(Botao("Desmarcar todas", (s, a) =>
            {
                foreach (var v in _vistas) v.Marcada = false;
                // Each unmark above already renumbers through Desnumerar. Resetting the counter
                // afterwards makes the next marked view start again at 1.
                _contador = 0;
            }, false));
            DockPanel.SetDock(marcar, Dock.Bottom);
            painelVistas.Children.Add(marcar);

            _lblContagem = new TextBlock
            {
                Foreground = CINZA, Margin = new Thickness(2, 6, 0, 0), TextWrapping = TextWrapping.Wrap
            };
            DockPanel.SetDock(_lblContagem, Dock.Bottom);
            painelVistas.Children.Add(_lblContagem);

            _grid = new DataGrid
            {
                AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                RowHeight = 24, Background = Brushes.White, IsReadOnly = true,
                HorizontalGridLinesBrush = CINZA_CLARO,
                SelectionMode = DataGridSelectionMode.Extended,
                ItemsSource = _vistas
            };
            // Check box column bound two-way with a PropertyChanged trigger, so a click writes
            // Marcada at once and fires the numbering handler attached below.
            var tpl = new FrameworkElementFactory(typeof(CheckBox));
            tpl.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                new System.Windows.Data.Binding("Marcada") { Mode = System.Windows.Data.BindingMode.TwoWay,
                    UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
            tpl.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            tpl.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            _grid.Columns.Add(new DataGridTemplateColumn { Header = "✓", Width = 30,
                CellTemplate = new DataTemplate { VisualTree = tpl } });
            _grid.Columns.Add(new DataGridTextColumn { Header = "Ordem", Binding = new System.Windows.Data.Binding("OrdemTexto"), Width = 48 });
            _grid.Columns.Add(new DataGridTextColumn { Header = "Vista", Binding = new System.Windows.Data.Binding("Nome"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            _grid.Columns.Add(new DataGridTextColumn { Header = "Tipo", Binding = new System.Windows.Data.Binding("Tipo"), Width = 85 });
            _grid.Columns.Add(new DataGridTextColumn { Header = "Escala", Binding = new System.Windows.Data.Binding("Escala"), Width = 55 });
            _grid.Columns.Add(new DataGridTextColumn { Header = "No papel", Binding = new System.Windows.Data.Binding("Tamanho"), Width = 95 });
            _grid.PreviewKeyDown += (s, a) =>
            {
                // Space sets every selected row to the opposite of the first selected row's state.
                // For example, if the first selected row is unmarked, all selected rows become
                // marked. Handled keeps the key from reaching the grid's own handling.
                if (a.Key != System.Windows.Input.Key.Space || _grid.SelectedItems.Count == 0) return;
                var itens = _grid.SelectedItems.OfType<VistaVM>().ToList();
                bool marcar2 = !itens[0].Marcada;
                foreach (var v2 in itens) v2.Marcada = marcar2;
                a.Handled = true;
            };
            foreach (var vm in _vistas)
                vm.PropertyChanged += (s, a) =>
                {
                    if (a.PropertyName != "Marcada") return;
                    var v = (VistaVM)s;
                    // Marking a view that has no order appends it at ++_contador. Unmarking a
                    // numbered view closes the gap in the numbering. After either, the count and
                    // the preview are refreshed.
                    if (v.Marcada && v.Ordem == 0) v.Ordem = ++_contador;
                    else if (!v.Marcada && v.Ordem > 0) Desnumerar(v);
                    Contar();
                    PreviaVelha();
                };
            painelVistas.Children.Add(_grid);
            Grid.SetColumn(painelVistas, 0);
            raiz.Children.Add(painelVistas);

            // ---------- 2. prévia + gerar ----------
            var painelPrevia = new DockPanel { Margin = new Thickness(0, 0, 12, 0) };
            var linhaBotoes = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
            linhaBotoes.Children.Add(Botao("Atualizar prévia", (s, a) => Previa(true)));
            _btnGerar = Botao("Gerar folhas", (s, a) => Gerar(), true);
            _btnGerar.Padding = new Thickness(20, 6, 20, 6);
            _btnGerar.IsEnabled = false;
            linhaBotoes.Children.Add(_btnGerar);
            DockPanel.SetDock(linhaBotoes, Dock.Bottom);
            painelPrevia.Children.Add(linhaBotoes);
            _lblStatus = new TextBlock { Foreground = AZUL_ESC, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), MaxHeight = 90 };
            DockPanel.SetDock(_lblStatus, Dock.Bottom);
            painelPrevia.Children.Add(_lblStatus);
            _previa = new WrapPanel { Margin = new Thickness(4) };
            var rolavel = new ScrollViewer
            {
                Content = _previa, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                BorderBrush = BORDA, BorderThickness = new Thickness(1)
            };
            painelPrevia.Children.Add(rolavel);
            Grid.SetColumn(painelPrevia, 1);
            raiz.Children.Add(painelPrevia);

            // ---------- 3. carimbo + arrumação ----------
            var lateral = new StackPanel();
            var rlateral = new ScrollViewer { Content = lateral, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Grid.SetColumn(rlateral, 2);
            raiz.Children.Add(rlateral);

            lateral.Children.Add(Titulo("Carimbo"));
            _cmbCarimbo = new ComboBox { ItemsSource = _carimbos.Select(c => c.Nome).ToList() };
            // Reselects the last used title block by name. FindIndex returns -1 when that name is
            // absent, so Math.Max falls back to the first entry. An empty list leaves no
            // selection.
            int ult = _carimbos.FindIndex(c => c.Nome == ConfigMontagem.UltimoCarimbo);
            _cmbCarimbo.SelectedIndex = _carimbos.Count == 0 ? -1 : Math.Max(0, ult);
            // Margins are stored per title block, so they are reloaded before replanning with
            // them.
            _cmbCarimbo.SelectionChanged += (s, a) => { CarregarMargens(); Replanejar(); };
            lateral.Children.Add(_cmbCarimbo);

            lateral.Children.Add(Titulo("Área para as vistas (mm)"));
            _txtEsq = Num(); _txtDir = Num(); _txtTopo = Num(); _txtBase = Num();
            var g1 = new Grid();
            for (int i = 0; i < 4; i++) g1.ColumnDefinitions.Add(new ColumnDefinition());
            AddCampo(g1, 0, "Esq.", _txtEsq);
            AddCampo(g1, 1, "Dir.", _txtDir);
            AddCampo(g1, 2, "Topo", _txtTopo);
            AddCampo(g1, 3, "Base", _txtBase);
            lateral.Children.Add(g1);
            // The index order here must match CarregarMargens and LerOpcoes: 0 is right, 1 is
            // bottom and 2 is no strip.
            _cmbLado = new ComboBox { ItemsSource = new[] { "à direita", "embaixo", "sem faixa" }, Width = 100 };
            _txtCarimbo = Num();
            var faixa = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var la = new TextBlock { Text = "Faixa do carimbo", VerticalAlignment = VerticalAlignment.Center, Width = 105 };
            DockPanel.SetDock(la, Dock.Left); faixa.Children.Add(la);
            DockPanel.SetDock(_cmbLado, Dock.Left); faixa.Children.Add(_cmbLado);
            _txtCarimbo.Margin = new Thickness(6, 0, 0, 0); faixa.Children.Add(_txtCarimbo);
            lateral.Children.Add(faixa);
            lateral.Children.Add(Dica("A faixa é a parte da folha que fica para a legenda do carimbo. Confira na prévia: a área tracejada é onde as vistas podem ir. Fica gravado para cada carimbo."));

            lateral.Children.Add(Titulo("Arrumação"));
            _txtEspaco = Num(_o.Espaco);
            lateral.Children.Add(Rotulado("Espaço entre vistas (mm)", _txtEspaco));
            _chkCentralizar = new CheckBox { Content = "Centralizar as vistas na área", IsChecked = _o.Centralizar, Margin = new Thickness(0, 4, 0, 0) };
            _chkPorTamanho = new CheckBox { Content = new TextBlock { Text = "Aproveitar melhor o espaço (das maiores para as menores; muda a ordem)", TextWrapping = TextWrapping.Wrap }, IsChecked = _o.PorTamanho, Margin = new Thickness(0, 4, 0, 0) };
            lateral.Children.Add(_chkCentralizar);
            lateral.Children.Add(_chkPorTamanho);

            lateral.Children.Add(Titulo("Folhas novas"));
            _txtPrefixo = Texto(_o.Prefixo); _txtInicio = Num(_o.Inicio); _txtDigitos = Num(_o.Digitos); _txtSufixo = Texto(_o.Sufixo);
            var g2 = new Grid();
            for (int i = 0; i < 4; i++) g2.ColumnDefinitions.Add(new ColumnDefinition());
            AddCampo(g2, 0, "Prefixo", _txtPrefixo);
            AddCampo(g2, 1, "Início", _txtInicio);
            AddCampo(g2, 2, "Dígitos", _txtDigitos);
            AddCampo(g2, 3, "Sufixo", _txtSufixo);
            lateral.Children.Add(g2);
            lateral.Children.Add(Botao("Usar o próximo número livre", (s, a) => ProximoLivre()));
            _txtNome = Texto(_o.Nome);
            lateral.Children.Add(Rotulado("Nome da folha", _txtNome));
            _chkNumerarNome = new CheckBox { Content = "Numerar o nome se der mais de uma folha (01, 02…)", IsChecked = _o.NumerarNome, Margin = new Thickness(0, 4, 0, 0) };
            lateral.Children.Add(_chkNumerarNome);

            // Fills the margin fields for the initial title block before the change handlers below
            // are attached. After that, every field edit replans, but only once a plan exists.
            CarregarMargens();
            foreach (var t in new[] { _txtEsq, _txtDir, _txtTopo, _txtBase, _txtCarimbo, _txtEspaco, _txtPrefixo, _txtInicio, _txtDigitos, _txtSufixo, _txtNome })
                t.TextChanged += (s, a) => Replanejar();
            _cmbLado.SelectionChanged += (s, a) => Replanejar();
            foreach (var c in new[] { _chkCentralizar, _chkPorTamanho, _chkNumerarNome })
            {
                c.Checked += (s, a) => Replanejar();
                c.Unchecked += (s, a) => Replanejar();
            }
            // With no title blocks the combo stays at -1, and Previa stops at its first check.
            _lblStatus.Text = _carimbos.Count == 0 ? "Este projeto não tem família de carimbo carregada." : "Marque as vistas e clique em Atualizar prévia.";
            return raiz;
        }

        // ---------- ajudantes de layout ----------

        private static TextBlock Titulo(string t)
        {
            return new TextBlock
            {
                Text = t, FontWeight = FontWeights.SemiBold, FontSize = 13.5,
                Margin = new Thickness(0, 10, 0, 5), Foreground = AZUL_ESC
            };
        }

        private static TextBlock Dica(string t)
        {
            return new TextBlock { Text = t, Foreground = CINZA, TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Margin = new Thickness(0, 4, 0, 0) };
        }

        private static TextBox Num(double v = 0)
        {
            // Uses pt-BR formatting, so 12.5 shows as "12,5" and 10 shows as "10". LerNum reads
            // the comma back.
            return new TextBox { Text = v.ToString("0.##", CultureInfo.GetCultureInfo("pt-BR")), Padding = new Thickness(3, 2, 3, 2), Margin = new Thickness(0, 0, 4, 0) };
        }

        private static TextBox Texto(string v)
        {
            return new TextBox { Text = v ?? "", Padding = new Thickness(3, 2, 3, 2), Margin = new Thickness(0, 0, 4, 0) };
        }

        private static void AddCampo(Grid g, int col, string rotulo, TextBox t)
        {
            var p = new StackPanel();
            p.Children.Add(new TextBlock { Text = rotulo, Foreground = CINZA, FontSize = 11 });
            p.Children.Add(t);
            Grid.SetColumn(p, col);
            g.Children.Add(p);
        }

        private static DockPanel Rotulado(string rotulo, FrameworkElement el)
        {
            var p = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
            var tb = new TextBlock { Text = rotulo, Width = 150, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(tb, Dock.Left);
            p.Children.Add(tb);
            p.Children.Add(el);
            return p;
        }

        private static Button Botao(string texto, RoutedEventHandler clique, bool principal = false)
        {
            var b = new Button
            {
                Content = texto, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 4, 8, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = principal ? AZUL : Brushes.White,
                Foreground = principal ? Brushes.White : AZUL_ESC,
                BorderBrush = principal ? AZUL : BORDA,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            b.Click += clique;
            return b;
        }

        // ---------- vistas ----------

        private IEnumerable<VistaVM> Visiveis()
        {
            // The default view is the one the grid displays, so the Filter set in Filtrar also
            // applies here.
            return System.Windows.Data.CollectionViewSource.GetDefaultView(_vistas).Cast<VistaVM>();
        }

        private void Filtrar()
        {
            string t = (_txtBusca.Text ?? "").Trim();
            // A blank search, or "all types" at index 0, turns off that half of the filter. Names
            // match as a case-insensitive substring, so "corte" matches "Corte AA".
            string tipo = _cmbTipo.SelectedIndex > 0 ? _cmbTipo.SelectedItem as string : null;
            System.Windows.Data.CollectionViewSource.GetDefaultView(_vistas).Filter = o =>
            {
                var v = (VistaVM)o;
                return (tipo == null || v.Tipo == tipo) &&
                       (t.Length == 0 || v.Nome.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0);
            };
        }

        private void Contar()
        {
            // Returns early if the label has not been built yet.
            if (_lblContagem == null) return;
            _lblContagem.Text = string.Format("{0} de {1} vista(s) marcada(s). A ordem na folha é a ordem em que você marca. ",
                _vistas.Count(v => v.Marcada), _vistas.Count) +
                "Aparecem só as vistas que ainda não estão em folha (legenda pode repetir). Dica: selecione várias linhas e aperte Espaço.";
        }

        private void Desnumerar(VistaVM vm)
        {
            // Example: orders A=1, B=2, C=3. Unmarking B gives B=0, C=2 and a counter of 2, so the
            // next marked view gets 3. Math.Max keeps the counter from going below zero.
            int era = vm.Ordem;
            vm.Ordem = 0;
            foreach (var v in _vistas)
                if (v.Ordem > era) v.Ordem--;
            _contador = Math.Max(0, _contador - 1);
        }

        // ---------- carimbo / margens ----------

        private static double LerNum(TextBox t, double padrao)
        {
            double v;
            // Commas become dots and parsing uses the invariant culture, so "12,5" and "12.5" both
            // read as 12.5. Anything that fails to parse, including empty text, returns padrao.
            return double.TryParse((t.Text ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : padrao;
        }

        private CarimboInfo Carimbo
        {
            // Null when nothing is selected or the index falls outside the list.
            get { return _cmbCarimbo.SelectedIndex >= 0 && _cmbCarimbo.SelectedIndex < _carimbos.Count ? _carimbos[_cmbCarimbo.SelectedIndex] : null; }
        }

        private void CarregarMargens()
        {
            var o = ConfigMontagem.Margens(Carimbo?.Nome ?? "", _o);
            // Saves and restores _carregando instead of setting it to false, so a call made during
            // construction stays suppressed. Without this, each field assignment would trigger
            // Replanejar with half-updated margins.
            bool era = _carregando;
            _carregando = true;
            _txtEsq.Text = Fmt(o.MargemEsq);
            _txtDir.Text = Fmt(o.MargemDir);
            _txtTopo.Text = Fmt(o.MargemTopo);
            _txtBase.Text = Fmt(o.MargemBase);
            // "baixo" maps to 1 and "nenhum" to 2. Any other stored value, including "direita",
            // maps to 0.
            _cmbLado.SelectedIndex = o.LadoCarimbo == "baixo" ? 1 : o.LadoCarimbo == "nenhum" ? 2 : 0;
            _txtCarimbo.Text = Fmt(o.TamanhoCarimbo);
            _carregando = era;
        }

        private static string Fmt(double v) { return v.ToString("0.##", CultureInfo.GetCultureInfo("pt-BR")); }

        private void LerOpcoes()
        {
            // Copies every field into _o with fallbacks. Unreadable margins become 10, the title
            // strip 185, and the spacing 15; spacing is floored at 0 and the start number at 1.
            _o.MargemEsq = LerNum(_txtEsq, 10);
            _o.MargemDir = LerNum(_txtDir, 10);
            _o.MargemTopo = LerNum(_txtTopo, 10);
            _o.MargemBase = LerNum(_txtBase, 10);
            _o.LadoCarimbo = _cmbLado.SelectedIndex == 1 ? "baixo" : _cmbLado.SelectedIndex == 2 ? "nenhum" : "direita";
            _o.TamanhoCarimbo = LerNum(_txtCarimbo, 185);
            _o.Espaco = Math.Max(0, LerNum(_txtEspaco, 15));
            _o.Centralizar = _chkCentralizar.IsChecked.GetValueOrDefault();
            _o.PorTamanho = _chkPorTamanho.IsChecked.GetValueOrDefault();
            _o.Prefixo = _txtPrefixo.Text ?? "";
            _o.Sufixo = _txtSufixo.Text ?? "";
            // The int cast truncates, so "2,7" becomes 2. Digits are clamped to 1..6, so 9 becomes
            // 6 and 0 becomes 1.
            _o.Inicio = (int)Math.Max(0, LerNum(_txtInicio, 1));
            _o.Digitos = (int)Math.Min(6, Math.Max(1, LerNum(_txtDigitos, 2)));
            // A blank name falls back to "DETALHES". Any other name is trimmed.
            _o.Nome = string.IsNullOrWhiteSpace(_txtNome.Text) ? "DETALHES" : _txtNome.Text.Trim();
            _o.NumerarNome = _chkNumerarNome.IsChecked.GetValueOrDefault();
        }

        private void ProximoLivre()
        {
            LerOpcoes();
            int maior = 0;
            // Only used numbers that start with the prefix count, compared case-insensitively. The
            // suffix is stripped when present, and the rest must parse as an integer. With an
            // empty prefix, every number is considered.
            foreach (var n in Montador.NumerosUsados(_doc))
            {
                if (!n.StartsWith(_o.Prefixo, StringComparison.OrdinalIgnoreCase)) continue;
                string r = n.Substring(_o.Prefixo.Length);
                if (_o.Sufixo.Length > 0 && r.EndsWith(_o.Sufixo, StringComparison.OrdinalIgnoreCase))
                    r = r.Substring(0, r.Length - _o.Sufixo.Length);
                int num;
                if (int.TryParse(r, out num)) maior = Math.Max(maior, num);
            }
            // Example: prefix "A-", used A-03, A-10 and B-20. B-20 is skipped, the maximum is 10,
            // and Início becomes 11. With no matches, Início becomes 1.
            _txtInicio.Text = (maior + 1).ToString(CultureInfo.InvariantCulture);
        }

        // ---------- prévia e geração ----------

        private void PreviaVelha()
        {
            if (_carregando || _plano == null) return;
            // Only Previa(true) measures views, so Gerar is disabled until the user refreshes the
            // preview.
            if (_vistas.Any(v => v.Marcada && !v.V.Medida)) // marcou vista nova: tem que medir
            {
                _btnGerar.IsEnabled = false;
                _lblStatus.Text = "A seleção mudou: clique em Atualizar prévia.";
                return;
            }
            Replanejar();
        }

        private void Replanejar()
        {
            if (_carregando || _plano == null) return;
            // Also triggers when the user switches to a title block that has not been measured
            // yet.
            if (_vistas.Any(v => v.Marcada && !v.V.Medida) || Carimbo == null || !Carimbo.Medido)
            {
                _btnGerar.IsEnabled = false;
                _lblStatus.Text = "Mudou o carimbo ou a seleção: clique em Atualizar prévia.";
                return;
            }
            // Everything needed is measured, so the plan is rebuilt from the stored measurements
            // without measuring the document again.
            Previa(false);
        }

        private void Previa(bool medir)
        {
            var c = Carimbo;
            if (c == null) { _lblStatus.Text = "Escolha o carimbo."; return; }
            // Marked views sorted by their order numbers, which is the sequence Planejar receives.
            var sel = _vistas.Where(v => v.Marcada).OrderBy(v => v.Ordem).Select(v => v.V).ToList();
            if (sel.Count == 0)
            {
                _lblStatus.Text = "Marque as vistas que vão para as folhas.";
                _previa.Children.Clear();
                // Clearing the plan also means later edits do not replan until Atualizar prévia is
                // clicked again.
                _plano = null;
                _btnGerar.IsEnabled = false;
                return;
            }
            LerOpcoes();

            if (medir)
            {
                try
                {
                    // Measures the chosen title block and the selected views in the document.
                    Montador.Medir(_doc, c, sel);
                    foreach (var vm in _vistas.Where(v => v.Marcada)) vm.Avisar();
                }
                catch (Exception ex) { _lblStatus.Text = "Não consegui medir as vistas: " + ex.Message; _plano = null; _previa.Children.Clear(); _btnGerar.IsEnabled = false; return; }
            }
            // Without title block measurements there is nothing to plan against.
            if (!c.Medido) { _lblStatus.Text = "Não consegui medir o carimbo escolhido."; _plano = null; _previa.Children.Clear(); _btnGerar.IsEnabled = false; return; }

            var avisos = new List<string>();
            // Planejar receives the sheet numbers already in use and adds warnings to avisos,
            // which are appended to the status text.
            _plano = Montador.Planejar(sel, c, _o, Montador.NumerosUsados(_doc), avisos);
            Desenhar(c);
            // Counts selected views that carry a non-empty Erro, which the message reports as
            // unable to go onto a sheet.
            int semFolha = sel.Count(v => v.Erro.Length > 0);
            var msg = new System.Text.StringBuilder();
            msg.Append($"{_plano.Count} folha(s) com {_plano.Sum(p => p.Itens.Count)} vista(s) · carimbo {c.Largura:0} × {c.Altura:0} mm.");
            if (semFolha > 0) msg.Append($" {semFolha} vista(s) não podem ir para folha (veja a coluna No papel).");
            foreach (var a in avisos) msg.Append(" ⚠ " + a);
            _lblStatus.Text = msg.ToString();
            // Gerar is enabled only when at least one sheet was planned.
            _btnGerar.IsEnabled = _plano.Count > 0;
        }

        private void Desenhar(CarimboInfo c)
        {
            _previa.Children.Clear();
            if (_plano == null) return;
            // Scales each sheet to 330 px wide. For example, an 841 mm wide block gives about
            // 0.392 px/mm, so a 594 mm height draws about 233 px tall. Math.Max(1, …) avoids
            // dividing by a zero width.
            double esc = 330.0 / Math.Max(1, c.Largura);
            // X shifts the sheet so Xmin lands at 0 on the canvas, and Y subtracts from Ymax so
            // the top edge lands at 0.
            Func<double, double> X = mm => (mm - c.Xmin) * esc;
            Func<double, double> Y = mm => (c.Ymax - mm) * esc; // y em mm cresce pra cima; na tela, pra baixo

            foreach (var f in _plano)
            {
                var cv = new Canvas { Width = c.Largura * esc, Height = c.Altura * esc, Background = Brushes.White, ClipToBounds = true };
                Ret(cv, X(c.Xmin), Y(c.Ymax), c.Largura * esc, c.Altura * esc, null, CINZA, 1.2, null);
                // Grey strip for the title block. On the right it runs from the plan's right area
                // edge to the right margin; at the bottom it runs from the bottom margin up to the
                // area's lower edge. "nenhum" draws no strip.
                if (_o.LadoCarimbo == "direita")
                    Ret(cv, X(f.AreaR), Y(c.Ymax - _o.MargemTopo),
                        (c.Xmax - _o.MargemDir - f.AreaR) * esc, (c.Altura - _o.MargemTopo - _o.MargemBase) * esc, CINZA_CLARO, null, 0, null);
                else if (_o.LadoCarimbo == "baixo")
                    Ret(cv, X(c.Xmin + _o.MargemEsq), Y(f.AreaB),
                        (c.Largura - _o.MargemEsq - _o.MargemDir) * esc, (f.AreaB - c.Ymin - _o.MargemBase) * esc, CINZA_CLARO, null, 0, null);
                // Dashed blue rectangle for the usable area the planner computed for this sheet.
                Ret(cv, X(f.AreaL), Y(f.AreaT), (f.AreaR - f.AreaL) * esc, (f.AreaT - f.AreaB) * esc,
                    null, AZUL, 1.0, new System.Windows.Media.DoubleCollection { 4, 3 });
                foreach (var it in f.Itens)
                {
                    var v = it.Vista;
                    // The light fill uses the view's width and height, offset from the item centre
                    // by Fx0 and Fy1. The outline box is BoxW × BoxH centred on (Cx, Cy) and turns
                    // orange when the sheet is flagged Grande.
                    Ret(cv, X(it.Cx + v.Fx0), Y(it.Cy + v.Fy1), v.LarguraMm * esc, v.AlturaMm * esc, AZUL_CLARO, null, 0, null);
                    Ret(cv, X(it.Cx - v.BoxW / 2), Y(it.Cy + v.BoxH / 2), v.BoxW * esc, v.BoxH * esc, null, f.Grande ? LARANJA : AZUL_ESC, 1, null);
                    // The label is trimmed to the box width minus 4 px, but never narrower than 20
                    // px.
                    var t = new TextBlock { Text = v.Nome, FontSize = 8.5, Foreground = AZUL_ESC, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = Math.Max(20, v.BoxW * esc - 4) };
                    Canvas.SetLeft(t, X(it.Cx - v.BoxW / 2) + 2); Canvas.SetTop(t, Y(it.Cy + v.BoxH / 2) + 1);
                    cv.Children.Add(t);
                }
                var painel = new StackPanel { Margin = new Thickness(6) };
                painel.Children.Add(new Border { Child = cv, BorderBrush = BORDA, BorderThickness = new Thickness(1) });
                painel.Children.Add(new TextBlock
                {
                    Text = f.Numero + " · " + f.Nome + " · " + f.Itens.Count + " vista(s)" + (f.Grande ? " · maior que a área!" : ""),
                    Foreground = f.Grande ? LARANJA : AZUL_ESC, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 3, 0, 0),
                    MaxWidth = cv.Width, TextTrimming = TextTrimming.CharacterEllipsis
                });
                _previa.Children.Add(painel);
            }
        }

        private static void Ret(Canvas cv, double x, double y, double w, double h, Brush fill, Brush stroke, double esp, System.Windows.Media.DoubleCollection traco)
        {
            // Zero or negative sizes are skipped, for example a strip whose margins leave no
            // width.
            if (w <= 0 || h <= 0) return;
            var r = new Rectangle { Width = w, Height = h, Fill = fill, Stroke = stroke, StrokeThickness = esp, StrokeDashArray = traco };
            Canvas.SetLeft(r, x); Canvas.SetTop(r, y); cv.Children.Add(r);
        }

        private void Gerar()
        {
            var c = Carimbo;
            if (c == null || _plano == null || _plano.Count == 0) return;
            // The plan is rebuilt with fresh measurements just before sheets are created. It can
            // come back empty, which is why the check is repeated.
            Previa(true); // garante que a prévia é da seleção atual
            if (_plano == null || _plano.Count == 0) return;
            int total = _plano.Sum(p => p.Itens.Count);
            // Lists the planned sheet numbers. Answering anything other than Yes leaves everything
            // unchanged.
            if (MessageBox.Show(string.Format("Criar {0} folha(s) ({1}) com {2} vista(s)?\n\nUm Ctrl+Z no Revit desfaz tudo.",
                    _plano.Count, string.Join(", ", _plano.Select(p => p.Numero)), total),
                    "Montar pranchas", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            var avisos = new List<string>();
            List<Autodesk.Revit.DB.ViewSheet> sheets;
            // On failure only the status changes. Options are not saved and the list stays as it
            // was.
            try
            {
                sheets = Montador.Gerar(_doc, c, _plano, avisos);
            }
            catch (Exception ex) { _lblStatus.Text = "Erro ao gerar: " + ex.Message; return; }

            // Saved under the title block's name, so CarregarMargens restores these margins the
            // next time that block is chosen.
            ConfigMontagem.Gravar(c.Nome, _o);
            // Tira da lista as vistas que já viraram folha (as legendas continuam disponíveis)
            var usadas = new HashSet<ElementId>(_plano.SelectMany(p => p.Itens).Where(i => !i.Vista.Legenda).Select(i => i.Vista.Vista.Id));
            _vistas.RemoveAll(v => usadas.Contains(v.V.Vista.Id));
            // Each unmark fires the per-row handler, which renumbers and recounts. The counter is
            // reset afterwards so numbering starts fresh.
            foreach (var v in _vistas) v.Marcada = false;
            _contador = 0;
            // _vistas is a plain List, so the grid needs an explicit refresh to drop the removed
            // rows.
            _grid.Items.Refresh();
            _plano = null;
            _previa.Children.Clear();
            _btnGerar.IsEnabled = false;
            Contar();
            _lblStatus.Text = string.Format("Pronto: {0} folha(s) criada(s): {1}.",
                sheets.Count, string.Join(", ", sheets.Select(f => f.SheetNumber + " " + f.Name))) +
                (avisos.Count > 0 ? " ⚠ " + string.Join(" · ", avisos) : "") +
                " Elas já aparecem na aba Exportar.";
            // The callback lets the host react to the new sheets. Any exception it throws is
            // caught here, so the success message stays in place.
            try { _aoGerar?.Invoke(); } catch { }
        }

        private static readonly SolidColorBrush AZUL = new SolidColorBrush(Color.FromRgb(37, 99, 235));
        private static readonly SolidColorBrush AZUL_ESC = new SolidColorBrush(Color.FromRgb(30, 58, 138));
        /// <summary>
        /// Same blue as AZUL at alpha 60 out of 255, used as the translucent fill behind view boxes
        /// in the preview.
        /// </summary>
        private static readonly SolidColorBrush AZUL_CLARO = new SolidColorBrush(Color.FromArgb(60, 37, 99, 235));
        private static readonly SolidColorBrush CINZA = new SolidColorBrush(Color.FromRgb(100, 116, 139));
        private static readonly SolidColorBrush CINZA_CLARO = new SolidColorBrush(Color.FromRgb(226, 232, 240));
        private static readonly SolidColorBrush BORDA = new SolidColorBrush(Color.FromRgb(203, 213, 225));
        private static readonly SolidColorBrush LARANJA = new SolidColorBrush(Color.FromRgb(234, 88, 12));
    }
}
