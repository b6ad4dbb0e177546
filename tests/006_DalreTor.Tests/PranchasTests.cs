/*
 * Exercises the sheet tools against one shared JSON model: listing and naming sheets for export,
 * and writing PDF and DWG files. It also covers saving export and layout options to ini files, the
 * multi-process Turbo job queue with its worker add-in, and laying views out onto new sheets. The
 * static constructor points the XDG config and data folders at a per-run temp folder before any
 * test touches settings, so ini files and job folders land there. Each test opens a fresh document
 * through Abrir, and Pasta gives each export its own output folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using DalreTor;
using DalreTor.Services;
using DalreTor.Views;
using Xunit;

public class PranchasTests
{
    // %APPDATA% and %LOCALAPPDATA% of the code (ini files, turbo jobs) go to a fresh folder.
    private static readonly string Casa = Path.Combine(Path.GetTempPath(), "pranchas-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs once before the first test of the class, so every settings read and write below already
    /// sees these folders.
    /// </summary>
    static PranchasTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Casa, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Casa, "local")).FullName);
    }

    // Title block A1 (841×594 mm); sheets A-101 (with title block, R02, Disciplina) and A-2 (none);
    // a placeholder "01"; a sheet set; views to lay out, and "Fachada" already on A-101.
    private const string Json = @"{ ""title"": ""Projeto"", ""elements"": [
      { ""id"": 1, ""class"": ""ProjectInfo"", ""name"": ""Torre A"", ""number"": ""2024-07"" },
      { ""id"": 2, ""class"": ""Family"", ""name"": ""Carimbo A1"" },
      { ""id"": 3, ""class"": ""FamilySymbol"", ""name"": ""A1"", ""familyId"": 2, ""category"": ""OST_TitleBlocks"",
        ""parameters"": { ""SHEET_WIDTH"": 2.7591863517060364, ""SHEET_HEIGHT"": 1.9488188976377951 } },
      { ""id"": 10, ""class"": ""ViewSheet"", ""name"": ""Planta Térreo"", ""sheetNumber"": ""A-101"",
        ""parameters"": { ""SHEET_CURRENT_REVISION"": ""R02"", ""Disciplina"": ""ARQ"" } },
      { ""id"": 11, ""class"": ""ViewSheet"", ""name"": ""Cortes 1.5"", ""sheetNumber"": ""A-2"" },
      { ""id"": 12, ""class"": ""ViewSheet"", ""name"": ""Reservada"", ""sheetNumber"": ""01"", ""placeholder"": true },
      { ""id"": 13, ""class"": ""FamilyInstance"", ""typeId"": 3, ""ownerViewId"": 10,
        ""parameters"": { ""SHEET_WIDTH"": 2.7591863517060364, ""SHEET_HEIGHT"": 1.9488188976377951 } },
      { ""id"": 20, ""class"": ""ViewSheetSet"", ""name"": ""Emissão 1"", ""views"": [10] },
      { ""id"": 30, ""class"": ""ViewPlan"", ""name"": ""Planta 1"", ""viewType"": ""FloorPlan"", ""scale"": 50,
        ""bbox"": [[0, 0, 0], [32.808398950131235, 26.246719160104988, 0]] },
      { ""id"": 31, ""class"": ""View"", ""name"": ""Corte A"", ""viewType"": ""Section"", ""scale"": 25,
        ""bbox"": [[0, 0, 0], [16.404199475065617, 9.84251968503937, 0]] },
      { ""id"": 32, ""class"": ""View"", ""name"": ""Corte B"", ""viewType"": ""Section"", ""scale"": 50,
        ""bbox"": [[0, 0, 0], [65.61679790026247, 82.02099737532808, 0]] },
      { ""id"": 33, ""class"": ""View"", ""name"": ""Fachada"", ""viewType"": ""Elevation"", ""scale"": 100,
        ""bbox"": [[0, 0, 0], [30, 10, 0]] },
      { ""id"": 34, ""class"": ""Viewport"", ""ownerViewId"": 10, ""viewId"": 33, ""center"": [1, 1, 0] },
      { ""id"": 40, ""class"": ""ExportDWGSettings"", ""name"": ""DWG"" } ] }";

    /// <summary>
    /// Each call parses the JSON again, so one test's edits never reach another.
    /// </summary>
    private static Document Abrir() => Modelo.Abrir(Json).ActiveUIDocument.Document;

    private static string Pasta()
    {
        // A six-character suffix from a new GUID keeps the folders of different calls apart; the
        // folder is created here because Exportador.Pdf fails on a folder that doesn't exist.
        string p = Path.Combine(Casa, "saida-" + Guid.NewGuid().ToString("N").Substring(0, 6));
        Directory.CreateDirectory(p);
        return p;
    }

    [Fact]
    public void ListaAsFolhasEmOrdemNaturalComCarimboTamanhoEConjuntos()
    {
        var doc = Abrir();
        var folhas = Exportador.Folhas(doc);

        // Natural order compares digit runs as numbers, so A-2 comes before A-101 where plain
        // ordinal order would put A-101 first; the placeholder sheet 01 is left out.
        Assert.Equal(new[] { "A-2", "A-101" }, folhas.Select(f => f.Numero));   // placeholder fora
        // Title block, size and revision come from the title block instance on A-101; A-2 has none
        // and gets empty strings.
        Assert.Equal(("A1", "A1", "R02"), (folhas[1].Carimbo, folhas[1].Tamanho, folhas[1].Revisao));
        Assert.Equal(("", ""), (folhas[0].Carimbo, folhas[0].Tamanho));
        var conj = Assert.Single(Exportador.Conjuntos(doc));
        Assert.Equal("Emissão 1", conj.nome);
        Assert.Equal(new[] { new ElementId(10) }, conj.folhas);
        Assert.Equal(new[] { "DWG" }, Exportador.SetupsDwg(doc));
    }

    [Fact]
    public void NomePelaRegraComCamposParametroEDesempate()
    {
        var doc = Abrir();
        var f = Exportador.Folhas(doc)[1];

        // {Número}, {Nome} and {Revisão} come from the sheet, {Projeto} and {NumeroProjeto} from
        // the project info, and {Arquivo} from the document title.
        Assert.Equal("A-101-Planta Térreo revR02 Torre A 2024-07 Projeto",
            Exportador.Nome(doc, f, "{Número}-{Nome} rev{Revisão} {Projeto} {NumeroProjeto} {Arquivo}"));
        // {Numero} without the accent works too; {P:name} reads a sheet parameter and yields
        // nothing when it is missing, and an unknown token like {Xyz} is kept as written.
        Assert.Equal("ARQ A-101 {Xyz}", Exportador.Nome(doc, f, "{P:Disciplina}{P:Nenhum} {Numero} {Xyz}"));
        // A name that is blank after trimming falls back to "prancha".
        Assert.Equal("prancha", Exportador.Nome(doc, f, "{P:Nenhum}  "));
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), Exportador.Nome(doc, f, "{Data}"));

        // Duplicates are matched ignoring case and each repeat gets its running count, so "x"
        // becomes "x (2)" and the last "X" becomes "X (3)", while the first "X" and "Y" stay as
        // they are.
        var l = new[] { "X", "x", "Y", "X" }.Select(n => new FolhaInfo { NomeArquivo = n }).ToList();
        Exportador.Desempatar(l);
        Assert.Equal(new[] { "X", "x (2)", "Y", "X (3)" }, l.Select(i => i.NomeArquivo));
        // Seg uses a comma decimal below one minute, minutes with zero-padded seconds below one
        // hour, and hours with minutes above: 125 s is 2 min 05 s, and 3725 s is 1 h 02 min with
        // the 5 s dropped.
        Assert.Equal(("12,3 s", "2 min 05 s", "1 h 02 min"), (Exportador.Seg(12.34), Exportador.Seg(125), Exportador.Seg(3725)));
    }

    [Fact]
    public void ExportaPdfEDwgComONomeDaRegraSubstituindoOAntigo()
    {
        var doc = Abrir();
        // DwgXref writes the views on a sheet as separate DWG files that the sheet's own file
        // references.
        var o = new OpcoesExport { SetupDwg = "DWG", DwgXref = true, Cor = ColorDepthType.GrayScale };
        string pdf = Pasta(), dwg = Pasta();
        var folhas = Exportador.Folhas(doc);
        // The default pattern gives number-dash-name, as the expected file names show.
        foreach (var f in folhas) f.NomeArquivo = Exportador.Nome(doc, f, o.Padrao);
        // A stale file under the same name checks that export overwrites it rather than picking
        // another name.
        File.WriteAllText(Path.Combine(pdf, "A-101-Planta Térreo.pdf"), "antigo");

        foreach (var f in folhas)
        {
            Assert.True(Exportador.Pdf(doc, f, pdf, o, out string e1), e1);
            Assert.True(Exportador.Dwg(doc, f, dwg, o, out string e2), e2);
        }

        Assert.Equal(new[] { "A-101-Planta Térreo.pdf", "A-2-Cortes 1.5.pdf" },
            Directory.GetFiles(pdf).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        string novo = File.ReadAllText(Path.Combine(pdf, "A-101-Planta Térreo.pdf"));
        Assert.Contains("folha A-101 - Planta Térreo", novo);
        // The PDF text carries the chosen color mode and the default DPI600 quality.
        Assert.Contains("cor GrayScale, qualidade DPI600", novo);
        // O ponto no nome não vira extensão; com xref a vista da folha sai em arquivo à parte.
        Assert.True(File.Exists(Path.Combine(dwg, "A-2-Cortes 1.5.dwg")));
        Assert.Contains("xref: A-101-Planta Térreo-vista Elevation - Fachada.dwg", File.ReadAllText(Path.Combine(dwg, "A-101-Planta Térreo.dwg")));

        // An output folder that doesn't exist makes Pdf return false, with the reason in its out
        // string.
        Assert.False(Exportador.Pdf(doc, folhas[0], Path.Combine(pdf, "nao-existe"), o, out string erro));
        Assert.Contains("não existe", erro);
    }

    [Fact]
    public void OpcoesGravadasELidasDeVolta()
    {
        var doc = Abrir();
        var padrao = Config.Ler(doc);
        // Before anything is saved, PDF, DWG and subfolders are on and xref is off, and the output
        // folder ends with the document title.
        Assert.True(padrao.Pdf && padrao.Dwg && padrao.SubPastas && !padrao.DwgXref);
        Assert.EndsWith(Path.Combine("Ralnetix Pranchas", "Projeto"), padrao.Pasta);

        // Dwg isn't set here, so its default of true is what gets stored and read back.
        Config.Gravar(doc, new OpcoesExport { Pdf = false, Cor = ColorDepthType.GrayScale, Qualidade = PDFExportQualityType.DPI144,
            Padrao = "{Nome}", Pasta = "/x", DwgXref = true, Sessoes = 3 });
        var lido = Config.Ler(doc);
        Assert.Equal((false, true, ColorDepthType.GrayScale, PDFExportQualityType.DPI144, "{Nome}", "/x", true, 3),
            (lido.Pdf, lido.Dwg, lido.Cor, lido.Qualidade, lido.Padrao, lido.Pasta, lido.DwgXref, lido.Sessoes));
        // The folder is stored per document title, as the key "Pasta|Projeto" shows.
        Assert.Contains("Pasta|Projeto=/x", File.ReadAllLines(Path.Combine(Casa, "config", "WelvoNix", "pranchas.ini")));

        // Layout options are stored per title block name; the right margin and title block size
        // weren't set, so they come back as 10 and 185.
        ConfigMontagem.Gravar("Carimbo A1 : A1", new OpcoesMontagem { MargemEsq = 12.5, LadoCarimbo = "baixo", Prefixo = "D-", Digitos = 3 });
        var m = ConfigMontagem.Margens("Carimbo A1 : A1", null);
        Assert.Equal((12.5, 10.0, "baixo", 185.0), (m.MargemEsq, m.MargemDir, m.LadoCarimbo, m.TamanhoCarimbo));
        // A title block with nothing saved gets the defaults: title block on the right and 10 mm
        // margins.
        Assert.Equal(("direita", 10.0), (ConfigMontagem.Margens("Outro", null).LadoCarimbo, ConfigMontagem.Margens("Outro", null).MargemEsq));
        // Prefix and digit count come back from the last save, and the last title block used is
        // remembered.
        Assert.Equal(("D-", 3, "Carimbo A1 : A1"), (ConfigMontagem.Ler().Prefixo, ConfigMontagem.Ler().Digitos, ConfigMontagem.UltimoCarimbo));
    }

    [Fact]
    public void FilaDoTurboSemRevitsExtras()
    {
        var doc = Abrir();
        var o = new OpcoesExport { Dwg = false };
        var folhas = Exportador.Folhas(doc);
        foreach (var f in folhas) f.NomeArquivo = Exportador.Nome(doc, f, o.Padrao);
        string pdf = Pasta();

        // The job folder is created under Turbo.Raiz and records the saved model path, the options
        // and the output folders; LerJob reads them back.
        var job = Turbo.CriarJob(doc, o, pdf, pdf, folhas);
        Assert.StartsWith(Turbo.Raiz, job.Pasta);
        var lido = Turbo.LerJob(job.Pasta);
        Assert.Equal((doc.PathName, false, true, false, pdf), (lido.Modelo, lido.Compartilhado, lido.Opcoes.Pdf, lido.Opcoes.Dwg, lido.PastaPdf));

        // Pegar claims the next queued sheet in natural order under a four-digit key, and writes
        // the claiming process id into that key's lock file in the queue folder.
        var t1 = Turbo.Pegar(job, 111);
        var t2 = Turbo.Pegar(job, 222);
        Assert.Equal(("0001", "A-2", "0002"), (t1.Chave, t1.Numero, t2.Chave));
        Assert.Equal("111", File.ReadAllText(Path.Combine(job.Pasta, "fila", "0001.lock")));
        Assert.Null(Turbo.Pegar(job, 333));                       // cada folha é pega uma vez só

        // O trabalhador abre o arquivo salvo de novo e acha a folha pelo UniqueId.
        var copia = new Autodesk.Revit.ApplicationServices.Application().OpenDocumentFile(Turbo.LerJob(job.Pasta).Modelo);
        // Exportar writes the PDF and records a result under the sheet's key with the worker's pid
        // and an empty error; that key then leaves EmAndamento, which holds only claimed,
        // unfinished keys with their pid.
        var r = Turbo.Exportar(copia, job, t1, 111);
        Assert.Equal("", r.Erro);
        Assert.True(File.Exists(Path.Combine(pdf, "A-2-Cortes 1.5.pdf")));
        var res = Turbo.LerResultados(job);
        Assert.Equal((111, ""), (res["0001"].Pid, res["0001"].Erro));
        Assert.Equal(new[] { "0002" }, Turbo.EmAndamento(job).Keys);
        Assert.Equal(222, Turbo.EmAndamento(job)["0002"].Pid);

        // Devolver drops the claim, so the next Pegar from any pid takes the same key again.
        Turbo.Devolver(job, "0002");                              // trabalhador travado: volta para a fila
        Assert.Empty(Turbo.EmAndamento(job));
        var t3 = Turbo.Pegar(job, 111);
        Assert.Equal("0002", t3.Chave);
        // An unknown UniqueId makes export fail, and the same message is stored in the results.
        t3.Uid = "nao-existe";
        Assert.Equal("a folha não existe no arquivo salvo", Turbo.Exportar(doc, job, t3, 111).Erro);
        Assert.Equal("a folha não existe no arquivo salvo", Turbo.LerResultados(job)["0002"].Erro);

        Assert.False(Turbo.Cancelado(job.Pasta));
        // Cancellation is a flag in the job folder, which Cancelado reads back by folder path
        // alone.
        Turbo.PedirCancelamento(job);
        Assert.True(Turbo.Cancelado(job.Pasta));
        // Asking for zero extra Revit sessions starts none.
        Assert.Empty(Turbo.AbrirRevits(job, 0, out string erro));
    }

    [Fact]
    public void TrabalhadorDoTurboSoComecaComAPastaDoJob()
    {
        var app = new UIControlledApplication();
        string pasta = Pasta();
        // Without the environment variable, OnStartup still succeeds but installs no dialog
        // handler, so MostrarDialogo answers 0 and the folder stays empty.
        Environment.SetEnvironmentVariable("RALNETIX_PRANCHAS_TURBO", null);
        Assert.Equal(Result.Succeeded, new PranchasTurboApp().OnStartup(app));
        Assert.Equal(0, app.MostrarDialogo(new TaskDialogShowingEventArgs("TaskDialog_Qualquer", "x")));
        Assert.Empty(Directory.GetFiles(pasta));

        Environment.SetEnvironmentVariable("RALNETIX_PRANCHAS_TURBO", pasta);
        // The finally clears the variable even if the assert fails, so later tests start as normal
        // instances.
        try { Assert.Equal(Result.Succeeded, new PranchasTurboApp().OnStartup(app)); }
        finally { Environment.SetEnvironmentVariable("RALNETIX_PRANCHAS_TURBO", null); }
        int pid = Environment.ProcessId;
        // Worker files are named by process id, so several workers can share one job folder;
        // "iniciando" is the state written at startup.
        Assert.Equal("iniciando", File.ReadAllText(Path.Combine(pasta, $"trabalhador-{pid}.estado")));
        // Sozinho em segundo plano: vínculo não resolvido → Sim; qualquer outro diálogo → OK.
        Assert.Equal((int)TaskDialogResult.Yes, app.MostrarDialogo(new TaskDialogShowingEventArgs("TaskDialog_Unresolved_References", "vínculos")));
        Assert.Equal((int)TaskDialogResult.Ok, app.MostrarDialogo(new MessageBoxShowingEventArgs("Aviso", "x")));
        Assert.Contains("diálogo 'TaskDialog_Unresolved_References': vínculos → resposta 6",
            File.ReadAllText(Path.Combine(pasta, $"trabalhador-{pid}.log")));
    }

    [Fact]
    public void MontarMedePlanejaEGeraAsFolhas()
    {
        var doc = Abrir();
        // Vistas leaves out views already placed on a sheet and sorts the rest by name.
        var vistas = Montador.Vistas(doc);
        Assert.Equal(new[] { "Corte A", "Corte B", "Planta 1" }, vistas.Select(v => v.Nome));   // Fachada já está em folha
        var carimbo = Assert.Single(Montador.Carimbos(doc));
        var sel = new[] { "Planta 1", "Corte A", "Corte B" }.Select(n => vistas.Single(v => v.Nome == n)).ToList();
        var fachada = new VistaInfo { Vista = (View)doc.GetElement(new ElementId(33)), Nome = "Fachada" };
        int antes = doc.Todos().Count();

        // Medir places the views on a temporary sheet to read their sizes and then rolls it back,
        // so the element count stays the same; Fachada is added to show that a view that can't be
        // placed gets an error instead of a size.
        Montador.Medir(doc, carimbo, sel.Append(fachada));

        Assert.Equal(antes, doc.Todos().Count());                 // a folha temporária foi desfeita
        Assert.Equal((0.0, 0.0, 841.0, 594.0), (Math.Round(carimbo.Xmin, 6), Math.Round(carimbo.Ymin, 6), Math.Round(carimbo.Xmax, 6), Math.Round(carimbo.Ymax, 6)));
        // Planta 1 spans 10 m × 8 m at 1:50, which gives a 200 × 160 mm box; the extra 11 mm of
        // height is its title.
        Assert.Equal((200.0, 171.0), (Math.Round(sel[0].LarguraMm, 6), Math.Round(sel[0].AlturaMm, 6)));   // caixa 200×160 + título
        Assert.Equal((200.0, 160.0), (Math.Round(sel[0].BoxW, 6), Math.Round(sel[0].BoxH, 6)));
        Assert.Equal("o Revit não deixa pôr esta vista em folha", fachada.Erro);

        var avisos = new List<string>();
        // Number 01 is taken by the placeholder, so numbering starts at 02; Corte A is 5 m wide at
        // 1:25 (200 mm) and shares DETALHES 01 with Planta 1, while Corte B, 20 m × 25 m at 1:50
        // (400 × 500 mm), goes alone on DETALHES 02.
        var plano = Montador.Planejar(sel, carimbo, new OpcoesMontagem(), Montador.NumerosUsados(doc), avisos);
        Assert.Empty(avisos);
        Assert.Equal(new[] { ("02", "DETALHES 01", 2), ("03", "DETALHES 02", 1) }, plano.Select(p => (p.Numero, p.Nome, p.Itens.Count)));
        var centros = plano.SelectMany(p => p.Itens).Select(i => (i.Vista.Nome, Math.Round(i.Cx, 6), Math.Round(i.Cy, 6))).ToList();
        Assert.Equal(new[] { ("Planta 1", 220.5, 302.5), ("Corte A", 435.5, 322.5), ("Corte B", 328.0, 302.5) }, centros);

        var erros = new List<string>();
        var criadas = Montador.Gerar(doc, carimbo, plano, erros);
        Assert.Empty(erros);
        Assert.Equal(new[] { "02 DETALHES 01", "03 DETALHES 02" }, criadas.Select(s => s.SheetNumber + " " + s.Name));
        // Viewport centers come back in feet and are multiplied by 304.8 to compare with the plan
        // in millimetres.
        var janelas = new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>().Where(p => p.SheetId == criadas[0].Id)
            .Select(p => (doc.GetElement(p.ViewId).Name, Math.Round(p.GetBoxCenter().X * 304.8, 6), Math.Round(p.GetBoxCenter().Y * 304.8, 6)));
        Assert.Equal(centros.Take(2), janelas);
        Assert.NotNull(new FilteredElementCollector(doc, criadas[1].Id).OfCategory(BuiltInCategory.OST_TitleBlocks).FirstElement());

        // Número já usado: a folha não sai, e sem nenhuma criada a transação é desfeita.
        int depois = doc.Todos().Count();
        // Number 01 belongs to the placeholder sheet, so this sheet is refused.
        var repetido = new List<FolhaPlano> { new FolhaPlano { Numero = "01", Nome = "X" } };
        Assert.Empty(Montador.Gerar(doc, carimbo, repetido, erros));
        Assert.StartsWith("Folha 01: ", Assert.Single(erros));
        // With no sheet created the transaction is rolled back, so the count matches the one taken
        // before.
        Assert.Equal(depois, doc.Todos().Count());
    }
}

internal static class DocExt
{
    /// <summary>
    /// Collects every element of the document; used to count elements before and after Medir and
    /// Gerar.
    /// </summary>
    public static IEnumerable<Element> Todos(this Document doc) => new FilteredElementCollector(doc);
}
