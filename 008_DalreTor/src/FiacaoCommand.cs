/*
 * Runs the wiring command. Execute turns the preselected conduits into string keys, reads the tag
 * setup and the view's conduit sources, shows the options dialog, then dispatches on the chosen
 * action to the diagnostic or to generation. Generation builds the network and wire lists once per
 * Document and hands them to every source. It then creates annotations in one transaction, reads
 * the created symbols back, rewrites them in a second transaction if any differ from the
 * calculation, and merges both into a single undo step. Both jobs overwrite a UTF-8 log in a
 * per-user folder and return a title, lines, alerts and log path, which Mostrar shows in a result
 * window. The static list Anotador.Criados is shared with the annotators and cleared at the start
 * of every generation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DalreTor.Services;
using DalreTor.Views;

namespace DalreTor;

/// <summary>
/// Fiação Automática: calcula os fios de cada eletroduto a partir dos circuitos
/// elétricos e põe a anotação de fiação na vista.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class FiacaoCommand : IExternalCommand
{
    /// <summary>Chave estável do eletroduto: "Id" (do arquivo) ou "IdDoVinculo:IdNoVinculo".</summary>
    private static string? ChaveDe(Document doc, Reference r)
    {
        // For example, conduit 1234 inside link instance 567 gives "567:1234". Any other element,
        // a link reference without a linked id, or an exception gives null.
        try
        {
            var el = doc.GetElement(r.ElementId);
            if (el is Conduit) return r.ElementId.Value.ToString();

            if (el is RevitLinkInstance link && r.LinkedElementId != ElementId.InvalidElementId)
            {
                if (link.GetLinkDocument()?.GetElement(r.LinkedElementId) is Conduit)
                    return $"{link.Id.Value}:{r.LinkedElementId.Value}";
            }
        }
        catch { }
        return null;
    }

    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        UIApplication uiApp = commandData.Application;
        UIDocument uiDoc = uiApp.ActiveUIDocument;
        if (uiDoc is null) { TaskDialog.Show("Fiação Automática", "Abra o projeto elétrico antes de rodar."); return Result.Cancelled; }
        Document doc = uiDoc.Document;
        View activeView = uiDoc.ActiveView;
        // Only non-template plans and sections count. Other views skip reading sources and pass
        // scale 0 to the window.
        bool viewPapel = activeView is not null && !activeView.IsTemplate
                         && (activeView is ViewPlan || activeView is ViewSection);

        // Seleção ANTES de abrir a janela. Só conta eletrodutos (do arquivo e de vínculo).
        var selInicial = new HashSet<string>();
        try
        {
            // Host conduits arrive here as plain ids. Conduits picked inside links only come
            // through GetReferences below. A host conduit seen both ways yields the same key, so
            // the set keeps it once.
            foreach (ElementId id in uiDoc.Selection.GetElementIds())
                if (doc.GetElement(id) is Conduit)
                    selInicial.Add(id.Value.ToString());
        }
        catch { }
        try
        {
            foreach (Reference r in uiDoc.Selection.GetReferences())
            {
                string k = ChaveDe(doc, r);
                if (k is not null) selInicial.Add(k);
            }
        }
        catch { }

        // Reads the project's wiring tag setup once, before the dialog, so the window can describe
        // it; temFamilia comes back through the out parameter.
        string desc = AnotadorTags.Descrever(doc, out bool temFamilia);

        // Eletrodutos da vista (arquivo e vínculos), lidos uma vez antes da janela.
        var fontes = new List<Fonte>();
        string fontesErro = "";
        if (viewPapel)
        {
            // Fonte.DaVista can report a problem through fontesErro. An exception is also turned
            // into that message, and the source list stays empty.
            try { fontes = Fonte.DaVista(doc, activeView, out fontesErro); }
            catch (Exception ex) { fontesErro = $"não consegui ler os eletrodutos da vista: {ex.Message}"; }
        }

        // The final argument tells the window whether the view has any conduits at all.
        var window = new FiacaoWindow(activeView?.Name ?? "", viewPapel ? activeView!.Scale : 0, viewPapel,
                                      desc, temFamilia, selInicial.Count, PastaDiagnostico(),
                                      viewPapel ? fontesErro : "",
                                      fontes.Count > 0);
        // Parents the dialog to the Revit main window. If that fails, the dialog still opens
        // without an owner.
        Dono(window, uiApp);
        window.ShowDialog();

        try
        {
            // Acao is read after the dialog closes. Any value not handled below, such as closing
            // the window, ends as Cancelled.
            switch (window.Acao)
            {
                case AcaoFiacao.Diagnostico:
                    return Diagnostico(uiApp, uiDoc);

                case AcaoFiacao.Planta:
                    return Gerar(uiApp, doc, activeView!, fontes, null);

                case AcaoFiacao.Selecionados:
                {
                    // The interactive pick happens only when nothing suitable was preselected.
                    if (selInicial.Count == 0)
                    {
                        // Se a vista só mostra eletrodutos de vínculo, a escolha é
                        // feita dentro do vínculo.
                        bool soVinculo = fontes.Any(f => f.Link is not null) && !fontes.Any(f => f.Link is null);
                        try
                        {
                            var permitidos = soVinculo
                                ? uiDoc.Selection.PickObjects(ObjectType.LinkedElement,
                                    new SoEletrodutoDeVinculo(doc),
                                    "Fiação Automática: selecione os eletrodutos dos vínculos e clique em Concluir (Esc cancela)")
                                : uiDoc.Selection.PickObjects(ObjectType.Element,
                                    new SoEletroduto(),
                                    "Fiação Automática: selecione os eletrodutos e clique em Concluir (Esc cancela)");
                            foreach (var r in permitidos)
                            {
                                string? k = ChaveDe(doc, r);
                                if (k is not null) selInicial.Add(k);
                            }
                        }
                        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { return Result.Cancelled; }
                        // Finishing the pick with no conduit chosen also cancels.
                        if (selInicial.Count == 0) return Result.Cancelled;
                    }
                    return Gerar(uiApp, doc, activeView!, fontes, selInicial);
                }
                default:
                    return Result.Cancelled;
            }
        }
        catch (Exception ex)
        {
            TaskDialog.Show("Fiação Automática", $"Erro: {ex.Message}");
            return Result.Failed;
        }
    }

    /// <summary>
    /// Deletes warnings so they don't show up during commit, but keeps their text in Msgs. Any
    /// other severity is counted in Erros. Returning Continue leaves those failures to Revit's
    /// normal handling.
    /// </summary>
    private class Falhas : IFailuresPreprocessor
    {
        public int Erros;
        public readonly List<string> Msgs = new();
        public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
        {
            foreach (var f in fa.GetFailureMessages())
            {
                Msgs.Add($"{f.GetSeverity()}: {f.GetDescriptionText()} ({f.GetFailingElementIds().Count} elemento(s))");
                if (f.GetSeverity() == FailureSeverity.Warning) fa.DeleteWarning(f);
                else Erros++;
            }
            return FailureProcessingResult.Continue;
        }
    }

    /// <summary>Filtro de seleção de eletrodutos do arquivo.</summary>
    private class SoEletroduto : ISelectionFilter
    {
        public bool AllowElement(Element e) => e is Conduit;
        /// <summary>
        /// Refusing every reference keeps elements inside links out of host-mode picking.
        /// </summary>
        public bool AllowReference(Reference r, XYZ p) => false;
    }

    /// <summary>Filtro para projeto VINCULADO: aceita a instância do vínculo, mas
    /// só deixa escolher o que dentro dele é eletroduto.</summary>
    private class SoEletrodutoDeVinculo : ISelectionFilter
    {
        private readonly Document _doc;
        public SoEletrodutoDeVinculo(Document doc) => _doc = doc;
        /// <summary>
        /// The link instance has to pass as an element so picking can reach into it; AllowReference
        /// then decides on the linked element itself.
        /// </summary>
        public bool AllowElement(Element e) => e is RevitLinkInstance;
        public bool AllowReference(Reference r, XYZ p)
        {
            try
            {
                return _doc.GetElement(r.ElementId) is RevitLinkInstance link
                    && link.GetLinkDocument()?.GetElement(r.LinkedElementId) is Conduit;
            }
            catch { return false; }
        }
    }

    private static void Dono(System.Windows.Window w, UIApplication uiApp)
    {
        try
        {
            new System.Windows.Interop.WindowInteropHelper(w).Owner = uiApp.MainWindowHandle;
        }
        catch { }
    }

    private static Result Diagnostico(UIApplication uiApp, UIDocument uiDoc)
        => Mostrar(uiApp, Diagnostico(uiDoc.Document, uiDoc.ActiveView));

    /// <summary>
    /// The result window is shown apart from the jobs below, which return what it lists.
    /// </summary>
    private static Result Mostrar(UIApplication uiApp, (string Titulo, List<string> Linhas, List<string>? Alertas, string Caminho) r)
    {
        var w = new ResultadoFiacaoWindow(r.Titulo, r.Linhas, r.Alertas, r.Caminho);
        Dono(w, uiApp);
        w.ShowDialog();
        return Result.Succeeded;
    }

    /// <summary>
    /// Overwrites Fiacao_Diagnostico.txt on each run; UTF8Encoding(true) writes a byte-order mark.
    /// Summary lines drop empty lines and lose leading bullets and spaces, so "• 3 circuitos"
    /// becomes "3 circuitos". No alerts are returned.
    /// </summary>
    internal static (string Titulo, List<string> Linhas, List<string>? Alertas, string Caminho) Diagnostico(Document doc, View vista)
    {
        string txt = FiacaoDiagnostico.Gerar(doc, vista, out string resumo);
        string path = Path.Combine(PastaDiagnostico(), "Fiacao_Diagnostico.txt");
        File.WriteAllText(path, txt, new System.Text.UTF8Encoding(true));
        var linhas = resumo.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                           .Select(l => l.TrimStart('•', ' '))
                           .ToList();
        return ("Diagnóstico gravado", linhas, null, path);
    }

    private static Result Gerar(UIApplication uiApp, Document doc, View vista,
                         List<Fonte> fontes, HashSet<string>? somente)
        => Mostrar(uiApp, Gerar(doc, vista, fontes, somente));

    internal static (string Titulo, List<string> Linhas, List<string>? Alertas, string Caminho) Gerar(Document doc, View vista,
                         List<Fonte> fontes, HashSet<string>? somente)
    {
        var diag = new System.Text.StringBuilder();
        // Every view that is not a plan is labelled as a section or elevation.
        string tipo = vista is ViewPlan ? "planta" : "corte/elevação";
        diag.AppendLine(
            $"RALNETIX — FIAÇÃO AUTOMÁTICA — GERAÇÃO ({DateTime.Now:yyyy-MM-dd HH:mm:ss}) · arquivo '{doc.Title}' · {tipo} '{vista.Name}' (1:{vista.Scale})"
            + (somente is not null ? $" · SÓ {somente.Count} eletroduto(s) selecionado(s)" : " · vista inteira"));

        // With no sources, only the log is written and no transaction is opened.
        if (fontes.Count == 0)
        {
            diag.AppendLine("Nenhum eletroduto nesta vista — nem no arquivo nem nos vínculos.");
            File.WriteAllText(Path.Combine(PastaDiagnostico(), "Fiacao_Geracao.txt"),
                              diag.ToString(), new System.Text.UTF8Encoding(true));
            return ("Nenhuma anotação gerada",
                new List<string> { "nenhum eletroduto nesta vista (nem no arquivo nem nos vínculos)" }, null,
                Path.Combine(PastaDiagnostico(), "Fiacao_Geracao.txt"));
        }

        // Calcula 1 vez por DOCUMENTO (o arquivo, e cada vínculo uma vez). A
        // identidade é o Document, não o nome.
        var porDoc = new Dictionary<Document, (Rede Rede, Dictionary<long, List<Fios>> Fios)>();
        foreach (var fonte in fontes)
        {
            if (!porDoc.TryGetValue(fonte.Doc, out var pronto))
            {
                diag.AppendLine();
                diag.AppendLine(fonte.Link is null ? "=== ARQUIVO ===" : $"=== VÍNCULO '{fonte.Doc.Title}' ===");
                var r = Rede.Montar(fonte.Doc);
                diag.AppendLine($"Rede: {r.Nos.Count} nó(s) (eletrodutos, conexões, caixas), {r.LigacoesPorProximidade} ligação(ões) por proximidade.");
                diag.AppendLine("--- circuitos ---");
                var fios = Calculo.Calcular(fonte.Doc, r, diag);
                pronto = (r, fios);
                porDoc[fonte.Doc] = pronto;
            }
            fonte.Rede = pronto.Rede;
            fonte.Fios = pronto.Fios;
        }
        diag.AppendLine();
        diag.AppendLine("=== FONTES NA VISTA ===");
        foreach (var f in fontes)
            diag.AppendLine($"  {f.Nome}: {f.Visiveis.Count} eletroduto(s) na vista, {f.Fios.Count(kv => f.Visiveis.Contains(kv.Key))} com fiação");

        // Com tags de fiação no projeto usa o AnotadorTags; sem elas, o Anotador.
        diag.AppendLine();
        diag.AppendLine("=== FAMÍLIAS DE FIAÇÃO ===");
        // Any wiring tag template found selects AnotadorTags; none selects Anotador.
        var molds = AnotadorTags.LerMoldes(doc, diag);
        if (molds.Count == 0)
            diag.AppendLine("  sem tags de fiação no projeto → símbolo 'ZENMEVEX_ELE_TAG_FIAÇÃO_2021'");

        // Criados is static, so clearing it limits the checks below to symbols made in this run.
        Anotador.Criados.Clear();
        var falhas = new Falhas();
        var posGravacao = new System.Text.StringBuilder();
        string relatorio;
        int criadas;
        TransactionStatus status;
        using (var group = new TransactionGroup(doc, "Fiação automática"))
        {
            group.Start();
            using (var t = new Transaction(doc, "Fiação automática — anotações"))
            {
                // The preprocessor has to be set before Start so it sees the failures raised at
                // Commit.
                var opts = t.GetFailureHandlingOptions();
                opts.SetFailuresPreprocessor(falhas);
                t.SetFailureHandlingOptions(opts);
                t.Start();
                relatorio = molds.Count > 0
                    ? AnotadorTags.Gerar(doc, vista, fontes, molds, somente, out criadas)
                    : Anotador.Gerar(doc, vista, fontes, somente, out criadas);
                // The status is kept because a non-Committed result adds a line to the report and
                // an alert later.
                status = t.Commit();
            }

            // Counts created symbols whose stored values, read back through Diferenca, differ from
            // the calculated Fios.
            int comDif(IEnumerable<(ElementId Id, Fios F)> criados) => criados.Count(c =>
                Anotador.Diferenca(doc.GetElement(c.Id), c.F).Length > 0);

            // Quantos símbolos criados ficaram com valores diferentes do calculado
            // depois da 1ª gravação (os 3 primeiros vão para o relatório).
            int apos = comDif(Anotador.Criados);
            // Measured after the commit, so this reflects what Revit actually kept.
            if (Anotador.Criados.Count > 0)
            {
                posGravacao.AppendLine($"Depois da 1ª gravação: {apos} de {Anotador.Criados.Count} símbolo(s) com valores diferentes do calculado.");
                foreach ((ElementId Id, Fios F) c in Anotador.Criados.Take(3))
                    posGravacao.AppendLine($"  {c.Id.Value} (circ {c.F.Circuito}): {Anotador.Diferenca(doc.GetElement(c.Id), c.F)}");
            }

            // 2º CICLO dentro da mesma TransactionGroup: regrava os valores quando
            // algum símbolo ainda diverge do cálculo.
            if (apos > 0)
            {
                // This transaction has no failures preprocessor, so its messages are not collected
                // in falhas.
                using (var t2 = new Transaction(doc, "Fiação automática — valores"))
                {
                    t2.Start();
                    foreach ((ElementId Id, Fios F) c in Anotador.Criados)
                    {
                        Element simbolo = doc.GetElement(c.Id);
                        if (simbolo is not null) Anotador.Preencher(simbolo, c.F);
                    }
                    t2.Commit();
                }
                int depois = comDif(Anotador.Criados);
                posGravacao.AppendLine($"Depois da 2ª gravação: {depois} de {Anotador.Criados.Count} símbolo(s) com valores diferentes do calculado.");
            }

            // Merges both transactions into one undo entry under the group's name.
            group.Assimilate();
        }

        // The post-commit lines are appended even when empty, adding only a line break.
        relatorio += Environment.NewLine + posGravacao.ToString();

        // Mensagens do Revit no commit vão para o relatório.
        if (falhas.Msgs.Count > 0 || status != TransactionStatus.Committed)
        {
            relatorio += Environment.NewLine + $"Transação: {status}. Mensagens do Revit:"
                + Environment.NewLine + string.Join(Environment.NewLine, falhas.Msgs.Distinct().Select(m => "  " + m));
        }
        diag.AppendLine();
        diag.AppendLine("=== ANOTAÇÃO NA VISTA ===");
        diag.AppendLine(relatorio);

        string logPath = Path.Combine(PastaDiagnostico(), "Fiacao_Geracao.txt");
        File.WriteAllText(logPath, diag.ToString(), new System.Text.UTF8Encoding(true));

        // Resumo na janela (primeira linha do relatório + alertas);
        // o relatório detalhado fica no log.
        var linhasTitulo = relatorio.Split('\n')[0].Trim()
                                    .Split(new[] { " · " }, StringSplitOptions.RemoveEmptyEntries)
                                    .ToList();
        var alertas = new List<string>();
        // Scans the whole log, report included, for unreachable-point markers; each matching line
        // counts once.
        int semCam = diag.ToString().Split('\n').Count(l => l.Contains("SEM CAMINHO") || l.StartsWith("✘ circuito"));
        if (semCam > 0) alertas.Add($"{semCam} circuito(s) com ponto sem caminho por eletroduto");
        // Report lines that start with "· " after trimming are counted as warnings.
        int avisosEstr = relatorio.Split('\n').Count(l => l.TrimStart().StartsWith("· "));
        if (avisosEstr > 0) alertas.Add($"{avisosEstr} aviso(s) no relatório (trecho sem tipo de tag, terra fora da tag, eletroduto sem fiação…)");
        if (status != TransactionStatus.Committed || falhas.Erros > 0)
            alertas.Add($"o Revit acusou {falhas.Erros} erro(s) ao confirmar (transação: {status}) — veja o relatório");

        // The title depends only on the number of annotations created, even when alerts were
        // raised.
        return (criadas > 0 ? $"Fiação gerada na vista '{vista.Name}'" : "Nenhuma anotação gerada",
            linhasTitulo, alertas, logPath);
    }

    internal static string PastaDiagnostico()
    {
        // Per-user local application data folder; CreateDirectory does nothing when it already
        // exists, so every caller can rely on the path.
        string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "WelvoNix", "diag", "fiacao");
        Directory.CreateDirectory(pasta);
        return pasta;
    }
}
