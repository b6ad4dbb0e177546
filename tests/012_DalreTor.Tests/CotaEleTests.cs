/*
 * Runs CotaEleCommand.Executar on a JSON model of one room and checks the dimensions it places
 * from electrical points to the nearest wall faces, door leaves or linked elements. It also checks
 * how hand-dimensioned points are skipped, how only the add-in's dimensions, counted by
 * CotaRegistro, are redone, and how test mode works on a copied view. Ponto and Parede build
 * elements in metres converted to feet by F. Executar wraps the command for plan 4 and checks that
 * its progress rises to 1. Metros reads dimensions back in metres, and CotaAMao adds a hand
 * dimension for the tests that compare or skip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using DalreTor;
using Xunit;

public class CotaEleTests
{
    /// <summary>
    /// A GUID-named temp folder per test run keeps reports from different runs apart; the
    /// report-path test relies on this redirect.
    /// </summary>
    static CotaEleTests()
    {
        // The engine's report goes to LocalApplicationData: here a folder of the test run.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cota-ele-" + Guid.NewGuid().ToString("N"))).FullName);
    }

    /// <summary>
    /// Metres to feet at 0.3048 m/ft, with invariant culture so the JSON always uses '.'; for
    /// example 0.15 m gives 0.4921260.
    /// </summary>
    private static string F(double metros) => (metros / 0.3048).ToString("0.0000000", CultureInfo.InvariantCulture);
    private static string P(double x, double y, double z) => $"[{F(x)}, {F(y)}, {F(z)}]";

    /// <summary>
    /// Wall of type 2 on level 1, 2.8 m high, with its centre line from (x0, y0) to (x1, y1) at z
    /// 0.
    /// </summary>
    private static string Parede(int id, double x0, double y0, double x1, double y1) =>
        $@"{{ ""id"": {id}, ""class"": ""Wall"", ""typeId"": 2, ""levelId"": 1, ""height"": {F(2.8)}, ""curve"": [{P(x0, y0, 0)}, {P(x1, y1, 0)}] }}";

    /// <summary>
    /// rotacao is in radians (Math.PI turns a point round) and goes into the JSON with invariant
    /// formatting.
    /// </summary>
    private static string Ponto(int id, string categoria, string familia, string tipo, double x, double y, double z, double rotacao = 0) =>
        $@"{{ ""id"": {id}, ""class"": ""FamilyInstance"", ""category"": ""{categoria}"", ""family"": ""{familia}"", ""type"": ""{tipo}"",
             ""levelId"": 1, ""point"": {P(x, y, z)}, ""rotation"": {rotacao.ToString(CultureInfo.InvariantCulture)} }}";

    private const string Tomada = "OST_ElectricalFixtures";

    /// <summary>Room 0.075..4.925 × 0.075..3.925 m inside four 15 cm walls (ids 10-13), plan 4 at 1:50 cut at 1.2 m.</summary>
    private static string Sala(params string[] extras) => $@"{{ ""title"": ""projeto"", ""activeView"": 4, ""elements"": [
        {{ ""id"": 1, ""class"": ""Level"", ""name"": ""Térreo"", ""elevation"": 0.0 }},
        {{ ""id"": 2, ""class"": ""WallType"", ""name"": ""ALVENARIA 15"", ""width"": {F(0.15)} }},
        {{ ""id"": 3, ""class"": ""DimensionType"", ""name"": ""COTA PADRÃO"", ""styleType"": ""Linear"" }},
        {{ ""id"": 4, ""class"": ""ViewPlan"", ""name"": ""PLANTA ELE COTA"", ""levelId"": 1, ""scale"": 50, ""cutOffset"": {F(1.2)} }},
        {Parede(10, 0, -0.075, 0, 4.075)}, {Parede(11, 0.075, 0, 4.925, 0)},
        {Parede(12, 5, -0.075, 5, 4.075)}, {Parede(13, 0.075, 4, 4.925, 4)}
        {string.Concat(extras.Select(e => ", " + e))} ] }}";

    /// <summary>
    /// The room's walls are centred on x 0, y 0, x 5 and y 4, each 0.15 m wide. The inner faces are
    /// therefore at x 0.075 (wall 10), y 0.075 (wall 11), x 4.925 (wall 12) and y 3.925 (wall 13),
    /// and every expected distance below is measured from these faces.
    /// </summary>
    private static Document Abrir(params string[] extras) => Modelo.Abrir(Sala(extras)).ActiveUIDocument.Document;
    private static ViewPlan Planta(Document doc) => (ViewPlan)doc.GetElement(new ElementId(4));

    private static List<Dimension> Cotas(Document doc, View v) =>
        new FilteredElementCollector(doc, v.Id).OfClass(typeof(Dimension)).Cast<Dimension>().ToList();

    /// <summary>
    /// Dimension.Value is in feet; it is converted to metres and rounded to millimetres, so 6.3156
    /// ft gives 1.925.
    /// </summary>
    private static double Metros(Dimension d) => Math.Round(d.Value.Value * 0.3048, 3);

    private static string Executar(Document doc, bool pular = true, bool refazer = true, bool teste = false)
    {
        var progresso = new List<double>();
        // Only plan 4 is processed. The progress callback keeps the fraction and ignores the
        // message, so the checks below can require a last value of 1 and no step backwards.
        string resumo = CotaEleCommand.Executar(doc, new List<ViewPlan> { Planta(doc) }, pular, refazer, teste, (f, _) => progresso.Add(f));
        Assert.Equal(1d, progresso.Last());
        Assert.True(progresso.SequenceEqual(progresso.OrderBy(x => x)));
        return resumo;
    }

    /// <summary>A hand dimension from the point's centre plane to the inner face of wall 10 (x = 0.075 m).</summary>
    private static Dimension CotaAMao(Document doc, long ponto, double y)
    {
        var fi = (FamilyInstance)doc.GetElement(new ElementId(ponto));
        // Takes the first geometry object of wall 10 as a solid. Its face with normal +X is the
        // inner face at x 0.075 m, facing the room.
        var face = ((Solid)doc.GetElement(new ElementId(10)).get_Geometry(new Options { ComputeReferences = true }).First())
            .Faces.Cast<PlanarFace>().Single(f => f.FaceNormal.X > 0.99);
        var refs = new ReferenceArray();
        // First reference of the instance's left/right centre plane, so the dimension measures
        // from the point's centre.
        refs.Append(fi.GetReferences(FamilyInstanceReferenceType.CenterLeftRight)[0]);
        refs.Append(face.Reference);
        using (var t = new Transaction(doc, "cota à mão"))
        {
            t.Start();
            // Dimension line from x 1 to x 0 ft at the given y, across the two references.
            var d = doc.Create.NewDimension(Planta(doc), Line.CreateBound(new XYZ(1, y, 0), new XYZ(0, y, 0)), refs);
            t.Commit();
            return d;
        }
    }

    [Fact]
    public void CotaTomadaInterruptorEPontoDeLuzAteAsFacesMaisPerto()
    {
        // The outlet and the switch are near walls 11 and 13. The light is in the middle of the
        // room, which is why it gets two dimensions.
        var doc = Abrir(Ponto(20, Tomada, "TOMADA", "TUG", 2.0, 0.10, 0.30),
                        Ponto(21, "OST_LightingDevices", "INTERRUPTOR", "SIMPLES", 4.5, 3.90, 1.10, Math.PI),
                        Ponto(22, "OST_LightingFixtures", "LUMINÁRIA", "PONTO DE LUZ", 2.0, 1.5, 2.8));

        string resumo = Executar(doc);

        Assert.StartsWith("'PLANTA ELE COTA': 4 cota(s) criada(s) · 0 já tinham cota (puladas) · 0 do plugin apagada(s) para refazer · 0 falha(s) · tipo 'COTA PADRÃO'", resumo);
        var cotas = Cotas(doc, Planta(doc));
        // Outlet: 2.0 − 0.075 = 1.925 to wall 10, which beats 4.925 − 2.0 = 2.925 to wall 12.
        // Switch: 4.925 − 4.5 = 0.425 to wall 12. Light: 1.925 in X, and 1.5 − 0.075 = 1.425 in Y
        // to wall 11.
        Assert.Equal(new[] { 0.425, 1.425, 1.925, 1.925 }, cotas.Select(Metros).OrderBy(x => x));
        // Each dimension uses element 3, the model's only DimensionType, which the summary names.
        Assert.All(cotas, c => Assert.Equal(3, c.GetTypeId().Value));
        var daTomada = cotas.Single(c => c.References.Cast<Reference>().Any(r => r.ElementId.Value == 20));
        // References come in order: the point first, then the wall.
        Assert.Equal(new long[] { 20, 10 }, daTomada.References.Cast<Reference>().Select(r => r.ElementId.Value));
        Assert.Equal(1.925, Metros(daTomada));
        var doInterruptor = cotas.Single(c => c.References.Cast<Reference>().Any(r => r.ElementId.Value == 21));
        Assert.Equal(12, doInterruptor.References.get_Item(1).ElementId.Value);
        Assert.Equal(0.425, Metros(doInterruptor));
        // The light gets one dimension along each axis.
        Assert.Equal(2, cotas.Count(c => c.References.Cast<Reference>().Any(r => r.ElementId.Value == 22)));

        // The view's registry counts the add-in's dimensions; the plan list shows them.
        var planta = CotaEleCommand.Plantas(doc, Planta(doc)).Single();
        // The view that already carries the add-in's dimensions comes back checked, and its detail
        // quotes the registry count.
        Assert.True(planta.Marcada);
        Assert.Equal("Térreo · 1:50 · já tem 4 cota(s) do plugin", planta.Detalhe);
    }

    [Fact]
    public void PulaPontoCotadoAMaoERefazSoAsCotasDoPlugin()
    {
        var doc = Abrir(Ponto(20, Tomada, "TOMADA", "TUG", 2.0, 0.10, 0.30),
                        Ponto(21, "OST_LightingDevices", "INTERRUPTOR", "SIMPLES", 4.5, 3.90, 1.10, Math.PI));
        // Hand dimension on the outlet, so with pular the outlet is skipped and only the switch is
        // dimensioned.
        var aMao = CotaAMao(doc, 20, 2);

        Assert.StartsWith("'PLANTA ELE COTA': 1 cota(s) criada(s) · 1 já tinham cota (puladas) · 0 do plugin apagada(s)", Executar(doc));
        var primeira = Cotas(doc, Planta(doc)).Single(c => c.Id != aMao.Id);

        // The second run with refazer deletes the first run's dimension and creates a new one,
        // while the hand dimension survives.
        Assert.StartsWith("'PLANTA ELE COTA': 1 cota(s) criada(s) · 1 já tinham cota (puladas) · 1 do plugin apagada(s)", Executar(doc));
        Assert.False(primeira.IsValidObject);
        Assert.True(aMao.IsValidObject);
        Assert.Equal(2, Cotas(doc, Planta(doc)).Count);
        // The registry counts only the add-in's dimension, not the hand one.
        Assert.Equal(1, CotaRegistro.Contar(doc, Planta(doc)));

        // Without skipping, the hand-dimensioned point gets one too; without redo, nothing is deleted.
        Assert.StartsWith("'PLANTA ELE COTA': 2 cota(s) criada(s) · 0 já tinham cota (puladas) · 0 do plugin apagada(s)", Executar(doc, pular: false, refazer: false));
        // Hand dimension, the previous add-in dimension and two new ones make four; the registry
        // now counts three.
        Assert.Equal(4, Cotas(doc, Planta(doc)).Count);
        Assert.Equal(3, CotaRegistro.Contar(doc, Planta(doc)));
    }

    [Fact]
    public void PortaNaParedeGanhaDaQuinaPelaLarguraDaFolha()
    {
        // Door 30 sits in wall 11 at x 3.5, with an 0.8 m leaf from its type.
        var doc = Abrir(Ponto(20, Tomada, "TOMADA", "TUG", 2.0, 0.10, 0.30),
            @"{ ""id"": 31, ""class"": ""Family"", ""name"": ""PORTA"", ""category"": ""OST_Doors"" }",
            $@"{{ ""id"": 32, ""class"": ""FamilySymbol"", ""name"": ""80x210"", ""familyId"": 31, ""parameters"": {{ ""DOOR_WIDTH"": {F(0.8)} }} }}",
            $@"{{ ""id"": 30, ""class"": ""FamilyInstance"", ""category"": ""OST_Doors"", ""typeId"": 32, ""hostId"": 11, ""levelId"": 1,
                 ""point"": {P(3.5, 0, 0)}, ""bbox"": [{P(3.05, -0.1, 0)}, {P(3.95, 0.1, 2.1)}] }}");

        string resumo = Executar(doc);

        var cota = Cotas(doc, Planta(doc)).Single();
        // The leaf spans 3.1 to 3.9, so 3.1 − 2.0 = 1.1. The bounding-box edge at 3.05 would give
        // 1.05, and wall 10 would give 1.925.
        Assert.Equal(1.1, Metros(cota));
        Assert.Equal(new long[] { 20, 30 }, cota.References.Cast<Reference>().Select(r => r.ElementId.Value));
        Assert.Contains("--- 1 cota(s) até porta/janela", resumo);
        // Report values use a comma decimal separator.
        Assert.Contains("H 1,10 → porta", resumo);
    }

    [Fact]
    public void LinkQueNaoEDeEletricaEIgnoradoEODeEletricaECotadoPeloVinculo()
    {
        // The linked model is written to a temp JSON file. Its outlet at x −8 m lands at x 2 m in
        // the host room through the link's +10 m origin.
        string vinculo = Path.Combine(Path.GetTempPath(), "vinculo-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(vinculo, $@"{{ ""title"": ""vinculo"", ""elements"": [
            {{ ""id"": 1, ""class"": ""Level"", ""name"": ""Térreo"", ""elevation"": 0.0 }},
            {Ponto(20, Tomada, "TOMADA", "TUG", -8.0, 0.10, 0.30)} ] }}");
        var doc = Abrir($@"{{ ""id"": 40, ""class"": ""RevitLinkInstance"", ""name"": ""ARQ-R03"", ""path"": ""{vinculo.Replace("\\", "\\\\")}"",
                              ""transform"": {{ ""origin"": {P(10, 0, 0)} }} }}");

        // Under the name 'ARQ-R03' the link is not treated as electrical, so its point gets no
        // dimension.
        Assert.StartsWith("'PLANTA ELE COTA': 0 cota(s) criada(s)", Executar(doc));

        var link = (RevitLinkInstance)doc.GetElement(new ElementId(40));
        using (var t = new Transaction(doc, "renomear")) { t.Start(); link.Name = "PROJ-ELE-R01"; t.Commit(); }
        // After renaming, the linked outlet is dimensioned: 2.0 − 0.075 = 1.925 to wall 10.
        Assert.StartsWith("'PLANTA ELE COTA': 1 cota(s) criada(s)", Executar(doc));
        var cota = Cotas(doc, Planta(doc)).Single();
        Assert.Equal(1.925, Metros(cota));
        var rPonto = cota.References.get_Item(0);
        // The point's reference is a link reference: host element 40 pointing at linked element
        // 20.
        Assert.Equal((40L, 20L), (rPonto.ElementId.Value, rPonto.LinkedElementId.Value));

        // A name with both an electrical and an excluded word is not electrical.
        using (var t = new Transaction(doc, "renomear")) { t.Start(); link.Name = "ELE-REF"; t.Commit(); }
        // With redo on, the previous add-in dimension is deleted and no new one is made, because
        // the link no longer counts as electrical.
        Assert.StartsWith("'PLANTA ELE COTA': 0 cota(s) criada(s) · 0 já tinham cota (puladas) · 1 do plugin apagada(s)", Executar(doc));
    }

    [Fact]
    public void ORelatorioDoMotorVaiParaUmArquivoQueOResumoNomeia()
    {
        string vinculo = Path.Combine(Path.GetTempPath(), "vinculo-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(vinculo, $@"{{ ""title"": ""vinculo"", ""elements"": [ {Ponto(20, Tomada, "TOMADA", "TUG", -8.0, 0.10, 0.30)} ] }}");
        // No transform, so the link's outlet stays outside the room; the point is only reported as
        // ignored.
        var doc = Abrir($@"{{ ""id"": 40, ""class"": ""RevitLinkInstance"", ""name"": ""ARQ-R03"", ""path"": ""{vinculo.Replace("\\", "\\\\")}"" }}");

        string resumo = Executar(doc);
        // LocalApplicationData follows the XDG_DATA_HOME that the static constructor redirected.
        string arquivo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelvoNix", "diag", "cota-ele", "CotaEle_Geracao.txt");
        // The summary ends with the report's path.
        Assert.EndsWith(arquivo, resumo);
        Assert.Contains("link 'ARQ-R03': 1 ponto(s) IGNORADO(S) — não é link de ELE (só referência)", File.ReadAllText(arquivo));
    }

    [Fact]
    public void PecasDeQuadroSaemERevestimentoNaoEParadaDaCota()
    {
        // Wall 14 is cladding 0.04 m wide, centred at x 4.905, with its faces at 4.885 and 4.925.
        // The panel's bounding box spans x 3.8 to 4.2 and z 1.3 to 1.7, and box 22 lies inside it.
        var doc = Abrir($@"{{ ""id"": 5, ""class"": ""WallType"", ""name"": ""REVESTIMENTO CERÂMICO"", ""width"": {F(0.04)} }}",
            $@"{{ ""id"": 14, ""class"": ""Wall"", ""typeId"": 5, ""levelId"": 1, ""height"": {F(2.8)}, ""curve"": [{P(4.905, 0.075, 0)}, {P(4.905, 3.925, 0)}] }}",
            Ponto(20, "OST_ElectricalEquipment", "QUADRO", "QDC", 4.0, 0.10, 1.5).Replace("\"rotation\"", $@"""bbox"": [{P(3.8, 0.075, 1.3)}, {P(4.2, 0.2, 1.7)}], ""rotation"""),
            Ponto(21, Tomada, "DISJUNTOR", "MONOPOLAR", 3.3, 0.10, 0.30),
            Ponto(22, Tomada, "CAIXA", "4X2", 4.05, 0.10, 1.6));

        // Only the panel is dimensioned; breaker 21 and box 22, both in the outlet category, are
        // left out.
        Assert.StartsWith("'PLANTA ELE COTA': 1 cota(s) criada(s)", Executar(doc));
        var cota = Cotas(doc, Planta(doc)).Single();
        Assert.Equal(new long[] { 20, 12 }, cota.References.Cast<Reference>().Select(r => r.ElementId.Value));
        // It stops at wall 12's face: 4.925 − 4.0 = 0.925. The cladding's face at 4.885 would have
        // given 0.885.
        Assert.Equal(0.925, Metros(cota));
    }

    [Fact]
    public void TesteNumaCopiaNaoMexeNaPlantaEComparaComAsCotasAMao()
    {
        var doc = Abrir(Ponto(20, Tomada, "TOMADA", "TUG", 2.0, 0.10, 0.30),
                        Ponto(21, "OST_LightingDevices", "INTERRUPTOR", "SIMPLES", 4.5, 3.90, 1.10, Math.PI));
        // Hand dimensions to wall 10: 1.925 for the outlet, and 4.5 − 0.075 = 4.425 for the
        // switch.
        CotaAMao(doc, 20, 2);
        CotaAMao(doc, 21, 3);

        string resumo = Executar(doc, teste: true);
        // A second test run still leaves a single copy holding two dimensions.
        Executar(doc, teste: true);

        var copia = new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Single(v => v.Name == "PLANTA ELE COTA - COTA AUTO");
        Assert.Equal(new[] { 0.425, 1.925 }, Cotas(doc, copia).Select(Metros).OrderBy(x => x));
        // The original plan keeps only its two hand dimensions, and its registry stays at zero.
        Assert.Equal(2, Cotas(doc, Planta(doc)).Count);
        Assert.Equal(0, CotaRegistro.Contar(doc, Planta(doc)));
        Assert.StartsWith("vista de teste: 'PLANTA ELE COTA - COTA AUTO' · tipo de cota 'COTA PADRÃO' · criadas 2 · falharam 0", resumo);
        Assert.Contains("desenhadas até: face=2", resumo);
        // Comparar: the outlet's hand dimension agrees; the switch's goes to the far wall.
        Assert.Contains("IGUAIS (mesmo ponto, mesmo eixo, diferença ≤ 1 cm): 1 de 2", resumo);
        Assert.Contains("--- DIFERENTES (1)", resumo);
        // The model's 4,425 shows as 4,42 against the add-in's 0,425 shown as 0,43, with comma
        // decimals.
        Assert.Contains("INTERRUPTOR [0:21] H: modelo 4,42 → parede ALVENARIA 15  ×  plugin 0,43 → canto (parede ALVENARIA 15)", resumo);
    }
}
