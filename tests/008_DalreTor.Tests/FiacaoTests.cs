/*
 * Exercises the wiring pipeline end to end on models that Modelo.Abrir builds from JSON.
 * Rede.Montar builds the conduit network, Calculo.Calcular assigns wires to each conduit, and
 * FiacaoCommand.Gerar or Diagnostico turns the result into annotations and report files. Most
 * tests start from M1, where a panel feeds a box that branches to one luminaire and one switch,
 * and change it by string replacement or by putting extra elements in front. Results are checked
 * through the F summary string, the log text, the annotations owned by the active view, and the
 * extensible-storage mark that ties each annotation to its conduit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using DalreTor;
using DalreTor.Services;
using Xunit;

public class FiacaoTests
{
    /// <summary>
    /// A static constructor runs before the first test of the class uses it, so the variable is
    /// already set when the first report is written.
    /// </summary>
    static FiacaoTests()
    {
        // The reports go to LocalApplicationData: here a folder of the test run.
        string pasta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "fiacao-testes")).FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", pasta);
    }

    /// <summary>
    /// Holds the annotation family and its type as JSON elements, ending in a comma so the text can
    /// be passed as M1's extra and sit in front of the other elements. Only 'Quantidade De Fases'
    /// carries a shared-parameter GUID, and the diagnostic test expects the report to print it.
    /// </summary>
    const string Simbolo = @"
      { ""id"": 50, ""class"": ""Family"", ""name"": ""ZENMEVEX_ELE_TAG_FIAÇÃO_2021"", ""category"": ""OST_GenericAnnotation"",
        ""instanceParameters"": { ""Circuito (Fiação)"": """", ""Comando (Fiação)"": """",
          ""Quantidade De Fases (Fiação)"": { ""value"": 0, ""storage"": ""Integer"", ""guid"": ""1b0c6a52-7d1e-4f0a-9a55-0f6c2a1d3e01"" },
          ""Com Neutro (Fiação)"": 0, ""Quantidade De Retornos (Fiação)"": 0, ""Com Terra (Fiação)"": 0,
          ""Bitola Fase/Neutro (Fiação)"": """", ""Bitola Terra (Fiação)"": """",
          ""Bitola Fase/Neutro Visível (Fiação)"": 0, ""Bitola Terra Visível (Fiação)"": 0 } },
      { ""id"": 51, ""class"": ""FamilySymbol"", ""name"": ""Padrão"", ""familyId"": 50 },";

    /// <summary>M1: panel QD1 → C1 → box → C2 → luminaire "a" and box → C3 → switch "a"; one circuit; plan V 1:50.</summary>
    static string M1(string extra = "", string fios = "1-#2.5, 1-#2.5, 1-#2.5", string quadro = @"""to"": [[11, 0]]") => $@"{{ ""activeView"": 100, ""elements"": [ {extra}
      {{ ""id"": 1, ""class"": ""FamilyInstance"", ""category"": ""OST_ElectricalEquipment"", ""family"": ""Quadro"", ""type"": ""QD"", ""name"": ""QD1"",
         ""point"": [0, 0, 0], ""bbox"": [[-0.3, -0.3, 0], [0, 0.3, 2]], ""connectors"": [ {{ ""origin"": [0, 0, 0], {quadro} }} ] }},
      {{ ""id"": 2, ""class"": ""FamilyInstance"", ""category"": ""OST_ElectricalFixtures"", ""family"": ""Caixa"", ""type"": ""4x2"",
         ""point"": [9.84, 0, 0], ""bbox"": [[9.7, -0.15, 0], [9.98, 0.15, 0.3]],
         ""connectors"": [ {{ ""origin"": [9.84, 0, 0], ""to"": [[11, 1]] }}, {{ ""origin"": [9.84, 0, 0], ""to"": [[12, 0]] }}, {{ ""origin"": [9.84, 0, 0], ""to"": [[13, 0]] }} ] }},
      {{ ""id"": 3, ""class"": ""FamilyInstance"", ""category"": ""OST_LightingFixtures"", ""family"": ""Luminária"", ""type"": ""Plafon"",
         ""point"": [9.84, 6.56, 0], ""bbox"": [[9.5, 6.3, 0], [10.2, 6.9, 0.3]], ""parameters"": {{ ""RBS_ELEC_SWITCH_ID_PARAM"": ""a"" }},
         ""connectors"": [ {{ ""origin"": [9.84, 6.56, 0], ""to"": [[12, 1]] }} ] }},
      {{ ""id"": 4, ""class"": ""FamilyInstance"", ""category"": ""OST_LightingDevices"", ""family"": ""Interruptor"", ""type"": ""Simples"",
         ""point"": [14.76, 0, 0], ""bbox"": [[14.7, -0.1, 0], [14.9, 0.1, 0.3]], ""parameters"": {{ ""RBS_ELEC_SWITCH_ID_PARAM"": ""a"" }},
         ""connectors"": [ {{ ""origin"": [14.76, 0, 0], ""to"": [[13, 1]] }} ] }},
      {{ ""id"": 11, ""class"": ""Conduit"", ""curve"": [[0, 0, 0], [9.84, 0, 0]] }},
      {{ ""id"": 12, ""class"": ""Conduit"", ""curve"": [[9.84, 0, 0], [9.84, 6.56, 0]] }},
      {{ ""id"": 13, ""class"": ""Conduit"", ""curve"": [[9.84, 0, 0], [14.76, 0, 0]] }},
      {{ ""id"": 20, ""class"": ""ElectricalSystem"", ""baseEquipment"": 1, ""elements"": [3, 4], ""circuitNumber"": ""1"", ""poles"": 1,
         ""parameters"": {{ ""RBS_ELEC_CIRCUIT_WIRE_SIZE_PARAM"": ""{fios}"" }} }},
      {{ ""id"": 100, ""class"": ""ViewPlan"", ""name"": ""V"", ""scale"": 50 }} ] }}";

    /// <summary>
    /// Keeps only the document of the active UI document, since the calculation and the commands
    /// take a Document.
    /// </summary>
    static Document Abrir(string json) => Modelo.Abrir(json).ActiveUIDocument.Document;

    /// <summary>
    /// Summarises one wire set as phases, neutral and ground as 0/1, returns, switch letters,
    /// phase-neutral/ground sizes and circuit. For example, M1's panel-to-box conduit gives 'F1 N1
    /// T1 R0 [] #2.5/#2.5 c1'.
    /// </summary>
    static string F(Fios f) => $"F{f.Fases} N{(f.Neutro ? 1 : 0)} T{(f.Terra ? 1 : 0)} R{f.Retornos} [{string.Join(",", f.Comandos)}] {f.BitolaFN}/{f.BitolaT} c{f.Circuito}";

    /// <summary>
    /// The network is built first because Calculo.Calcular takes it as input. It is also returned
    /// so tests can count its nodes, and the log is read only after the calculation has filled it.
    /// </summary>
    static (Dictionary<long, List<Fios>> Fios, string Log, Rede Rede) Calcular(Document doc)
    {
        var log = new StringBuilder();
        var rede = Rede.Montar(doc);
        return (Calculo.Calcular(doc, rede, log), log.ToString(), rede);
    }

    /// <summary>Runs job 1 (selection null) or job 2 the way FiacaoCommand.Execute does after the window.</summary>
    static (string Titulo, List<string> Linhas, List<string> Alertas, string Caminho) Gerar(Document doc, params string[] selecao)
    {
        // The out value of the source collection is discarded. With no ids the selection is null,
        // which runs the whole-view job; any ids become a set, so a repeated id counts once.
        var fontes = Fonte.DaVista(doc, doc.ActiveView, out _);
        return FiacaoCommand.Gerar(doc, doc.ActiveView, fontes, selecao.Length > 0 ? new HashSet<string>(selecao) : null);
    }

    /// <summary>
    /// Keeps only elements owned by the active view, that is view-specific annotations such as
    /// symbols and tags, narrowed to type T.
    /// </summary>
    static List<T> NaVista<T>(Document doc) where T : Element =>
        new FilteredElementCollector(doc).OwnedByView(doc.ActiveView.Id).OfType<T>().ToList();

    /// <summary>
    /// Reads the 'Eletroduto' string that generated annotations store under the schema with this
    /// GUID. It holds the conduit id, or 'link id:conduit id' for a linked conduit, as the link
    /// test shows.
    /// </summary>
    static string Marca(Element e) =>
        e.GetEntity(Schema.Lookup(new Guid("8f2c6a1e-4b7d-4e2a-9c51-3a6d0f7b2e91"))).Get<string>("Eletroduto");

    [Fact]
    public void CalculoDaOsFiosDeCadaEletroduto()
    {
        // C1 joins panel and box, C2 joins box and luminaire, and C3 joins box and switch. The
        // expected sets follow switch wiring: phase, neutral and ground reach the box, the
        // luminaire gets neutral, ground and return 'a', and the switch gets only phase and
        // return.
        var (fios, log, rede) = Calcular(Abrir(M1()));

        // The diagnostic report prints the same seven nodes for this model.
        Assert.Equal(7, rede.Nos.Count);
        Assert.Equal("F1 N1 T1 R0 [] #2.5/#2.5 c1", F(fios[11].Single()));
        Assert.Equal("F0 N1 T1 R1 [a] #2.5/#2.5 c1", F(fios[12].Single()));
        Assert.Equal("F1 N0 T0 R1 [a] #2.5/#2.5 c1", F(fios[13].Single()));
        Assert.Contains("✔ circuito QD1-1 (1 polo(s), com neutro, bitola #2.5/#2.5): 1 interruptor(es), 1 luminária(s), 0 outro(s)", log);
    }

    [Fact]
    public void CalculoSemCaminhoQuadroSoltoEUmTerraPorEletroduto()
    {
        // The panel is tied to no conduit and stands 1.5 m from the nearest end: the circuit is reported and skipped.
        var (fios, log, _) = Calcular(Abrir(M1(quadro: @"""to"": []").Replace("[[-0.3, -0.3, 0], [0, 0.3, 2]]", "[[-5.3, -0.3, 0], [-5, 0.3, 2]]")));
        Assert.Contains("✘ circuito QD1-1: o quadro 'QD1' não está ligado a eletroduto", log);
        // A circuit rejected at the panel gives no wires at all, not even on conduits it would
        // otherwise reach.
        Assert.Empty(fios);

        // The luminaire is 2 m away from every conduit end: no path to it, C2 carries nothing.
        var longe = M1().Replace(@"""to"": [[12, 1]]", @"""to"": []").Replace("[9.5, 6.3, 0], [10.2, 6.9, 0.3]", "[9.5, 13.3, 0], [10.2, 13.9, 0.3]");
        (fios, log, _) = Calcular(Abrir(longe));
        Assert.Contains("SEM CAMINHO por eletroduto até: Luminária (3)", log);
        // The switch branch is still wired, but C2 gets no key at all rather than an empty list.
        Assert.False(fios.ContainsKey(12));

        // A second, 2-pole circuit with a larger wire to the same box: C1 keeps only its ground.
        var dois = M1(@"{ ""id"": 21, ""class"": ""ElectricalSystem"", ""baseEquipment"": 1, ""elements"": [2], ""circuitNumber"": ""2"", ""poles"": 2,
            ""parameters"": { ""RBS_ELEC_CIRCUIT_WIRE_SIZE_PARAM"": ""2-#4, 1-#4, 1-#2.5"" } },");
        (fios, log, _) = Calcular(Abrir(dois));
        // C1 now lists one entry per circuit, and only one of them, the entry for circuit 2,
        // carries the ground.
        Assert.Equal(new[] { "F1 N1 T0 R0 [] #2.5/#2.5 c1", "F2 N1 T1 R0 [] #4/#2.5 c2" }, fios[11].Select(F));
        Assert.Contains("✔ circuito QD1-2 (2 polo(s), com neutro, bitola #4/#2.5)", log);
    }

    [Fact]
    public void GeracaoPoeOSimboloEmCadaTrechoERefazSemDuplicar()
    {
        var doc = Abrir(M1(Simbolo));
        // With the symbol family loaded and no conduit-tag family, the description names the
        // symbol and notes that there are no tags.
        Assert.Equal("símbolo 'ZENMEVEX_ELE_TAG_FIAÇÃO_2021' (sem tags de fiação)", AnotadorTags.Descrever(doc, out bool temFamilia));
        Assert.True(temFamilia);

        var r = Gerar(doc);

        Assert.Equal("Fiação gerada na vista 'V'", r.Titulo);
        // A first run finds nothing from an earlier generation to delete and places one symbol per
        // conduit.
        Assert.Equal(new[] { "3 símbolo(s) em 3 trecho(s)", "0 elemento(s) da geração anterior apagado(s)", "3 chamada(s) da família" }, r.Linhas);
        Assert.Empty(r.Alertas);
        var simbolos = NaVista<AnnotationSymbol>(doc);
        Assert.Equal(new[] { "11", "12", "13" }, simbolos.Select(Marca).OrderBy(x => x));
        var c2 = simbolos.Single(s => Marca(s) == "12");
        Assert.Equal("1", c2.LookupParameter("Circuito (Fiação)").AsString());
        Assert.Equal("a", c2.LookupParameter("Comando (Fiação)").AsString());
        // C2's integer parameters mirror its wires 'F0 N1 T1 R1'; the neutral and ground flags are
        // stored as 0/1 integers.
        Assert.Equal(new[] { 0, 1, 1, 1 }, new[] { "Quantidade De Fases (Fiação)", "Com Neutro (Fiação)", "Quantidade De Retornos (Fiação)", "Com Terra (Fiação)" }
            .Select(n => c2.LookupParameter(n).AsInteger()));
        Assert.Equal("#2.5", c2.LookupParameter("Bitola Fase/Neutro (Fiação)").AsString());
        Assert.All(simbolos, s => Assert.Single(s.GetLeaders()));
        // Gerar returns the report path. The line for C3 reads one phase, one return and size
        // #2.5, matching 'F1 N0 T0 R1'.
        string log = File.ReadAllText(r.Caminho);
        Assert.Contains("=== FAMÍLIAS DE FIAÇÃO ===", log);
        Assert.Contains("eletroduto 13: circ 1 a: 1F 1R #2.5", log);

        // A second run on the same view deletes the three symbols of the first run before placing
        // new ones, so the count stays at three.
        r = Gerar(doc);
        Assert.Contains("3 elemento(s) da geração anterior apagado(s)", r.Linhas);
        Assert.Equal(3, NaVista<AnnotationSymbol>(doc).Count);
    }

    [Fact]
    public void GeracaoComTagsDeFiacaoUsaOTipoDaCombinacao()
    {
        // Conduit-tag types are named 'n. combination'. 'Padrão' has no combination and is not
        // counted, which leaves two.
        var doc = Abrir(M1(@"
          { ""id"": 60, ""class"": ""Family"", ""name"": ""Tag Eletroduto"", ""category"": ""OST_ConduitTags"" },
          { ""id"": 61, ""class"": ""FamilySymbol"", ""name"": ""1. F+N+T"", ""familyId"": 60 },
          { ""id"": 62, ""class"": ""FamilySymbol"", ""name"": ""2. N+R"", ""familyId"": 60 },
          { ""id"": 63, ""class"": ""FamilySymbol"", ""name"": ""Padrão"", ""familyId"": 60 },"));
        Assert.Equal("tags 'Tag Eletroduto' (2 combinação(ões))", AnotadorTags.Descrever(doc, out bool temFamilia));
        Assert.True(temFamilia);

        var r = Gerar(doc);

        // C3 needs F+R and no type exists for it, so only C1 and C2 get tags, while all three
        // conduits are still counted as stretches.
        Assert.Equal(new[] { "2 tag(s) em 3 trecho(s)", "0 elemento(s) da geração anterior apagado(s)" }, r.Linhas);
        var tags = NaVista<IndependentTag>(doc).ToDictionary(Marca, t => t.GetTypeId().Value);
        // C1 needs F+N+T and gets type 61. C2 needs N+R+T, has no exact type and gets N+R (62)
        // instead, which is why the ground is reported as outside the tag.
        Assert.Equal(new Dictionary<string, long> { ["11"] = 61, ["12"] = 62 }, tags);
        Assert.Equal(new[] { "2 aviso(s) no relatório (trecho sem tipo de tag, terra fora da tag, eletroduto sem fiação…)" }, r.Alertas);
        string log = File.ReadAllText(r.Caminho);
        Assert.Contains("· eletroduto 12, circuito 1: terra fora da tag (não há tipo N+R+T)", log);
        Assert.Contains("· eletroduto 13, circuito 1: trecho sem tipo de tag para F+R", log);
    }

    [Fact]
    public void SelecaoAnotaSoOEletrodutoEscolhidoEAvisaOSemFiacao()
    {
        // Conduit 14 lies far from every other element and no circuit runs through it. The first
        // Gerar annotates the whole view, so the selective run has an earlier symbol to replace.
        var doc = Abrir(M1(Simbolo + @"{ ""id"": 14, ""class"": ""Conduit"", ""curve"": [[30, 0, 0], [40, 0, 0]] },"));
        Gerar(doc);

        // Selecting 13 replaces only its earlier symbol. The symbols on 11 and 12 from the first
        // run stay, and 14 only produces a warning.
        var r = Gerar(doc, "13", "14");

        Assert.Equal("1 símbolo(s) em 1 eletroduto(s) selecionado(s)", r.Linhas[0]);
        Assert.Equal("1 elemento(s) da geração anterior apagado(s)", r.Linhas[1]);
        Assert.Equal(new[] { "11", "12", "13" }, NaVista<AnnotationSymbol>(doc).Select(Marca).OrderBy(x => x));
        Assert.Contains("1 aviso(s) no relatório", r.Alertas.Single());
        Assert.Contains("· eletroduto 14 (arquivo): selecionado, mas nenhum circuito passa por ele (sem fiação)", File.ReadAllText(r.Caminho));
    }

    [Fact]
    public void SelecaoNoVinculoAnotaNaPosicaoDoHost()
    {
        string vinculo = Path.Combine(Path.GetTempPath(), "fiacao-vinculo.json");
        // The linked model is M1 saved to a file, with a title in place of the active view. The
        // host holds only the symbol family, a link instance placed 100 ft along X, and its own
        // plan.
        File.WriteAllText(vinculo, M1().Replace(@"{ ""activeView"": 100,", @"{ ""title"": ""Elétrica"","));
        // Backslashes in the path are doubled so that it stays a valid JSON string on Windows.
        var doc = Abrir(@"{ ""activeView"": 100, ""elements"": [ " + Simbolo + @"
          { ""id"": 900, ""class"": ""RevitLinkInstance"", ""name"": ""Elétrica.rvt"", ""path"": """ + vinculo.Replace("\\", "\\\\") + @""", ""origin"": [100, 0, 0] },
          { ""id"": 100, ""class"": ""ViewPlan"", ""name"": ""Térreo"", ""scale"": 50 } ] }");

        // A linked conduit is selected as 'link instance id:conduit id'.
        var r = Gerar(doc, "900:13");

        Assert.Equal("1 símbolo(s) em 1 eletroduto(s) selecionado(s)", r.Linhas[0]);
        var s = NaVista<AnnotationSymbol>(doc).Single();
        Assert.Equal("900:13", Marca(s));
        // C3 runs from x 9.84 to 14.76 in the link; shifted by the instance origin of 100, that
        // becomes 109.84 to 114.76 in host coordinates.
        Assert.InRange(((LocationPoint)s.Location).Point.X, 109.84, 114.76);
        Assert.Contains("=== VÍNCULO 'Elétrica' ===", File.ReadAllText(r.Caminho));
    }

    [Fact]
    public void SemFamiliaNadaEAnotadoENaoContaComoSemCaminho()
    {
        // M1 without Simbolo has no annotation family, so generation stops with a single message,
        // no alerts and no view-owned element.
        var doc = Abrir(M1());
        AnotadorTags.Descrever(doc, out bool temFamilia);
        Assert.False(temFamilia);

        var r = Gerar(doc);

        Assert.Equal("Nenhuma anotação gerada", r.Titulo);
        Assert.Equal("✘ A família de anotação 'ZENMEVEX_ELE_TAG_FIAÇÃO_2021' não está carregada neste arquivo.", r.Linhas.Single());
        Assert.Empty(r.Alertas);
        Assert.Empty(NaVista<Element>(doc));
    }

    [Fact]
    public void DiagnosticoGravaCircuitosRedeEFamiliasSemAlterarOModelo()
    {
        var doc = Abrir(M1(Simbolo));

        // Diagnostico only reads, so the document must remain unmodified.
        var r = FiacaoCommand.Diagnostico(doc, doc.ActiveView);

        Assert.False(doc.IsModified);
        Assert.Equal("Diagnóstico gravado", r.Titulo);
        // The two elements counted are the luminaire and the switch of circuit 20, and no conduit
        // end is left loose or joined by proximity.
        Assert.Equal(new[] { "vista 'V' (1:50): aceita a anotação", "1 circuito(s) de força de 1, 2 elemento(s) neles",
            "rede: 7 nó(s), 3 eletroduto(s), 0 ponta(s) solta(s), 0 ligação(ões) por proximidade",
            "famílias de fiação: 'ZENMEVEX_ELE_TAG_FIAÇÃO_2021'" }, r.Linhas);
        string txt = File.ReadAllText(r.Caminho);
        Assert.EndsWith("Fiacao_Diagnostico.txt", r.Caminho);
        Assert.Contains("circuito QD1-1 (id 20) · PowerCircuit · 1 polo(s) · fiação '1-#2.5, 1-#2.5, 1-#2.5' (seção da fase 2.5) · 2 elemento(s)", txt);
        Assert.Contains("QUADRO [Equipamento elétrico] Quadro : QD id 1", txt);
        // The position equals the centre of the switch's bounding box in metres: x (14.7+14.9)/2 =
        // 14.8 ft ≈ 4.51 m, z 0.15 ft ≈ 0.05 m, rather than the insertion point at 14.76 ft.
        Assert.Contains("· [Dispositivos de iluminação] Interruptor : Simples id 4 em (4.51; 0.00; 0.05) · interruptor 'a' · 1 conector(es), 1 ligado(s) · circuitos QD1-1", txt);
        // C2 is 6.56 ft ≈ 2.00 m long; at the plan's 1:50 scale that is 2000 / 50 = 40 mm on
        // paper.
        Assert.Contains("eletroduto 12 ·  · trecho 1 · 2.00 m (40 mm no papel)", txt);
        Assert.Contains("### FAMÍLIA 'ZENMEVEX_ELE_TAG_FIAÇÃO_2021' · categoria GenericAnnotation", txt);
        Assert.Contains("PARÂMETRO COMPARTILHADO 'Quantidade De Fases (Fiação)' · GUID 1b0c6a52-7d1e-4f0a-9a55-0f6c2a1d3e01", txt);
        Assert.Contains("parâmetro 'Circuito (Fiação)' (inst, String) · Padrão=", txt);

        // A view that takes no annotation is still described.
        var desenho = Abrir(M1().Replace(@"""class"": ""ViewPlan""", @"""class"": ""ViewDrafting"""));
        Assert.Contains("vista 'V' (1:50): não é planta nem corte", FiacaoCommand.Diagnostico(desenho, desenho.ActiveView).Linhas);
    }
}
