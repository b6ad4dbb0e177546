/*
 * Drives a WPF window hosted in Revit that fronts the Kit HID tools. Each button handler marks the
 * window busy with Ocupado and clears the preview. It then runs one service class (parameters,
 * calculator, views, sheets, quantity lists, template checks), usually inside its own Revit
 * Transaction. It ends by writing a text report to disk and opening it, or by putting a summary in
 * the status label. The shared _ocupado flag is set by Ocupado and cleared by Pronto, Aviso or
 * Erro, and it blocks closing while it is set. The tree tab lists pieces and sub-pieces from
 * HidCalculator and hosts a live PreviewControl for the selected item, which LimparPreviewControl
 * disposes before other work and on close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalreTor.Models;
using DalreTor.Services;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using TextBox = System.Windows.Controls.TextBox;

namespace DalreTor.Views
{
    public partial class KitHidWindow : Window
    {
        /// <summary>
        /// Revit application handle passed in by the caller; the active UI document and model are
        /// read from it once, here in the constructor.
        /// </summary>
        private readonly UIApplication _uiApp;
        /// <summary>
        /// UI handle of the active document, used after each generator commits to ask Revit to
        /// switch to the newly created view or sheet.
        /// </summary>
        private readonly UIDocument _uiDoc;
        /// <summary>
        /// Model that every transaction and service in this window works on; it is captured once,
        /// so a document activated in Revit later is not followed.
        /// </summary>
        private readonly Document _doc;

        /// <summary>
        /// When true, the column step in BtnExplodidas_Click still runs and appends its report, but
        /// its transaction is rolled back instead of committed, so nothing it changed is kept.
        /// </summary>
        private static readonly bool COLUNAS_DRY_RUN;

        /// <summary>
        /// Last 3D view built for the preview; it is replaced on each successful selection in the
        /// tree.
        /// </summary>
        private View3D _previewView;
        /// <summary>
        /// Re-entrancy guard for the preview: selection changes that arrive while a preview is
        /// being built are ignored until the finally block resets it.
        /// </summary>
        private bool _carregandoPreview;
        /// <summary>
        /// Set once the window has closed, so selection events still queued in WPF after that point
        /// do nothing.
        /// </summary>
        private bool _fechada;
        /// <summary>
        /// True from Ocupado until Pronto, Aviso or Erro runs; the Closing handler refuses to close
        /// while it is true.
        /// </summary>
        private bool _ocupado;

        /// <summary>
        /// Builds the window: the named XAML controls exist only after InitializeComponent, so the
        /// logo, tree and guide are filled after it, and each of those three catches its own
        /// failures so the window still opens.
        /// </summary>
        public KitHidWindow(UIApplication uiApp)
        {
            InitializeComponent();
            _uiApp = uiApp;
            _uiDoc = uiApp.ActiveUIDocument;
            _doc = _uiDoc?.Document;

            CarregarLogo();
            // Loads the piece tree right away, which already queries the model through
            // HidCalculator.
            CarregarArvore();
            MontarGuia();

            // Cancels a close request while a handler is busy, for example one processed while
            // Ocupado pumps the dispatcher, and tells the user to wait.
            Closing += (s, e) =>
            {
                if (_ocupado)
                {
                    e.Cancel = true;
                    Aviso("Aguarde o término da operação em andamento antes de fechar.");
                }
            };
            // After closing, the flag stops late tree events and the hosted PreviewControl is
            // disposed so the Revit preview it holds is released.
            Closed += (s, e) =>
            {
                _fechada = true;
                LimparPreviewControl();
            };
        }

        // ---------------------------------------------------------------
        // GUIA
        // ---------------------------------------------------------------

        /// <summary>Preenche a aba "Guia" lendo GuiaPreenchimento.</summary>
        private void MontarGuia()
        {
            // Builds one bold title per section that has items, then one two-column grid row per
            // item: a fixed 96-wide column for the colored level tag and a star column for the
            // wrapping text.
            try
            {
                LblGuiaResumo.Text = GuiaPreenchimento.Resumo;
                PnlGuia.Children.Clear();

                // Only the first title shown gets a zero top margin; each later title gets 14 so
                // the sections are spaced apart.
                bool primeira = true;
                foreach (GuiaPreenchimento.Secao secao in GuiaPreenchimento.Secoes)
                {
                    // An empty section is skipped before the flag is cleared, so if the first
                    // section is empty the next non-empty one still gets the zero top margin.
                    if (secao.Itens.Count == 0) continue;

                    var titulo = new TextBlock
                    {
                        Text = secao.Titulo,
                        FontWeight = FontWeights.Bold,
                        FontSize = 13,
                        Foreground = Pincel(0x0f, 0x17, 0x2a),
                        Margin = new Thickness(0, primeira ? 0 : 14, 0, 6)
                    };
                    primeira = false;
                    PnlGuia.Children.Add(titulo);

                    foreach (GuiaPreenchimento.Item item in secao.Itens)
                    {
                        // The bottom margin of 6 spaces the item rows apart.
                        var linha = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                        linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
                        linha.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                        (Brush fundo, Brush letra) = CoresNivel(item.Nivel);

                        // A etiqueta colorida de nivel.
                        var etiqueta = new Border
                        {
                            Background = fundo,
                            CornerRadius = new CornerRadius(3),
                            Padding = new Thickness(5, 1, 5, 1),
                            Margin = new Thickness(0, 1, 8, 0),
                            HorizontalAlignment = HorizontalAlignment.Left,
                            VerticalAlignment = VerticalAlignment.Top,
                            Child = new TextBlock
                            {
                                Text = GuiaPreenchimento.Rotulo(item.Nivel),
                                FontSize = 9,
                                FontWeight = FontWeights.SemiBold,
                                Foreground = letra
                            }
                        };
                        // The tag goes in the narrow column 0 and is aligned top-left, so it stays
                        // at the first line of a wrapped text.
                        Grid.SetColumn(etiqueta, 0);

                        var texto = new TextBlock
                        {
                            Text = item.Texto,
                            TextWrapping = TextWrapping.Wrap,
                            FontSize = 12,
                            Foreground = Pincel(0x33, 0x41, 0x55)
                        };
                        // The text takes the remaining star-sized column 1 and wraps inside it.
                        Grid.SetColumn(texto, 1);

                        linha.Children.Add(etiqueta);
                        linha.Children.Add(texto);
                        // Each finished row is appended directly under its section title, so the
                        // panel order follows the order of GuiaPreenchimento.Secoes and their
                        // items.
                        PnlGuia.Children.Add(linha);
                    }
                }
            }
            catch
            {
                // A aba "Guia" e consulta: uma falha aqui nunca pode derrubar
                // a janela, que e onde estao as acoes reais.
            }
        }

        /// <summary>
        /// Builds a new, unfrozen brush on every call; nothing caches or shares brushes.
        /// </summary>
        private static SolidColorBrush Pincel(byte r, byte g, byte b)
        {
            return new SolidColorBrush(Color.FromRgb(r, g, b));
        }

        /// <summary>Fundo e letra de cada nivel.</summary>
        private static (Brush Fundo, Brush Letra) CoresNivel(GuiaPreenchimento.Nivel n)
        {
            // Each of the three named levels gets a pale background with darker text; any other
            // level value falls to the default pair.
            switch (n)
            {
                case GuiaPreenchimento.Nivel.Obrigatorio:  return (Pincel(0xfe, 0xe2, 0xe2), Pincel(0xb9, 0x1c, 0x1c));
                case GuiaPreenchimento.Nivel.Recomendado:  return (Pincel(0xdb, 0xea, 0xfe), Pincel(0x1e, 0x40, 0xaf));
                case GuiaPreenchimento.Nivel.Opcional:     return (Pincel(0xf1, 0xf5, 0xf9), Pincel(0x47, 0x55, 0x69));
                default:                                   return (Pincel(0xec, 0xfd, 0xf5), Pincel(0x04, 0x78, 0x57));
            }
        }

        /// <summary>
        /// Only switches the tab; the guide content was already built by MontarGuia in the
        /// constructor.
        /// </summary>
        private void BtnIrParaGuia_Click(object sender, RoutedEventArgs e)
        {
            TabGuia.IsSelected = true;
        }

        private void BtnCopiarGuia_Click(object sender, RoutedEventArgs e)
        {
            // Copying can fail when another process holds the clipboard; the failure is shown
            // through Aviso and leaves the window usable.
            try
            {
                Clipboard.SetText(GuiaPreenchimento.ComoTexto());
                Pronto("Guia copiado — é só colar no e-mail ou na conversa do time.");
            }
            catch (Exception ex)
            {
                Aviso("Não consegui copiar: " + ex.Message);
            }
        }

        // ---------------------------------------------------------------
        // DIAGNOSTICO
        // ---------------------------------------------------------------

        private void BtnDiagnostico_Click(object sender, RoutedEventArgs e)
        {
            // Read-only scan: no transaction is opened here, only the report is generated and
            // saved.
            try
            {
                Ocupado("Varrendo o modelo (sistemas, famílias, topologia)...");
                string texto = new HidDiagnostico(_doc).Gerar();
                // The saved path may come back null; the status text then omits the path and
                // AbrirNoEditor does nothing.
                string arq = HidDiagnostico.SalvarRelatorio("RalnetixKitHid_Diagnostico.txt", texto);
                AbrirNoEditor(arq);
                Pronto("Diagnóstico gerado — abriu no Bloco de Notas" + (arq != null ? " (" + arq + ")" : "") + ".");
            }
            catch (Exception ex) { Erro("Erro ao gerar o diagnóstico", ex); }
        }

        // ---------------------------------------------------------------
        // INJETAR PARAMETROS
        // ---------------------------------------------------------------

        private void BtnInjetarParametros_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Every action handler follows this pattern: Ocupado first so the status repaints,
                // then the work, then Pronto or, on any exception, Erro, which both clear the busy
                // flag.
                Ocupado("Injetando os parâmetros do Kit HID...");
                string relatorio;
                // Ensures the parameters and regenerates inside one transaction; the report is
                // shown only after the commit succeeds.
                using (Transaction t = new Transaction(_doc, "Kit HID — Injetar Parâmetros"))
                {
                    t.Start();
                    relatorio = new HidParametros(_doc).Garantir();
                    // Regenerate makes the model reflect the new parameters before the commit.
                    _doc.Regenerate();
                    t.Commit();
                }

                Pronto("Parâmetros verificados/criados.");
                // The TaskDialog comes after Pronto, so the status label already shows success
                // while the report dialog is open.
                TaskDialog.Show("Kit HID — Parâmetros", relatorio);
            }
            catch (Exception ex) { Erro("Erro ao injetar os parâmetros", ex); }
        }

        // ---------------------------------------------------------------
        // CALCULAR PECAS E SUBPECAS
        // ---------------------------------------------------------------

        private void BtnCalcular_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The overwrite choice is read before any work starts, so what the user had ticked
                // when clicking is what the calculation uses.
                bool sobrescrever = ChkSobrescrever.IsChecked == true;
                Ocupado("Calculando as peças...");
                // The live preview is disposed before the model is modified and before the tree is
                // reloaded at the end.
                LimparPreviewControl();

                HidCalculator.Resultado r;
                using (Transaction t = new Transaction(_doc, "Kit HID — Calcular Peças"))
                {
                    t.Start();
                    // Garante os parametros antes de calcular.
                    new HidParametros(_doc).Garantir();
                    // Regenerate so the calculator sees the parameters that Garantir may have just
                    // created in this same transaction.
                    _doc.Regenerate();
                    // Parameter creation, calculation and writing all share this transaction, so
                    // an exception anywhere inside it leaves none of them committed.
                    r = new HidCalculator(_doc).CalcularPecas(sobrescrever, true);
                    t.Commit();
                }

                // Tela so com o resumo hierarquico (1 linha por peça/subpeça).
                LstPecas.Items.Clear();
                // Only the header lines of each piece and sub-piece go to the list, with leading
                // indentation kept so the hierarchy shows. The boundary lines ("SUB PEÇA H-01.1 ↔
                // SUB PEÇA H-01.2 …") and all other report lines go only to the text file. Both
                // "\n" and "\r\n" line breaks are handled by trimming '\r'.
                foreach (string linha in r.Relatorio.Split('\n'))
                {
                    string l = linha.TrimEnd('\r');
                    string ident = l.TrimStart();
                    // Both prefixes are tested because "SUB PEÇA H-" does not start with "PEÇA
                    // H-"; the comparison ignores case, and the trimmed copy is tested so indented
                    // lines still match.
                    if (ident.StartsWith("PEÇA H-", StringComparison.OrdinalIgnoreCase)
                        || ident.StartsWith("SUB PEÇA H-", StringComparison.OrdinalIgnoreCase))
                        if (!ident.Contains("↔")) LstPecas.Items.Add(l.TrimEnd());
                }

                // Optional counts are appended only when above zero; for example SemSistema 0,
                // SemAmbiente 0 and Anexados 3 adds only " Anexados por proximidade: 3.".
                LblResumo.Text = $"{r.Pecas.Count} peça(s) e {r.Subpecas} subpeça(s) em {r.ComPeca} elemento(s). "
                    + $"Gravados: {r.Gravados}."
                    + (r.SemSistema > 0 ? $" Sem sistema: {r.SemSistema}." : "")
                    + (r.SemAmbiente > 0 ? $" Sem ambiente: {r.SemAmbiente}." : "")
                    + (r.Anexados > 0 ? $" Anexados por proximidade: {r.Anexados}." : "");

                // Relatorio detalhado em arquivo, para consulta (mesmo padrao
                // do Diagnostico).
                string arqRel = DalreTor.Services.HidDiagnostico.SalvarRelatorio(
                    "RalnetixKitHid_Pecas.txt", r.Relatorio);
                // Opens the full report with the shell's default program; a null path from
                // SalvarRelatorio is ignored.
                AbrirNoEditor(arqRel);

                // Reloads the tree so it lists the pieces just written; this also clears the
                // preview again.
                CarregarArvore();
                Pronto($"{r.Pecas.Count} peça(s) · {r.Subpecas} subpeça(s) · {r.Gravados} elemento(s) gravado(s).");
            }
            catch (Exception ex) { Erro("Erro ao calcular as peças", ex); }
        }

        // ---------------------------------------------------------------
        // ANALISAR GABARITO
        // ---------------------------------------------------------------

        private void BtnAnalisarGabarito_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Ocupado("Comparando o gabarito com o cálculo...");
                LimparPreviewControl();

                // The parameters are committed in their own short transaction first; the analysis
                // below runs after it with no transaction opened here.
                using (Transaction t = new Transaction(_doc, "Kit HID — Parâmetro de gabarito"))
                {
                    t.Start();
                    new HidParametros(_doc).Garantir();
                    _doc.Regenerate();
                    t.Commit();
                }

                // The comparison result is plain text that is saved to a file and opened, not
                // shown in the window.
                string texto = new HidGabarito(_doc).Analisar();
                AbrirNoEditor(HidDiagnostico.SalvarRelatorio("RalnetixKitHid_Gabarito.txt", texto));
                Pronto("Análise do gabarito gerada — abriu no Bloco de Notas.");
            }
            catch (Exception ex) { Erro("Erro ao analisar o gabarito", ex); }
        }

        // ---------------------------------------------------------------
        // VALIDACAO CRUZADA
        // ---------------------------------------------------------------

        private void BtnValidacaoCruzada_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Ocupado("Validação cruzada: escondendo um kit de cada vez...");
                LimparPreviewControl();

                // Called with no transaction opened by this handler; only its text result is used,
                // saved and opened.
                string texto = new HidGabarito(_doc).ValidacaoCruzada();
                AbrirNoEditor(HidDiagnostico.SalvarRelatorio("RalnetixKitHid_ValidacaoCruzada.txt", texto));
                Pronto("Validação cruzada gerada — abriu no Bloco de Notas.");
            }
            catch (Exception ex) { Erro("Erro na validação cruzada", ex); }
        }

        // ---------------------------------------------------------------
        // PLANTA GERAL
        // ---------------------------------------------------------------

        private void BtnPlantaGeralPecas_Click(object sender, RoutedEventArgs e) { GerarPlantaGeral(false); }
        /// <summary>
        /// The pieces and sub-pieces buttons share one method and differ only in the porSubpeca
        /// flag.
        /// </summary>
        private void BtnPlantaGeralSubpecas_Click(object sender, RoutedEventArgs e) { GerarPlantaGeral(true); }

        private void GerarPlantaGeral(bool porSubpeca)
        {
            try
            {
                // The busy message names pieces or sub-pieces according to the flag.
                Ocupado("Montando a planta geral de " + (porSubpeca ? "subpeças" : "peças") + "...");
                LimparPreviewControl();

                ViewPlan criada;
                string msg;
                using (Transaction t = new Transaction(_doc, "Kit HID — Planta Geral"))
                {
                    t.Start();
                    // The scale comes from the scale combo box (25 when unreadable); the service
                    // returns the created plan, or null, and always a message for the status.
                    criada = new HidPlantas(_doc) { Escala = EscalaEscolhida() }
                        .GerarPlantaGeral(porSubpeca, out msg);
                    t.Commit();
                }

                if (criada != null)
                {
                    // A failed view-change request is ignored because the plan is already
                    // committed; the user can still open it in Revit.
                    try { _uiDoc.RequestViewChange(criada); } catch { }
                    Pronto(msg + " — feche a janela para o Revit abrir a vista.");
                }
                else Pronto(msg);
            }
            catch (Exception ex) { Erro("Erro ao gerar a planta geral", ex); }
        }

        // ---------------------------------------------------------------
        // VISTAS EXPLODIDAS
        // ---------------------------------------------------------------

        /// <summary>
        /// Gera as vistas explodidas dos kits, com as tags e as colunas,
        /// e abre a primeira ao terminar.
        /// </summary>
        private void BtnExplodidas_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Ocupado("Gerando as vistas explodidas...");
                LimparPreviewControl();

                View3D aberta;
                string msg;
                string relRot;

                // One HidExplodida instance is kept across the three transactions below, so tags
                // left pending by GerarTodas can be created later by CriarTagsPendentes on the
                // same object.
                HidExplodida ex = new HidExplodida(_doc)
                {
                    Detalhe = DetalheEscolhido(),
                    Escala = EscalaEscolhida(),
                    Orientacao = TextoCombo(CboOrientacao, "Iso NE")
                };

                int criadas;
                using (Transaction t = new Transaction(_doc, "Kit HID — Vistas Explodidas"))
                {
                    t.Start();
                    // Creates all the exploded views, returns how many were made, the first one to
                    // open, a status message and the start of the rotation report.
                    criadas = ex.GerarTodas(out aberta, out msg, out relRot);
                    t.Commit();
                }

                // As tags ficam em transacao propria: uma falha aqui nao
                // desfaz as vistas ja criadas.
                int tags = 0;
                try
                {
                    using (Transaction t2 = new Transaction(_doc, "Kit HID — Tags das Explodidas"))
                    {
                        t2.Start();
                        // The tag report is appended to the same text that is saved as the
                        // exploded-views report.
                        relRot += ex.CriarTagsPendentes(out tags);
                        t2.Commit();
                    }
                }
                catch (Exception exTags) { relRot += "\n(tags falharam: " + exTags.Message + ")\n"; }

                // The column layout runs in a third transaction after the tags exist; a failure
                // here is written into the report and the views and tags stay committed.
                try
                {
                    using (Transaction t = new Transaction(_doc, "Kit HID — Colunas das tags"))
                    {
                        t.Start();
                        // The scale is read again from the combo box, so it matches the one used
                        // when the views were made unless the user changed it in between.
                        relRot += HidExplodida.AjustarColunas(_doc, EscalaEscolhida(), COLUNAS_DRY_RUN);
                        if (COLUNAS_DRY_RUN) t.RollBack(); else t.Commit();
                    }
                }
                catch (Exception ex3) { relRot += "\n(colunas falharam: " + ex3.Message + ")\n"; }

                // Censo POS-commit: o estado que de fato sobreviveu.
                try { relRot += HidExplodida.CensoPosCommit(_doc); } catch { }

                // The tag count is added to the status message whether or not the tag step
                // succeeded.
                msg += $" · {tags} tag(s)";
                // The combined report holds the view, tag, column and post-commit census sections
                // in that order.
                AbrirNoEditor(HidDiagnostico.SalvarRelatorio("RalnetixKitHid_Explodidas.txt", relRot));
                if (aberta != null)
                    try { _uiDoc.RequestViewChange(aberta); } catch { }
                // The hint to close the window appears only when at least one view was created.
                Pronto(msg + (criadas > 0 ? " — feche a janela para o Revit abrir a primeira." : ""));
            }
            catch (Exception ex) { Erro("Erro ao gerar as vistas explodidas", ex); }
        }

        // ---------------------------------------------------------------
        // PLANTAS DE KIT
        // ---------------------------------------------------------------

        /// <summary>
        /// Gera uma planta por kit e abre a primeira ao terminar.
        /// </summary>
        private void BtnPlantasKit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Ocupado("Gerando as plantas de kit...");
                LimparPreviewControl();

                int criadas;
                string msg;
                ViewPlan aberta;
                using (Transaction t = new Transaction(_doc, "Kit HID — Plantas de Kit"))
                {
                    t.Start();
                    // One plan per kit is created in a single transaction; the count drives
                    // whether the close-window hint is shown.
                    criadas = new HidPlantas(_doc) { Escala = EscalaEscolhida() }
                        .GerarPlantasPorKit(out aberta, out msg);
                    t.Commit();
                }

                // Only the first plan is requested; a failed request is ignored.
                if (aberta != null)
                    try { _uiDoc.RequestViewChange(aberta); } catch { }

                Pronto(msg + (criadas > 0 ? " — feche a janela para o Revit abrir a primeira." : ""));
            }
            catch (Exception ex) { Erro("Erro ao gerar as plantas de kit", ex); }
        }

        // ---------------------------------------------------------------
        // PRANCHAS
        // ---------------------------------------------------------------

        private void BtnPranchas_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Ocupado("Montando as pranchas...");
                LimparPreviewControl();

                string msg;
                ViewSheet primeira;
                using (Transaction t = new Transaction(_doc, "Kit HID — Pranchas"))
                {
                    t.Start();
                    // Returns the first sheet created or null, plus a status message; the hint
                    // depends on whether a sheet came back.
                    primeira = new HidPranchas(_doc).Gerar(out msg);
                    t.Commit();
                }

                if (primeira != null)
                    try { _uiDoc.RequestViewChange(primeira); } catch { }

                Pronto(msg + (primeira != null ? " — feche a janela para o Revit abrir a primeira." : ""));
            }
            catch (Exception ex) { Erro("Erro ao gerar as pranchas", ex); }
        }

        private void BtnPranchaGeral_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Ocupado("Montando a prancha geral (A1)...");
                LimparPreviewControl();

                string msg;
                ViewSheet prancha;
                using (Transaction t = new Transaction(_doc, "Kit HID — Prancha Geral"))
                {
                    t.Start();
                    // Builds a single general sheet; the busy text names it as A1.
                    prancha = new HidPranchas(_doc).GerarGeral(out msg);
                    t.Commit();
                }

                if (prancha != null)
                    try { _uiDoc.RequestViewChange(prancha); } catch { }

                // The hint is appended only when a sheet came back.
                Pronto(msg + (prancha != null ? " Feche a janela para o Revit abrir." : ""));
            }
            catch (Exception ex) { Erro("Erro ao gerar a prancha geral", ex); }
        }

        // ---------------------------------------------------------------
        // LISTAS DE MATERIAIS
        // ---------------------------------------------------------------

        /// <summary>
        /// Gera as listas de materiais por peça e abre a primeira.
        /// </summary>
        private void BtnListasMateriais_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Ocupado("Gerando as listas de materiais...");
                LimparPreviewControl();

                int criadas;
                int semItens;
                string msg;
                ViewDrafting rotulo;
                using (Transaction t = new Transaction(_doc, "Kit HID — Listas de Materiais"))
                {
                    t.Start();
                    // A non-null msg from GerarListas means the lists should not be kept: the
                    // transaction is rolled back, the message shown, and the handler returns
                    // before the view request.
                    rotulo = new HidQuantitativos(_doc).GerarListas(
                        out criadas, out semItens, out msg);
                    if (msg != null)
                    {
                        t.RollBack();
                        Pronto(msg);
                        // Returning inside the using block still disposes the transaction after
                        // its rollback, and Pronto has already cleared the busy flag.
                        return;
                    }
                    t.Commit();
                }

                // The drafting view returned is the first list; it is requested only after the
                // commit.
                if (rotulo != null)
                    try { _uiDoc.RequestViewChange(rotulo); } catch { }

                // The count of lists without items is shown only when above zero.
                Pronto($"{criadas} lista(s) de materiais criada(s)"
                    + (semItens > 0 ? $" · {semItens} sem itens" : "")
                    + " — feche a janela para abrir a primeira.");
            }
            catch (Exception ex) { Erro("Erro ao gerar as listas de materiais", ex); }
        }

        // ---------------------------------------------------------------
        // LISTA G (QUANTITATIVO GERAL)
        // ---------------------------------------------------------------

        private void BtnQuantGeral_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string nomeApto;
                int mult;
                // The apartment name and multiplier are asked before Ocupado, so cancelling the
                // dialog leaves the window idle and touches nothing.
                if (!PedirDadosApto(out nomeApto, out mult)) return;

                Ocupado("Gerando o quantitativo geral...");
                LimparPreviewControl();

                int itens;
                string msg;
                ViewDrafting vista;
                using (Transaction t = new Transaction(_doc, "Kit HID — Quantitativo Geral"))
                {
                    t.Start();
                    // The multiplier is passed to the generator; a non-null msg again means roll
                    // back and stop.
                    vista = new HidQuantitativos(_doc).GerarGeral(
                        nomeApto, mult, out itens, out msg);
                    if (msg != null)
                    {
                        t.RollBack();
                        Pronto(msg);
                        return;
                    }
                    t.Commit();
                }

                if (vista != null)
                    try { _uiDoc.RequestViewChange(vista); } catch { }

                // The status repeats the apartment name, the item count and the multiplier, such
                // as "x4".
                Pronto($"Quantitativo geral de \"{nomeApto}\" gerado ({itens} itens, x{mult}) — feche a janela para abrir.");
            }
            catch (Exception ex) { Erro("Erro ao gerar o quantitativo geral", ex); }
        }

        /// <summary>
        /// Exporta a estrutura de peças/subpeças junto com os 3 quantitativos
        /// (geral/por peça/por subpeça) num único JSON. Pede o nome do
        /// apartamento e o multiplicador igual a Lista G.
        /// </summary>
        private void BtnExportarJson_Click(object sender, RoutedEventArgs e)
        {
            // Local helper: a missing id returns a new empty list, so each exported piece always
            // has a list; a null id is mapped to "" because Dictionary.TryGetValue throws on a
            // null key.
            List<HidQuantitativos.Linha> Itens(Dictionary<string, List<HidQuantitativos.Linha>> mapa, string id)
            {
                return mapa.TryGetValue(id ?? "", out List<HidQuantitativos.Linha> lista)
                    ? lista
                    : new List<HidQuantitativos.Linha>();
            }

            // Same lookup for environment names; a missing or null id gives an empty string.
            string Amb(Dictionary<string, string> mapa, string id)
            {
                return mapa.TryGetValue(id ?? "", out string ambiente) ? ambiente : string.Empty;
            }

            try
            {
                // The structure is checked before the dialog, so an empty model never prompts for
                // apartment data.
                var estrutura = new HidCalculator(_doc).ObterEstrutura();
                if (estrutura == null || estrutura.Count == 0)
                {
                    Pronto("Nenhuma peça no modelo — rode 'Calcular Peças e Subpeças' antes de exportar.");
                    return;
                }

                string nomeApto;
                int mult;
                if (!PedirDadosApto(out nomeApto, out mult)) return;

                Ocupado("Exportando os quantitativos em JSON...");

                // A single pass builds the general list, the per-piece and per-sub-piece lists and
                // the environment maps used below.
                var agrupado = new HidQuantitativos(_doc).CalcularTudo();

                // Project information fields and the file path may be null, so each is replaced by
                // an empty string in the export.
                ProjectInfo info = _doc.ProjectInformation;
                var dados = new HidJsonExporter.DadosExport
                {
                    ProjetoNome = info?.Name ?? string.Empty,
                    ProjetoNumero = info?.Number ?? string.Empty,
                    ProjetoCliente = info?.ClientName ?? string.Empty,
                    Arquivo = _doc.PathName ?? string.Empty,
                    ApartamentoNome = nomeApto,
                    Multiplicador = mult,
                    QuantitativoGeral = agrupado.Geral
                };

                // Counts pieces whose id is blank; they are left out of the JSON and reported in
                // the status.
                int semCodigo = 0;
                foreach (var p in estrutura)
                {
                    if (string.IsNullOrWhiteSpace(p.Id)) { semCodigo++; continue; }
                    // The piece's own environment wins; when it is null or empty the value from
                    // agrupado.AmbientePeca is used instead.
                    var ap = new HidJsonExporter.PecaExport
                    {
                        Id = p.Id,
                        Rotulo = p.Rotulo,
                        Sistema = p.Sistema ?? string.Empty,
                        Ambiente = p.Ambiente?.Length > 0 ? p.Ambiente : Amb(agrupado.AmbientePeca, p.Id),
                        Elementos = p.Elementos,
                        Metros = p.Metros,
                        Quantitativo = Itens(agrupado.PorPeca, p.Id)
                    };
                    foreach (var sp in p.SubPecas)
                    {
                        // Sub-pieces that are null or have a blank id are dropped without being
                        // counted.
                        if (sp == null || string.IsNullOrWhiteSpace(sp.Id)) continue;
                        ap.Subpecas.Add(new HidJsonExporter.SubPecaExport
                        {
                            Id = sp.Id,
                            Rotulo = sp.Rotulo,
                            Ambiente = Amb(agrupado.AmbienteSubpeca, sp.Id),
                            Diametro = sp.Diametro ?? string.Empty,
                            Elementos = sp.Elementos,
                            Metros = sp.Metros,
                            Quantitativo = Itens(agrupado.PorSubpeca, sp.Id)
                        });
                    }
                    // Each piece is added only after all its sub-pieces are attached.
                    dados.Pecas.Add(ap);
                }

                // An unnamed project is exported under a fixed placeholder name.
                string proj = string.IsNullOrWhiteSpace(dados.ProjetoNome) ? "Projeto_Sem_Nome" : dados.ProjetoNome;
                string arq = HidJsonExporter.ExportarQuantitativos(dados, proj);

                int subs = dados.Pecas.Sum(x => x.Subpecas.Count);
                // Counts every piece and sub-piece whose quantity list is empty; for example 2
                // pieces with one empty, plus 3 sub-pieces with one empty, gives 2.
                int kitsVazios = dados.Pecas.Count(x => x.Quantitativo.Count == 0)
                                 + dados.Pecas.Sum(x => x.Subpecas.Count(s => s.Quantitativo.Count == 0));
                // Both warnings are optional and are appended to the final status line only when
                // their counts are above zero.
                string aviso = semCodigo > 0 ? $" · {semCodigo} peça(s) sem código, fora" : "";
                if (kitsVazios > 0)
                    aviso += $" · ⚠ {kitsVazios} kit(s) sem itens";
                Pronto($"JSON exportado: {dados.Pecas.Count} peça(s), {subs} subpeça(s), "
                    + $"{dados.QuantitativoGeral.Count} item(ns) no geral{aviso}. {arq}");
            }
            catch (Exception ex) { Erro("Erro ao exportar o JSON de quantitativos", ex); }
        }

        // Janela compacta para pedir nome do apartamento + multiplicador.
        private bool PedirDadosApto(out string nomeApto, out int mult)
        {
            // The out values get defaults up front; on cancel or close they stay "" and 1, and the
            // method returns false.
            nomeApto = "";
            mult = 1;

            // Owned by this window so it centers on it and stays modal to it; the height follows
            // the content.
            var win = new Window
            {
                Title = "Quantitativo Geral — Apartamento",
                Width = 400, SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize, Owner = this
            };
            var root = new StackPanel { Margin = new Thickness(16) };
            root.Children.Add(new TextBlock { Text = "Nome do apartamento:", Margin = new Thickness(0, 0, 0, 4) });
            var txtNome = new TextBox { Padding = new Thickness(4, 3, 4, 3) };
            root.Children.Add(txtNome);
            root.Children.Add(new TextBlock
            {
                Text = "Qtd. de apartamentos deste tipo (multiplicador):",
                Margin = new Thickness(0, 12, 0, 4)
            });
            var txtMult = new TextBox { Text = "1", Padding = new Thickness(4, 3, 4, 3) };
            root.Children.Add(txtMult);
            var lblErro = new TextBlock
            {
                Foreground = System.Windows.Media.Brushes.OrangeRed,
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed
            };
            root.Children.Add(lblErro);

            var painel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            // IsDefault lets Enter trigger the validation, and IsCancel lets Esc close the dialog
            // without a result.
            var btnOk = new Button { Content = "Gerar", Width = 90, Height = 26, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            var btnCancel = new Button { Content = "Cancelar", Width = 90, Height = 26, IsCancel = true };
            painel.Children.Add(btnOk); painel.Children.Add(btnCancel);
            root.Children.Add(painel);
            win.Content = root;

            // The results are captured in locals and copied to the out parameters only after
            // ShowDialog returns, since a lambda cannot assign out parameters.
            bool ok = false;
            string nomeCap = "";
            int multCap = 1;
            // The trimmed name must not be empty and the multiplier must parse as an integer of at
            // least 1; for example "0" or "2.5" shows the error and keeps the dialog open, while
            // "3" is accepted.
            btnOk.Click += (s, ev) =>
            {
                string nome = (txtNome.Text ?? "").Trim();
                if (string.IsNullOrWhiteSpace(nome))
                {
                    lblErro.Text = "Digite o nome do apartamento.";
                    lblErro.Visibility = Visibility.Visible;
                    return;
                }
                if (!int.TryParse((txtMult.Text ?? "").Trim(), out int m) || m < 1)
                {
                    lblErro.Text = "O multiplicador deve ser um número inteiro ≥ 1.";
                    lblErro.Visibility = Visibility.Visible;
                    return;
                }
                nomeCap = nome; multCap = m; ok = true;
                // Setting DialogResult closes the dialog and ends ShowDialog.
                win.DialogResult = true;
            };
            // Focus is given once the box is loaded, so typing goes straight into the name field.
            txtNome.Loaded += (s, ev) => txtNome.Focus();
            win.ShowDialog();

            if (ok)
            {
                nomeApto = nomeCap; mult = multCap;
            }
            return ok;
        }

        // ---------------------------------------------------------------
        // VARREDURA
        // ---------------------------------------------------------------

        private void BtnVarredura_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Long-running: the whole sweep runs synchronously on the UI thread, and the busy
                // text warns it can take minutes.
                Ocupado("Varredura: medindo 12 configurações da regra... (alguns minutos)");
                LimparPreviewControl();

                string texto = new HidGabarito(_doc).Varredura();
                AbrirNoEditor(HidDiagnostico.SalvarRelatorio("RalnetixKitHid_Varredura.txt", texto));
                Pronto("Varredura concluída — abriu no Bloco de Notas.");
            }
            catch (Exception ex) { Erro("Erro na varredura", ex); }
        }

        // ---------------------------------------------------------------
        // PROTEGER O GABARITO (copia para o grupo do gabarito)
        // ---------------------------------------------------------------

        private void BtnProtegerGabarito_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Ocupado("Copiando para o gabarito...");
                LimparPreviewControl();

                string relatorio;
                // Parameters, regeneration and the copy share one transaction, so if the copy
                // throws the disposed, uncommitted transaction is rolled back along with the
                // parameters.
                using (Transaction t = new Transaction(_doc, "Kit HID — Proteger gabarito"))
                {
                    t.Start();
                    // Os parametros do gabarito precisam existir antes de copiar.
                    new HidParametros(_doc).Garantir();
                    _doc.Regenerate();

                    relatorio = new HidGabarito(_doc).CopiarSubpecaParaGabarito();
                    t.Commit();
                }

                Pronto("Gabarito protegido.");
                // The copy report is shown after the commit, in a Revit dialog.
                TaskDialog.Show("Kit HID — Gabarito", relatorio);
            }
            catch (Exception ex) { Erro("Erro ao proteger o gabarito", ex); }
        }

        // ---------------------------------------------------------------
        // ARVORE E PREVIEW
        // ---------------------------------------------------------------

        private void BtnAtualizarArvore_Click(object sender, RoutedEventArgs e) { CarregarArvore(); }

        /// <summary>
        /// Rebuilds the tree from the model; the preview is cleared first because the old selection
        /// no longer applies.
        /// </summary>
        private void CarregarArvore()
        {
            try
            {
                LimparPreviewControl();
                var estrutura = new HidCalculator(_doc).ObterEstrutura();
                TreePecas.ItemsSource = estrutura;
                // The status shows either a hint to run the calculation or the piece and sub-piece
                // totals.
                LblStatus.Text = estrutura.Count == 0
                    ? "Nenhuma peça no modelo — rode 'Calcular Peças e Subpeças' na primeira aba."
                    : $"{estrutura.Count} peça(s) · {estrutura.Sum(p => p.SubPecas.Count)} subpeça(s).";
            }
            catch (Exception ex) { Erro("Erro ao carregar a lista", ex); }
        }

        // Selecionar um item carrega o preview com o PreviewControl do Revit.
        private void TreePecas_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // A janela pode terminar de ser descartada enquanto este
            // evento ainda esta na fila WPF.
            if (_fechada || !IsLoaded) return;
            // Ignores selection changes while a preview is still being built.
            if (_carregandoPreview) return;
            try
            {
                // A null id means nothing usable is selected, so the current preview is kept.
                var (id, ehSubpeca) = SelecaoAtual();
                if (id == null) return;

                _carregandoPreview = true;
                LimparPreviewControl();

                // The options object carries the current fit, detail, scale and orientation
                // choices.
                HidVistas opcoes = OpcoesDeVista();

                // Starts from the element ids of the selected piece or sub-piece and widens them
                // with IncluirSuperComponentes; the result drives both the preview and the element
                // count.
                List<ElementId> iguais = opcoes.IncluirSuperComponentes(
                    new HidCalculator(_doc).ElementIdsDe(id, ehSubpeca));

                View3D vista;
                using (Transaction t = new Transaction(_doc, "Kit HID — Preview"))
                {
                    t.Start();
                    // A preview view is reused or created, so this needs its own transaction.
                    vista = opcoes.ObterOuCriarPreview(iguais);
                    t.Commit();
                }
                // If no view is returned, the placeholder made visible by LimparPreviewControl
                // stays shown.
                if (vista == null) return;
                _previewView = vista;

                // The control is built after the commit, so it opens a view that already exists in
                // the document.
                var preview = new PreviewControl(_doc, vista.Id);
                PreviewContainer.Child = preview;
                TxtPreviewPlaceholder.Visibility = Visibility.Collapsed;
                LblStatus.Text = $"{id} · {iguais.Count} elemento(s).";
            }
            catch (Exception ex) { Erro("Erro ao carregar o preview", ex); }
            finally { _carregandoPreview = false; }
        }

        private void BtnCriarVista_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var (id, ehSubpeca) = SelecaoAtual();
                // Aviso both shows the message and clears the busy flag.
                if (id == null) { Aviso("Selecione uma peça ou subpeça na lista."); return; }

                Ocupado($"Criando a vista de {id}...");
                LimparPreviewControl();

                View3D v;
                string nome;
                using (Transaction t = new Transaction(_doc, "Kit HID — Criar Vista"))
                {
                    t.Start();
                    // The view options are read at click time; a null view means the selection had
                    // nothing to show.
                    v = OpcoesDeVista().CriarVista(id, ehSubpeca, out nome);
                    t.Commit();
                }

                if (v == null) { Pronto($"Nada a mostrar em {id}."); return; }

                // A failed view-change request is ignored; the view is already committed.
                try { _uiDoc.RequestViewChange(v); } catch { }
                Pronto($"'{nome}' criada — feche a janela para o Revit abrir a vista.");
            }
            catch (Exception ex) { Erro("Erro ao criar a vista", ex); }
        }

        // ---------------------------------------------------------------
        // VISTAS (em lote: todas as peças, ou todas as subpeças)
        // ---------------------------------------------------------------

        private void BtnGerarVistasPecas_Click(object sender, RoutedEventArgs e) { GerarTodasVistas(false); }
        private void BtnGerarVistasSubpecas_Click(object sender, RoutedEventArgs e) { GerarTodasVistas(true); }

        /// <summary>
        /// Creates views for every piece or every sub-piece in one transaction; the service's
        /// report text becomes the status line.
        /// </summary>
        private void GerarTodasVistas(bool porSubpeca)
        {
            try
            {
                Ocupado("Gerando as vistas de " + (porSubpeca ? "subpeças" : "peças") + "...");
                LimparPreviewControl();

                string relatorio;
                using (Transaction t = new Transaction(_doc, "Kit HID — Gerar Vistas"))
                {
                    t.Start();
                    OpcoesDeVista().GerarTodas(porSubpeca, out relatorio);
                    t.Commit();
                }
                Pronto(relatorio);
            }
            catch (Exception ex) { Erro("Erro ao gerar as vistas", ex); }
        }

        /// <summary>
        /// Color-map buttons share GerarMapa and differ only in the porSubpeca flag.
        /// </summary>
        private void BtnMapaPecas_Click(object sender, RoutedEventArgs e) { GerarMapa(porSubpeca: false); }
        private void BtnMapaSubpecas_Click(object sender, RoutedEventArgs e) { GerarMapa(porSubpeca: true); }

        /// <summary>O item que esta selecionado na arvore, e se e subpeça.</summary>
        private (string Id, bool Subpeca) SelecaoAtual()
        {
            // Tree items are sub-piece or piece models, with the sub-piece type tested first;
            // anything else gives a null id, which callers treat as no selection.
            object sel = TreePecas?.SelectedItem;
            if (sel is SubPecaHidModel sp) return (sp.Id, true);
            if (sel is PecaHidModel p) return (p.Id, false);
            return (null, false);
        }

        /// <summary>
        /// As opções escolhidas na aba de vistas.
        /// </summary>
        private HidVistas OpcoesDeVista()
        {
            // Builds a fresh HidVistas from the controls on each call, so the current UI choices
            // always apply.
            return new HidVistas(_doc)
            {
                Enquadrar = ChkSectionBox.IsChecked == true,
                Detalhe = DetalheEscolhido(),
                Escala = EscalaEscolhida(),
                Orientacao = TextoCombo(CboOrientacao, "Iso NE")
            };
        }

        private ViewDetailLevel DetalheEscolhido()
        {
            // "Baixo" maps to Coarse and "Médio" to Medium; "Alto", any other text or no selection
            // gives Fine.
            switch (TextoCombo(CboDetalhe, "Alto"))
            {
                case "Baixo": return ViewDetailLevel.Coarse;
                case "Médio": return ViewDetailLevel.Medium;
                default: return ViewDetailLevel.Fine;
            }
        }

        private int EscalaEscolhida()
        {
            // Escala no formato 1:N (como 1:50 => 50).
            string[] partes = TextoCombo(CboEscala, "1:25").Split(':');
            // "1:50" splits into "1" and "50" and gives 50; "50", "1:0" or "1:abc" all fall back
            // to 25.
            return partes.Length == 2 && int.TryParse(partes[1], out int v) && v > 0 ? v : 25;
        }

        private static string TextoCombo(ComboBox cbo, string padrao)
        {
            try
            {
                // Only a ComboBoxItem selection is read; null content falls back to the default,
                // and the text is trimmed.
                if (cbo?.SelectedItem is ComboBoxItem it)
                    return (it.Content?.ToString() ?? padrao).Trim();
            }
            catch { }
            // Any other selection type, or an exception while reading, returns the default.
            return padrao;
        }

        // ---------------------------------------------------------------
        // Apoio
        // ---------------------------------------------------------------

        private void LimparPreviewControl()
        {
            // The child is detached before it is disposed, so the container never holds a disposed
            // control; a non-disposable child is just detached.
            try
            {
                if (PreviewContainer?.Child is IDisposable d)
                {
                    PreviewContainer.Child = null;
                    d.Dispose();
                }
                else if (PreviewContainer != null)
                {
                    PreviewContainer.Child = null;
                }
            }
            catch { }

            // The placeholder is shown again whenever the preview is cleared, and failures here
            // are ignored as well.
            try { if (TxtPreviewPlaceholder != null) TxtPreviewPlaceholder.Visibility = Visibility.Visible; } catch { }
        }

        /// <summary>
        /// Clears the busy flag without hiding the progress panel, then shows the message in the
        /// label and in a Revit dialog.
        /// </summary>
        private void Aviso(string msg)
        {
            _ocupado = false;
            LblStatus.Text = msg;
            TaskDialog.Show("Kit HID", msg);
        }

        /// <summary>
        /// Builds the color map view of pieces or sub-pieces in one transaction and asks Revit to
        /// open it when one is returned.
        /// </summary>
        private void GerarMapa(bool porSubpeca)
        {
            try
            {
                Ocupado("Montando o mapa de " + (porSubpeca ? "subpeças" : "peças") + "...");
                LimparPreviewControl();

                View3D view;
                string relatorio;
                using (Transaction t = new Transaction(_doc, "Kit HID — Mapa de cores"))
                {
                    t.Start();
                    // Returns the view or null, plus a report line used as the status.
                    view = new HidMapa(_doc).Gerar(porSubpeca, out relatorio);
                    t.Commit();
                }

                if (view != null)
                {
                    try { _uiDoc.RequestViewChange(view); } catch { }
                    Pronto(relatorio + " — feche a janela para o Revit abrir a vista.");
                }
                else Pronto(relatorio);
            }
            catch (Exception ex)
            {
                Erro("Erro ao gerar o mapa", ex);
            }
        }

        /// <summary>
        /// Mostra o painel de progresso e repinta antes do trabalho começar.
        /// </summary>
        private void Ocupado(string msg)
        {
            // Sets the busy flag, then shows the progress panel before the synchronous work
            // begins.
            _ocupado = true;
            LblStatus.Text = msg;
            PnlProgresso.Visibility = Visibility.Visible;
            // Invoking an empty action at Background priority lets the dispatcher first process
            // pending higher-priority work, including rendering, so the new status and panel
            // appear before the UI thread blocks.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Normal end of an action: clears the busy flag, shows the message and hides the progress
        /// panel.
        /// </summary>
        private void Pronto(string msg)
        {
            _ocupado = false;
            LblStatus.Text = msg;
            PnlProgresso.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Error end: same cleanup as Pronto, then shows the title and exception message in the
        /// label and in a Revit dialog.
        /// </summary>
        private void Erro(string titulo, Exception ex)
        {
            _ocupado = false;
            PnlProgresso.Visibility = Visibility.Collapsed;
            LblStatus.Text = titulo + ": " + ex.Message;
            TaskDialog.Show("Kit HID", titulo + "\n\n" + ex.Message);
        }

        private static void AbrirNoEditor(string caminho)
        {
            if (caminho == null) return;
            // UseShellExecute opens the file with its associated default program; any failure to
            // launch is ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(caminho) { UseShellExecute = true }); }
            catch (Exception) { /* arquivo nao abre de forma alguma */ }
        }

        private void CarregarLogo()
        {
            try
            {
                // The logo is the first embedded resource whose name ends with "logo.png",
                // ignoring case; with none found, the image stays empty.
                Assembly asm = Assembly.GetExecutingAssembly();
                string nome = asm.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith("logo.png", StringComparison.OrdinalIgnoreCase));
                if (nome == null) return;

                using (Stream s = asm.GetManifestResourceStream(nome))
                {
                    if (s == null) return;
                    BitmapImage img = new BitmapImage();
                    img.BeginInit();
                    // OnLoad reads the whole image during EndInit, so the stream can be disposed
                    // when the using block ends.
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.StreamSource = s;
                    img.EndInit();
                    // Freezing makes the bitmap read-only and usable across threads.
                    img.Freeze();
                    ImgLogo.Source = img;
                }
            }
            catch (Exception) { /* logo ausente nao impede o uso do plugin */ }
        }
    }
}
