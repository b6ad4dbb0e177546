using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using DalreTor.Models;

namespace DalreTor.Views
{
    /// <summary>
    /// Escolha dos ambientes (caixa Selecionado + Resumo) e da configuração. Ao fechar com Gerar,
    /// a configuração já está gravada no DisciplinaConfig e a lista em Ambientes.
    /// </summary>
    public class VistasAmbienteWindow : Window
    {
        public List<AmbienteInfo> Ambientes { get; private set; }
        /// <summary>
        /// These read the checkboxes directly, so they still give the choice after the window has
        /// closed.
        /// </summary>
        public bool GerarPlanta => _chkPlanta.IsChecked == true;
        public bool GerarIso => _chkIso.IsChecked == true;

        private readonly DisciplinaConfig _cfg;
        private readonly Func<DisciplinaConfig, List<AmbienteInfo>> _detectar;
        /// <summary>
        /// One list box for the window's whole life. Mostrar swaps its ItemsSource after each
        /// detection.
        /// </summary>
        private readonly ListBox _lista = new ListBox { Height = 260, Margin = new Thickness(0, 0, 0, 10) };
        private readonly TextBox _txtParamAmbiente, _txtParamSistema, _txtHid, _txtSan, _txtMargem, _txtEscPlanta, _txtEscIso, _txtPrefixo;
        private readonly CheckBox _chkPlanta = new CheckBox { Content = "Gerar plantas", IsChecked = true, Margin = new Thickness(0, 0, 16, 0) };
        private readonly CheckBox _chkIso = new CheckBox { Content = "Gerar isométricos", IsChecked = true };

        public VistasAmbienteWindow(List<AmbienteInfo> ambientes, DisciplinaConfig cfg, Func<DisciplinaConfig, List<AmbienteInfo>> detectar)
        {
            _cfg = cfg;
            _detectar = detectar;
            Title = "Vistas por ambiente — HID / SAN";
            Width = 620;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;

            var conteudo = new StackPanel { Margin = new Thickness(16) };
            conteudo.Children.Add(new TextBlock { Text = "Ambientes (marque os que terão vistas)", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });

            var item = new FrameworkElementFactory(typeof(CheckBox));
            // TwoWay, so ticking a box writes straight to AmbienteInfo.Selecionado. Atualizar
            // reads it from there.
            item.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(AmbienteInfo.Selecionado)) { Mode = BindingMode.TwoWay });
            item.SetBinding(ContentControl.ContentProperty, new Binding(nameof(AmbienteInfo.Resumo)));
            _lista.ItemTemplate = new DataTemplate { VisualTree = item };
            conteudo.Children.Add(_lista);

            var grade = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _txtParamAmbiente = Campo(grade, "Parâmetro do ambiente", cfg.ParamAmbiente);
            _txtParamSistema = Campo(grade, "Parâmetro do sistema", cfg.ParamSistema);
            _txtHid = Campo(grade, "Abreviaturas HID", cfg.AbreviaturasHidTexto);
            _txtSan = Campo(grade, "Abreviaturas SAN", cfg.AbreviaturasSanTexto);
            // Shown in the current culture, so pt-BR shows "0,5". Atualizar turns a comma into a
            // point before parsing, so both forms are read back.
            _txtMargem = Campo(grade, "Margem (m)", cfg.MargemMetros.ToString(CultureInfo.CurrentCulture));
            _txtEscPlanta = Campo(grade, "Escala da planta 1:", cfg.EscalaPlanta.ToString());
            _txtEscIso = Campo(grade, "Escala do isométrico 1:", cfg.EscalaIsometrico.ToString());
            _txtPrefixo = Campo(grade, "Prefixo das vistas", cfg.PrefixoVista);
            conteudo.Children.Add(grade);

            var opcoes = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
            opcoes.Children.Add(_chkPlanta);
            opcoes.Children.Add(_chkIso);
            conteudo.Children.Add(opcoes);

            var botoes = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            botoes.Children.Add(Botao("Atualizar lista", (s, e) => Atualizar()));
            // Atualizar runs first, so the fields are saved to the config and the list matches
            // them before DialogResult closes the dialog.
            botoes.Children.Add(Botao("Gerar vistas", (s, e) => { Atualizar(); DialogResult = true; }));
            // Cancel saves nothing. Fields already written by an earlier "Atualizar lista" stay in
            // _cfg.
            var cancelar = Botao("Cancelar", (s, e) => DialogResult = false);
            cancelar.IsCancel = true;
            botoes.Children.Add(cancelar);
            conteudo.Children.Add(botoes);

            Content = conteudo;
            // Goes through Mostrar so that Ambientes and the list always show the same instance.
            Mostrar(ambientes);
        }

        private void Mostrar(List<AmbienteInfo> ambientes)
        {
            Ambientes = ambientes;
            _lista.ItemsSource = ambientes;
        }

        /// <summary>
        /// Grava os campos na configuração e detecta de novo (abreviaturas e parâmetros mudam a
        /// classificação); os ambientes desmarcados continuam desmarcados.
        /// </summary>
        private void Atualizar()
        {
            _cfg.ParamAmbiente = _txtParamAmbiente.Text.Trim();
            _cfg.ParamSistema = _txtParamSistema.Text.Trim();
            _cfg.AbreviaturasHid = DisciplinaConfig.ParseAbreviaturas(_txtHid.Text);
            _cfg.AbreviaturasSan = DisciplinaConfig.ParseAbreviaturas(_txtSan.Text);
            // A margin or scale that does not parse leaves the previous config value.
            if (double.TryParse(_txtMargem.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double m)) _cfg.MargemMetros = m;
            if (int.TryParse(_txtEscPlanta.Text, out int ep)) _cfg.EscalaPlanta = ep;
            if (int.TryParse(_txtEscIso.Text, out int ei)) _cfg.EscalaIsometrico = ei;
            // The prefix is stored as typed, without Trim.
            _cfg.PrefixoVista = _txtPrefixo.Text;

            // Ambientes are matched by name and level together. Only unchecked ones are
            // remembered, so ambientes that appear in a new detection come in checked.
            var desmarcados = new HashSet<string>(Ambientes.Where(a => !a.Selecionado).Select(a => a.Nome + "|" + a.NivelNome));
            var novos = _detectar(_cfg);
            foreach (var a in novos) a.Selecionado = !desmarcados.Contains(a.Nome + "|" + a.NivelNome);
            Mostrar(novos);
        }

        private static TextBox Campo(Grid grade, string rotulo, string valor)
        {
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Each field gets its own auto-sized row. The label stays in column 0 and the text box
            // goes in column 1.
            int linha = grade.RowDefinitions.Count - 1;
            var r = new TextBlock { Text = rotulo, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 8, 2) };
            var t = new TextBox { Text = valor, Margin = new Thickness(0, 2, 0, 2) };
            Grid.SetRow(r, linha);
            Grid.SetRow(t, linha);
            Grid.SetColumn(t, 1);
            grade.Children.Add(r);
            grade.Children.Add(t);
            return t;
        }

        private static Button Botao(string texto, RoutedEventHandler clique)
        {
            var b = new Button { Content = texto, Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(8, 0, 0, 0) };
            b.Click += clique;
            return b;
        }
    }
}
