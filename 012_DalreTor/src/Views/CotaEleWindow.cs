/*
 * Builds a dialog from an inline XAML string that lists the given plans as checkboxes, filtered by
 * a search box and a "COTA" name filter, and hands the marked plans to the Executar callback when
 * the main button is pressed. The constructor parses the layout, wires the controls' events
 * through FindName lookups, and keeps the selection count and button label in step with each
 * item's PropertyChanged. Cotar copies the three option checkboxes into public properties, locks
 * the inputs through Ocupar, and runs Executar synchronously on the UI thread, passing Progresso
 * so the callback can report a fraction and a message. When the run ends, the window switches to a
 * result view whose button closes it with DialogResult true. While a run is busy, Cancel and
 * closing the window are blocked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace DalreTor.Views
{
    /// <summary>Janela do plugin Cota ELE — marcar plantas, mostrar progresso e resultado.</summary>
    internal class CotaEleWindow : Window
    {
        /// <summary>
        /// Copied from ChkTeste only when Cotar starts a run, so callers should read it after the
        /// dialog returns; it stays false until then, matching the unchecked box.
        /// </summary>
        public bool Teste { get; private set; }
        /// <summary>
        /// Receives the marked views, then the skip, redo and test flags in that order, then a
        /// progress callback taking a 0–1 fraction and a message. It returns the summary text shown
        /// in the result panel. If it is null, Cotar does nothing.
        /// </summary>
        public Func<List<Autodesk.Revit.DB.ViewPlan>, bool, bool, bool, Action<double, string>, string> Executar { get; set; }
        /// <summary>
        /// Defaults to true to match ChkPular's IsChecked="True" in the XAML, so the value is
        /// consistent even if no run ever copies it.
        /// </summary>
        public bool PularCotados { get; private set; } = true;
        /// <summary>
        /// Defaults to true to match ChkRefazer's initial IsChecked="True".
        /// </summary>
        public bool Refazer { get; private set; } = true;

        /// <summary>
        /// True between Ocupar(true) and Ocupar(false); the Cancel handler and the Closing handler
        /// both check it to refuse closing mid-run.
        /// </summary>
        private bool _ocupado;
        /// <summary>
        /// Set once a run finishes; from then on the main button closes the dialog and
        /// AtualizarContagem stops touching the label and button.
        /// </summary>
        private bool _concluido;
        /// <summary>
        /// The caller's list is used directly, not copied; marks set in the UI land on these same
        /// objects.
        /// </summary>
        private readonly List<PlantaVM> _plantas;
        /// <summary>
        /// The default collection view of _plantas; the search and COTA filter are applied here,
        /// not to the list itself.
        /// </summary>
        private readonly ICollectionView _visao;
        private readonly FrameworkElement _raiz;

        /// <summary>
        /// Parsed at runtime by XamlReader.Parse. Every x:Name here is looked up by string in the
        /// code, so renaming one breaks the matching cast or Achar call. PnlResultado and PnlOpcoes
        /// share row 4 of the inner grid: only one is visible at a time, and Cotar swaps them.
        /// </summary>
        private const string XAML = @"
<Grid xmlns=""http://schemas.microsoft.com/winfx/2006/xaml/presentation""
      xmlns:x=""http://schemas.microsoft.com/winfx/2006/xaml"">
  <Grid.Resources>
    <Style x:Key=""BotaoPrimario"" TargetType=""Button"">
      <Setter Property=""Background"" Value=""#2563EB""/>
      <Setter Property=""Foreground"" Value=""White""/>
      <Setter Property=""FontWeight"" Value=""SemiBold""/>
      <Setter Property=""Padding"" Value=""18,8""/>
      <Setter Property=""Cursor"" Value=""Hand""/>
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""Button"">
            <Border x:Name=""Fundo"" Background=""{TemplateBinding Background}"" CornerRadius=""4"" Padding=""{TemplateBinding Padding}"">
              <ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsMouseOver"" Value=""True"">
                <Setter TargetName=""Fundo"" Property=""Background"" Value=""#1D4ED8""/>
              </Trigger>
              <Trigger Property=""IsEnabled"" Value=""False"">
                <Setter TargetName=""Fundo"" Property=""Background"" Value=""#94A3B8""/>
              </Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key=""BotaoSecundario"" TargetType=""Button"">
      <Setter Property=""Foreground"" Value=""#64748B""/>
      <Setter Property=""Padding"" Value=""18,8""/>
      <Setter Property=""Cursor"" Value=""Hand""/>
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""Button"">
            <Border x:Name=""Fundo"" Background=""Transparent"" BorderBrush=""#E2E8F0"" BorderThickness=""1"" CornerRadius=""4"" Padding=""{TemplateBinding Padding}"">
              <ContentPresenter HorizontalAlignment=""Center"" VerticalAlignment=""Center""/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsMouseOver"" Value=""True"">
                <Setter TargetName=""Fundo"" Property=""Background"" Value=""#F1F5F9""/>
              </Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
    <Style x:Key=""BotaoLink"" TargetType=""Button"">
      <Setter Property=""Foreground"" Value=""#2563EB""/>
      <Setter Property=""Cursor"" Value=""Hand""/>
      <Setter Property=""Template"">
        <Setter.Value>
          <ControlTemplate TargetType=""Button"">
            <TextBlock x:Name=""Txt"" Text=""{Binding Content, RelativeSource={RelativeSource TemplatedParent}}"" Foreground=""{TemplateBinding Foreground}""/>
            <ControlTemplate.Triggers>
              <Trigger Property=""IsMouseOver"" Value=""True"">
                <Setter TargetName=""Txt"" Property=""TextDecorations"" Value=""Underline""/>
              </Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
  </Grid.Resources>
  <Grid.RowDefinitions>
    <RowDefinition Height=""64""/>
    <RowDefinition Height=""*""/>
    <RowDefinition Height=""Auto""/>
  </Grid.RowDefinitions>

  <Border Grid.Row=""0"" Background=""#0A2540"">
    <StackPanel Orientation=""Horizontal"" Margin=""16,0"" VerticalAlignment=""Center"">
      <Image x:Name=""ImgLogo"" Width=""34"" Height=""34"" Margin=""0,0,12,0"" RenderOptions.BitmapScalingMode=""HighQuality""/>
      <StackPanel VerticalAlignment=""Center"">
        <TextBlock Text=""DALRETOR"" Foreground=""White"" FontWeight=""Bold"" FontSize=""14""/>
        <TextBlock Text=""Cota ELE — cota automática dos pontos elétricos"" Foreground=""#94A3B8"" FontSize=""11""/>
      </StackPanel>
    </StackPanel>
  </Border>

  <Grid Grid.Row=""1"" Margin=""16,14,16,10"">
    <Grid.RowDefinitions>
      <RowDefinition Height=""Auto""/>
      <RowDefinition Height=""Auto""/>
      <RowDefinition Height=""*""/>
      <RowDefinition Height=""Auto""/>
      <RowDefinition Height=""Auto""/>
    </Grid.RowDefinitions>
    <TextBlock Grid.Row=""0"" Text=""Escolha as plantas que serão cotadas"" FontSize=""14"" FontWeight=""SemiBold"" Foreground=""#0F172A"" Margin=""0,0,0,8""/>
    <Grid Grid.Row=""1"" Margin=""0,0,0,8"">
      <Grid.ColumnDefinitions>
        <ColumnDefinition Width=""*""/>
        <ColumnDefinition Width=""Auto""/>
      </Grid.ColumnDefinitions>
      <Border BorderBrush=""#E2E8F0"" BorderThickness=""1"" CornerRadius=""4"" Background=""White"">
        <Grid>
          <TextBox x:Name=""TxtBusca"" BorderThickness=""0"" Padding=""8,6"" Background=""Transparent"" VerticalContentAlignment=""Center""/>
          <TextBlock x:Name=""LblBusca"" Text=""Buscar planta pelo nome…"" Foreground=""#94A3B8"" Margin=""11,0,0,0"" VerticalAlignment=""Center"" IsHitTestVisible=""False""/>
        </Grid>
      </Border>
      <CheckBox x:Name=""ChkSoCota"" Grid.Column=""1"" Content=""Só com &quot;COTA&quot; no nome"" Margin=""12,0,0,0"" VerticalAlignment=""Center"" Foreground=""#334155""/>
    </Grid>
    <Border Grid.Row=""2"" Background=""White"" BorderBrush=""#E2E8F0"" BorderThickness=""1"" CornerRadius=""6"">
      <ScrollViewer VerticalScrollBarVisibility=""Auto"">
        <ItemsControl x:Name=""Lista"" Margin=""2"">
          <ItemsControl.ItemTemplate>
            <DataTemplate>
              <Border Padding=""10,7"" BorderBrush=""#F1F5F9"" BorderThickness=""0,0,0,1"">
                <CheckBox IsChecked=""{Binding Marcada, Mode=TwoWay}"" VerticalContentAlignment=""Center"" Cursor=""Hand"">
                  <StackPanel Margin=""6,0,0,0"">
                    <TextBlock Text=""{Binding Nome}"" Foreground=""#0F172A"" FontSize=""13""/>
                    <TextBlock Text=""{Binding Detalhe}"" Foreground=""#64748B"" FontSize=""11""/>
                  </StackPanel>
                </CheckBox>
              </Border>
            </DataTemplate>
          </ItemsControl.ItemTemplate>
        </ItemsControl>
      </ScrollViewer>
    </Border>
    <StackPanel Grid.Row=""3"" Orientation=""Horizontal"" Margin=""2,8,0,0"">
      <Button x:Name=""BtnTodas"" Content=""Marcar as da lista"" Style=""{StaticResource BotaoLink}""/>
      <Button x:Name=""BtnNenhuma"" Content=""Desmarcar todas"" Style=""{StaticResource BotaoLink}"" Margin=""16,0,0,0""/>
      <TextBlock x:Name=""LblContagem"" Foreground=""#64748B"" Margin=""16,0,0,0""/>
    </StackPanel>
    <Border x:Name=""PnlResultado"" Grid.Row=""4"" Visibility=""Collapsed"" Margin=""0,12,0,0"" Padding=""12,10"" MaxHeight=""200""
            Background=""#F0FDF4"" BorderBrush=""#BBF7D0"" BorderThickness=""1"" CornerRadius=""6"">
      <ScrollViewer VerticalScrollBarVisibility=""Auto"">
        <TextBlock x:Name=""LblResultado"" Foreground=""#14532D"" TextWrapping=""Wrap"" FontSize=""12""/>
      </ScrollViewer>
    </Border>
    <Border x:Name=""PnlOpcoes"" Grid.Row=""4"" Margin=""0,12,0,0"" Padding=""12,10"" Background=""#EFF6FF"" BorderBrush=""#DBEAFE"" BorderThickness=""1"" CornerRadius=""6"">
      <StackPanel>
        <CheckBox x:Name=""ChkPular"" IsChecked=""True"" Foreground=""#1E3A8A"" Margin=""0,2"" Content=""Pular pontos que já têm cota feita à mão""/>
        <CheckBox x:Name=""ChkRefazer"" IsChecked=""True"" Foreground=""#1E3A8A"" Margin=""0,2"" Content=""Refazer as cotas que o plugin já fez nessas plantas (apaga e cota de novo)""/>
        <CheckBox x:Name=""ChkTeste"" Foreground=""#1E3A8A"" Margin=""0,2"" Content=""Só testar numa cópia de cada planta (não mexe na planta escolhida)""/>
      </StackPanel>
    </Border>
  </Grid>

  <Border Grid.Row=""2"" Background=""White"" BorderBrush=""#E2E8F0"" BorderThickness=""0,1,0,0"" Padding=""16,10"">
    <Grid>
      <Grid.ColumnDefinitions>
        <ColumnDefinition Width=""*""/>
        <ColumnDefinition Width=""Auto""/>
      </Grid.ColumnDefinitions>
      <StackPanel x:Name=""PnlProgresso"" Visibility=""Collapsed"" VerticalAlignment=""Center"" Margin=""0,0,16,0"">
        <TextBlock x:Name=""LblProgresso"" Foreground=""#0F172A"" FontSize=""12"" TextTrimming=""CharacterEllipsis""/>
        <Grid Margin=""0,6,0,0"">
          <Grid.ColumnDefinitions>
            <ColumnDefinition Width=""*""/>
            <ColumnDefinition Width=""Auto""/>
          </Grid.ColumnDefinitions>
          <ProgressBar x:Name=""Barra"" Height=""6"" Minimum=""0"" Maximum=""100"" Foreground=""#2563EB"" Background=""#CBD5E1"" BorderThickness=""0""/>
          <TextBlock x:Name=""LblPct"" Grid.Column=""1"" Foreground=""#64748B"" FontSize=""11"" Margin=""8,0,0,0"" MinWidth=""30""/>
        </Grid>
      </StackPanel>
      <StackPanel Grid.Column=""1"" Orientation=""Horizontal"" HorizontalAlignment=""Right"" VerticalAlignment=""Center"">
        <Button x:Name=""BtnCancelar"" Content=""Cancelar"" Style=""{StaticResource BotaoSecundario}"" Margin=""0,0,8,0"" IsCancel=""True""/>
        <Button x:Name=""BtnCotar"" Content=""Cotar"" Style=""{StaticResource BotaoPrimario}"" IsDefault=""True""/>
      </StackPanel>
    </Grid>
  </Border>
</Grid>";

        /// <summary>
        /// The order matters: the XAML must be parsed and set as Content before any FindName call,
        /// and the view must exist before its Filter and the event handlers that call Refresh.
        /// </summary>
        public CotaEleWindow(List<PlantaVM> plantas)
        {
            _plantas = plantas;
            Title = "DalreTor - Cota ELE";
            Width = 660;
            Height = 640;
            MinWidth = 520;
            MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252));
            FontFamily = new FontFamily("Segoe UI");
            // Any malformed XAML throws here, so the window is never constructed.
            _raiz = (FrameworkElement)XamlReader.Parse(XAML);
            Content = _raiz;
            ((Image)_raiz.FindName("ImgLogo")).Source = CarregarLogo();

            // GetDefaultView returns the same shared view for the same list instance, so the
            // filter set below also applies to any other control bound to this list's default
            // view.
            _visao = CollectionViewSource.GetDefaultView(_plantas);
            ((ItemsControl)_raiz.FindName("Lista")).ItemsSource = _visao;
            var busca = (TextBox)_raiz.FindName("TxtBusca");
            var dica = (TextBlock)_raiz.FindName("LblBusca");
            var soCota = (CheckBox)_raiz.FindName("ChkSoCota");
            // por padrão, se houver plantas com "COTA" no nome, só elas (e as marcadas) entram na lista; as outras aparecem ao desmarcar o filtro
            soCota.IsChecked = _plantas.Any(p => Norm(p.Nome).Contains("COTA"));
            // An item passes only if it clears both tests. Example with the COTA filter on:
            // "Planta Cotação 1" normalizes to "PLANTA COTACAO 1", which contains "COTA" and is
            // kept; an unmarked "Térreo" is hidden. With the search text "terreo", "Térreo"
            // matches once both sides go through Norm.
            _visao.Filter = o =>
            {
                var p = (PlantaVM)o;
                // Marked plans are kept regardless of the name filter, so a selection is not
                // hidden by enabling the filter. The filter is evaluated only on Refresh, not when
                // Marcada changes.
                if (soCota.IsChecked == true && !Norm(p.Nome).Contains("COTA") && !p.Marcada)
                    return false;
                // The search box is read live on every evaluation, so each Refresh picks up the
                // current text.
                var q = Norm(busca.Text);
                return q.Length == 0 || Norm(p.Nome).Contains(q);
            };
            busca.TextChanged += (s, e) =>
            {
                // The placeholder TextBlock sits over the TextBox with hit testing off, and it is
                // shown only while the box is empty.
                dica.Visibility = busca.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                // Refresh is needed because the view does not watch the TextBox; without it, the
                // list would not react to typing.
                _visao.Refresh();
            };
            // Both checked and unchecked must refresh; IsChecked is read inside the filter, and
            // the view is not notified otherwise.
            soCota.Checked += (s, e) => _visao.Refresh();
            soCota.Unchecked += (s, e) => _visao.Refresh();

            ((Button)_raiz.FindName("BtnTodas")).Click += (s, e) =>
            {
                // Iterating _visao marks only the plans currently passing the filter, as the
                // button text "Marcar as da lista" says.
                foreach (PlantaVM p in _visao) p.Marcada = true;
            };
            ((Button)_raiz.FindName("BtnNenhuma")).Click += (s, e) =>
            {
                // Iterating _plantas clears every plan, including those hidden by the filter.
                foreach (var p in _plantas) p.Marcada = false;
            };
            // Any property change on an item recomputes the count, not only Marcada; the handlers
            // are never detached.
            foreach (var p in _plantas) p.PropertyChanged += (s, e) => AtualizarContagem();
            // Initial call so the label and button reflect marks already set on the incoming
            // items.
            AtualizarContagem();

            ((Button)_raiz.FindName("BtnCancelar")).Click += (s, e) => { if (!_ocupado) DialogResult = false; };
            ((Button)_raiz.FindName("BtnCotar")).Click += (s, e) => Cotar();
            // Blocks the title-bar close and Alt+F4 while a run is in progress; the Cancel button
            // is also a no-op then.
            Closing += (s, e) => { if (_ocupado) e.Cancel = true; };
        }

        /// <summary>
        /// Returns null instead of throwing when the name is missing or the element is of another
        /// type; Ocupar relies on that with its null check.
        /// </summary>
        private T Achar<T>(string nome) where T : class => _raiz.FindName(nome) as T;

        private void Cotar()
        {
            // A second press after a run acts as "Fechar" and ends the dialog with a positive
            // result.
            if (_concluido) { DialogResult = true; return; }
            // The options are read before the empty-selection check, so they are updated even when
            // the method returns early.
            PularCotados = Achar<CheckBox>("ChkPular").IsChecked == true;
            Refazer = Achar<CheckBox>("ChkRefazer").IsChecked == true;
            Teste = Achar<CheckBox>("ChkTeste").IsChecked == true;
            var escolhidas = _plantas.Where(p => p.Marcada).Select(p => p.Vista).ToList();
            // With no marks the button is already disabled by AtualizarContagem, so this mainly
            // guards against a missing Executar.
            if (escolhidas.Count == 0 || Executar == null) return;

            Ocupar(true);
            string resumo;
            try
            {
                // This runs on the UI thread and blocks it; the UI updates only because Progresso
                // pumps the dispatcher on each call.
                resumo = Executar(escolhidas, PularCotados, Refazer, Teste, Progresso);
            }
            catch (Exception ex)
            {
                // Any exception becomes the summary text, so the window still reaches the result
                // view and can be closed.
                resumo = "Falhou: " + ex.Message;
            }
            // Runs on both paths, because the exception is caught above, so the inputs are
            // re-enabled and the wait cursor is cleared.
            Ocupar(false);
            _concluido = true;
            Achar<UIElement>("PnlOpcoes").Visibility = Visibility.Collapsed;
            Achar<UIElement>("PnlResultado").Visibility = Visibility.Visible;
            Achar<TextBlock>("LblResultado").Text = resumo;
            // Cancel is hidden after a run; the only way out is the Fechar button or closing the
            // window.
            Achar<UIElement>("BtnCancelar").Visibility = Visibility.Collapsed;
            var b = Achar<Button>("BtnCotar");
            b.Content = "Fechar";
            // Explicitly enabled because AtualizarContagem now returns early and would no longer
            // set it by the count.
            b.IsEnabled = true;
        }

        private void Ocupar(bool sim)
        {
            _ocupado = sim;
            // Disabling PnlOpcoes disables its three checkboxes with it. BtnCotar and BtnCancelar
            // are listed so they cannot be pressed again during a run.
            foreach (var n in new[] { "Lista", "TxtBusca", "ChkSoCota", "BtnTodas", "BtnNenhuma", "PnlOpcoes", "BtnCotar", "BtnCancelar" })
            {
                var el = Achar<UIElement>(n);
                if (el != null) el.IsEnabled = !sim;
            }
            Achar<UIElement>("PnlProgresso").Visibility = sim ? Visibility.Visible : Visibility.Collapsed;
            // OverrideCursor applies application-wide, so it must be reset to null, as the false
            // branch does, or the wait cursor would persist.
            Mouse.OverrideCursor = sim ? Cursors.Wait : null;
            // Shows the panel at 0% immediately, before Executar reports anything.
            if (sim) Progresso(0, "começando...");
        }

        /// <summary>Progresso: barra + % + o que está fazendo, atualizado na hora.</summary>
        private void Progresso(double fracao, string texto)
        {
            // The fraction is scaled and clamped: 0.457 gives a bar value of 45.7 and a label of
            // "45%" because the int cast truncates; 1.3 is capped at 100 and a negative value at
            // 0.
            double pct = Math.Max(0, Math.Min(100, fracao * 100));
            ((ProgressBar)_raiz.FindName("Barra")).Value = pct;
            ((TextBlock)_raiz.FindName("LblPct")).Text = ((int)pct) + "%";
            ((TextBlock)_raiz.FindName("LblProgresso")).Text = texto;
            // Without this pump, the bar and text would only repaint after Executar returns, since
            // the UI thread is busy.
            Bombear();
        }

        private void Bombear()
        {
            // The empty delegate is queued at Render priority and waited for, so pending work at
            // that priority or higher, such as layout and rendering, runs first. Any exception
            // from the dispatcher is ignored.
            try { Dispatcher.Invoke(new Action(() => { }), DispatcherPriority.Render); } catch { }
        }

        private void AtualizarContagem()
        {
            if (_concluido) return;
            // Counts all plans, including ones hidden by the filter.
            int n = _plantas.Count(p => p.Marcada);
            ((TextBlock)_raiz.FindName("LblContagem")).Text = n == 0 ? "nenhuma marcada" : $"{n} marcada(s)";
            var b = (Button)_raiz.FindName("BtnCotar");
            // n = 0 gives "Cotar planta" with the button disabled, n = 1 also gives "Cotar
            // planta", and n = 3 gives "Cotar 3 plantas".
            b.Content = n <= 1 ? "Cotar planta" : $"Cotar {n} plantas";
            b.IsEnabled = n > 0;
        }

        private static ImageSource CarregarLogo()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // Takes the first embedded resource whose name ends in "logo.png", ignoring case;
                // the order matters only if several match.
                string recurso = asm.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith("logo.png", StringComparison.OrdinalIgnoreCase));
                // With no such resource the Image gets a null source and simply shows nothing.
                if (recurso == null) return null;
                using (Stream s = asm.GetManifestResourceStream(recurso))
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.StreamSource = s;
                    // OnLoad reads the whole image during EndInit, which allows the using block to
                    // dispose the stream right after.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    // Decodes at 68 pixels wide, twice the 34-pixel display width, which keeps the
                    // image sharp on scaled displays without decoding the full-size file.
                    bmp.DecodePixelWidth = 68;
                    bmp.EndInit();
                    // Freezing makes the bitmap read-only, so it can be used outside the thread
                    // that created it.
                    bmp.Freeze();
                    return bmp;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Produces the comparison key used by the COTA check and the search. Example: "  Elétrica
        /// " becomes "ELETRICA". Null or empty input gives an empty string, which the filter treats
        /// as no search.
        /// </summary>
        private static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // FormD splits accented letters into a base letter plus combining marks, so dropping
            // the NonSpacingMark characters below removes the accents.
            string n = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(n.Length);
            foreach (char c in n)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            // Trim runs last, so surrounding spaces in the search box are ignored.
            return sb.ToString().ToUpperInvariant().Trim();
        }
    }
}
