// Stand-in for Revit as the host of the add-ins (the one short example of DESIGN.md): reads the
// .addin manifests of the built parts, loads each assembly, calls OnStartup and prints the ribbon;
// when asked, opens a JSON model, runs one command on it with a selection, prints the result and
// every dialog, saves the model, and calls OnShutdown. It does nothing else.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

/// <summary>
/// Gathers AddIn entries from the manifests, skips any whose AddInId (or class name, when the id is
/// missing) was already seen, and starts each non-command entry against one shared
/// UIControlledApplication while listing command entries apart. A --run class is looked up by full
/// name in every assembly loaded so far and executed with an empty ElementSet. The exit code is 2
/// when --model is missing or the class is not found, 1 when the command throws or returns Failed,
/// and 0 otherwise, including when nothing is run.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        string pasta = Arg(args, "--addins") ?? ".";
        string modelo = Arg(args, "--model"), classe = Arg(args, "--run"), saida = Arg(args, "--save");
        string selecao = Arg(args, "--select"), vista = Arg(args, "--view");

        var ui = new UIControlledApplication();
        var apps = new List<(string Classe, IExternalApplication App)>();
        var comandos = new List<(string Nome, string Classe)>();
        var lidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (manifesto, tipo, dll, nomeClasse, nome, addInId) in Manifestos(pasta))
        {
            if (!lidos.Add(addInId ?? nomeClasse)) continue; // the same add-in copied beside a part that references it
            Assembly asm;
            try { asm = Assembly.LoadFrom(dll); }
            catch (Exception ex) { Console.WriteLine($"! {Path.GetFileName(manifesto)}: não carregou {dll}: {ex.Message}"); continue; }
            Console.WriteLine($"Manifesto {Path.GetFileName(manifesto)}: {tipo} {nomeClasse} ({Path.GetFileName(dll)})");
            if (tipo == "Command") { comandos.Add((nome ?? nomeClasse, nomeClasse)); continue; }
            try
            {
                var app = (IExternalApplication)Activator.CreateInstance(asm.GetType(nomeClasse, true));
                apps.Add((nomeClasse, app));
                Console.WriteLine($"  OnStartup → {app.OnStartup(ui)}");
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is TypeLoadException)
            {
                Console.WriteLine($"  OnStartup não roda aqui: usa um tipo de WPF (os ícones), que não existe no Linux ({ex.Message.Split(',')[0]}'). Os comandos da parte seguem disponíveis:");
                foreach (var c in Comandos(asm)) Console.WriteLine($"    {c}");
            }
            catch (Exception ex) { Console.WriteLine($"  OnStartup falhou: {ex.GetType().Name}: {ex.Message}"); }
        }

        Console.WriteLine();
        Console.WriteLine("Faixa de opções:");
        foreach (var aba in ui.Abas)
        {
            Console.WriteLine($"  [{aba.Key}]");
            foreach (var painel in aba.Value)
            {
                Console.WriteLine($"    {painel.Name}");
                foreach (var item in painel.GetItems())
                    Console.WriteLine($"      {(item as RibbonButton)?.ItemText?.Replace("\n", " ") ?? item.Name} → {(item as PushButton)?.ClassName}");
            }
        }
        if (comandos.Count > 0)
        {
            Console.WriteLine("  [Ferramentas externas]");
            foreach (var c in comandos) Console.WriteLine($"      {c.Nome} → {c.Classe}");
        }

        int codigo = 0;
        if (classe != null)
        {
            Console.WriteLine();
            codigo = Rodar(modelo, classe, selecao, vista, saida);
        }

        foreach (var (nomeClasse, app) in apps)
        {
            try { app.OnShutdown(ui); }
            catch (Exception ex) { Console.WriteLine($"OnShutdown de {nomeClasse} falhou: {ex.Message}"); }
        }
        return codigo;
    }

    private static int Rodar(string modelo, string classe, string selecao, string vista, string saida)
    {
        if (modelo == null) { Console.WriteLine("--run pede --model <modelo.json>"); return 2; }
        Type tipo = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(classe, false)).FirstOrDefault(t => t != null);
        if (tipo == null) { Console.WriteLine($"Classe {classe} não encontrada nos add-ins carregados."); return 2; }

        var uiapp = new UIApplication(new Autodesk.Revit.ApplicationServices.Application());
        var uidoc = uiapp.OpenAndActivateDocument(modelo);
        if (vista != null) uidoc.ActiveView = (View)uidoc.Document.GetElement(new ElementId(long.Parse(vista)));
        if (selecao != null)
            uidoc.Selection.SetElementIds(selecao.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(s => new ElementId(long.Parse(s))).ToList());

        Console.WriteLine($"Rodando {classe} em {Path.GetFileName(modelo)}");
        string mensagem = "";
        Result r;
        try { r = ((IExternalCommand)Activator.CreateInstance(tipo)).Execute(new ExternalCommandData(uiapp), ref mensagem, new ElementSet()); }
        catch (Exception ex)
        {
            Console.WriteLine($"O comando lançou {ex.GetType().Name}: {ex.Message}");
            return 1;
        }
        Console.WriteLine($"Result: {r}");
        if (!string.IsNullOrEmpty(mensagem)) Console.WriteLine($"Mensagem: {mensagem}");

        // Without --save the model is written beside the input: casa.json becomes casa.saida.json.
        saida ??= Path.ChangeExtension(modelo, ".saida.json");
        uidoc.Document.SaveAs(saida);
        Console.WriteLine($"Modelo salvo em {saida}");
        return r == Result.Failed ? 1 : 0;
    }

    /// <summary>The assembly's command classes (the types that load here and implement IExternalCommand).</summary>
    private static IEnumerable<string> Comandos(Assembly asm)
    {
        Type[] tipos;
        try { tipos = asm.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { tipos = ex.Types; }
        return tipos.Where(t => t != null && !t.IsAbstract && typeof(IExternalCommand).IsAssignableFrom(t)).Select(t => t.FullName).OrderBy(n => n, StringComparer.Ordinal);
    }

    /// <summary>The manifests beside a built assembly: under each part's bin folder, or anywhere below a plain add-ins folder.</summary>
    private static IEnumerable<(string Manifesto, string Tipo, string Dll, string Classe, string Nome, string AddInId)> Manifestos(string pasta)
    {
        var partes = Directory.GetDirectories(pasta).Where(d => System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(d), @"^\d{3}_"))
            .Select(d => Path.Combine(d, "bin")).Where(Directory.Exists).ToList();
        var arquivos = (partes.Count > 0 ? partes : new List<string> { pasta })
            .SelectMany(d => Directory.GetFiles(d, "*.addin", SearchOption.AllDirectories)).OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).ThenBy(f => f, StringComparer.Ordinal);
        foreach (var f in arquivos)
            foreach (var a in XDocument.Load(f).Root.Elements("AddIn"))
            {
                string dll = Path.Combine(Path.GetDirectoryName(f), (string)a.Element("Assembly") ?? "");
                if (File.Exists(dll))
                    yield return (f, (string)a.Attribute("Type"), dll, (string)a.Element("FullClassName"), (string)a.Element("Text") ?? (string)a.Element("Name"), (string)a.Element("AddInId"));
            }
    }

    private static string Arg(string[] args, string nome)
    {
        int i = Array.IndexOf(args, nome);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
    }
}
