/*
 * Builds the shared look of the dialogs: frozen colour brushes, a window preset, vector icons from
 * path-data strings, and factory methods for the header, buttons and links that run a caller's
 * Action on click. Every member is static, and the readonly brushes are the only state, so windows
 * can call the methods in any order. Icone, Abrir and Logo catch all exceptions. They fall back to
 * an empty TextBlock, to doing nothing, or to null, so a bad icon string, a failed launch or a
 * missing logo never stops a window from being built.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace DalreTor.Views
{
    // ── Identidade visual: azul #2563EB, fundo claro, cartões discretos ──
    internal static class Estilo
    {
        /// <summary>
        /// Each brush is created once through Pincel, so it is frozen and shared by every window
        /// that uses it. Setting its Color later would throw, because frozen objects are read-only.
        /// </summary>
        public static readonly SolidColorBrush AZUL       = Pincel(0x25, 0x63, 0xEB);
        public static readonly SolidColorBrush AZUL_ESC   = Pincel(0x1E, 0x3A, 0x8A);
        public static readonly SolidColorBrush AZUL_CLARO = Pincel(0xEF, 0xF6, 0xFF);
        public static readonly SolidColorBrush CINZA      = Pincel(0x64, 0x74, 0x8B);
        public static readonly SolidColorBrush BORDA      = Pincel(0xE2, 0xE8, 0xF0);
        public static readonly SolidColorBrush FUNDO      = Pincel(0xF8, 0xFA, 0xFC);
        public static readonly SolidColorBrush VERDE      = Pincel(0x16, 0xA3, 0x4A);
        public static readonly SolidColorBrush AMBAR      = Pincel(0xB4, 0x53, 0x09);
        public static readonly SolidColorBrush AMBAR_CLARO= Pincel(0xFF, 0xFB, 0xEB);

        /// <summary>
        /// Freezing makes the brush immutable, so one instance can be used by many elements and
        /// across threads without change tracking.
        /// </summary>
        public static SolidColorBrush Pincel(byte r, byte g, byte b)
        {
            var p = new SolidColorBrush(Color.FromRgb(r, g, b));
            p.Freeze();
            return p;
        }

        /// <summary>
        /// Width is fixed at 560 while SizeToContent.Height lets the height follow the content, and
        /// NoResize keeps that layout. The window is centred over its owner and kept off the
        /// taskbar, as a dialog.
        /// </summary>
        public static void Janela(Window w, string titulo)
        {
            w.Title = titulo;
            w.Width = 560;
            w.SizeToContent = SizeToContent.Height;
            w.ResizeMode = ResizeMode.NoResize;
            w.Background = FUNDO;
            w.FontFamily = new FontFamily("Segoe UI");
            w.FontSize = 12.5;
            w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            w.ShowInTaskbar = false;
        }

        // ── Ícones vetoriais (paths do Material Design, viewBox 24×24) ──
        public const string ICO_PLANTA   = "M11.99 18.54l-7.37-5.73L3 14.07l9 7 9-7-1.63-1.27-7.38 5.74zM12 16l7.36-5.73L21 9l-9-7-9 7 1.63 1.27L12 16z";
        public const string ICO_SELECAO  = "M9 11.24V7.5C9 6.12 10.12 5 11.5 5S14 6.12 14 7.5v3.74c1.21-.81 2-2.18 2-3.74C16 5.01 13.99 3 11.5 3S7 5.01 7 7.5c0 1.56.79 2.93 2 3.74zm9.84 4.63l-4.54-2.26c-.17-.07-.35-.11-.54-.11H13v-6c0-.83-.67-1.5-1.5-1.5S10 6.67 10 7.5v10.74l-3.43-.72c-.08-.01-.15-.03-.24-.03-.31 0-.59.13-.79.33l-.79.8 4.94 4.94c.27.27.65.44 1.06.44h6.79c.75 0 1.33-.55 1.44-1.28l.75-5.27c.01-.07.02-.14.02-.2 0-.62-.38-1.16-.91-1.38z";
        public const string ICO_DIAG     = "M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z";
        public const string ICO_OK       = "M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-2 15l-5-5 1.41-1.41L10 14.17l7.59-7.59L19 8l-9 9z";
        public const string ICO_ALERTA   = "M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z";

        /// <summary>
        /// The path is laid out at 24×24 with Stretch.None, and the Viewbox then scales it
        /// uniformly to tamanho, so 24 draws it at native size and 48 at double. If Geometry.Parse
        /// rejects the string, the catch returns an empty TextBlock so the caller still gets an
        /// element.
        /// </summary>
        public static UIElement Icone(string dados, Brush cor, double tamanho)
        {
            try
            {
                var path = new Path { Data = Geometry.Parse(dados), Fill = cor, Width = 24, Height = 24, Stretch = Stretch.None };
                return new Viewbox { Width = tamanho, Height = tamanho, Child = path };
            }
            catch { return new TextBlock(); }
        }

        // ── Cabeçalho com a logo ──
        public static UIElement Cabecalho(string titulo, string subtitulo)
        {
            // The logo is docked left. The text panel is added last and fills the rest, because
            // DockPanel's LastChildFill stays on. When Logo returns null, the title simply starts
            // at the left edge.
            var linha = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            var logo = Logo();
            if (logo != null)
            {
                var img = new Image { Source = logo, Width = 40, Height = 40, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(img, Dock.Left);
                linha.Children.Add(img);
            }
            var texto = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            texto.Children.Add(new TextBlock { Text = titulo, FontSize = 20, FontWeight = FontWeights.SemiBold, Foreground = AZUL_ESC });
            texto.Children.Add(new TextBlock { Text = subtitulo, Foreground = CINZA, TextWrapping = TextWrapping.Wrap });
            linha.Children.Add(texto);
            return linha;
        }

        /// <summary>
        /// principal chooses between a filled button (blue background, white text) and an outlined
        /// one (white background, light border). The click handler ignores the event arguments and
        /// just runs clique.
        /// </summary>
        public static Button Botao(string texto, bool principal, Action clique)
        {
            var b = new Button { Content = texto, Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(8, 0, 0, 0), Cursor = Cursors.Hand };
            b.Background = principal ? AZUL : Brushes.White;
            b.Foreground = principal ? Brushes.White : AZUL_ESC;
            b.BorderBrush = principal ? AZUL : BORDA;
            b.MinWidth = 90;
            b.Click += (s, e) => clique();
            return b;
        }

        public static TextBlock Link(string texto, Action clique)
        {
            // The underline appears on MouseEnter and is removed on MouseLeave, and the action
            // runs on left-button release, so the text behaves like a hyperlink.
            var t = new TextBlock { Text = texto, Foreground = AZUL, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
            t.MouseEnter += (s, e) => t.TextDecorations = TextDecorations.Underline;
            t.MouseLeave += (s, e) => t.TextDecorations = null;
            t.MouseLeftButtonUp += (s, e) => clique();
            return t;
        }

        public static void Abrir(string caminho)
        {
            // UseShellExecute lets the shell open a folder or document path with its associated
            // program. Any failure, such as a path that does not exist, is swallowed and nothing
            // is shown to the user.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(caminho) { UseShellExecute = true }); }
            catch { }
        }

        // Logo PNG embutida como recurso (fica nítido em qualquer DPI)
        private static BitmapImage Logo()
        {
            try
            {
                // Returns null when the resource is absent or decoding throws, and Cabecalho
                // treats that as "no logo".
                using (var s = typeof(Estilo).Assembly.GetManifestResourceStream("Fiacao.logo.png"))
                {
                    if (s == null) return null;
                    var b = new BitmapImage();
                    b.BeginInit();
                    b.StreamSource = s;
                    // OnLoad makes EndInit read the whole stream at once. Without it, the bitmap
                    // would try to read after the using block has disposed the stream.
                    b.CacheOption = BitmapCacheOption.OnLoad;
                    // Decoding at 80 px wide for an image shown at 40 gives twice the pixels
                    // needed, so it stays sharp at 200% scaling without keeping a larger bitmap in
                    // memory.
                    b.DecodePixelWidth = 80;
                    b.EndInit();
                    // Frozen so the cached bitmap is read-only and can be shared.
                    b.Freeze();
                    return b;
                }
            }
            catch { return null; }
        }
    }
}
