using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DalreTor
{
    /// <summary>Registra a aba e o botão "Numerar Caixas" no Revit.</summary>
    public class NumeraHidroApp : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            const string tab = "DalreTor";
            const string panelName = "Hidrossanitário";

            // Cria a aba se não existir (se já existir o Revit lança uma exception que é ignorada).
            try { application.CreateRibbonTab(tab); }
            catch (Autodesk.Revit.Exceptions.ArgumentException) { /* aba já existe */ }
            catch (Exception) { return Result.Failed; }

            RibbonPanel panel = ObterOuCriarPainel(application, tab, panelName);
            if (panel == null) return Result.Failed;

            try
            {
                string dllPath = Assembly.GetExecutingAssembly().Location;
                // The icon is looked up next to the assembly. A missing file only leaves the
                // button without an image.
                string iconPath = Path.Combine(Path.GetDirectoryName(dllPath) ?? string.Empty, "logo.png");

                var data = new PushButtonData("NumeraHidro", "Numerar\nCaixas", dllPath,
                    "DalreTor.NumeraHidroCommand");
                var btn = panel.AddItem(data) as PushButton;
                if (btn != null)
                {
                    btn.ToolTip = "Numera automaticamente as caixas hidrossanitárias (inspeção, esgoto, " +
                                  "drenagem, gordura) por posição. Caixa de sabão recebe só o nome.";
                    if (File.Exists(iconPath))
                    {
                        try
                        {
                            btn.LargeImage = CarregarIcone(iconPath, 32);
                            btn.Image = CarregarIcone(iconPath, 16);
                        }
                        catch { /* ícone opcional */ }
                    }
                }
            }
            catch (Exception) { return Result.Failed; }

            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application) => Result.Succeeded;

        /// <summary>Reusa o painel se já existir na aba; senão cria um novo.</summary>
        private RibbonPanel ObterOuCriarPainel(UIControlledApplication app, string tab, string panelName)
        {
            try
            {
                // The existing panel is reused so that a second load of the add-in does not add a
                // duplicate panel with the same name.
                foreach (RibbonPanel existente in app.GetRibbonPanels(tab))
                {
                    if (existente.Name == panelName) return existente;
                }
            }
            catch (Exception) { /* segue e tenta criar */ }

            try { return app.CreateRibbonPanel(tab, panelName); }
            catch (Exception) { return null; }
        }

        private static BitmapSource CarregarIcone(string caminho, int px)
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(caminho);
            bmp.DecodePixelWidth = px;
            bmp.DecodePixelHeight = px;
            // OnLoad reads the image fully during EndInit, so the file is not kept open
            // afterwards.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            // Freezing the image makes it read-only, so it can be used from threads other than the
            // one that created it.
            bmp.Freeze();
            return bmp;
        }
    }

    /// <summary>
    /// Numera as caixas hidrossanitárias (Inspeção, Esgoto, Drenagem, Gordura) pela posição
    /// na planta (de cima para baixo e, na mesma linha, da esquerda para a direita) e grava o
    /// nome no parâmetro escolhido do elemento.
    ///
    /// O tipo de cada caixa vem do parâmetro Sim/Não marcado nela; só contam elementos que
    /// têm o parâmetro 'Profundidade da caixa'.
    ///
    /// Modo diagnóstico: se PARAM_DESTINO estiver vazio, grava um txt em %TEMP% e abre no
    /// Bloco de Notas mostrando os parâmetros.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class NumeraHidroCommand : IExternalCommand
    {
        // ---------------------------------------------------------------
        // CONFIGURE AQUI — nomes exatos dos parâmetros
        // ---------------------------------------------------------------

        /// <summary>Parâmetro de TEXTO onde grava (ex.: "Identificação do elemento (Construção)").</summary>
        private const string PARAM_DESTINO = "Identificação do elemento (Construção)";

        private const bool MODO_DIAGNOSTICO = false;

        // ---------------------------------------------------------------
        // REGRAS DO CHECKBOX — ordem importa (a primeira que casar vale)
        //
        // Padrões testados contra o nome normalizado do parâmetro
        // (sem acento, minúsculo). O primeiro prefixo encontrado em cada parâmetro Sim/Não
        // dentro do elemento determina a sigla.
        //
        // Não numerar = (sabão). Numerar = todas as caixas de esgoto, drenagem, inspeção e gordura.
        // ---------------------------------------------------------------
        private static readonly (string Padrao, string Sigla, bool Numera)[] REGRAS = new[]
        {
            ("caixadeinspecao",    "CI",  true),
            ("caixadesai",         "CS",  true),
            ("caixadelig",         "CL",  true),
            ("sopacaixadegord",    "CO",  true),
            ("caixasifonad",       "CSF", true),
            ("caixadegordura",     "CDG", true),
            ("caixadeesgoto",      "CE",  true),
            ("caixadedrenagem",    "CDR", true),
            ("caixadesabao",       "K",   false),  // recebe SÓ o nome "K" (sem -NN)
            ("sopadesabao",        "K",   false),
        };

        private static readonly BuiltInCategory[] CATEGORIAS = new[]
        {
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_PlumbingFixtures,
        };

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Document doc = commandData.Application.ActiveUIDocument.Document;
            List<Element> todos = Coletar(doc);

            // Linked models are not searched, so boxes inside links produce this message.
            if (todos.Count == 0)
            {
                TaskDialog.Show("Numerar Caixas",
                    "Nenhuma peça hidrossanitária encontrada. Os elementos podem estar num modelo " +
                    "vinculado (link).");
                return Result.Succeeded;
            }

            // Modo diagnóstico só se o PARAM_DESTINO estiver vazio
            if (string.IsNullOrWhiteSpace(PARAM_DESTINO))
            {
                Diagnostico(doc, todos);
                return Result.Succeeded;
            }

            return Numerar(doc, todos);
        }

        // ---------------------------------------------------------------
        // Numeração
        // ---------------------------------------------------------------

        private Result Numerar(Document doc, List<Element> todos)
        {
            // 1. identifica as caixas e sua sigla pela seleção marcada
            var caixas = new List<(Element E, string Sigla, bool Numera)>();
            foreach (Element e in todos)
            {
                var r = RegraDe(e);
                if (r != null) caixas.Add((e, r.Value.Sigla, r.Value.Numera));
            }

            // conjunto "tem profundidade mas sem checkbox" — só para diagnóstico no resultado
            var semRegra = todos.Where(e => TemProfundidade(e) && RegraDe(e) == null).ToList();

            if (caixas.Count == 0)
            {
                var sb = new StringBuilder("Nenhuma caixa casou as regras de checkbox.\n");
                if (semRegra.Count > 0)
                {
                    sb.AppendLine($"\n{semRegra.Count} caixa(s) sem regra — checkboxes marcados nelas:");
                    foreach (Element e in semRegra.Take(10))
                        sb.AppendLine($"   {NomeFamilia(e)}: " + string.Join(", ", CheckboxesMarcados(e)));
                }
                else
                {
                    sb.AppendLine("Nenhum elemento com 'Profundidade da caixa' foi encontrado.");
                }
                TaskDialog.Show("Numerar Caixas", sb.ToString());
                return Result.Succeeded;
            }

            // 2. linha/coluna: passos verticais e horizontais só entre caixas próximas
            // (agrupa a mesma "linha" visual da planta em uma mesma linha lógica para NNN)
            double limLinha = MedianaAltura(caixas) * 1.5;
            // A median of zero happens when no box has a bounding box. In that case a fixed 3.0 in
            // model units is used, so rows still group.
            if (limLinha <= 1e-6) limLinha = 3.0; // pés de caixa de fallback

            // topo → esquerda → direita. Caixas da mesma linha (y) são ordenadas por X.
            var ordenadas = caixas.OrderByDescending(c => Pos(c.E).Y).ToList();
            var emOrdem = new List<(Element E, string Sigla, bool Numera)>();
            // Rows are built greedily from the topmost remaining box: every box whose Y is within
            // limLinha below that first box joins the row, so a row can span at most limLinha in Y
            // regardless of how many boxes it holds. Example: median height 2.0 gives limLinha
            // 3.0; boxes at Y 10, 8, 7.5, 6 form rows {10, 8} and {7.5, 6}.
            for (int i = 0; i < ordenadas.Count;)
            {
                double yLinha = Pos(ordenadas[i].E).Y;
                var linha = new List<(Element E, string Sigla, bool Numera)>();
                // The inner loop always advances i at least once, because the first box has a Y
                // difference of zero, so the outer loop cannot stall.
                while (i < ordenadas.Count && (yLinha - Pos(ordenadas[i].E).Y) <= limLinha)
                    linha.Add(ordenadas[i++]);
                emOrdem.AddRange(linha.OrderBy(c => Pos(c.E).X));
            }

            // 4. grava
            int gravadas = 0, semParam = 0, somenteLeitura = 0;
            var cont = new Dictionary<string, int>();
            // contagem por sigla de todo mundo (inclusive o sabão, que não recebe -NN)
            var porSigla = new Dictionary<string, int>();

            // All values are written in one transaction, so a single undo reverts the whole
            // numbering. Failures on individual elements are counted or skipped without aborting
            // it.
            using (var tx = new Transaction(doc, "Numerar Caixas Hidrossanitárias"))
            {
                tx.Start();

                foreach (var c in emOrdem)
                {
                    string nome;
                    if (c.Numera)
                    {
                        // Counters are kept per prefix, so each type is numbered independently in
                        // reading order, for example CI-01, CI-02, CE-01. The counter advances
                        // before the parameter is checked, so a box that is skipped still uses up
                        // its number.
                        int n = cont.TryGetValue(c.Sigla, out int a) ? a + 1 : 1;
                        cont[c.Sigla] = n;
                        // The format "00" pads to two digits. Values of 100 and above print in
                        // full, for example CI-100.
                        nome = $"{c.Sigla}-{n:00}";
                    }
                    else
                    {
                        nome = c.Sigla; // "K" sem número
                    }

                    Parameter p = LookupFlex(c.E, PARAM_DESTINO);
                    if (p == null) { semParam++; continue; }
                    // Read-only parameters are counted rather than attempted, because Set would
                    // fail on them.
                    if (p.IsReadOnly) { somenteLeitura++; continue; }

                    try
                    {
                        p.Set(nome);
                        gravadas++;
                        // This counts only successful writes. Unnumbered prefixes are included,
                        // which the summary labels as "(só a sigla)".
                        porSigla[c.Sigla] = porSigla.TryGetValue(c.Sigla, out int pa) ? pa + 1 : 1;
                    }
                    catch
                    {
                        /* elemento não aceitou o valor — segue */
                    }
                }

                tx.Commit();
            }

            var res = new StringBuilder();
            res.AppendLine($"Caixas gravadas em '{PARAM_DESTINO}': {gravadas}");
            foreach (var kv in porSigla.OrderBy(k => k.Key))
                res.AppendLine($"   • {kv.Key}: {kv.Value}" +
                               (cont.ContainsKey(kv.Key) ? " (numeradas)" : " (só a sigla)"));

            if (semRegra.Count > 0)
            {
                res.AppendLine($"\nCaixas SEM regra (checkbox não reconhecido): {semRegra.Count}");
                var grupos = semRegra.GroupBy(e => string.Join("+", CheckboxesMarcados(e)));
                foreach (var g in grupos)
                {
                    res.AppendLine($"   [{g.Key}] — {g.Count()} un.");
                }
            }
            if (semParam > 0) res.AppendLine($"\nSem o parâmetro '{PARAM_DESTINO}': {semParam}");
            if (somenteLeitura > 0) res.AppendLine($"Parâmetro somente-leitura: {somenteLeitura}");

            try
            {
                // The same summary is also saved to the temp folder. A failed write is ignored, so
                // the dialog still appears.
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "RalnetixNumeraHidro_Resultado.txt"),
                    res.ToString(), Encoding.UTF8);
            }
            catch { /* log opcional */ }

            TaskDialog.Show("Numerar Caixas", res.ToString());
            return Result.Succeeded;
        }

        // ---------------------------------------------------------------
        // Diagnóstico — grava relatório em %TEMP% e abre no Bloco de Notas
        // Mostra: (1) todas as famílias+tipos e quais casam uma regra;
        //          (2) checkboxes marcados e parâmetros de caixas com 'Profundidade da caixa'.
        // ---------------------------------------------------------------

        private void Diagnostico(Document doc, List<Element> todos)
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== DIAGNÓSTICO — Numeração Hidrossanitária ===");
            sb.AppendLine($"Peças hidrossanitárias encontradas: {todos.Count}");
            sb.AppendLine();

            sb.AppendLine("FAMÍLIAS / TIPOS  (marca [C] = casou uma regra de caixa):");
            foreach (var porFamilia in todos.GroupBy(e => e.Category?.Name ?? "(sem categoria)")
                                            .OrderBy(g => g.Key))
            {
                sb.AppendLine();
                sb.AppendLine($"▸ {porFamilia.Key}  ({porFamilia.Count()} un.)");
                foreach (var grp in porFamilia
                    .GroupBy(e => NomeFamilia(e) + " | " + NomeTipo(e))
                    .OrderByDescending(g => g.Count()))
                {
                    // The flag uses only the first element of each family/type group. Instances
                    // that have different ticked checkboxes can therefore be shown wrongly.
                    char flag = RegraDe(grp.First()) != null ? 'C' : '·';
                    sb.AppendLine($"   [{flag}] {grp.Key}  — {grp.Count()} un.");
                }
            }

            var caixas = todos.Where(TemProfundidade).ToList();
            sb.AppendLine();
            sb.AppendLine($"CAIXAS (com 'Profundidade da caixa'): {caixas.Count}");
            foreach (var grp in caixas
                .GroupBy(e => NomeFamilia(e) + " | " + NomeTipo(e))
                .OrderByDescending(g => g.Count()))
            {
                Element ex = grp.First();
                sb.AppendLine();
                sb.AppendLine($"▸ {grp.Key}  ({grp.Count()} un.) — ex. id {ex.Id}");
                sb.AppendLine("     Checkboxes MARCADOS: " + string.Join(", ", CheckboxesMarcados(ex)));
                sb.AppendLine("     'Identificação do elemento (Construção)' hoje = '" +
                              LerTexto(LookupFlex(ex, PARAM_DESTINO)) + "'");
            }

            Element amostra = caixas.FirstOrDefault() ?? todos.First();
            sb.AppendLine();
            sb.AppendLine($"PARÂMETROS Sim/Não da caixa id {amostra.Id} ('{NomeFamilia(amostra)}')  ([X]=marcado):");
            try
            {
                foreach (Parameter p in amostra.Parameters.Cast<Parameter>().OrderBy(p => p.Definition?.Name ?? ""))
                {
                    if (p.StorageType != StorageType.Integer) continue;
                    int vi;
                    try { vi = p.AsInteger(); } catch { continue; }
                    // Only integer parameters holding 0 or 1 are listed here, as likely yes/no
                    // parameters.
                    if (vi != 0 && vi != 1) continue;
                    sb.AppendLine("     [" + (vi == 1 ? "X" : " ") + "] '" + p.Definition?.Name + "'");
                }
            }
            catch { }

            sb.AppendLine();
            sb.AppendLine($"TODOS os parâmetros da caixa id {amostra.Id} (p/ conferência):");
            try
            {
                foreach (Parameter p in amostra.Parameters.Cast<Parameter>().OrderBy(p => p.Definition?.Name ?? ""))
                {
                    string nome = p.Definition?.Name ?? "";
                    if (nome.Length == 0) continue;
                    sb.AppendLine("     '" + nome + "' = '" + LerTexto(p) + "'" +
                                  (p.IsReadOnly ? "  (só leitura)" : ""));
                }
            }
            catch { }

            string outPath = Path.Combine(Path.GetTempPath(), "RalnetixNumeraHidro_Diagnostico.txt");
            try
            {
                File.WriteAllText(outPath, sb.ToString(), Encoding.UTF8);
                // UseShellExecute opens the text file with the program associated with .txt.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo(outPath) { UseShellExecute = true });
            }
            catch { }

            TaskDialog.Show("Numerar Caixas — Diagnóstico",
                "Modo diagnóstico (PARAM_DESTINO vazio).\n\n" +
                "O relatório abriu no Bloco de Notas:\n" + outPath + "\n\n" +
                "Ele lista as famílias de caixa e os parâmetros — use para configurar as regras.");
        }
        // ---------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------

        private static List<Element> Coletar(Document doc)
        {
            var l = new List<Element>();
            foreach (BuiltInCategory cat in CATEGORIAS)
            {
                // Each category is collected separately. A failure in one category is ignored so
                // the others are still gathered. An element is never in two categories, so the
                // list has no duplicates.
                try { l.AddRange(new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType().ToElements()); }
                catch { }
            }
            return l;
        }

        /// <summary>
        /// Retorna a sigla + flag se o elemento casa uma regra. null ⇒ não é caixa.
        /// A regra é: *deve ter 'Profundidade da caixa'* + algum checkbox de regra marcado.
        /// </summary>
        private static (string Sigla, bool Numera)? RegraDe(Element e)
        {
            if (!TemProfundidade(e)) return null;
            foreach (var regra in REGRAS)
            {
                // This tests the rules in REGRAS order rather than parameter order. If a box has
                // several rule checkboxes ticked, it gets the prefix of the earliest rule.
                if (!CheckboxMarcado(e, regra.Padrao)) continue;
                return (regra.Sigla, regra.Numera);
            }
            return null;
        }

        /// <summary>true se algum parâmetro Sim/Não marcado tem nome que contém o padrão.</summary>
        private static bool CheckboxMarcado(Element e, string padrao)
        {
            string alvo = Normalizar(padrao);
            try
            {
                foreach (Parameter p in e.Parameters)
                {
                    if (p.StorageType != StorageType.Integer) continue;
                    int vi;
                    try { vi = p.AsInteger(); } catch { continue; }
                    // Only the value 1 counts as ticked. Other integer parameters that happen to
                    // hold 1 also pass here, so they are matched by name only.
                    if (vi != 1) continue;

                    string nome = p.Definition?.Name;
                    if (string.IsNullOrEmpty(nome)) continue;
                    // The test is "contains", not equality, so a pattern matches any longer ticked
                    // name that includes it once accents, case, spaces and punctuation are
                    // removed.
                    if (Normalizar(nome).Contains(alvo)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>Mediana do tamanho (em Y, na vista em planta) das caixas.</summary>
        private static double MedianaAltura(List<(Element E, string Sigla, bool Numera)> caixas)
        {
            var dims = new List<double>();
            foreach (var c in caixas)
            {
                try
                {
                    // Passing null requests the model-space bounding box instead of one tied to a
                    // view.
                    BoundingBoxXYZ bb = c.E.get_BoundingBox(null);
                    if (bb != null) dims.Add(Math.Abs(bb.Max.Y - bb.Min.Y));
                }
                catch { }
            }
            if (dims.Count == 0) return 0;
            dims.Sort();
            // For an even count this takes the upper of the two middle values. Example: sorted
            // heights [1, 2, 3, 4] give 3.
            return dims[dims.Count / 2];
        }

        /// <summary>Posição do elemento: ponto de localização, ou centro da caixa englobante.</summary>
        private static XYZ Pos(Element e)
        {
            try
            {
                // Point-based elements use their insertion point. Elements with a curve location,
                // and elements without a location, fall back to the bounding-box centre.
                if (e.Location is LocationPoint lp) return lp.Point;
            }
            catch { }
            try
            {
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb != null) return (bb.Min + bb.Max) * 0.5;
            }
            catch { }
            // If neither position is available, the box sorts as if it were at the origin.
            return XYZ.Zero;
        }

        /// <summary>true se TEM algum parâmetro cujo nome contém 'profundidadedacaixa'.</summary>
        private static bool TemProfundidade(Element e)
        {
            try
            {
                foreach (Parameter p in e.Parameters)
                {
                    string n = p?.Definition?.Name;
                    if (string.IsNullOrEmpty(n)) continue;
                    if (Normalizar(n).Contains("profundidadedacaixa")) return true;
                }
            }
            catch { }
            return false;
        }

        private static List<string> CheckboxesMarcados(Element e)
        {
            var l = new List<string>();
            try
            {
                foreach (Parameter p in e.Parameters)
                {
                    if (p.StorageType != StorageType.Integer) continue;
                    int vi;
                    try { vi = p.AsInteger(); } catch { continue; }
                    if (vi != 1) continue;
                    string nome = p.Definition?.Name;
                    if (string.IsNullOrEmpty(nome)) continue;
                    l.Add(nome);
                }
            }
            catch { }
            // The placeholder "(nenhum)" keeps the joined text and the group keys from being blank
            // when nothing is ticked.
            return l.Count > 0 ? l : new List<string>() { "(nenhum)" };
        }

        private static string LerTexto(Parameter p)
        {
            if (p == null) return "";
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String: return p.AsString() ?? "";
                    case StorageType.Integer: return p.AsInteger().ToString();
                    default: return p.AsValueString() ?? "";
                }
            }
            catch { return ""; }
        }

        private static string NomeFamilia(Element e)
        {
            try { if (e is FamilyInstance fi) return fi.Symbol?.Family?.Name ?? ""; } catch { }
            return "";
        }

        private static string NomeTipo(Element e)
        {
            try { if (e is FamilyInstance fi) return fi.Symbol?.Name ?? ""; } catch { }
            return "";
        }

        /// <summary>Busca o parâmetro por nome: exato e, se acento/caixa não bater, normalizado.</summary>
        private static Parameter LookupFlex(Element e, string nome)
        {
            // An exact name match is tried first. The normalized scan only runs when the exact
            // lookup returns nothing.
            Parameter p = e.LookupParameter(nome);
            if (p != null) return p;

            string alvo = Normalizar(nome);
            foreach (Parameter q in e.Parameters)
            {
                string qn = q?.Definition?.Name;
                if (string.IsNullOrEmpty(qn)) continue;
                // If more than one parameter normalizes to the same name, the first one enumerated
                // is returned.
                if (Normalizar(qn) == alvo) return q;
            }
            return null;
        }

        /// <summary>Tira acento e passa pra minúsculo, para casar texto do Revit (pt-BR).</summary>
        private static string Normalizar(string s)
        {
            // Null and empty input both give "", which would match every name under Contains.
            if (string.IsNullOrEmpty(s)) return "";
            // Decomposing with FormD splits accented letters into a base letter plus a combining
            // mark. The mark is then dropped, so "ç" becomes "c".
            string norm = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(norm.Length);
            foreach (char c in norm)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                // Spaces, hyphens and other symbols are removed, which lets configured patterns be
                // written as one run of letters.
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }
    }
}
