/*
 * Shows the outcome of a run. A header icon and colour reflect whether there are alerts, the
 * summary lines appear as bullets in a white card, an amber box lists each alert, and the footer
 * holds the buttons. The window returns no result; it only closes, and the report button opens the
 * relatorio path through the shell.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalreTor.Views
{
    public class ResultadoFiacaoWindow : Window
    {
        public ResultadoFiacaoWindow(string titulo, IList<string> linhas, IList<string> alertas, string relatorio)
        {
            Estilo.Janela(this, "Fiação Automática — Contoso");

            var conteudo = new StackPanel { Margin = new Thickness(20, 16, 20, 16) };
            // A null or empty alertas counts as success: a green check header and no alert box.
            // Any alert switches to the amber warning header and adds the box below the summary.
            bool ok = (alertas == null || alertas.Count == 0);

            // cabeçalho do resultado (ícone + título)
            var cab = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            var caixa = new Border
            {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(20),
                Margin = new Thickness(0, 0, 12, 0),
                Background = ok ? Estilo.Pincel(0xDC, 0xFC, 0xE7) : Estilo.AMBAR_CLARO,
                Child = Estilo.Icone(ok ? Estilo.ICO_OK : Estilo.ICO_ALERTA,
                         ok ? Estilo.VERDE : Estilo.AMBAR, 24)
            };
            DockPanel.SetDock(caixa, Dock.Left);
            cab.Children.Add(caixa);
            cab.Children.Add(new TextBlock
            {
                Text = titulo,
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Foreground = Estilo.AZUL_ESC,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            });
            conteudo.Children.Add(cab);

            // números do resumo
            var info = new StackPanel();
            // A null linhas is replaced by an empty list, leaving the summary card empty instead
            // of throwing.
            foreach (var l in (linhas ?? new List<string>()))
            {
                info.Children.Add(new TextBlock
                {
                    Text = "•  " + l,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Estilo.AZUL_ESC,
                    Margin = new Thickness(0, 2, 0, 2)
                });
            }
            conteudo.Children.Add(new Border
            {
                Background = Brushes.White,
                BorderBrush = Estilo.BORDA,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8),
                Child = info
            });

            // pendências, em destaque
            if (!ok)
            {
                var al = new StackPanel();
                foreach (var a in alertas)
                {
                    al.Children.Add(new TextBlock
                    {
                        Text = "⚠  " + a,
                        TextWrapping = TextWrapping.Wrap,
                        Foreground = Estilo.AMBAR,
                        Margin = new Thickness(0, 2, 0, 2)
                    });
                }
                conteudo.Children.Add(new Border
                {
                    Background = Estilo.AMBAR_CLARO,
                    BorderBrush = Estilo.Pincel(0xFD, 0xE6, 0x8A),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 10, 0, 0),
                    Child = al
                });
            }

            // rodapé com os botões
            var rodape = new DockPanel { Margin = new Thickness(0, 14, 0, 0), LastChildFill = false };
            // OK is both the default and the cancel button, so Enter and Esc each click it and
            // close the window.
            var ok2 = Estilo.Botao("OK", true, Close);
            ok2.IsDefault = true;
            ok2.IsCancel = true;
            DockPanel.SetDock(ok2, Dock.Right);
            rodape.Children.Add(ok2);
            // The report button appears only for a non-empty path. It is docked right after OK, so
            // it sits to the left of OK, because DockPanel places later right-docked children
            // further inward.
            if (!string.IsNullOrEmpty(relatorio))
            {
                var abrir = Estilo.Botao("Abrir relatório", false, () => Estilo.Abrir(relatorio));
                DockPanel.SetDock(abrir, Dock.Right);
                rodape.Children.Add(abrir);
            }
            conteudo.Children.Add(rodape);

            Content = conteudo;
        }
    }
}
