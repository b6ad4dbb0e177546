/*
 * Generates Revit drafting views that draw bill-of-materials tables from the calculator's quantity
 * rows, either one view per piece and sub-piece or one general table per apartment multiplied by a
 * unit count. Each click handler opens a single transaction, deletes the earlier generated views
 * with the same naming scheme, creates the new drafting view(s) with unique names and draws the
 * grid through DesenharGrade. DesenharGrade builds the table only from detail lines and text
 * notes. Text size is resolved by TextType before any drawing, and the first view created is
 * requested as the active view after commit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Autodesk.Revit.DB;
using DalreTor.Models;
using DalreTor.Services;

namespace DalreTor.Views
{
    public partial class KitEleWindow
    {
        /// <summary>
        /// Returns the name unchanged if no non-template view uses it, otherwise the first free
        /// numbered variant; e.g. with "X" and "X (2)" taken it returns "X (3)". The comparison is
        /// case-sensitive, unlike NomeUnicoLista.
        /// </summary>
        private string NomeUnicoVista(string baseName)
        {
            var existentes = new HashSet<string>(new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate).Select(v => v.Name));
            if (!existentes.Contains(baseName)) return baseName;
            int n = 2; while (existentes.Contains($"{baseName} ({n})")) n++;
            return $"{baseName} ({n})";
        }

        /// <summary>
        /// Deletes 3D views whose names start with the prefix, ignoring case, but keeps the active
        /// view and the preview view. It returns only the number of deletes that succeeded.
        /// </summary>
        private int ApagarVistasKitEle(string prefixo = "KIT ELE - ")
        {
            var ids = new FilteredElementCollector(_doc).OfClass(typeof(View3D)).Cast<View3D>()
                .Where(v => !v.IsTemplate && v.Name.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase) &&
                            v.Id != _doc.ActiveView.Id && (_previewView == null || v.Id != _previewView.Id))
                .Select(v => v.Id).ToList();
            int n = 0;
            foreach (var id in ids)
            {
                try { _doc.Delete(id); n++; } catch { }
            }
            return n;
        }

        /// <summary>
        /// Deletes at most one view, the first non-template match by name ignoring case, skipping
        /// the given id, the active view and the preview view.
        /// </summary>
        private void ApagarVistaPorNome(string nome, ElementId excluir)
        {
            var v = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                .FirstOrDefault(x => !x.IsTemplate && x.Name.Equals(nome, StringComparison.OrdinalIgnoreCase) &&
                                     x.Id != excluir && x.Id != _doc.ActiveView.Id && (_previewView == null || x.Id != _previewView.Id));
            if (v != null) { try { _doc.Delete(v.Id); } catch { } }
        }

        private void BtnCriarDraftingView_Click(object sender, RoutedEventArgs e)
        {
            // When SairDaVistaDoKit returns false the whole generation is abandoned before
            // anything is touched.
            if (!SairDaVistaDoKit()) return;

            // Pieces with a blank id or the "Não Definido" placeholder are left out, so they never
            // get a list.
            var pecas = _pecas.Where(p => !string.IsNullOrWhiteSpace(p.Id) && !p.Id.Equals("Não Definido", StringComparison.OrdinalIgnoreCase)).ToList();
            if (pecas.Count == 0) { Aviso("Nenhuma peça calculada — rode 'Calcular' primeiro."); return; }

            try
            {
                LimparPreviewControl();

                int criadas = 0, semItens = 0;
                ViewDrafting primeira = null;
                using (var t = new Transaction(_doc, "Gerar Listas de Materiais"))
                {
                    t.Start();

                    var vft = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.Drafting);
                    var textType = TextType(1.5);
                    // The rollback undoes nothing drawn yet, but it may undo a text type that
                    // TextType duplicated inside this transaction.
                    if (vft == null || textType == null) { t.RollBack(); Aviso("Falta um tipo de Vista de Desenho (Drafting) ou de Texto no projeto."); return; }

                    // Regenera: apaga as vistas "LISTA" antigas do kit antes de criar as novas
                    ProgressoIniciar("Limpando listas antigas...", pecas.Count);
                    // Deleting every old list first lets NomeUnicoLista usually reuse the plain
                    // base names instead of adding "(2)" suffixes.
                    ApagarListasKit();

                    int pi = 0;
                    foreach (var p in pecas)
                    {
                        pi++;
                        ProgressoPasso(pi, $"Gerando listas {pi}/{pecas.Count} — {p.Id}...");
                        // Each piece gets its own list, followed by one list per sub-piece with a
                        // non-blank id. A null result means no direct items, so it is counted in
                        // semItens and no empty sheet is created.
                        var v = GerarUmaLista(p.Id, false, vft, textType);
                        if (v != null) { criadas++; if (primeira == null) primeira = v; }
                        else semItens++;

                        foreach (var s in p.SubPecas.Where(s => !string.IsNullOrWhiteSpace(s.Id)))
                        {
                            var vs = GerarUmaLista(s.Id, true, vft, textType);
                            if (vs != null) { criadas++; if (primeira == null) primeira = vs; }
                            else semItens++;
                        }
                    }
                    t.Commit();
                }
                // The view change is requested only after commit, because the view must exist
                // outside the transaction.
                if (primeira != null) { try { _uiDoc.RequestViewChange(primeira); } catch { } }
                RecarregarPreviewAtual();
                ProgressoFim($"{criadas} lista(s) de materiais criada(s)" + (semItens > 0 ? $" · {semItens} sem itens diretos" : "") + " — feche a janela para abrir a primeira.");
            }
            catch (Exception ex) { Erro("Erro ao gerar as listas de materiais", ex); }
        }

        private ViewDrafting GerarUmaLista(string id, bool ehSub, ViewFamilyType vft, TextNoteType textType)
        {
            // An empty row list returns null before any view is created, so the caller can tell a
            // piece with no items from a created sheet.
            var linhas = _calculator.CalcularQuantitativos(id, ehSub);
            if (linhas.Count == 0) return null;                        // peça sem itens diretos -> não cria folha vazia
            string rotulo = ehSub ? RotuloSub(id) : RotuloPeca(id);

            var vd = ViewDrafting.Create(_doc, vft.Id);
            OrganizarVista(vd, true);
            // Naming and scale failures are ignored, so the view keeps Revit's default name or
            // scale rather than aborting the whole batch.
            try { vd.Name = NomeUnicoLista("KIT ELE - LISTA " + rotulo); } catch { }
            try { vd.Scale = 1; } catch { }

            string amb = _calculator.AmbienteDe(id, ehSub);
            string titulo = "LISTA DE MATERIAIS - " + rotulo + (string.IsNullOrWhiteSpace(amb) ? "" : "  (" + amb + ")");

            DesenharTabelaMateriais(vd, textType, titulo, linhas);
            return vd;
        }

        // "69" -> "PEÇA-69" ; "Peça 69" e "SUB Peça 69" ficam como estão
        private static string RotuloPeca(string id)
        {
            string idTrim = (id ?? "").Trim();
            string up = idTrim.ToUpperInvariant();
            if (!up.StartsWith("PEÇA") && !up.StartsWith("PECA") && !up.StartsWith("SUB")) return "PEÇA-" + idTrim;
            return idTrim;
        }
        /// <summary>
        /// Only ids without a SUB or PEÇA/PECA prefix get the full prefix: "69" becomes "SUB
        /// PEÇA-69", "Peça 69" becomes "SUB Peça 69" and "SUB 7" stays as it is.
        /// </summary>
        private static string RotuloSub(string id)
        {
            string idTrim = (id ?? "").Trim();
            string up = idTrim.ToUpperInvariant();
            if (up.StartsWith("SUB")) return idTrim;
            if (up.StartsWith("PEÇA") || up.StartsWith("PECA")) return "SUB " + idTrim;
            return "SUB PEÇA-" + idTrim;
        }

        // 4 colunas: QUANT. / UN.MED. / CÓD.SAP / DESCRIÇÃO.
        private void DesenharTabelaMateriais(ViewDrafting view, TextNoteType textType, string titulo, List<QuantLinha> linhas)
        {
            // The values are the x positions of the column borders, five borders for four columns,
            // with DESCRIÇÃO running from 0.116 to 0.301.
            var cols = new double[] { 0.000, 0.036, 0.076, 0.116, 0.301 };

            // The header is simply the first row of the list, so it is drawn and wrapped exactly
            // like the data rows.
            var header = new List<string[]> { new[] { "QUANT.", "UN.MED.", "CÓD.SAP", "DESCRIÇÃO" } };
            foreach (var l in linhas) header.Add(new[] { FormatarNum(l.Quant), l.Unidade, l.CodSap, l.Descricao });

            DesenharGrade(view, textType, titulo, header, cols);
        }
        private void DesenharTabelaGeral(ViewDrafting view, TextNoteType textType, string titulo, List<QuantLinha> linhas, int mult)
        {
            var cols = new double[] { 0.000, 0.040, 0.084, 0.124, 0.164, 0.378 };

            var header = new List<string[]> { new[] { "QT/APTO", "QT.TOTAL", "UN.MED.", "CÓD.SAP", "DESCRIÇÃO" } };
            // QT.TOTAL is the per-apartment quantity times the multiplier, rounded to two places;
            // e.g. 2.5 × 3 = 7.5 is shown as "7,50" and 2 × 4 as "8".
            foreach (var l in linhas) header.Add(new[] { FormatarNum(l.Quant), FormatarNum(Math.Round(l.Quant * mult, 2)), l.Unidade, l.CodSap, l.Descricao });

            DesenharGrade(view, textType, titulo, header, cols);
        }

        // Grade compartilhada: junta todas as colunas de texto — a coluna de DESCRIÇÃO
        // (sempre a última, largura maior) é a que quebra linha longa em várias linhas,
        // para nunca vazar para fora da tabela.
        private void DesenharGrade(ViewDrafting view, TextNoteType textType, string titulo, List<string[]> rows, double[] cx)
        {
            // cx holds column borders, so ncols is one less than its length and the last column is
            // always taken to be the wrapped description.
            double x0 = cx[0], x5 = cx[cx.Length - 1];
            int ncols = cx.Length - 1;                     // total de colunas
            int descIdx = ncols - 1;                       // última coluna = DESCRIÇÃO (quebra de linha)
            const double rh = 0.011;
            double descW = cx[descIdx + 1] - cx[descIdx] - 0.006;            // largura útil do texto na célula
            // Allows about 0.004 per character, with at least 8 characters. For the material table
            // descW = 0.301 − 0.116 − 0.006 = 0.179, giving 44 characters; the general table gives
            // (0.378 − 0.164 − 0.006)/0.004 = 52.
            int maxCharsDesc = Math.Max(8, (int)(descW / 0.004));            // largura aproximada por caractere

            // Quebra a descrição de TODAS as linhas de uma vez
            var descLines = new List<List<string>>();
            // Wrapping all rows up front gives each row's line count before drawing, and every row
            // height depends on it.
            foreach (var r in rows) descLines.Add(QuebrarTexto(descIdx < r.Length ? r[descIdx] : "", maxCharsDesc));

            double y0 = 0.0, yHdr = y0 - rh;
            LinhaDet(view, new XYZ(x0, y0, 0), new XYZ(x5, y0, 0));
            LinhaDet(view, new XYZ(x0, yHdr, 0), new XYZ(x5, yHdr, 0));
            // The title width is estimated at 0.0026 per character and centered. A 40-character
            // title over 0 to 0.301 starts at 0.1505 − 0.052 = 0.0985, and it is never placed left
            // of x0 + 0.003.
            double cw = (titulo?.Length ?? 0) * 0.0026;
            double tx = Math.Max(x0 + 0.003, (x0 + x5) / 2 - cw / 2);
            ColocarTexto(view, textType, new XYZ(tx, y0 - 0.002, 0), titulo);

            double y = yHdr;
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                int nLinDesc = Math.Max(1, descLines[i].Count);
                // Row height grows with the wrapped description: 0.011 for one line and 0.025 for
                // three. The other cells stay on the row's first line.
                double yNext = y - (nLinDesc * 0.007 + 0.004);
                for (int c = 0; c < ncols; c++)                                // colunas comuns: 1 célula na 1ª linha
                    if (c != descIdx)
                        ColocarTexto(view, textType, new XYZ(cx[c] + 0.003, y - 0.002, 0), c < r.Length ? r[c] : "");
                for (int d = 0; d < descLines[i].Count; d++)                  // DESCRIÇÃO quebrada em N linhas
                    ColocarTexto(view, textType, new XYZ(cx[descIdx] + 0.003, y - 0.002 - d * 0.007, 0), descLines[i][d]);
                LinhaDet(view, new XYZ(x0, yNext, 0), new XYZ(x5, yNext, 0));
                y = yNext;
            }

            // Column borders run only from the header line down to the last row. The title band
            // above gets just its outer two borders, so it reads as one merged cell.
            foreach (double x in cx)
                LinhaDet(view, new XYZ(x, yHdr, 0), new XYZ(x, y, 0));
            LinhaDet(view, new XYZ(x0, y0, 0), new XYZ(x0, yHdr, 0));
            LinhaDet(view, new XYZ(x5, y0, 0), new XYZ(x5, yHdr, 0));
        }

        // Quebra texto em pedaços de até maxChars, respeitando espaços (palavra inteira por linha)
        private static List<string> QuebrarTexto(string texto, int maxChars)
        {
            var res = new List<string>();
            // Null or empty text yields one empty line, so every row still counts as at least one
            // line high.
            if (string.IsNullOrEmpty(texto)) { res.Add(""); return res; }
            string linha = "";
            foreach (var w in texto.Split(' '))
            {
                string rest = w;
                // A word longer than maxChars is cut into raw chunks after flushing the current
                // line. With maxChars 10, "ABCDEFGHIJKLMN xy" becomes "ABCDEFGHIJ" and "KLMN xy".
                while (rest.Length > maxChars)                                  // palavra maior que o limite: parte cru
                {
                    if (linha.Length > 0) { res.Add(linha); linha = ""; }
                    res.Add(rest.Substring(0, maxChars)); rest = rest.Substring(maxChars);
                }
                // Split(' ') produces empty words for repeated spaces, and a word that splits into
                // exact chunks leaves nothing; both are skipped here.
                if (rest.Length == 0) continue;
                if (linha.Length == 0) linha = rest;
                else if (linha.Length + 1 + rest.Length <= maxChars) linha = linha + " " + rest;
                else { res.Add(linha); linha = rest; }
            }
            if (linha.Length > 0) res.Add(linha);
            // Whitespace-only text produces no lines in the loop, so one empty line is added to
            // keep the at-least-one-line rule.
            if (res.Count == 0) res.Add("");
            return res;
        }

        private void LinhaDet(ViewDrafting view, XYZ a, XYZ b)
        {
            // Zero-length segments are skipped, and any failure to create a detail curve is
            // ignored, so drawing goes on with the remaining lines.
            try { if (a.DistanceTo(b) > 1e-6) _doc.Create.NewDetailCurve(view, Line.CreateBound(a, b)); } catch { }
        }

        private void ColocarTexto(ViewDrafting view, TextNoteType type, XYZ p, string txt)
        {
            // Blank cells create no text note at all.
            if (string.IsNullOrWhiteSpace(txt)) return;
            try { TextNote.Create(_doc, view.Id, p, txt, type.Id); } catch { }
        }

        private static string FormatarNum(double v)
        {
            // Values within 0.001 of a whole number print as integers, e.g. 3.0004 gives "3".
            // Other values print with two decimals in pt-BR format, so 2.5 gives "2,50".
            return Math.Abs(v - Math.Round(v)) < 0.001 ? ((int)Math.Round(v)).ToString() : v.ToString("0.00", CultureInfo.GetCultureInfo("pt-BR"));
        }

        private string NomeUnicoLista(string baseNome)
        {
            string nome = baseNome; int n = 2;
            // The collector is re-run on every try, and the comparison ignores case, so "Lista"
            // and "LISTA" count as the same name. Suffixes start at (2).
            while (new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Any(v => !v.IsTemplate && v.Name.Equals(nome, StringComparison.OrdinalIgnoreCase)))
                nome = $"{baseNome} ({n++})";
            return nome;
        }

        // Apaga todas as vistas "LISTA" geradas pelo kit (regeneração das listas por peça)
        private void ApagarListasKit()
        {
            // Matches drafting views by prefix only, ignoring case, so every per-piece list ("KIT
            // ELE - LISTA ...") is removed.
            var ids = new FilteredElementCollector(_doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
                .Where(v => v.Name.StartsWith("KIT ELE - LISTA", StringComparison.OrdinalIgnoreCase)).Select(v => v.Id).ToList();
            foreach (var id in ids) { try { _doc.Delete(id); } catch { } }
        }

        private void BtnTabelaGeral_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var linhas = _calculator.CalcularQuantitativosGeral();
                if (linhas.Count == 0) { Aviso("Nenhum material encontrado no kit — rode 'Calcular' primeiro."); return; }

                // A cancelled or invalid dialog stops here, before the preview is cleared or a
                // transaction is opened.
                if (!PedirDadosApto(out string nomeApto, out int mult)) return;

                LimparPreviewControl();
                ProgressoIniciar("Gerando o quantitativo geral...", 0);

                ViewDrafting vd = null;
                using (var t = new Transaction(_doc, "Gerar Quantitativo Geral"))
                {
                    t.Start();

                    var vft = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().FirstOrDefault(x => x.ViewFamily == ViewFamily.Drafting);
                    var textType = TextType(1.5);
                    if (vft == null || textType == null) { t.RollBack(); Aviso("Falta um tipo de Vista de Desenho (Drafting) ou de Texto no projeto."); return; }

                    // Regenera: apaga as tabelas deste apartamento antes de criar uma nova
                    ApagarTabelaGeral(nomeApto);

                    vd = ViewDrafting.Create(_doc, vft.Id);
                    OrganizarVista(vd, true);
                    // The name is sanitized the same way as in ApagarTabelaGeral, so a later run
                    // finds and deletes this view.
                    try { vd.Name = NomeUnicoLista(SanitizarNomeVista("KIT ELE - QUANTITATIVO GERAL - " + nomeApto)); } catch { }
                    try { vd.Scale = 1; } catch { }

                    string tituloCompleto = $"LISTA DE MATERIAIS - {nomeApto.ToUpperInvariant()}  (x{mult} apto)";
                    DesenharTabelaGeral(vd, textType, tituloCompleto, linhas, mult);

                    t.Commit();
                }

                if (vd != null) { try { _uiDoc.RequestViewChange(vd); } catch { } }
                RecarregarPreviewAtual();
                ProgressoFim($"Quantitativo geral de \"{nomeApto}\" gerado ({linhas.Count} itens, x{mult}) — feche a janela para abrir.");
            }
            catch (Exception ex) { Erro("Erro ao gerar o quantitativo geral", ex); }
        }

        // Pede o nome do apartamento e a quantidade de apartamentos deste tipo (multiplicador).
        private bool PedirDadosApto(out string nomeApto, out int multiplicador)
        {
            // These defaults are what the caller receives when the dialog is cancelled or closed.
            nomeApto = ""; multiplicador = 1;

            var win = new Window { Title = "Quantitativo Geral — Apartamento", Width = 400, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, Owner = this };
            var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Nome do apartamento:", Margin = new Thickness(0, 0, 0, 4) });
            var txtNome = new System.Windows.Controls.TextBox { Padding = new Thickness(4, 3, 4, 3) };
            panel.Children.Add(txtNome);
            panel.Children.Add(new System.Windows.Controls.TextBlock { Text = "Qtd. de apartamentos deste tipo (multiplicador):", Margin = new Thickness(0, 12, 0, 4) });
            var txtMult = new System.Windows.Controls.TextBox { Text = "1", Padding = new Thickness(4, 3, 4, 3) };
            panel.Children.Add(txtMult);
            var lblErro = new System.Windows.Controls.TextBlock { Foreground = System.Windows.Media.Brushes.OrangeRed, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
            panel.Children.Add(lblErro);

            var panelBtns = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            var btnOk = new System.Windows.Controls.Button { Content = "Gerar", Width = 90, Height = 26, Margin = new Thickness(0, 0, 8, 0), IsDefault = true };
            var btnCancelar = new System.Windows.Controls.Button { Content = "Cancelar", Width = 90, Height = 26, IsCancel = true };
            panelBtns.Children.Add(btnOk); panelBtns.Children.Add(btnCancelar);
            panel.Children.Add(panelBtns);
            win.Content = panel;

            bool ok = false;
            // These locals exist because out parameters cannot be used inside the Click lambda.
            // They are copied to the outs only after the dialog closes with ok set.
            string nomeCap = ""; int multCap = 1;
            btnOk.Click += (s, ev) =>
            {
                string n = (txtNome.Text ?? "").Trim();
                if (string.IsNullOrWhiteSpace(n)) { lblErro.Text = "Digite o nome do apartamento."; lblErro.Visibility = Visibility.Visible; return; }
                // The multiplier must parse as an integer of at least 1. On invalid input the
                // error label is shown and the dialog stays open.
                if (!int.TryParse((txtMult.Text ?? "").Trim(), out int m) || m < 1) { lblErro.Text = "O multiplicador deve ser um número inteiro ≥ 1."; lblErro.Visibility = Visibility.Visible; return; }
                nomeCap = n; multCap = m; ok = true; win.DialogResult = true;
            };
            txtNome.Loaded += (s, e2) => txtNome.Focus();
            // ShowDialog blocks until the dialog closes. Only the OK handler sets ok; Cancel
            // (IsCancel) and closing the window leave it false.
            win.ShowDialog();

            if (ok) { nomeApto = nomeCap; multiplicador = multCap; }
            return ok;
        }

        private static string SanitizarNomeVista(string s)
        {
            if (string.IsNullOrEmpty(s)) return "SEM NOME";
            // Each listed character becomes '-', e.g. "Tipo [A]" becomes "Tipo -A-". Null or empty
            // input becomes "SEM NOME".
            foreach (char c in new[] { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' }) s = s.Replace(c, '-');
            return s.Trim();
        }

        // Apaga as tabelas de quantitativo geral deste apartamento (regeneração)
        private void ApagarTabelaGeral(string nomeApto)
        {
            var baseNome = SanitizarNomeVista("KIT ELE - QUANTITATIVO GERAL - " + nomeApto);
            var ids = new FilteredElementCollector(_doc).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
                .Where(v => v.Name.Equals(baseNome, StringComparison.OrdinalIgnoreCase) || v.Name.StartsWith(baseNome + " (", StringComparison.OrdinalIgnoreCase))
                .Select(v => v.Id).ToList();
            foreach (var id in ids) { try { _doc.Delete(id); } catch { } }
        }

        /// <summary>
        /// Resolves a text type in four steps: a measured size within 0.2 mm of the target; then a
        /// name containing the target as "0.0" after commas become dots (for 1.5, "1,5mm" matches);
        /// then an earlier created type; and last a duplicate of the smallest-size type with
        /// TEXT_SIZE set. It returns null only when the project has no text types.
        /// </summary>
        private TextNoteType TextType(double mmAlvo)
        {
            var tipos = new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
            var porAlvo = tipos.FirstOrDefault(t => Math.Abs(TamanhoTextoMm(t) - mmAlvo) < 0.2);
            if (porAlvo != null) return porAlvo;

            var porNome = tipos.FirstOrDefault(t => (t.Name ?? "").Replace(",", ".").Contains(mmAlvo.ToString("0.0", CultureInfo.InvariantCulture)));
            if (porNome != null) return porNome;

            string nome = "ZENMEVEX_KIT_TXT_" + mmAlvo.ToString("0.0", CultureInfo.InvariantCulture) + "mm";
            var jaExiste = tipos.FirstOrDefault(t => t.Name == nome);
            if (jaExiste != null) return jaExiste;

            // If no type reports a positive size, the first type found is used as the base.
            var baseTipo = tipos.OrderBy(t => TamanhoTextoMm(t)).FirstOrDefault(t => TamanhoTextoMm(t) > 0) ?? tipos.FirstOrDefault();
            if (baseTipo == null) return null;
            try
            {
                // Duplicating changes the document, so this method has to run inside an open
                // transaction, as both callers do. If duplication fails, the base type is used as
                // it is.
                var novo = baseTipo.Duplicate(nome) as TextNoteType;
                var p = novo?.get_Parameter(BuiltInParameter.TEXT_SIZE);
                if (p != null && !p.IsReadOnly) p.Set(UnitUtils.ConvertToInternalUnits(mmAlvo, UnitTypeId.Millimeters));
                return novo ?? baseTipo;
            }
            catch { return baseTipo; }
        }
    }
}
