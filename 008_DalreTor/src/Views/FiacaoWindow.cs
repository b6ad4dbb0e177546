/*
 * Presents a modal choice screen: a summary card with the view, conduits, annotation families and
 * selection, then three clickable cards and a footer with Cancel and a link to the reports folder.
 * Choosing a card or Cancel goes through Fechar, which stores the choice in Acao and closes the
 * window, so the caller reads Acao afterwards. The first two cards are enabled only when planta,
 * temFamilia and temEletroduto are all true, while the diagnostic card is always enabled. Closing
 * through the title bar leaves Acao at its default value, because Fechar is not called.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DalreTor.Views
{
    public class FiacaoWindow : Window
    {
        /// <summary>
        /// Set only by Fechar; the private setter keeps the result read-only for the caller.
        /// </summary>
        public AcaoFiacao Acao { get; private set; }

        /// <summary>
        /// planta tells whether the view can be annotated. When it is false, the Eletrodutos row is
        /// left out and the first two cards are dimmed. temEletroduto defaults to true, so callers
        /// that omit it do not disable those cards.
        /// </summary>
        public FiacaoWindow(string vista, int escala, bool planta, string familias, bool temFamilia,
                            int selecionados, string pastaRelatorios, string origem = "", bool temEletroduto = true)
        {
            Estilo.Janela(this, "Fiação Automática — Contoso");

            var conteudo = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
            conteudo.Children.Add(Estilo.Cabecalho("Fiação Automática", "Os fios de cada eletroduto pelos circuitos do Revit, anotados na planta ou no corte — do arquivo e dos vínculos."));

            // resumo da vista e das famílias / seletor
            var info = new Grid();
            // A fixed 78-unit label column, and a star column that takes the remaining width for
            // wrapping values.
            info.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
            info.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            int linha = 0;
            // The third argument marks a row as an alert, so the view row turns amber only when
            // planta is false. Example: vista "P1", escala 50 and planta true give "P1  (1:50)".
            Linha("Vista", planta ? string.Format("{0}  (1:{1})", vista, escala)
                                  : vista + " — abra uma PLANTA, um CORTE ou uma ELEVAÇÃO para gerar a fiação",
                  !planta, info, out linha);
            if (planta)
            {
                // An empty origem shows the "no conduit" message instead, and the row is amber
                // when temEletroduto is false.
                Linha("Eletrodutos", origem.Length > 0 ? origem : "nenhum eletroduto nesta vista",
                      !temEletroduto, info, out linha);
            }
            Linha("Anotação", familias, !temFamilia, info, out linha);
            // Selection is informative only, so it is never marked as an alert, even when nothing
            // is selected.
            Linha("Seleção", selecionados > 0 ? string.Format("{0} eletroduto(s) selecionado(s)", selecionados)
                                              : "nenhum eletroduto selecionado", false, info, out linha);
            var resumo = new Border
            {
                Background = Brushes.White,
                BorderBrush = Estilo.BORDA,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 14),
                Child = info
            };
            conteudo.Children.Add(resumo);

            // Shared by the first two cards. For example, planta true with temFamilia false dims
            // both of them, while the diagnostic card stays active.
            bool podeAnotar = planta && temFamilia && temEletroduto;

            // ── Cartão 1 ── gerar na vista inteira
            conteudo.Children.Add(Cartao(
                icone: Estilo.ICO_PLANTA,
                titulo: "Gerar na vista inteira",
                descricao: "Calcula e anota todos os eletrodutos da vista. Gerar de novo apaga só o que o plugin pôs nela e refaz.",
                principal: true,
                ativo: podeAnotar,
                acao: () => Fechar(AcaoFiacao.Planta)));

            // ── Cartão 2 ── selecionar os eletrodutos
            var descSel = selecionados > 0
                ? string.Format("Anota só os {0} eletroduto(s) selecionado(s), um a um. O resto da vista fica como está.", selecionados)
                : "Clique aqui, selecione os eletrodutos na vista e aperte Concluir. O resto da vista fica como está.";
            // The title and description depend on selecionados: with 3 selected, the card says it
            // annotates those 3; with 0, it asks the user to pick conduits after clicking. Both
            // cases return AcaoFiacao.Selecionados.
            conteudo.Children.Add(Cartao(
                icone: Estilo.ICO_SELECAO,
                titulo: selecionados > 0 ? "Gerar nos eletrodutos selecionados" : "Gerar nos eletrodutos que eu escolher",
                descricao: descSel,
                principal: false,
                ativo: podeAnotar,
                acao: () => Fechar(AcaoFiacao.Selecionados)));

            // ── Cartão 3 ── só diagnóstico
            conteudo.Children.Add(Cartao(
                icone: Estilo.ICO_DIAG,
                titulo: "Diagnóstico do modelo",
                descricao: "Só lê o modelo e grava o relatório: circuitos, rede de eletrodutos e famílias de fiação.",
                principal: false,
                ativo: true,
                acao: () => Fechar(AcaoFiacao.Diagnostico)));

            // rodapé: atalho do relatório à esquerda, cancelar à direita
            var rodape = new DockPanel { Margin = new Thickness(0, 6, 0, 0), LastChildFill = false };
            // Calls Fechar with Nenhuma so Cancel is recorded explicitly. IsCancel also maps the
            // Esc key to this button.
            var cancelar = Estilo.Botao("Cancelar", false, () => Fechar(AcaoFiacao.Nenhuma));
            cancelar.IsCancel = true;
            DockPanel.SetDock(cancelar, Dock.Right);
            rodape.Children.Add(cancelar);
            // pastaRelatorios is opened by the shell, and any failure is ignored inside
            // Estilo.Abrir.
            var link = Estilo.Link("Abrir a pasta dos relatórios", () => Estilo.Abrir(pastaRelatorios));
            DockPanel.SetDock(link, Dock.Left);
            rodape.Children.Add(link);
            conteudo.Children.Add(rodape);

            Content = conteudo;
        }

        /// <summary>
        /// Every choice made inside the window ends here, so Acao is set before Close runs.
        /// </summary>
        private void Fechar(AcaoFiacao acao) { Acao = acao; Close(); }

        // Cartão de escolha: ícone + título + descrição, todo o recorte clica.
        private static Border Cartao(string icone, string titulo, string descricao, bool principal, bool ativo, Action acao)
        {
            // Three columns: the icon box sized to its content, the text taking the remaining
            // width, and the arrow sized to its content.
            var grade = new Grid();
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grade.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var caixaIcone = new Border
            {
                Width = 42, Height = 42, CornerRadius = new CornerRadius(9),
                Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center,
                Background = principal ? Estilo.AZUL : Estilo.AZUL_CLARO,
                Child = Estilo.Icone(icone, principal ? Brushes.White : Estilo.AZUL, 24)
            };
            grade.Children.Add(caixaIcone);

            var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            textos.Children.Add(new TextBlock { Text = titulo, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Estilo.AZUL_ESC });
            textos.Children.Add(new TextBlock { Text = descricao, Foreground = Estilo.CINZA, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            Grid.SetColumn(textos, 1);
            grade.Children.Add(textos);

            var seta = new TextBlock { Text = "›", FontSize = 24, Foreground = Estilo.CINZA, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 3) };
            Grid.SetColumn(seta, 2);
            grade.Children.Add(seta);

            // An inactive card is drawn at 45% opacity with the default arrow cursor.
            var cartao = new Border
            {
                Background = Brushes.White,
                BorderBrush = principal ? Estilo.AZUL : Estilo.BORDA,
                BorderThickness = new Thickness(principal ? 1.5 : 1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 10),
                Child = grade,
                Cursor = ativo ? Cursors.Hand : Cursors.Arrow,
                Opacity = ativo ? 1 : 0.45
            };
            // Hover and click handlers are attached only to active cards, so an inactive card
            // ignores clicks entirely. MouseLeave restores the border that matches principal, so
            // the main card keeps its blue outline.
            if (ativo)
            {
                cartao.MouseEnter += (s, e) => { cartao.Background = Estilo.AZUL_CLARO; cartao.BorderBrush = Estilo.AZUL; };
                cartao.MouseLeave += (s, e) => { cartao.Background = Brushes.White; cartao.BorderBrush = principal ? Estilo.AZUL : Estilo.BORDA; };
                cartao.MouseLeftButtonUp += (s, e) => acao();
            }
            return cartao;
        }

        /// <summary>
        /// Appends an auto-height row and places the label in column 0 and the value in column 1,
        /// so rows appear in call order. alerta switches the value to amber and semibold. linha
        /// returns the new row index, Count − 1, which is 0 on the first call.
        /// </summary>
        private static void Linha(string rotulo, string valor, bool alerta, Grid grade, out int linha)
        {
            grade.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            linha = grade.RowDefinitions.Count - 1;
            var r = new TextBlock { Text = rotulo, Foreground = Estilo.CINZA, Margin = new Thickness(0, 2, 0, 2) };
            var v = new TextBlock
            {
                Text = valor,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 2),
                Foreground = alerta ? Estilo.AMBAR : Estilo.AZUL_ESC,
                FontWeight = alerta ? FontWeights.SemiBold : FontWeights.Normal
            };
            Grid.SetRow(r, linha);
            Grid.SetRow(v, linha);
            Grid.SetColumn(v, 1);
            grade.Children.Add(r);
            grade.Children.Add(v);
        }
    }
}
