/*
 * Drives the hydro kit services against small Revit models written as JSON and checks their text
 * reports, the parameters they write and the files they leave on disk. Every model comes from M1
 * or an inline JSON text built with Tubo and Peca, so pipes and fittings are joined only by the
 * ids in their connector lists. Garantir and Calcular wrap the service calls in named
 * transactions, and Sub and Peça read the written codes back. xUnit makes a new instance for each
 * test, so the constructor swaps HOME for a new folder and Dispose puts the old value back,
 * because HOME is shared by the whole process.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using DalreTor.Models;
using DalreTor.Services;
using Xunit;

/// <summary>
/// The calculation, diagnosis and gabarito jobs of the Kit Fábrica Hidro, through the calls the
/// window makes, on the model M1 of gaps/002.md F (a sewer branch in "BWC 55", water in "COZINHA").
/// HOME points at a fresh folder (with its Documents), so the shared-parameter file and the learned table start absent.
/// </summary>
public partial class KitHidTests : IDisposable
{
    /// <summary>
    /// The name carries a GUID with no hyphens, so each test gets its own folder and its
    /// shared-parameter file and learned table cannot come from an earlier test.
    /// </summary>
    private readonly string casa = Path.Combine(Path.GetTempPath(), "kithid-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Field initializers run before the constructor body, so this reads HOME before the
    /// constructor replaces it. If HOME was unset this is null, and setting the variable back to
    /// null removes it again.
    /// </summary>
    private readonly string casaAntes = Environment.GetEnvironmentVariable("HOME");

    /// <summary>
    /// This is a property and not a field because it has to be evaluated after the constructor has
    /// changed HOME. A field initializer would resolve the Personal folder against the old HOME.
    /// </summary>
    private string WelvoNix => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "WelvoNix");

    public KitHidTests() { Directory.CreateDirectory(Path.Combine(casa, "Documents")); Environment.SetEnvironmentVariable("HOME", casa); }
    public void Dispose() => Environment.SetEnvironmentVariable("HOME", casaAntes);

    /// <summary>
    /// Pipe diameters as raw JSON numbers in feet, the unit Revit stores lengths in: 100 mm / 304.8
    /// = 0.3280839895 ft, and likewise for 50 and 25 mm. They are strings so they can be spliced
    /// into the JSON unchanged.
    /// </summary>
    private const string D100 = "0.3280839895", D50 = "0.1640419948", D25 = "0.0820209974";

    /// <summary>
    /// Returns one pipe element as JSON text ending in a comma, ready to be concatenated into an
    /// elements array. In the $$ raw string only {{...}} interpolates, so single braces stay
    /// literal JSON. In con, each entry's "to" lists the ids joined at that end and {} leaves the
    /// end open. extra is pasted inside parameters after the system name, so it must start with a
    /// comma.
    /// </summary>
    private static string Tubo(long id, string de, string ate, string d, string sis, string con, string extra = "") => $$"""
        { "id": {{id}}, "class": "Pipe", "category": "OST_PipeCurves", "typeId": 5, "levelId": 1, "curve": [{{de}},{{ate}}],
          "connectors": {{con}}, "parameters": { "RBS_PIPE_DIAMETER_PARAM": {{d}}, "Tipo de sistema": "{{sis}}" {{extra}} } },
        """;

    /// <summary>
    /// Same shape for a family instance placed at one point, carrying only the system parameter.
    /// The order of entries in con is the fitting's connector order, which the learned table keys
    /// on as c0, c1, c2.
    /// </summary>
    private static string Peca(long id, string cat, string fam, string tipo, string p, string sis, string con) => $$"""
        { "id": {{id}}, "class": "FamilyInstance", "category": "{{cat}}", "family": "{{fam}}", "type": "{{tipo}}", "levelId": 1, "point": {{p}},
          "connectors": {{con}}, "parameters": { "Tipo de sistema": "{{sis}}" } },
        """;

    /// <summary>M1: S1–S2(junção)–S3 with the fixture S5 on S1 and S4 on the junction's side; W1–W2–W3–W4 water; A1 a loose ring.</summary>
    private static Document M1(string extra = "", string titulo = "Apto Tipo A.rvt", string raiz = "") => Modelo.Abrir($$"""
        { "title": "{{titulo}}", {{raiz}} "elements": [
          { "id": 1, "class": "Level", "name": "Pavimento", "elevation": 0 },
          { "id": 2, "class": "Room", "name": "BWC 55", "levelId": 1, "boundary": [[0,0],[10,0],[10,8],[0,8]] },
          { "id": 3, "class": "Room", "name": "COZINHA", "levelId": 1, "boundary": [[10,0],[20,0],[20,8],[10,8]] },
          { "id": 5, "class": "PipeType", "category": "OST_PipeCurves", "name": "PVC Esgoto" },
          {{Tubo(10, "[1,4,0.3]", "[5,4,0.3]", D100, "Esgoto", """[{"to":[14]},{"to":[11]}]""")}}
          {{Peca(11, "OST_PipeFitting", "Junção Simples Esgoto", "100x50", "[5,4,0.3]", "Esgoto",
              $$"""[{"to":[10]},{"to":[12]},{"to":[13]}]""")}}
          {{Tubo(12, "[5,4,0.3]", "[9,4,0.3]", D100, "Esgoto", """[{"to":[11]},{}]""")}}
          {{Tubo(13, "[5,4,0.3]", "[5,7.5,0.3]", D50, "Esgoto", """[{"to":[11]},{}]""")}}
          {{Peca(14, "OST_PlumbingFixtures", "Bacia Convencional", "Padrão", "[0.8,4,0.3]", "Esgoto", $$"""[{"to":[10]}]""")}}
          {{Tubo(20, "[12,2,1]", "[12,6,1]", D25, "Água Fria", """[{},{"to":[21]}]""")}}
          {{Peca(21, "OST_PipeFitting", "Joelho 90 Soldável", "25", "[12,6,1]", "Água Fria",
              $$"""[{"to":[20]},{"to":[22]}]""")}}
          {{Tubo(22, "[12,6,1]", "[15,6,1]", D25, "Água Fria", """[{"to":[21]},{"to":[23]}]""")}}
          {{Peca(23, "OST_PipeAccessory", "Registro de Gaveta", "25", "[15,6,1]", "Água Fria", $$"""[{"to":[22]}]""")}}
          { "id": 30, "class": "FamilyInstance", "category": "OST_PipeFitting", "family": "Anel de vedação", "type": "100", "point": [9.2,4,0.3] },
          {{extra}}
          { "id": 99, "class": "Level", "name": "Cobertura", "elevation": 30 } ] }
        """).ActiveUIDocument.Document;

    /// <summary>
    /// Runs only the parameter injection, between Start and Commit because it binds parameters into
    /// the model, and returns the report text it produced.
    /// </summary>
    private static string Garantir(Document doc)
    {
        using var t = new Transaction(doc, "Kit HID — Injetar Parâmetros");
        t.Start();
        string rel = new HidParametros(doc).Garantir();
        t.Commit();
        return rel;
    }

    /// <summary>What BtnCalcular_Click does: parameters, then the calculation, in one transaction.</summary>
    private static HidCalculator.Resultado Calcular(Document doc, bool sobrescrever)
    {
        using var t = new Transaction(doc, "Kit HID — Calcular Peças");
        t.Start();
        // Injection comes first so the code parameters exist before CalcularPecas writes into
        // them.
        new HidParametros(doc).Garantir();
        var r = new HidCalculator(doc).CalcularPecas(sobrescrever, true);
        t.Commit();
        return r;
    }

    private static string Sub(Document doc, long id) => doc.GetElement(new ElementId(id)).LookupParameter("RALNETIX_Sub Peça HID")?.AsString();
    private static string Peça(Document doc, long id) => doc.GetElement(new ElementId(id)).LookupParameter("RALNETIX_Peça HID")?.AsString();

    [Fact]
    public void DiagnosticoDescreveOModeloSemMudarNada()
    {
        var doc = M1();
        string txt = new HidDiagnostico(doc).Gerar();
        Assert.Contains("Arquivo: Apto Tipo A.rvt", txt);
        // The ten are elements 10–14, 20–23 and the ring 30. The levels, rooms and pipe type are
        // not counted.
        Assert.Contains("Total de elementos hidrossanitários encontrados: 10", txt);
        // Only the junction 11 joins three neighbours; the pipes and the elbow 21 have two
        // connectors and the fixture and register one.
        Assert.Contains("NÓS DE DERIVAÇÃO (grau 3+): 1", txt);
        Assert.Contains("Cômodos com área > 0: 2", txt);
        Assert.DoesNotContain("HIDRÔMETROS (hall)", txt);
        // Gerar runs outside any transaction and must leave the document unmodified.
        Assert.False(doc.IsModified);

        // With no elements at all, the report gives the empty-model message and leaves out the
        // topology section.
        string vazio = new HidDiagnostico(Modelo.Abrir("""{ "elements": [] }""").ActiveUIDocument.Document).Gerar();
        Assert.Contains("NENHUM elemento hidro encontrado", vazio);
        Assert.DoesNotContain("=== TOPOLOGIA", vazio);
    }

    [Fact]
    public void InjetarParametrosCriaUmaVezERevincula()
    {
        var doc = M1();
        doc.Application.SharedParametersFilename = "/antes.txt";
        // Two runs on the same document: the first creates the definitions, and the second finds
        // them and only rebinds them.
        string primeiro = Garantir(doc), segundo = Garantir(doc);

        Assert.Contains("• RALNETIX_Peça HID: CRIADO e vinculado.", primeiro);
        Assert.Contains("• RALNETIX_Descrição: CRIADO e vinculado.", primeiro);
        Assert.Contains("• RALNETIX_Peça HID: já existia (revinculado).", segundo);
        Assert.Contains("RALNETIX_Peça HID vinculado a 5 categoria(s):", segundo);
        string arq = File.ReadAllText(Path.Combine(WelvoNix, "FensaRio_SharedParams.txt"));
        Assert.Contains("GROUP\t1\tRalnetix", arq);
        Assert.Contains(HidConfig.GUID_PECA + "\tRALNETIX_Peça HID\tTEXT", arq);
        // Counts the lines that begin with PARAM and a tab, one per definition, so the second run
        // must not have appended duplicates.
        Assert.Equal(6, arq.Split('\n').Count(l => l.StartsWith("PARAM\t")));
        Assert.Equal("/antes.txt", doc.Application.SharedParametersFilename);
        // Looking the parameter up by GUID finds it even on the ring, which has no connectors and
        // no system parameter.
        Assert.NotNull(doc.GetElement(new ElementId(30)).get_Parameter(HidConfig.GUID_SUBPECA));   // a fitting with no system gets it too
    }

    [Fact]
    public void CalcularDaPecasESubpecasEGuardaOsCodigos()
    {
        var doc = M1();
        var r = Calcular(doc, false);

        Assert.Equal(new[] { "PEÇA H-01", "PEÇA H-02" }, r.Pecas);
        // All ten elements get a piece code and are written. The ring is the only one attached by
        // nearness (Anexados 1) rather than reached through connectors. The two sewer sub-pieces
        // plus the one water sub-piece make three.
        Assert.Equal((10, 10, 0, 0, 1, 3), (r.ComPeca, r.Gravados, r.SemSistema, r.SemAmbiente, r.Anexados, r.Subpecas));
        foreach (long id in new long[] { 20, 21, 22, 23 }) Assert.Equal("SUB PEÇA H-01.1", Sub(doc, id));
        foreach (long id in new long[] { 14, 10, 11, 12, 30 }) Assert.Equal("SUB PEÇA H-02.1", Sub(doc, id));   // run through the junction, the loose ring to its nearest pipe
        Assert.Equal("SUB PEÇA H-02.2", Sub(doc, 13));                                                   // the junction's side branch
        Assert.Equal("PEÇA H-02", Peça(doc, 30));
        Assert.Equal("BWC 55", doc.GetElement(new ElementId(30)).LookupParameter("RALNETIX_Ambiente HID").AsString());
        Assert.Equal("RE", doc.GetElement(new ElementId(30)).LookupParameter("RALNETIX_Sistema HID").AsString());
        Assert.Contains("--- por que partiu (1 fronteira(s)) ---", r.Relatorio);
        Assert.Contains("derivação: ramal lateral de 'Junção Simples Esgoto 100x50'", r.Relatorio);
        Assert.Contains("TABELA APRENDIDA: AUSENTE (nem local, nem de fábrica no pacote) (0 assinaturas)", r.Relatorio);
        // 2.44 m is S1 (x 1→5) plus S3 (x 5→9): 8 ft × 0.3048 = 2.4384 m, with the three other
        // elements adding no length. Replace turns a decimal comma from the current culture into a
        // point.
        Assert.Contains("SUB PEÇA H-02.1      Ø   100 mm      5 elem.     2.44 m", r.Relatorio.Replace("2,44", "2.44"));

        // A fresh calculator reads the stored codes back. Piece 0 is the water, and piece 1 lists
        // its sub-pieces' diameters as text, S1's 100 before S4's 50.
        var est = new HidCalculator(doc).ObterEstrutura();
        Assert.Equal("Água Fria", est[0].Sistema);
        Assert.Equal(new[] { "100", "50" }, est[1].SubPecas.Select(s => s.Diametro));
        // The lookup trims the code and ignores its case: " sub peça h-02.2" still finds S4 alone.
        Assert.Equal(new[] { new ElementId(13) }, new HidCalculator(doc).ElementIdsDe(" sub peça h-02.2", true));

        // A hand edit survives a second run; overwriting renumbers it; equal values are not rewritten.
        using (var t = new Transaction(doc, "à mão")) { t.Start(); doc.GetElement(new ElementId(13)).LookupParameter("RALNETIX_Sub Peça HID").Set("MEU KIT"); t.Commit(); }
        // Without overwrite, a second run writes nothing: the unchanged codes match and the
        // hand-set "MEU KIT" on 13 is kept.
        Assert.Equal(0, Calcular(doc, false).Gravados);
        Assert.Equal("MEU KIT", Sub(doc, 13));
        Assert.Equal(0, Calcular(doc, true).Gravados);
        Assert.Equal("SUB PEÇA H-02.2", Sub(doc, 13));
    }

    [Fact]
    public void ElementoComSistemaForaDosComodosHerdaOAmbienteDoVizinhoMaisProximo()
    {
        // Adds register 40 at y = 9, outside both rooms (y 0–8), with an empty connector list so
        // it touches nothing.
        var doc = M1(Peca(40, "OST_PipeAccessory", "Registro de Gaveta", "25", "[12,9,1]", "Água Fria", "[]"));
        var r = Calcular(doc, false);
        // It is attached like the ring (Anexados goes from 1 to 2) and still gets a room, so
        // SemAmbiente stays 0. The closest elements, at (12,6), are the water ones in COZINHA.
        Assert.Equal((0, 2), (r.SemAmbiente, r.Anexados));
        Assert.Equal("COZINHA", doc.GetElement(new ElementId(40)).LookupParameter("RALNETIX_Ambiente HID").AsString());
    }

    /// <summary>
    /// Beside M1, in BWC 55: a run P1–J1–P2 whose end meets a vent pipe; a 0.15 m pipe from J1's
    /// side to J2's side (J2 on the run P4–J2–P5); from P5 an elbow up into a stack of three
    /// 0.4 m pipes marked "tronco" with sleeves between; and an unmarked 1.2 m vertical sewer pipe.
    /// </summary>

    private static string ExtraRegras(string marcaMeio = "tronco") =>
        Tubo(50, "[1,1,0.3]", "[3,1,0.3]", D100, "Esgoto", """[{},{"to":[51]}]""")
      + Peca(51, "OST_PipeFitting", "Junção Simples Esgoto", "100x50", "[3,1,0.3]", "Esgoto",
            $$"""[{"to":[50]},{"to":[52]},{"to":[53]}]""")
      + Tubo(52, "[3,1,0.3]", "[7,1,0.3]", D100, "Esgoto", """[{"to":[51]},{"to":[54]}]""")
      + Tubo(53, "[3,1,0.3]", "[3,1.4921,0.3]", D50, "Esgoto", """[{"to":[51]},{"to":[55]}]""")
      + Tubo(54, "[7,1,0.3]", "[8,1,0.3]", D100, "Ventilação", """[{"to":[52]},{}]""")
      + Peca(55, "OST_PipeFitting", "Junção Simples Esgoto", "100x50", "[3,1.4921,0.3]", "Esgoto",
            $$"""[{"to":[56]},{"to":[57]},{"to":[53]}]""")
      + Tubo(56, "[1,1.4921,0.3]", "[3,1.4921,0.3]", D100, "Esgoto", """[{},{"to":[55]}]""")
      + Tubo(57, "[3,1.4921,0.3]", "[6,1.4921,0.3]", D100, "Esgoto", """[{"to":[55]},{"to":[60]}]""")
      + Peca(60, "OST_PipeFitting", "Joelho 90 Esgoto", "100", "[6,1.4921,0.3]", "Esgoto",
            $$"""[{"to":[57]},{"to":[61]}]""")
      + Tubo(61, "[6,1.4921,0.3]", "[6,1.4921,1.6123]", D100, "Esgoto", """[{"to":[60]},{"to":[62]}]""", ", \"Comentários\": \"tronco\"")
      + Peca(62, "OST_PipeFitting", "Luva Esgoto", "100", "[6,1.4921,1.6123]", "Esgoto",
            $$"""[{"to":[61]},{"to":[63]}]""")
      + Tubo(63, "[6,1.4921,1.6123]", "[6,1.4921,2.9246]", D100, "Esgoto", """[{"to":[62]},{"to":[64]}]""", ", \"Comentários\": \"" + marcaMeio + "\"")
      + Peca(64, "OST_PipeFitting", "Luva Esgoto", "100", "[6,1.4921,2.9246]", "Esgoto",
            $$"""[{"to":[63]},{"to":[65]}]""")
      + Tubo(65, "[6,1.4921,2.9246]", "[6,1.4921,4.2369]", D100, "Esgoto", """[{"to":[64]},{}]""", ", \"Comentários\": \"tronco\"")
      + Tubo(66, "[8,7,0.3]", "[8,7,4.237]", D100, "Esgoto", "[]");

    [Fact]
    public void RegrasDeCorteTrocaDeSistemaPrumadaJuntaOrfaENumeracao()
    {
        // Replace moves every "Comentários" key to ALL_MODEL_INSTANCE_COMMENTS, so the three
        // "tronco" marks sit under the built-in instance comments parameter.
        var doc = M1(ExtraRegras().Replace("\"Comentários\"", "\"ALL_MODEL_INSTANCE_COMMENTS\""));
        var r = Calcular(doc, false);

        // VENT·BWC 55 is H-02 (VENT comes before RE), so the sewer pieces are H-03.
        Assert.Equal("SUB PEÇA H-02.1", Sub(doc, 54));
        // The cut falls where P2 (Esgoto) meets the vent pipe 54 (Ventilação).
        Assert.Contains("troca de SISTEMA (RE → VENT)", r.Relatorio);
        foreach (long id in new long[] { 61, 62, 63, 64, 65 }) Assert.Equal("SUB PEÇA H-03.4", Sub(doc, id));   // the stack, 1.2 m
        Assert.Contains("PRUMADA aceitou coluna de 3 tubo(s) vertical(is), 1.20 m no nível 'Pavimento'", r.Relatorio.Replace("1,20", "1.20"));
        // Pipe 66 is vertical and also 1.2 m long (3.937 ft), but it carries no mark, so it is
        // only reported and not taken as a stack.
        Assert.Contains("PRUMADA sem marca: id 66", r.Relatorio);
        // 53 runs 0.4921 ft ≈ 0.15 m between the side connectors of J1 and J2, both cuts. P1–J1–P2
        // (6 ft of pipe) outweighs P4–J2–P5 (5 ft).
        Assert.Equal("SUB PEÇA H-03.2", Sub(doc, 53));                                                     // the orphan joint joins the longer neighbour
        Assert.Contains("JUNTA ÓRFÃ: 0.15 m entre 2 cortes (ids 53)", r.Relatorio.Replace("0,15", "0.15"));
        // Longest first: the M1 run (3.64 m), P1–J1–P2 + joint (1.98 m), P4–J2–P5 + elbow (1.52 m), stack (1.2 m), S4 (1.07 m).
        Assert.Equal(new[] { "SUB PEÇA H-03.1", "SUB PEÇA H-03.2", "SUB PEÇA H-03.3", "SUB PEÇA H-03.5" },
                     new long[] { 10, 50, 57, 13 }.Select(id => Sub(doc, id)));
        // The elbow closes P4–J2–P5, so it takes that run's code and not the stack's.
        Assert.Equal("SUB PEÇA H-03.3", Sub(doc, 60));

        // One unmarked pipe in the middle splits the stack into two pieces of 0.4 m: no kit of its own.
        var doc2 = M1(ExtraRegras("").Replace("\"Comentários\"", "\"ALL_MODEL_INSTANCE_COMMENTS\""));
        // semGravar computes the codes into MapaSubpeca without writing them, so no transaction is
        // opened.
        var r2 = new HidCalculator(doc2).CalcularPecas(semGravar: true);
        Assert.Contains("PRUMADA recusou coluna de 1 tubo(s): 0.40 m < 0,90 m", r2.Relatorio.Replace("0,40", "0.40"));
        // The refused stack stays with the run that reaches it through the elbow, so 57 and the
        // top pipe 65 map to one sub-piece.
        Assert.Equal(r2.MapaSubpeca[new ElementId(57)], r2.MapaSubpeca[new ElementId(65)]);
        Assert.Null(Sub(doc2, 57));                                                                           // simulated: nothing written
    }

    [Fact]
    public void HallComDoisHidrometrosDaKitDoHidrometroETubosDeApartamento()
    {
        string af = "Água Fria";
        // A hall: a register feeds a tee that splits to two water meters, each followed by an
        // apartment run, plus two rainwater pipes that touch nothing.
        var doc = Modelo.Abrir($$"""
            { "title": "HALL Bloco A", "elements": [
              { "id": 1, "class": "Level", "name": "Térreo", "elevation": 0 },
              { "id": 5, "class": "PipeType", "category": "OST_PipeCurves", "name": "PVC Soldável" },
              {{Peca(9, "OST_PipeAccessory", "Registro Esfera", "25", "[0,-3,1]", af, $$"""[{"to":[10]}]""")}}
              {{Tubo(10, "[0,-3,1]", "[0,0,1]", D25, af, """[{"to":[9]},{"to":[11]}]""")}}
              {{Peca(11, "OST_PipeFitting", "Tê Soldável", "25", "[0,0,1]", af,
                  $$"""[{"to":[10]},{"to":[12]},{"to":[13]}]""")}}
              {{Tubo(12, "[0,0,1]", "[-2,0,1]", D25, af, """[{"to":[11]},{"to":[14]}]""")}}
              {{Tubo(13, "[0,0,1]", "[2,0,1]", D25, af, """[{"to":[11]},{"to":[16]}]""")}}
              {{Peca(14, "OST_PipeAccessory", "Hidrômetro DN25", "25", "[-2,0,1]", af, $$"""[{"to":[12]},{"to":[15]}]""")}}
              {{Peca(16, "OST_PipeAccessory", "Hidrômetro DN25", "25", "[2,0,1]", af, $$"""[{"to":[13]},{"to":[17]}]""")}}
              {{Tubo(15, "[-2,0,1]", "[-3,0,1]", D25, af, """[{"to":[14]},{"to":[18]}]""")}}
              {{Peca(18, "OST_PipeFitting", "Joelho 90 Soldável", "25", "[-3,0,1]", af, $$"""[{"to":[15]},{"to":[19]}]""")}}
              {{Tubo(19, "[-3,0,1]", "[-3,3,1]", D25, af, """[{"to":[18]},{"to":[20]}]""")}}
              {{Peca(20, "OST_PipeFitting", "Tê Soldável", "25x20", "[-3,3,1]", af,
                  $$"""[{"to":[19]},{"to":[21]},{"to":[22]}]""")}}
              {{Tubo(21, "[-3,3,1]", "[-3,6,1]", D25, af, """[{"to":[20]},{}]""")}}
              {{Tubo(22, "[-3,3,1]", "[-5,3,1]", "0.0656168", af, """[{"to":[20]},{}]""")}}
              {{Tubo(17, "[2,0,1]", "[3,0,1]", D25, af, """[{"to":[16]},{"to":[23]}]""")}}
              {{Peca(23, "OST_PipeFitting", "Joelho 90 Soldável", "25", "[3,0,1]", af, $$"""[{"to":[17]},{"to":[24]}]""")}}
              {{Tubo(24, "[3,0,1]", "[3,4,1]", D25, af, """[{"to":[23]},{}]""")}}
              {{Tubo(30, "[10,0,0]", "[10,3,0]", D100, "Águas Pluviais", "[]")}}
              {{Tubo(31, "[12,0,0]", "[12,3,0]", D100, "Águas Pluviais", "[]")}}
              { "id": 99, "class": "Level", "name": "Cobertura", "elevation": 30 } ] }
            """).ActiveUIDocument.Document;
        var r = Calcular(doc, false);

        // The meter kit is the register, the feed, the tee, both branches, both meters, the pipe
        // after each meter and both elbows, 11 elements in all.
        foreach (long id in new long[] { 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 23 }) Assert.Equal("SUB PEÇA H-01.1", Sub(doc, id));
        // Substring(13) drops "SUB PEÇA H-01" (13 characters) and keeps the suffix. The tee 20 and
        // its 20 mm side pipe 22 (0.0656168 ft = 20 / 304.8) share .4, while 19, 21 and 24 each
        // get their own.
        Assert.Equal(new[] { ".2", ".3", ".4", ".4", ".5" }, new long[] { 19, 21, 20, 22, 24 }.Select(id => Sub(doc, id).Substring(13)));
        // The 5 apartment elements are 19, 20, 21, 22 and 24, and the one derivation is tee 20.
        Assert.Contains("HIDRÔMETRO: 2 medidor(es) → 1 kit(s) do hidrômetro (11 elem.) + 2 tubo(s) de apartamento (5 elem.), divididos em 4 kit(s) nas 1 derivação(ões).", r.Relatorio);
        // Pipes 30 and 31 touch nothing, yet both get H-02.1 because rainwater runs are merged
        // into one kit.
        Assert.Equal("SUB PEÇA H-02.1", Sub(doc, 30));
        Assert.Equal("SUB PEÇA H-02.1", Sub(doc, 31));
        Assert.Contains("pluvial juntado num kit só (2 trecho(s) → 1) em PEÇA H-02", r.Relatorio);
    }

    [Fact]
    public void AnalisarGabaritoSimulaAprendeENaoGravaNoModelo()
    {
        var doc = M1();
        // Garantir alone creates the gabarito parameter that the marks are written into; no
        // calculation is run here.
        Garantir(doc);
        using (var t = new Transaction(doc, "gabarito"))
        {
            t.Start();
            foreach (long id in new long[] { 10, 11, 12, 14 }) doc.GetElement(new ElementId(id)).LookupParameter("RALNETIX_Gabarito HID").Set("G-01");
            doc.GetElement(new ElementId(13)).LookupParameter("RALNETIX_Gabarito HID").Set("G-02");
            t.Commit();
        }
        string txt = new HidGabarito(doc).Analisar();

        Assert.Contains("Fonte do gabarito: RALNETIX_Gabarito HID", txt);
        Assert.Contains("Kits marcados à mão: 2  (G-01, G-02)", txt);
        Assert.Contains("Elementos marcados: 5", txt);
        Assert.Contains("Algoritmo (simulado, nada gravado): 3 subpeça(s).", txt);
        Assert.Contains("--- CORTOU DEMAIS: 0 ligação(ões) ---", txt);
        Assert.Contains("--- FALTOU CORTAR: 0 ligação(ões) ---", txt);
        Assert.Contains("|FIM|", txt);
        // The algorithm ran only in simulation: the sub-piece parameter exists after Garantir but
        // still holds nothing.
        Assert.All(new long[] { 10, 11, 12, 13, 14 }, id => Assert.Null(Sub(doc, id)));
        string tabela = File.ReadAllText(Path.Combine(WelvoNix, "KitHid_RegrasAprendidas.txt"));
        // Each key is the fitting family, lower-cased and without accents, then #c with the
        // connector index and #d with the diameter in mm. Junction 11 lists [10,12,13], so c2 is
        // S4 (50 mm) and c0 is S1 (100 mm).
        Assert.Contains("juncao simples esgoto#c2#d50\t1\t0", tabela);   // the side connector: one cut vote
        Assert.Contains("juncao simples esgoto#c0#d100\t0\t1", tabela);  // the run: one join vote
    }

    [Fact]
    public void GuiaComoTexto()
    {
        var linhas = GuiaPreenchimento.ComoTexto().Split(Environment.NewLine);
        Assert.Equal(61, linhas.Length);
        Assert.Equal("KIT FÁBRICA HIDROSSANITÁRIO — O QUE PREENCHER NO MODELO", linhas[0]);
        Assert.Equal("PREENCHER EM CADA APARTAMENTO", linhas[4]);
        Assert.StartsWith("  • [OBRIGATÓRIO] PAVIMENTO TÉRREO:", linhas[5]);
        Assert.Equal((7, 44), (GuiaPreenchimento.Secoes.Count, GuiaPreenchimento.Secoes.Sum(s => s.Itens.Count)));
        // Rotulo must answer "INFO" even for a Nivel made by casting the integer 9.
        Assert.Equal("INFO", GuiaPreenchimento.Rotulo((GuiaPreenchimento.Nivel)9));
    }
}
