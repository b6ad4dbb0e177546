/*
 * Checks PecaCalculator, JsonExporter and ExcelExporter against small JSON models opened through
 * Modelo.Abrir, mostly the model M1 built from the Inst and Cond helpers. Each test opens its own
 * document, and tests that need the RALNETIX parameters run Injetar first, because
 * PreencherManualmente is expected to refuse elements that lack them. Coordinates are in feet, at
 * 3.28084 ft to the metre, so the lengths and rooms the assertions expect follow from the points
 * given. The exports land under a HOME folder that is redirected once for the whole test process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using DalreTor.Services;
using Xunit;

public class KitEletricoTests
{
    /// <summary>
    /// Names of the shared parameters the calculator is expected to create and fill; Val and the
    /// assertions read them by these exact strings, accents and spaces included.
    /// </summary>
    const string Peca = "RALNETIX_Peça", Sub = "RALNETIX_Sub Peça", Fiacao = "RALNETIX_Fiação", Amb = "RALNETIX_Ambiente";

    // Documents/WelvoNix and the Desktop go to a folder of the tests' own.
    static KitEletricoTests()
    {
        // Runs once, before the first test of this class. HOME is a process-wide variable, so the
        // Documents and Desktop paths that the shared parameter file and the workbook checked
        // below resolve to point here for the rest of the run. Both subfolders are created up
        // front so the exports have a place to write.
        string casa = Path.Combine(Path.GetTempPath(), "kitele-home");
        Directory.CreateDirectory(Path.Combine(casa, "Desktop"));
        Directory.CreateDirectory(Path.Combine(casa, "Documents"));
        Environment.SetEnvironmentVariable("HOME", casa);
    }

    /// <summary>
    /// A FamilyInstance on level 1 with the two parameters the calculator reads. The connectors
    /// text is spliced in raw, each { "to": [...] } naming the ids that connector touches, and enc
    /// defaults to LAJE.
    /// </summary>
    static string Inst(int id, string cat, string fam, string tipo, string pt, string local, string conectores, string enc = "LAJE") =>
        $@"{{ ""id"": {id}, ""class"": ""FamilyInstance"", ""category"": ""{cat}"", ""family"": ""{fam}"", ""type"": ""{tipo}"", ""levelId"": 1,
             ""point"": [{pt}], ""connectors"": [{conectores}], ""parameters"": {{ ""Encaminhamento"": ""{enc}"", ""Local"": ""{local}"" }} }}";

    /// <summary>
    /// A conduit of type 5 from point a to point b: the first connector joins ligaA and the second
    /// ligaB, and an empty id leaves that end with no link. Cable counts go in as parameters named
    /// gauge_role. The fixed diameter of 0.082 ft shows as 25 mm (0.082 × 304.8 ≈ 25.0), which
    /// gives the "DN = Ø25 mm" the fiação texts expect.
    /// </summary>
    static string Cond(int id, string a, string b, string cabos, string ligaA, string ligaB) =>
        $@"{{ ""id"": {id}, ""class"": ""Conduit"", ""typeId"": 5, ""levelId"": 1, ""curve"": [[{a}], [{b}]],
             ""connectors"": [ {{ ""to"": [{ligaA}] }}, {{ ""to"": [{ligaB}] }} ],
             ""parameters"": {{ ""Encaminhamento"": ""LAJE"", ""Local"": ""SALA"", {cabos},
               ""RBS_CONDUIT_DIAMETER_PARAM"": {{ ""value"": 0.082, ""storage"": ""Double"", ""display"": ""25 mm"" }} }} }}";

    /// <summary>Model M1 (gaps/001.md F): QDC → C1 → B1 (octogonal) → C2 → S1; QDC → C3 → CH (chuveiro); rooms SALA and BANHO.</summary>
    static string M1(string familiaQdc = "QUADRO DE DISTRIBUIÇÃO", string localCh = "BANHO", string encS1 = "LAJE") => $@"{{ ""elements"": [
        {{ ""id"": 1, ""class"": ""Level"", ""name"": ""Térreo"", ""elevation"": 0 }},
        {{ ""id"": 5, ""class"": ""ElementType"", ""name"": ""MANGUEIRA CORRUGADA"" }},
        {Inst(10, "OST_ElectricalEquipment", familiaQdc, "QDC 12", "3.28084, 3.28084, 4.92126", "SALA",
              @"{ ""to"": [20] }, { ""to"": [22] }")},
        {Cond(20, "3.28084, 3.28084, 4.92126", "13.12336, 3.28084, 4.92126", @"""2,5mm²_Fase A"": 1, ""2,5mm²_Neutro"": 1, ""2,5mm²_Terra"": 1", "10", "11")},
        {Inst(11, "OST_LightingFixtures", "ZENMEVEX_ELE_LUMINÁRIA-CAIXA-OCTOGONAL", "Caixa octogonal 4x4", "13.12336, 3.28084, 4.92126", "SALA",
              @"{ ""to"": [20] }, { ""to"": [21] }")},
        {Cond(21, "13.12336, 3.28084, 4.92126", "13.12336, 9.84252, 4.92126", @"""1,5mm²_Fase A"": 1, ""1,5mm²_Retorno"": 1", "11", "12")},
        {Inst(12, "OST_LightingDevices", "MODULO-INTERRUPTOR", "Interruptor simples", "13.12336, 9.84252, 4.92126", "SALA",
              @"{ ""to"": [21] }", encS1)},
        {Cond(22, "1.64042, 3.28084, 4.92126", "21.32546, 3.28084, 4.92126", @"""4,0mm²_Fase A"": 1, ""4,0mm²_Fase B"": 1, ""4,0mm²_Terra"": 1", "10", "13")},
        {Inst(13, "OST_ElectricalFixtures", "CHUVEIRO", "Chuveiro 7500W", "21.32546, 3.28084, 4.92126", localCh,
              @"{ ""to"": [22] }")},
        {{ ""id"": 30, ""class"": ""Room"", ""name"": ""SALA"", ""levelId"": 1, ""point"": [8, 6, 0],
           ""boundary"": [[0, 0], [16.4042, 0], [16.4042, 13.12336], [0, 13.12336]] }},
        {{ ""id"": 31, ""class"": ""Room"", ""name"": ""BANHO"", ""levelId"": 1, ""point"": [19, 5, 0],
           ""boundary"": [[16.4042, 0], [22.96588, 0], [22.96588, 9.84252], [16.4042, 9.84252]] }} ] }}";

    /// <summary>
    /// Modelo.Abrir gives the UI application with the model open; the tests use only its active
    /// document.
    /// </summary>
    static Document Abrir(string json) => Modelo.Abrir(json).ActiveUIDocument.Document;
    /// <summary>
    /// Gives null when the element lacks the parameter.
    /// </summary>
    static string Val(Document d, long id, string p) => d.GetElement(new ElementId(id)).LookupParameter(p)?.AsString();
    static List<ElementId> Ids(params long[] ids) => ids.Select(i => new ElementId(i)).ToList();

    /// <summary>What BtnInjetarParametros_Click does: GarantirParametrosKit in its own transaction.</summary>
    static string Injetar(Document d, PecaCalculator calc)
    {
        // GarantirParametrosKit changes the document, so it runs inside a started transaction, and
        // its report is returned only after Commit.
        using (var t = new Transaction(d, "Injetar Parâmetros RALNETIX"))
        {
            t.Start();
            string rel = calc.GarantirParametrosKit();
            t.Commit();
            return rel;
        }
    }

    [Fact]
    public void PremissasApontamEncaminhamentoFaltandoEBanheiro()
    {
        // M1 as built meets every premise, so the message list must come back empty and the result
        // true.
        Assert.True(new PecaCalculator(Abrir(M1())).ValidarPremissas(out var ok));
        Assert.Empty(ok);

        // Two faults at once: the shower's Local is written as "banheiro", and the switch 12 has
        // an empty Encaminhamento. The expected list holds exactly these two messages, in this
        // order.
        Assert.False(new PecaCalculator(Abrir(M1(localCh: "banheiro", encS1: ""))).ValidarPremissas(out var msgs));
        Assert.Equal(new[]
        {
            "Existem 1 conduíte(s) sem 'Encaminhamento' preenchido.",
            "Atenção: 1 elemento(s) marcados como 'banheiro'. Pelo manual, use 'banho'.",
        }, msgs);

        // A model with no elements fails on its first premise and is expected to report that one
        // message alone.
        Assert.False(new PecaCalculator(Abrir(@"{ ""elements"": [] }")).ValidarPremissas(out var vazio));
        Assert.StartsWith("Nenhum conduíte (eletroduto) encontrado", vazio.Single());
    }

    [Fact]
    public void InjetarParametrosCriaEVinculaUmaVez()
    {
        var d = Abrir(M1());
        var calc = new PecaCalculator(d);
        string rel = Injetar(d, calc);

        // The first run creates each parameter and binds it to categories. Peça is expected on 9
        // categories, the same count that CategoriasVinculadasPeca returns.
        Assert.Contains("• RALNETIX_Peça: CRIADO e vinculado.", rel);
        Assert.Contains("• RALNETIX_Fiação: CRIADO e vinculado.", rel);
        Assert.Contains("RALNETIX_Peça vinculado a 9 categoria(s):", rel);
        Assert.Equal(9, calc.CategoriasVinculadasPeca().Count);
        // Every M1 element except the level, the type and the rooms gets Peça and Ambiente. Fiação
        // appears only on the conduits, whose ids here are 20 and above.
        foreach (long id in new long[] { 10, 11, 12, 13, 20, 21, 22 })
        {
            Assert.NotNull(d.GetElement(new ElementId(id)).LookupParameter(Peca));
            Assert.NotNull(d.GetElement(new ElementId(id)).LookupParameter(Amb));
            Assert.Equal(id >= 20, d.GetElement(new ElementId(id)).LookupParameter(Fiacao) != null);
        }
        // The definitions file lands in Documents/WelvoNix under the redirected HOME, with one
        // PARAM line per parameter: Peça, Sub Peça, Fiação and Ambiente.
        string arquivo = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "WelvoNix", "CalvoFen_SharedParams.txt");
        Assert.Equal(4, File.ReadAllLines(arquivo).Count(l => l.StartsWith("PARAM\t")));
        // After injection, the application's shared parameter file setting is expected to read
        // empty.
        Assert.Equal("", d.Application.SharedParametersFilename);

        // A second injection must find the existing parameters and only rebind them. That leaves
        // four SharedParameterElement, four PARAM lines and a single Peça on conduit 20.
        string rel2 = Injetar(d, calc);
        Assert.Contains("• RALNETIX_Sub Peça: já existia (revinculado).", rel2);
        Assert.Equal(4, new FilteredElementCollector(d).OfClass(typeof(SharedParameterElement)).GetElementCount());
        Assert.Equal(4, File.ReadAllLines(arquivo).Count(l => l.StartsWith("PARAM\t")));
        Assert.Single(d.GetElement(new ElementId(20)).GetParameters(Peca));
        // The filter's parameter id is the shared parameter's, found by its GUID.
        Assert.Equal(d.GetElement(new ElementId(20)).LookupParameter(Sub).Id, calc.ParamIdPecaOuSub(true));
    }

    [Fact]
    public void CalcularNumeraPecasSubpecasFiacaoEAmbiente()
    {
        var d = Abrir(M1());
        var calc = new PecaCalculator(d);
        var r = calc.CalcularPecas(false);

        // Worked tuple: one QDC (10); two peças, one per branch leaving it (C1–B1–C2–S1 and
        // C3–chuveiro), each a single subpeça; six elements written, all but the QDC; no element
        // without a connection; three fiação texts, one per conduit; seven Ambiente values, the
        // QDC included.
        Assert.Equal((1, 2, 2, 6, 0, 3, 7), (r.NumQDCs, r.NumPecas, r.NumSubpecas, r.ElementosGravados, r.SemConexao, r.NumFiacao, r.NumAmbiente));
        Assert.Empty(r.Avisos);
        foreach (long id in new long[] { 20, 11, 21, 12 })
            Assert.Equal(("PEÇA-01.0", "SUB PEÇA-01.1"), (Val(d, id, Peca), Val(d, id, Sub)));
        foreach (long id in new long[] { 22, 13 })
            Assert.Equal(("PEÇA-02.0", "SUB PEÇA-02.1"), (Val(d, id, Peca), Val(d, id, Sub)));
        // The QDC starts both branches but belongs to neither, so it stays without a Peça.
        Assert.Null(Val(d, 10, Peca));
        // The length comes from the curve: C1 runs from x = 3.28084 to 13.12336 ft, which is
        // 9.84252 ft or 3,00 m. The cable line gives the gauge and then the count per role, here
        // one each of Fase A, Neutro and Terra.
        Assert.Equal("DN = Ø25 mm   C = 3,00 m\n2,5mm²: 1F+1N+1T", Val(d, 20, Fiacao));
        // C2 spans 6.56168 ft in y, which is 2,00 m, and carries one phase and one return (R).
        Assert.Equal("DN = Ø25 mm   C = 2,00 m\n1,5mm²: 1F+1R", Val(d, 21, Fiacao));
        // C3 starts at x = 1.64042 ft, not at the panel's point, and ends at 21.32546, so it is
        // 19.68504 ft or 6,00 m long. With two phases, each phase is lettered: 1FA+1FB.
        Assert.Equal("DN = Ø25 mm   C = 6,00 m\n4,0mm²: 1FA+1FB+1T", Val(d, 22, Fiacao));
        // The shower at x = 21.32546 ft lies inside BANHO's boundary, which runs from 16.4042 to
        // 22.96588. Every other element gets SALA, conduit 22 included, even though it ends in
        // BANHO.
        Assert.Equal(new[] { "SALA", "SALA", "SALA", "BANHO", "SALA", "SALA", "SALA" },
            new long[] { 10, 11, 12, 13, 20, 21, 22 }.Select(id => Val(d, id, Amb)));
        Assert.Contains("Peças: 2   Subpeças: 2", r.Relatorio());
        // Both lists are sorted by id first, so the test does not depend on the order the ids come
        // back in.
        Assert.Equal(Ids(20, 21, 11, 12).OrderBy(i => i.Value), calc.ElementIdsDaPecaCompleto("PEÇA-01.0").OrderBy(i => i.Value));
        Assert.Equal("SALA", calc.AmbienteDe("PEÇA-01.0", false));
        // Keyed by subpeça id; the second branch, which ends at the shower, maps to BANHO.
        Assert.Equal("BANHO", calc.MapaAmbientePorSubpeca()["SUB PEÇA-02.1"]);

        string diag = calc.DiagnosticoModelo();
        Assert.Contains("Equipamento elétrico · QUADRO DE DISTRIBUIÇÃO  →  QDC", diag);
        Assert.Contains("TelephoneDevices", string.Join(",", calc.CategoriasVinculadasPeca()));
        // Carriage returns are stripped so the check holds whatever line ending the report uses;
        // M1 has no title blocks.
        Assert.Contains("--- carimbos (folhas de título) ---\n   (nenhum)", diag.Replace("\r", ""));
    }

    [Fact]
    public void SegundoCalculoPreservaESobrescreverRenumeraDoUm()
    {
        var d = Abrir(M1());
        var calc = new PecaCalculator(d);
        // Injetar comes first, because PreencherManualmente refuses elements that lack the
        // parameters.
        Injetar(d, calc);
        // C1 and C2 are numbered 09 by hand before any calculation.
        Assert.True(calc.PreencherManualmente(Ids(20, 21), "PEÇA-09.0", "SUB PEÇA-09.1", out string erro));
        Assert.Equal("", erro);

        var r = calc.CalcularPecas(false);
        // The rest of that branch takes the hand-set 09 values. The next branch is numbered 10,
        // after the highest number already in use, rather than 01.
        Assert.Equal(("PEÇA-09.0", "SUB PEÇA-09.1"), (Val(d, 12, Peca), Val(d, 12, Sub)));
        Assert.Equal(("PEÇA-10.0", "SUB PEÇA-10.1"), (Val(d, 13, Peca), Val(d, 13, Sub)));
        // Of the six branch elements, four are written (11, 12, 22, 13), and the two filled by
        // hand count as already filled.
        Assert.Equal((4, 2), (r.ElementosGravados, r.JaPreenchidos));

        // Without overwrite, a second run finds all six filled, writes nothing and keeps the
        // manual 09.
        var r2 = calc.CalcularPecas(false);
        Assert.Equal((0, 6), (r2.ElementosGravados, r2.JaPreenchidos));
        Assert.Equal("PEÇA-09.0", Val(d, 20, Peca));

        // With overwrite, every value is rewritten and numbering restarts from 01, matching a
        // fresh model.
        var r3 = calc.CalcularPecas(true);
        Assert.Equal(6, r3.ElementosGravados);
        Assert.Equal(("PEÇA-01.0", "SUB PEÇA-01.1"), (Val(d, 20, Peca), Val(d, 20, Sub)));
        Assert.Equal(("PEÇA-02.0", "SUB PEÇA-02.1"), (Val(d, 13, Peca), Val(d, 13, Sub)));
    }

    [Fact]
    public void JuntaDivideSubpecasEPontaSoltaLigaACaixaProxima()
    {
        // QDC → C1 → junta (barrinha) → C4, whose free end stops 10 mm short of the box B1.
        var d = Abrir($@"{{ ""elements"": [
            {{ ""id"": 5, ""class"": ""ElementType"", ""name"": ""MANGUEIRA CORRUGADA"" }},
            {Inst(10, "OST_ElectricalEquipment", "QUADRO DE DISTRIBUIÇÃO", "QDC 12", "0, 0, 5", "SALA", @"{ ""to"": [20] }")},
            {Cond(20, "0, 0, 5", "6, 0, 5", @"""2,5mm²_Fase A"": 1", "10", "40")},
            {Inst(40, "OST_ConduitFitting", "ZENMEVEX_ELE_JUNTA", "BARRINHA 25", "6, 0, 5", "SALA",
                  @"{ ""to"": [20] }, { ""to"": [41] }")},
            {Cond(41, "6, 0, 5", "12.967, 0, 5", @"""2,5mm²_Fase A"": 1", "40", "")},
            {{ ""id"": 11, ""class"": ""FamilyInstance"", ""category"": ""OST_LightingFixtures"", ""family"": ""CAIXA-OCTOGONAL"",
               ""point"": [13.2, 0, 5], ""bbox"": [[13, -0.2, 4.8], [13.4, 0.2, 5.2]] }} ] }}");
        // The gap is 13 − 12.967 = 0.033 ft, about 10 mm, between C4's free end and the box's
        // bounding box. The fitting 40 is a junta; the expected values show subpeça .1 ending at
        // it and .2 starting after it.
        var r = new PecaCalculator(d).CalcularPecas(false);

        // One connection is made by proximity to the box, giving one peça that the junta splits
        // into two subpeças.
        Assert.Equal((1, 1, 2), (r.LigacoesPorCaixa, r.NumPecas, r.NumSubpecas));
        Assert.Equal(new[] { "SUB PEÇA-01.1", "SUB PEÇA-01.1", "SUB PEÇA-01.2", "SUB PEÇA-01.2" },
            new long[] { 20, 40, 41, 11 }.Select(id => Val(d, id, Sub)));
        // The box reached by proximity still takes the branch's peça.
        Assert.Equal("PEÇA-01.0", Val(d, 11, Peca));
    }

    [Fact]
    public void SemQuadroNumeraPorRedeEAvisa()
    {
        // Renaming the panel's family away from QUADRO DE DISTRIBUIÇÃO leaves no QDC, so numbering
        // follows the connected network and a warning is raised. Unlike in M1, the former panel 10
        // now gets PEÇA-01.0 itself.
        var d = Abrir(M1(familiaQdc: "CAIXA GERAL"));
        var r = new PecaCalculator(d).CalcularPecas(false);
        Assert.Equal(0, r.NumQDCs);
        Assert.Contains(r.Avisos, a => a.StartsWith("Nenhum ramal ligado a um QDC"));
        Assert.Equal("PEÇA-01.0", Val(d, 10, Peca));
    }

    [Fact]
    public void PreenchimentoManualRecusaSelecaoVaziaOuSemParametros()
    {
        var d = Abrir(M1());
        var calc = new PecaCalculator(d);
        // An empty selection is refused before anything else is checked.
        Assert.False(calc.PreencherManualmente(new List<ElementId>(), "PEÇA-09.0", "", out string e1));
        Assert.Equal("Nenhum elemento selecionado.", e1);
        // Before Injetar no element has the parameters, so the panel alone is refused.
        Assert.False(calc.PreencherManualmente(Ids(10), "PEÇA-09.0", "", out string e2));
        Assert.StartsWith("Nenhum dos elementos selecionados possui os parâmetros", e2);

        Injetar(d, calc);
        // After injection, an id with no element (999) does not stop the fill: the call succeeds
        // for 10 and leaves the error empty.
        Assert.True(calc.PreencherManualmente(Ids(10, 999), "PEÇA-09.0", "SUB PEÇA-09.1", out string e3));
        Assert.Equal("PEÇA-09.0", Val(d, 10, Peca));
        Assert.Equal("", e3);
    }

    [Fact]
    public void ArvoreQuantitativosEExportacoes()
    {
        var d = Abrir(M1());
        var calc = new PecaCalculator(d);
        calc.CalcularPecas(false);

        // The expected order puts "Não Definido" first; it holds the QDC, which no branch numbers.
        var pecas = calc.ObterEstruturaPecas();
        Assert.Equal(new[] { "Não Definido", "PEÇA-01.0", "PEÇA-02.0" }, pecas.Select(p => p.Id));
        Assert.Equal("SUB PEÇA-01.1", pecas[1].SubPecas.Single().Id);
        // The single subpeça of PEÇA-01.0 holds its four elements, C1, B1, C2 and S1, as
        // materials. Its two conduits show as MANGUEIRA CORRUGADA, 2 m and 3 m long.
        Assert.Equal(4, pecas[1].SubPecas.Single().Materiais.Count);
        Assert.Equal(new[] { 2.0, 3.0 }, pecas[1].Materiais.Where(m => m.Descricao == "MANGUEIRA CORRUGADA").Select(m => Math.Round(m.Comprimento, 3)).OrderBy(x => x));

        var q = calc.CalcularQuantitativos("PEÇA-01.0");
        // Worked quantities for PEÇA-01.0: conduit 3 + 2 = 5 m. The 1,5 mm² phase and return run
        // only in C2, so 2 m each. The 2,5 mm² phase, neutral and earth run only in C1, so 3 m
        // each. The box and the switch count one unit each, and Ordem groups the lines, with the
        // conduit at 1 and the cables at 6.
        Assert.Equal(new[]
        {
            "1|MANGUEIRA ELÉTRICA CORRUGADA - COMUM Ø 25 mm|5|m", "4|Caixa octogonal 4x4|1|un.", "5|Interruptor simples|1|un.",
            "6|FASE - 1,5 mm²|2|m", "6|RETORNO - 1,5 mm²|2|m", "6|FASE - 2,5 mm²|3|m", "6|NEUTRO - 2,5 mm²|3|m", "6|TERRA - 2,5 mm²|3|m",
        }, q.Select(l => $"{l.Ordem}|{l.Descricao}|{l.Quant}|{l.Unidade}"));
        Assert.Equal(new[] { 15.0, 19, 25, 28, 30 }, q.Where(l => l.Ordem == 6).Select(l => l.Sub));

        // What BtnExportarJson_Click gathers, for "Apto 101" × 3.
        var dados = new JsonExporter.DadosExport { ApartamentoNome = "Apto 101", Multiplicador = 3, QuantitativoGeral = calc.CalcularQuantitativosGeral() };
        foreach (var p in pecas.Where(p => p.Id != "Não Definido"))
        {
            var pe = new JsonExporter.PecaExport { Id = p.Id, Ambiente = calc.AmbienteDe(p.Id, false), Quantitativo = calc.CalcularQuantitativos(p.Id, false) };
            foreach (var s in p.SubPecas)
                pe.Subpecas.Add(new JsonExporter.SubPecaExport { Id = s.Id, Quantitativo = calc.CalcularQuantitativos(s.Id, true) });
            dados.Pecas.Add(pe);
        }
        string caminho = JsonExporter.ExportarQuantitativos(dados, "Projeto");
        byte[] bytes = File.ReadAllBytes(caminho);
        // The file must not start with a UTF-8 byte order mark, whose first byte is 0xEF.
        Assert.NotEqual(0xEF, bytes[0]);
        var json = JsonNode.Parse(bytes);
        // The 12 general lines are: conduit, QDC, box, switch, shower, 1,5 mm² phase and return,
        // 2,5 mm² phase, neutral and earth, and 4,0 mm² phase and earth.
        Assert.Equal((2, 2, 12), ((int)json["resumo"]["totalPecas"], (int)json["resumo"]["totalSubpecas"], (int)json["resumo"]["totalItensGeral"]));
        var geral = json["quantitativoGeral"].AsArray();
        // The first general line is the conduit: 5 + 6 = 11 m, and 11 × 3 gives 33. The 4,0 mm²
        // phase is C3's phases A and B, 6 m each, so 12 m.
        Assert.Equal((11.0, 33.0), ((double)geral[0]["quant"], (double)geral[0]["quantTotal"]));
        Assert.Contains(geral, l => (string)l["descricao"] == "QDC 12" && (double)l["quantTotal"] == 3);
        Assert.Contains(geral, l => (string)l["descricao"] == "FASE - 4,0 mm²" && (double)l["quant"] == 12);
        // pecas[1] is PEÇA-02.0, whose ambiente comes from AmbienteDe and is expected to be BANHO.
        Assert.Equal("BANHO", (string)json["pecas"][1]["ambiente"]);

        // BtnExportarExcel_Click: one row per material, read back from the workbook.
        string xlsx = ExcelExporter.ExportarKitsParaExcel(pecas, "Projeto X");
        // The workbook is written to the Desktop under the redirected HOME.
        Assert.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), xlsx);
        // An .xlsx file is a zip of XML parts. The first sheet's row elements are read, and each
        // row's cell texts are joined with "|".
        using (var zip = ZipFile.OpenRead(xlsx))
        {
            var linhas = XDocument.Load(zip.GetEntry("xl/worksheets/sheet1.xml").Open()).Descendants().Where(x => x.Name.LocalName == "row")
                .Select(r => string.Join("|", r.Elements().Select(c => c.Value))).ToList();
            // Eight rows: the header plus one per material, which are the QDC, the four of
            // PEÇA-01.0 and the two of PEÇA-02.0.
            Assert.Equal(8, linhas.Count);
            Assert.Equal("Peça|Subpeça|Categoria|Descrição|Quantidade|Comprimento (m)|Fiação", linhas[0]);
            Assert.Contains("PEÇA-02.0|SUB PEÇA-02.1|Conduítes|MANGUEIRA CORRUGADA|1|6|Sem Fiação", linhas);
            // An element outside any peça keeps an empty Subpeça cell and a length of 0.
            Assert.Contains("Não Definido||Equipamento elétrico|QDC 12|1|0|Sem Fiação", linhas);
        }
    }
}
