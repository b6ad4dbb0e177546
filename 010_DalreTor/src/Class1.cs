/*
 * A Revit add-in that adds one ribbon button which, when clicked, copies a system-abbreviation
 * parameter into a quantity parameter on plumbing elements. App.OnStartup runs when Revit loads
 * the add-in: it ensures the tab exists, reuses or creates the panel, and registers a button that
 * points to CoordenacaoPlugin by assembly path and full class name. CoordenacaoPlugin.Execute
 * collects instances from four categories, writes the values inside a single manual transaction,
 * then shows a dialog with the counts. The two classes share no state and are linked only by the
 * class-name string given to the button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Media.Imaging;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DalreTor
{
    // Classe principal de inicialização do plugin no Revit (Ribbon Tab criator)
    public class App : IExternalApplication
    {
        public Result OnStartup(UIControlledApplication application)
        {
            string tabName = "Falcon Tools";
            string panelName = "Coordenação";

            // Cria a aba se não existir
            try
            {
                // Revit throws its ArgumentException when the tab already exists, which is treated
                // as success; any other exception aborts startup with Failed, so the specific
                // catch must stay before the general one.
                application.CreateRibbonTab(tabName);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                // A aba já existe, continua normalmente
            }
            catch (Exception)
            {
                return Result.Failed;
            }

            // Verifica se o painel já existe na aba para evitar duplicidade ou erro de nome que esconda o botão
            RibbonPanel panel = null;
            try
            {
                // Searching by name lets the button go onto a panel with this name that is already
                // on the tab; if the search throws, panel stays null and creation is attempted
                // instead.
                var panels = application.GetRibbonPanels(tabName);
                foreach (var p in panels)
                {
                    if (p.Name == panelName)
                    {
                        panel = p;
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // Se falhar a busca, tenta criar
            }

            if (panel == null)
            {
                try
                {
                    panel = application.CreateRibbonPanel(tabName, panelName);
                }
                catch (Exception)
                {
                    return Result.Failed;
                }
            }

            try
            {
                string assemblyPath = Assembly.GetExecutingAssembly().Location;
                string logoPath = Path.Combine(Path.GetDirectoryName(assemblyPath), "logo.png");

                // The last argument must equal the namespace-qualified name of the command class,
                // so renaming CoordenacaoPlugin or its namespace requires updating this string;
                // the newline splits the label over two lines.
                PushButtonData buttonData = new PushButtonData(
                    "SistemaZENMEVEX",
                    "Sistema\nZENMEVEX",
                    assemblyPath,
                    "DalreTor.CoordenacaoPlugin"
                );

                // AddItem returns a RibbonItem, and the cast yields null if it is not a
                // PushButton; in that case the tooltip and icon are skipped but startup still
                // succeeds.
                PushButton pushButton = panel.AddItem(buttonData) as PushButton;
                
                if (pushButton != null)
                {
                    pushButton.ToolTip = "Copia 'Abreviatura do sistema' para 'ZENMEVEX_Sistema (Quantitativo)' em tubulações, conexões, acessórios e peças hidrossanitárias.";
                    
                    // The icon is looked up next to the add-in DLL; a missing or unloadable file
                    // only leaves the button without a large image.
                    if (File.Exists(logoPath))
                    {
                        try
                        {
                            pushButton.LargeImage = new BitmapImage(new Uri(logoPath));
                        }
                        catch (Exception) { } // Se falhar a imagem, ignora sem crashar
                    }
                }
            }
            catch (Exception)
            {
                return Result.Failed;
            }

            return Result.Succeeded;
        }

        /// <summary>
        /// Startup holds no resources, so there is nothing to release.
        /// </summary>
        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }
    }

    // Classe que executa o comando do botão
    [Transaction(TransactionMode.Manual)]
    public class CoordenacaoPlugin : IExternalCommand
    {
        // Definição dos nomes dos parâmetros
        private const string PARAM_ORIGEM = "Abreviatura do sistema";
        private const string PARAM_DESTINO = "ZENMEVEX_Sistema (Quantitativo)";

        /// <summary>
        /// Each category is collected separately, so an element appears once, under its own
        /// category.
        /// </summary>
        private readonly List<BuiltInCategory> CATEGORIAS = new List<BuiltInCategory>
        {
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_PlumbingFixtures
        };

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            var elementosProcessar = new List<Element>();

            // 1. Coleta de Elementos
            foreach (var cat in CATEGORIAS)
            {
                try
                {
                    // WhereElementIsNotElementType keeps only placed instances; a parameter that
                    // exists only on the type is not found by LookupParameter, so such elements
                    // are counted as missing the source.
                    FilteredElementCollector collector = new FilteredElementCollector(doc)
                        .OfCategory(cat)
                        .WhereElementIsNotElementType();

                    elementosProcessar.AddRange(collector.ToElements());
                }
                catch (Exception)
                {
                    // Ignora caso a categoria não exista nessa versão do revit
                }
            }

            // Returning here happens before any transaction is opened, so the model is left
            // untouched.
            if (elementosProcessar.Count == 0)
            {
                TaskDialog.Show("Sistema ZENMEVEX", "Nenhum elemento de tubulação, conexão, acessório ou peça hidrossanitária encontrado no projeto.");
                return Result.Succeeded;
            }

            // 2. Processamento e Cópia de Parâmetros
            int preenchidos = 0;
            int semParamOrigem = 0;
            int semParamDestino = 0;
            int falhasParamOrigemVazio = 0;
            var erros = new List<string>();

            // One transaction wraps every write, making the whole run a single undo step;
            // per-element exceptions are caught inside the loop so the others still get committed.
            using (Transaction t = new Transaction(doc, "Sistema ZENMEVEX"))
            {
                t.Start();

                foreach (var e in elementosProcessar)
                {
                    try
                    {
                        // LookupParameter matches by display name, so the names must match
                        // exactly, including the parenthesised suffix.
                        Parameter paramOrigem = e.LookupParameter(PARAM_ORIGEM);
                        Parameter paramDestino = e.LookupParameter(PARAM_DESTINO);

                        if (paramOrigem == null)
                        {
                            semParamOrigem++;
                            continue;
                        }

                        // A read-only destination is counted in the same bucket as a missing one.
                        if (paramDestino == null || paramDestino.IsReadOnly)
                        {
                            semParamDestino++;
                            continue;
                        }

                        // Extrai o valor de forma a suportar diferentes tipos (principalmente texto, que é o usual para esses parâmetros)
                        string valorOrigem = paramOrigem.AsString();
                        
                        // Caso venha como número ou esteja vazio no formato de string
                        if (string.IsNullOrEmpty(valorOrigem))
                        {
                            // AsString gives null for non-text storage, so the formatted display
                            // value is used as a fallback; if that is also blank, the element
                            // counts as having an empty source.
                            valorOrigem = paramOrigem.AsValueString();
                        }

                        if (string.IsNullOrWhiteSpace(valorOrigem))
                        {
                            falhasParamOrigemVazio++;
                            continue;
                        }

                        // Surrounding whitespace is removed before writing, so " AF " is stored as
                        // "AF".
                        paramDestino.Set(valorOrigem.Trim());
                        preenchidos++;
                    }
                    catch (Exception ex)
                    {
                        // Each error is tagged with the element id so the user can find the
                        // element in the model.
                        erros.Add($"Elemento {e.Id}: {ex.Message}");
                    }
                }

                t.Commit();
            }

            // 3. Relatório Final
            var sb = new StringBuilder();
            // Each element lands in exactly one bucket, so the counts add up to the total; for
            // example, 100 analysed could be 80 filled, 5 empty, 10 without source, 3 without
            // destination and 2 errors.
            sb.AppendLine($"Elementos analisados: {elementosProcessar.Count}");
            sb.AppendLine($"Preenchidos com sucesso: {preenchidos}");
            sb.AppendLine($"Origem vazia: {falhasParamOrigemVazio}");
            sb.AppendLine($"Sem parâmetro de origem ({PARAM_ORIGEM}): {semParamOrigem}");
            sb.AppendLine($"Sem parâmetro de destino ({PARAM_DESTINO}): {semParamDestino}");
            sb.AppendLine($"Erros: {erros.Count}");

            if (erros.Count > 0)
            {
                sb.AppendLine("\nLista dos primeiros erros detectados:");
                // At most 15 messages are listed to keep the dialog readable; the total above
                // still counts them all.
                for (int i = 0; i < Math.Min(erros.Count, 15); i++)
                {
                    sb.AppendLine($"- {erros[i]}");
                }
            }
            else if (preenchidos > 0)
            {
                // The success line appears only when there were no errors and at least one element
                // was written.
                sb.AppendLine("\nPronto — Elementos atualizados com sucesso!");
            }

            // Mostra rel resumo, separado de feedback de erro
            TaskDialog.Show("Sistema ZENMEVEX - Relatório", sb.ToString());

            // Succeeded is returned even when some elements failed, so the changes committed above
            // are kept.
            return Result.Succeeded;
        }
    }
}
