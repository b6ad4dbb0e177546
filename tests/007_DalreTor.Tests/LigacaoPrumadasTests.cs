/*
 * Tests the riser-connection tools on a host model that links a generated tower model with two
 * sewer risers. It covers marking the free ends with model lines, picking the inspection box and
 * the ends through the command's steps, computing each route, generating pipes and elbows, and the
 * diagnostic text. Marcar and Escolher replay the command's order of work, and Escolher needs the
 * marks in place before the ends can be picked. Model lengths are feet; the asserts convert them
 * to metres with 0.3048 or to centimetres with 30.48 and compare within Perto's tolerance.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using DalreTor;
using DalreTor.Services;
using DalreTor.Views;
using Xunit;

public class LigacaoPrumadasTests
{
    /// <summary>
    /// Turns metres into feet using round-trip format and invariant culture, so the number goes
    /// into the JSON with a dot and without losing precision.
    /// </summary>
    private static string F(double m) => (m / 0.3048).ToString("R", CultureInfo.InvariantCulture);

    // A tower link with two risers (Ø100 sewer); each foot is an elbow and a horizontal pipe whose end
    // is free. Placed so the ends land at (0, 0, -0.30 m) and (0, 1.0 m, -0.30 m) in the host.
    private static string Torre()
    {
        // Each riser is a vertical pipe at x = 1 ft from z 0 to 10 ft, an elbow at its foot with
        // both connectors at one point and a 0.164042 ft (50 mm) radius, and a horizontal pipe
        // from x 1 to 4 ft; the ids id, id+1 and id+2 are chained through the "to" connector
        // links.
        string Prumada(int id, double y) => $@"
          {{ ""id"": {id}, ""class"": ""Pipe"", ""category"": ""OST_PipeCurves"", ""typeId"": 1, ""curve"": [[1, {y}, 0], [1, {y}, 10]], ""connectors"": [{{ ""to"": [[{id + 1}, 0]] }}], ""parameters"": {Sis} }},
          {{ ""id"": {id + 1}, ""class"": ""FamilyInstance"", ""category"": ""OST_PipeFitting"", ""family"": ""Joelho 90"", ""type"": ""100"", ""point"": [1, {y}, 0],
             ""bbox"": [[0.8, {y - 0.2}, -0.2], [1.2, {y + 0.2}, 0.2]], ""connectors"": [
               {{ ""origin"": [1, {y}, 0], ""radius"": 0.164042 }}, {{ ""origin"": [1, {y}, 0], ""radius"": 0.164042 }} ] }},
          {{ ""id"": {id + 2}, ""class"": ""Pipe"", ""category"": ""OST_PipeCurves"", ""typeId"": 1, ""curve"": [[1, {y}, 0], [4, {y}, 0]], ""connectors"": [{{ ""to"": [[{id + 1}, 1]] }}], ""parameters"": {Sis} }}";
        // The link model goes to its own temp file, so each host model points to a fresh path.
        string caminho = Path.Combine(Path.GetTempPath(), "torre-" + System.Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(caminho, $@"{{ ""title"": ""BE-Torre-3"", ""elements"": [
            {{ ""id"": 1, ""class"": ""PipeType"", ""name"": ""PVC Série Normal"" }},
            {Prumada(10, 1)}, {Prumada(20, 1 + 1.0 / 0.3048)} ] }}");
        return caminho;
    }

    /// <summary>
    /// 0.328 ft is a 100 mm diameter; the system name is what later picks the host's sewer piping
    /// system type.
    /// </summary>
    private const string Sis = @"{ ""RBS_PIPE_DIAMETER_PARAM"": 0.32808398950131235, ""RBS_SYSTEM_NAME_PARAM"": ""ES - Esgoto"", ""RBS_SYSTEM_CLASSIFICATION_PARAM"": ""Sanitário"" }";

    /// <summary>The host: level, pipe/system types, elbow type, the tower link (and an unloaded one), and a box at x = 5 m.</summary>
    private static UIApplication Modelo007(double fundoM = -1.0, string entradas = "")
    {
        // With the link origin at (-4, -1) ft, the first riser's free end at link (4, 1) ft lands
        // on the host origin in plan.
        string ligacao = F(-0.30);
        // Link 6 points to a file that isn't there, so it stays unloaded; the box at x = 5 m is
        // 0.8 m square with its bottom at fundoM and its depth parameter set to -fundoM, so by
        // default it is 1 m deep, and entradas fills its connector list.
        return Modelo.Abrir($@"{{ ""elements"": [
            {{ ""id"": 1, ""class"": ""Level"", ""name"": ""Térreo"", ""elevation"": 0 }},
            {{ ""id"": 2, ""class"": ""PipeType"", ""name"": ""PVC Série Normal"", ""routing"": {{ ""Elbows"": [21] }} }},
            {{ ""id"": 3, ""class"": ""PipingSystemType"", ""name"": ""AF - Água fria"", ""abbreviation"": ""AF"", ""classification"": ""DomesticColdWater"" }},
            {{ ""id"": 4, ""class"": ""PipingSystemType"", ""name"": ""ES - Esgoto"", ""abbreviation"": ""ES"", ""classification"": ""Sanitary"" }},
            {{ ""id"": 5, ""class"": ""RevitLinkInstance"", ""name"": ""BE-Torre-3.rvt : 1 : location <Not Shared>"", ""path"": {System.Text.Json.JsonSerializer.Serialize(Torre())},
               ""origin"": [-4, -1, {ligacao}] }},
            {{ ""id"": 6, ""class"": ""RevitLinkInstance"", ""name"": ""BE-Torre-4.rvt : 2"", ""path"": ""nao-carregado.json"" }},
            {{ ""id"": 20, ""class"": ""Family"", ""name"": ""Joelho PVC"", ""category"": ""OST_PipeFitting"", ""instanceParameters"": {{ ""Ligação em Conexão"": 0 }} }},
            {{ ""id"": 21, ""class"": ""FamilySymbol"", ""name"": ""Padrão"", ""familyId"": 20 }},
            {{ ""id"": 30, ""class"": ""FamilyInstance"", ""category"": ""OST_PlumbingFixtures"", ""family"": ""CAIXA INSPECAO"", ""type"": ""Padrao"", ""point"": [{F(5)}, 0, 0],
               ""bbox"": [[{F(4.6)}, {F(-0.4)}, {F(fundoM)}], [{F(5.4)}, {F(0.4)}, 0]], ""depthParameter"": ""Profundidade"", ""connectors"": [{entradas}],
               ""parameters"": {{ ""Profundidade"": {{ ""value"": {F(-fundoM)}, ""spec"": ""Length"" }} }} }},
            {{ ""id"": 31, ""class"": ""Level"", ""name"": ""REMOVER"", ""elevation"": -10 }} ] }}");
    }

    /// <summary>What "Marcar pontos de ligação" does.</summary>
    private static int Marcar(Document doc, out List<PontoLigacao> pontos, out string relatorio, out int existentes)
    {
        // Coletar reads the free ends from the loaded links and builds the report text; Criar then
        // adds marks only where none is already there, returns how many it made and passes back
        // how many it found.
        pontos = LeitorPrumadas.Coletar(doc, out relatorio);
        using (var t = new Transaction(doc, "Marcar pontos de ligação"))
        {
            t.Start();
            int n = Marcas.Criar(doc, pontos, out existentes);
            t.Commit();
            return n;
        }
    }

    /// <summary>Box and ends picked in the model through the command's own steps.</summary>
    private static EstadoLigacao Escolher(UIApplication ui)
    {
        var doc = ui.ActiveUIDocument.Document;
        // Marks must exist first, because the ends are picked by selecting them.
        Marcar(doc, out _, out _, out _);
        var estado = new EstadoLigacao(doc);
        // The selection mixes the link with the box, and EscolherCaixa still settles on element
        // 30.
        ui.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { new ElementId(5), new ElementId(30) });
        LigacaoPrumadasCommand.EscolherCaixa(ui.ActiveUIDocument, estado);
        // Ends are picked by selecting every mark, with the box also in the selection.
        ui.ActiveUIDocument.Selection.SetElementIds(Marcas.Ler(doc).Select(p => p.Marca).Append(new ElementId(30)).ToList());
        LigacaoPrumadasCommand.EscolherPontas(ui.ActiveUIDocument, estado);
        return estado;
    }

    /// <summary>
    /// The default tolerance is 0.001 in whatever unit the caller compares.
    /// </summary>
    private static void Perto(double esperado, double real, double tol = 0.001) => Assert.InRange(real, esperado - tol, esperado + tol);

    [Fact]
    public void MarcaAsPontasDasPrumadasDoVinculoERemoveAsMarcas()
    {
        var doc = Modelo007().ActiveUIDocument.Document;

        // Both ends are new on the first run, so two marks are made and none existed before.
        Assert.Equal(2, Marcar(doc, out var pontos, out string relatorio, out int existentes));
        Assert.Equal(0, existentes);
        Assert.Equal("3 #1: 2 (ES Ø100=2)", relatorio);
        var p = pontos.OrderBy(x => x.Pos.Y).First();
        // The end with the lower Y lands on the host origin at -0.30 m, facing +X, the way the
        // horizontal pipe runs from the riser to its free end.
        Perto(0, p.Pos.X); Perto(0, p.Pos.Y); Perto(-0.30, p.Pos.Z * 0.3048);
        Assert.True(p.Dir.IsAlmostEqualTo(XYZ.BasisX));
        Assert.Equal(("3 #1 · P1", 100, "PVC Série Normal", "ES - Esgoto", "ES"), (p.Rotulo, p.DiamMm, p.TipoTubo, p.Sistema, p.Sigla));
        Assert.Equal("3 #1 · P2", pontos.OrderBy(x => x.Pos.Y).Last().Rotulo);

        var marcas = new FilteredElementCollector(doc).OfClass(typeof(ModelCurve)).Cast<ModelCurve>().ToList();
        Assert.Equal(2, marcas.Count);
        // Each mark is a 0.4 m model line drawn with the pending style.
        Perto(0.4, marcas[0].GeometryCurve.Length * 0.3048);
        Assert.Equal(Marcas.ESTILO_PENDENTE, marcas[0].LineStyle.Name);
        var lidas = Marcas.Ler(doc);
        Assert.Equal(2, lidas.Count);
        // Reading the marks back recovers position, tower label, riser number and connected state
        // from the document alone.
        Assert.Contains(lidas, m => m.Pos.DistanceTo(p.Pos) < 1e-9 && m.Torre == "3 #1" && m.Prumada == 1 && !m.JaLigado);

        // A second run finds both marks already in place and creates none.
        Assert.Equal(0, Marcar(doc, out _, out _, out existentes));
        Assert.Equal(2, existentes);

        using (var t = new Transaction(doc, "Remover marcas de ponto de ligação"))
        {
            t.Start();
            // Remover deletes both marks inside a transaction, as every change to the model here
            // requires.
            Assert.Equal(2, Marcas.Remover(doc));
            t.Commit();
        }
        Assert.Empty(Marcas.Ler(doc));
    }

    [Fact]
    public void EscolheACaixaEAsPontasECalculaAsRotas()
    {
        var estado = Escolher(Modelo007());

        Assert.Equal(30, estado.Caixa.Id.Value);
        // The box footprint: centre at 5 m, outer half sizes of 0.4 m, an inner half width of 0.35
        // m, bottom at -1.0 m and top at 0.
        var cx = estado.Pegada;
        Perto(5, cx.Centro.X * 0.3048); Perto(0.4, cx.Hx * 0.3048); Perto(0.4, cx.Hy * 0.3048);
        Perto(0.35, cx.HxDentro * 0.3048); Perto(-1.0, cx.ZFundo * 0.3048); Perto(0, cx.ZTopo);
        Assert.True(cx.TemProfundidade);

        Assert.Equal(2, estado.Linhas.Count);
        var l1 = estado.Linhas.Single(l => l.Ponto.Prumada == 1);
        var l2 = estado.Linhas.Single(l => l.Ponto.Prumada == 2);
        // The default slope is 1 %.
        Assert.Equal(0.01, l1.Inclinacao);
        Assert.True(l1.Ok);
        Assert.Equal(("reto", "OK"), (l1.Forma, l1.Situacao));
        // Descent counts only the vertical and 45° drops: 0.25 m + 0.141 m = 0.391 m, the 39.1 cm
        // checked here.
        Perto(39.1, l1.DescidaFt * 30.48, 0.05); Perto(4.680, l1.CompHorizFt * 0.3048); Perto(-0.737, l1.ZChegada * 0.3048);
        // The straight route in metres: a 0.25 m run at 1 % drops 0.0025 to -0.303, a vertical
        // drop of 0.25 reaches -0.553, and a 45° leg of 0.141 each way reaches (0.391, -0.694);
        // then 4.289 m at 1 % loses 0.043 and arrives at -0.737 at x = 4.680.
        var esperados = new[] { (0, -0.300), (0.250, -0.303), (0.250, -0.553), (0.391, -0.694), (4.680, -0.737) };
        Assert.Equal(esperados.Length, l1.Vertices.Count);
        for (int i = 0; i < esperados.Length; i++)
        {
            Perto(esperados[i].Item1, l1.Vertices[i].X * 0.3048);
            Perto(esperados[i].Item2, l1.Vertices[i].Z * 0.3048);
        }
        // The second end sits 1 m off the box axis in Y, so its route jogs sideways with two 45°
        // elbows and ends 0.150 m from the box centre line.
        Assert.Equal("2×45° (desvio)", l2.Forma);
        Perto(5.032, l2.CompHorizFt * 0.3048); Perto(-0.740, l2.ZChegada * 0.3048);
        Perto(0.150, l2.Vertices.Last().Y * 0.3048);
        Assert.Equal("2 ponta(s) · 2 com rota · 0 com aviso · 2 para gerar", estado.Resumo());

        // The grid row writes through to its line: 2% slope, then the route is recalculated.
        var vm = new LinhaVM(l1) { Inclinacao = "2,0" };
        Assert.Equal(0.02, l1.Inclinacao, 9);
        // Num also accepts a dot as decimal separator.
        Assert.True(LinhaVM.Num("12.5", out double v) && v == 12.5);
        // The route is rebuilt only on Recalcular, and the steeper slope brings the arrival lower
        // than at 1 %.
        estado.Recalcular();
        Assert.True(l1.ZChegada * 0.3048 < -0.78);
    }

    [Fact]
    public void CaixaRasaPedeAprofundarEAGeracaoAprofunda()
    {
        // A box only 0.5 m deep.
        var ui = Modelo007(fundoM: -0.5);
        var estado = Escolher(ui);
        // Only the first riser's line is kept, so the log and the single generated route belong to
        // it.
        estado.Linhas.RemoveAll(l => l.Ponto.Prumada == 2);
        var l1 = estado.Linhas[0];

        // Without permission to deepen, the line is not OK, and Situacao says how far below the
        // box's lowest inlet it arrives.
        estado.AprofundarCaixa = false;
        estado.Recalcular();
        Assert.False(l1.Ok);
        Assert.Equal("chega 39 cm abaixo da entrada mais baixa da caixa — marque 'Aprofundar a caixa' ou escolha outra", l1.Situacao);

        estado.AprofundarCaixa = true;
        estado.Recalcular();
        Assert.True(l1.Ok);
        Assert.Equal("a caixa vai aprofundar 39 cm para receber este tubo", l1.Situacao);
        Perto(38.7, l1.BaixarFundoFt * 30.48, 0.05);

        var doc = ui.ActiveUIDocument.Document;
        string log = Gerador.Gerar(doc, estado.Linhas, out var geradas);
        // The line asks for 38.7 cm and the box is deepened by 40 cm, so its depth goes from 0.5 m
        // to 0.9 m in both the parameter and the bounding box bottom.
        Assert.Contains("↓ Caixa 30 aprofundada 40 cm (1 peça(s))", log);
        var caixa = (FamilyInstance)doc.GetElement(new ElementId(30));
        Perto(0.9, caixa.LookupParameter("Profundidade").AsDouble() * 0.3048);
        Perto(-0.9, caixa.get_BoundingBox(null).Min.Z * 0.3048);
        Assert.Single(geradas);
    }

    [Fact]
    public void GeraOsTubosEJoelhosLigadosEMarcaAsPontasComoLigadas()
    {
        var ui = Modelo007();
        var estado = Escolher(ui);
        var doc = ui.ActiveUIDocument.Document;

        // Gerar returns the log text and hands back the generated lines through geradas.
        string log = Gerador.Gerar(doc, estado.Linhas, out var geradas);

        Assert.Equal(2, geradas.Count);
        Assert.Contains("✔ 3 #1 · P1 (ES Ø100) · reto: 3 tubo(s) PVC Série Normal, 3 joelho(s) · joelhos de 45° encaixados (Ligação em Conexão ✓)", log);
        Assert.Contains("✔ 3 #1 · P2 (ES Ø100) · 2×45° (desvio): ", log);
        var tubos = new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Pipe>().ToList();
        // Sewer ends go into the sewer system (by the system name the reader takes), at Ø100, on the level below them.
        Assert.All(tubos, t => Assert.Equal(4, t.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsElementId().Value));
        Assert.All(tubos, t => Assert.Equal(1, t.LevelId.Value));
        Assert.All(tubos, t => Perto(100, t.Diameter * 304.8));
        var joelhos = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).OfCategory(BuiltInCategory.OST_PipeFitting).Cast<FamilyInstance>().ToList();
        // Four elbows end up with "Ligação em Conexão" set to 1, the flag the log reports as
        // elbows fitted.
        Assert.Equal(4, joelhos.Count(j => j.LookupParameter("Ligação em Conexão").AsInteger() == 1));

        // Line 1 is one chain from the end to the box: pipe, elbow, pipe, elbow+elbow, pipe.
        var inicio = tubos.SelectMany(t => t.ConnectorManager.Connectors.Cast<Connector>()).Single(c => c.Origin.DistanceTo(estado.Linhas[0].Ponto.Pos) < 1e-6);
        Assert.False(inicio.IsConnected);
        var donos = new List<string>();
        // Each step goes to the owner's other connector and then to the single connector joined to
        // it, recording pipe or elbow, until it reaches an unconnected connector at the box end, x
        // = 4.680 m.
        for (Connector c = inicio; ;)
        {
            var outro = c.Owner is Pipe ? ((Pipe)c.Owner).ConnectorManager.Connectors.Cast<Connector>().Single(x => x != c)
                                         : ((FamilyInstance)c.Owner).MEPModel.ConnectorManager.Connectors.Cast<Connector>().Single(x => x != c);
            donos.Add(c.Owner is Pipe ? "tubo" : "joelho");
            if (!outro.IsConnected) { Perto(4.680, outro.Origin.X * 0.3048); break; }
            c = outro.AllRefs.Cast<Connector>().Single();
        }
        Assert.Equal(new[] { "tubo", "joelho", "tubo", "joelho", "joelho", "tubo" }, donos);

        var marcas = Marcas.Ler(doc);
        Assert.All(marcas, m => Assert.True(m.JaLigado));
        Assert.All(new FilteredElementCollector(doc).OfClass(typeof(ModelCurve)).Cast<ModelCurve>(), m => Assert.Equal(Marcas.ESTILO_LIGADO, m.LineStyle.Name));
    }

    [Fact]
    public void UsaAEntradaProntaDaCaixaELigaOTuboNela()
    {
        // A ready inlet on the box face at x = 4.6 m and 0.80 m down, facing -X with a 0.05 m
        // radius to match the Ø100 pipe.
        string entrada = $@"{{ ""origin"": [{F(4.6)}, 0, {F(-0.80)}], ""dir"": [-1, 0, 0], ""radius"": {F(0.05)}, ""domain"": ""DomainPiping"" }}";
        var ui = Modelo007(entradas: entrada);
        var estado = Escolher(ui);
        estado.Linhas.RemoveAll(l => l.Ponto.Prumada == 2);
        var l1 = estado.Linhas[0];
        // With an inlet the route aims straight at it: arrival becomes -0.800 m and the descent
        // 45.5 cm.
        Assert.Equal("entrada da caixa (reto)", l1.Forma);
        Perto(-0.800, l1.ZChegada * 0.3048); Perto(45.5, l1.DescidaFt * 30.48, 0.05);

        var doc = ui.ActiveUIDocument.Document;
        Gerador.Gerar(doc, estado.Linhas, out var geradas);
        Assert.Single(geradas);
        var caixa = (FamilyInstance)doc.GetElement(new ElementId(30));
        // The box's single connector ends up joined to a pipe.
        var c = caixa.MEPModel.ConnectorManager.Connectors.Cast<Connector>().Single();
        Assert.True(c.IsConnected);
        Assert.IsType<Pipe>(c.AllRefs.Cast<Connector>().Single().Owner);
    }

    [Fact]
    public void ODiagnosticoTrazAsSecoesEOResumo()
    {
        var doc = Modelo007().ActiveUIDocument.Document;

        // Gerar returns the report text and passes the counts back through r.
        string texto = PrumadasDiagnostico.Gerar(doc, out var r);

        foreach (var s in new[] { "=== ARQUIVO ===", "=== VÍNCULOS ===", "=== CAIXAS NO ARQUIVO", "=== REDES JÁ DESENHADAS",
                                  "=== CADA PONTO DE LIGAÇÃO", "=== TIPOS DE TUBO" })
            Assert.Contains(s, texto);
        // Two links, one of them loaded; two risers with two ends; one box.
        Assert.Equal((2, 1, 2, 2, 1), (r.Links, r.LinksCarregados, r.Prumadas, r.Pontos, r.Caixas));
        Assert.Contains("NÃO CARREGADO", texto);
        // Coordinates are printed in metres with comma decimals.
        Assert.Contains("P1 ES Ø100 · ponta (0,00; 0,00; -0,30)", texto);
        // Each pipe type line lists its routing elbows by family name.
        Assert.Contains("• PVC Série Normal: Elbows: Joelho PVC", texto);
    }
}
