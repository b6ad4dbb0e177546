using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using DalreTor.Services;

namespace DalreTor.Views
{
    /// <summary>
    /// A janela dos parâmetros: roda os trabalhos sobre o modelo ou a seleção e mostra o resultado. Fecha com
    /// Acao = Selecionar quando o usuário quer escolher elementos no Revit e voltar, ou Fechar.
    /// </summary>
    public class ParametrosWindow : Window
    {
        /// <summary>
        /// Defaults to Fechar, so closing from the title bar reports Fechar; only the "Selecionar
        /// no Revit…" button reports Selecionar.
        /// </summary>
        public AcaoParametros Acao { get; private set; } = AcaoParametros.Fechar;

        private readonly TextBox resultado;

        public ParametrosWindow(Document doc, ICollection<ElementId> selecao)
        {
            Title = "Parâmetros ZENMEVEX";
            Width = 640;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;

            // Counted once when the window opens. The selection buttons below keep the enabled
            // state this count gives them, and the selection does not change while the window is
            // open.
            int hidro = Preenchedor.ContarHidro(doc, selecao);
            var raiz = new StackPanel { Margin = new Thickness(16) };
            raiz.Children.Add(new TextBlock { Text = "Parâmetros ZENMEVEX", FontSize = 18, FontWeight = FontWeights.SemiBold });
            raiz.Children.Add(new TextBlock { Text = "Preenche os parâmetros da planilha nos elementos hidro.", Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 10) });

            var linhaSel = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            var selecionar = Botao("Selecionar no Revit…", () => Fechar(AcaoParametros.Selecionar));
            DockPanel.SetDock(selecionar, Dock.Right);
            linhaSel.Children.Add(selecionar);
            linhaSel.Children.Add(new TextBlock { Text = $"Seleção: {selecao.Count} elemento(s), {hidro} hidro", VerticalAlignment = VerticalAlignment.Center });
            raiz.Children.Add(linhaSel);

            // Automático: Sistema e Classificação
            var op = new OpcoesAuto();
            var sistema = new CheckBox { Content = "Sistema", IsChecked = op.Sistema, Margin = new Thickness(0, 0, 12, 0) };
            var classificacao = new CheckBox { Content = "Classificação", IsChecked = op.Classificacao, Margin = new Thickness(0, 0, 12, 0) };
            var criar = new CheckBox { Content = "Criar os parâmetros que faltam", IsChecked = op.CriarParametros };
            // Reads the checkboxes when a button is clicked, not when the window is built.
            // IsChecked is bool?, so an indeterminate (null) box counts as false.
            OpcoesAuto Opcoes() => new OpcoesAuto { Sistema = sistema.IsChecked == true, Classificacao = classificacao.IsChecked == true, CriarParametros = criar.IsChecked == true };
            var auto = new StackPanel();
            auto.Children.Add(Linha(sistema, classificacao, criar));
            var naSelecao = Botao("Na seleção", () => Rodar(() => ParametrosCommand.Auto(doc, selecao, Opcoes())));
            naSelecao.IsEnabled = hidro > 0;
            // The whole-model run passes null where the selection run passes the selection.
            auto.Children.Add(Linha(Botao("No modelo inteiro", () => Rodar(() => ParametrosCommand.Auto(doc, null, Opcoes()))), naSelecao));
            raiz.Children.Add(new GroupBox { Header = "Automático — Sistema e Classificação", Content = auto, Padding = new Thickness(6), Margin = new Thickness(0, 0, 0, 8) });

            // À mão: um parâmetro na seleção
            var parametro = new ComboBox { ItemsSource = Catalogo.Manuais, DisplayMemberPath = "Nome", SelectedIndex = 0, Width = 240, Margin = new Thickness(0, 0, 8, 0) };
            var valor = new TextBox { Width = 200, Margin = new Thickness(0, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center };
            // The value text goes to Aplicar exactly as typed. The parameter is whatever item the
            // combo shows at click time, starting at the first catalogue entry.
            var aplicar = Botao("Aplicar na seleção", () => Rodar(() => ParametrosCommand.Aplicar(doc, selecao, (ParamZenmevex)parametro.SelectedItem, valor.Text)));
            aplicar.IsEnabled = hidro > 0;
            raiz.Children.Add(new GroupBox { Header = "Um parâmetro na seleção", Content = Linha(parametro, valor, aplicar), Padding = new Thickness(6), Margin = new Thickness(0, 0, 0, 8) });

            raiz.Children.Add(Linha(
                Botao("Criar parâmetros no projeto", () => Rodar(() =>
                {
                    var r = ParametrosCommand.CriarParametros(doc);
                    // An empty report means nothing was created. A message is shown instead so the
                    // box does not go blank.
                    return r.Length > 0 ? r : "Nada a criar: os parâmetros já existem com todas as categorias.";
                })),
                Botao("Diagnóstico", () => Rodar(() => ParametrosCommand.Diagnostico(doc, out _, out var caminho) + Environment.NewLine + "Gravado em " + caminho))));

            resultado = new TextBox
            {
                IsReadOnly = true, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, Height = 240,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new FontFamily("Consolas"), Margin = new Thickness(0, 8, 0, 8)
            };
            raiz.Children.Add(resultado);

            var fechar = Botao("Fechar", () => Fechar(AcaoParametros.Fechar));
            // IsCancel makes Esc press this button, so Esc also goes through Fechar and sets Acao.
            fechar.IsCancel = true;
            fechar.HorizontalAlignment = HorizontalAlignment.Right;
            raiz.Children.Add(fechar);
            Content = raiz;
        }

        /// <summary>
        /// Every job runs through here. An exception becomes "Erro: message" in the result box
        /// instead of leaving the click handler, and the window stays open for another try.
        /// </summary>
        private void Rodar(Func<string> trabalho)
        {
            try { resultado.Text = trabalho(); }
            catch (Exception ex) { resultado.Text = "Erro: " + ex.Message; }
        }

        /// <summary>
        /// Acao is set before Close so the caller can read it once ShowDialog returns.
        /// </summary>
        private void Fechar(AcaoParametros acao) { Acao = acao; Close(); }

        private static Button Botao(string texto, Action acao)
        {
            var b = new Button { Content = texto, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 4, 8, 0) };
            b.Click += (s, e) => acao();
            return b;
        }

        private static StackPanel Linha(params UIElement[] itens)
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            foreach (var i in itens) p.Children.Add(i);
            return p;
        }
    }
}
