/*
 * Exercises the parameter command's four entry points (Auto, Aplicar, CriarParametros,
 * Diagnostico) against small JSON models opened through Modelo.Abrir. Values are read back by each
 * parameter's GUID. Most tests share Modelo1, whose elements each take a different route by which
 * Auto derives Sistema and Classificação, and a test can splice extra elements into its element
 * array. Every test checks both the values written to the model and the exact wording of the
 * returned report, so a change in either wording or behaviour breaks them. Aplicar only writes
 * once CriarParametros has bound the parameters, so the calls in those tests must keep their
 * order.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using DalreTor;
using DalreTor.Services;
using Xunit;

public class ParametrosTests
{
    /// <summary>
    /// Builds one JSON parameter entry keyed by the parameter's name, carrying its value and GUID.
    /// Inside a $$ raw string, single braces are literal JSON and {{…}} interpolates, so the output
    /// is plain JSON.
    /// </summary>
    private static string P(ParamZenmevex p, string v) => $$"""
        "{{p.Nome}}": { "value": "{{v}}", "guid": "{{p.Guid}}" }
        """;

    /// <summary>Two piping systems (AF with its abbreviation, EP without), their pipes, a fitting linked to the EP
    /// pipe, a grease box, a drain marked Esgoto and a pool marked PISCINA.</summary>
    private static Document Modelo1(string extra = "") => Modelo.Abrir($$"""
        { "elements": [
          { "id": 1, "class": "PipingSystemType", "category": "OST_PipingSystem", "name": "AF - Água Fria", "abbreviation": "AF", "classification": "DomesticColdWater" },
          { "id": 2, "class": "PipingSystemType", "category": "OST_PipingSystem", "name": "EP - Esgoto Primário", "classification": "Sanitary" },
          { "id": 3, "class": "PipingSystem", "category": "OST_PipingSystem", "name": "Água Fria 1", "typeId": 1 },
          { "id": 4, "class": "PipingSystem", "category": "OST_PipingSystem", "name": "Esgoto 1", "typeId": 2 },
          { "id": 5, "class": "PipeType", "category": "OST_PipeCurves", "name": "PVC", "parameters": { {{P(Catalogo.Unidade, "m")}} } },
          { "id": 10, "class": "Pipe", "category": "OST_PipeCurves", "typeId": 5, "curve": [[0,0,0],[10,0,0]],
            "connectors": [ { "system": 3 } ], "parameters": { {{P(Catalogo.Pavimento, "1º PAVIMENTO")}}, "RBS_PIPE_DIAMETER_PARAM": 0.1640419948 } },
          { "id": 11, "class": "Pipe", "category": "OST_PipeCurves", "typeId": 5, "curve": [[0,5,0],[10,5,0]],
            "connectors": [ { "to": [12], "system": 4 } ], "parameters": { {{P(Catalogo.Pavimento, "Térreo")}}, "RBS_PIPE_DIAMETER_PARAM": 0.3280839895 } },
          { "id": 12, "class": "FamilyInstance", "category": "OST_PipeFitting", "family": "Joelho", "type": "90", "connectors": [ { "to": [11] } ],
            "parameters": { {{P(Catalogo.Pavimento, "Térreo")}}, {{P(Catalogo.Sistema, "ES")}} } },
          { "id": 13, "class": "FamilyInstance", "category": "OST_PlumbingFixtures", "family": "Caixa de Gordura", "type": "CG 60",
            "parameters": { {{P(Catalogo.Pavimento, "1º PAVIMENTO")}} } },
          { "id": 14, "class": "FamilyInstance", "category": "OST_PlumbingFixtures", "family": "Ralo", "type": "100",
            "parameters": { {{P(Catalogo.Pavimento, "Térreo")}}, "Esgoto": true } },
          { "id": 15, "class": "FamilyInstance", "category": "OST_PlumbingFixtures", "family": "Piscina", "type": "P",
            "parameters": { {{P(Catalogo.Classificacao, "Piscina")}} } } {{extra}} ] }
        """).ActiveUIDocument.Document;

    /// <summary>
    /// Reads the parameter as text through its GUID. It yields null when the element has no such
    /// parameter or AsString returns null, so several asserts fold null into "" before comparing.
    /// </summary>
    private static string V(Document doc, long id, ParamZenmevex p) => doc.GetElement(new ElementId(id)).get_Parameter(p.Guid.Value)?.AsString();

    [Fact]
    public void AutomaticoNoModeloPreencheSistemaEClassificacao()
    {
        var doc = Modelo1();
        // A null selection works on the whole model. Default options create any missing parameter
        // first, which is why the report announces ZENMEVEX_Sistema as CRIADO.
        var txt = ParametrosCommand.Auto(doc, null, new OpcoesAuto());

        Assert.Equal("AF", V(doc, 10, Catalogo.Sistema));          // the abbreviation, not the system name "Água Fria 1"
        Assert.Equal("INDIVIDUAL", V(doc, 10, Catalogo.Classificacao));
        Assert.Equal("EP", V(doc, 11, Catalogo.Sistema));          // from the type name, before the hyphen
        Assert.Equal("CINTAMENTO", V(doc, 11, Catalogo.Classificacao));
        Assert.Equal("ES", V(doc, 12, Catalogo.Sistema));          // system only through the link: the value it had stays
        Assert.Equal("CINTAMENTO", V(doc, 12, Catalogo.Classificacao));
        Assert.Equal("EG", V(doc, 13, Catalogo.Sistema));          // grease box by its family name
        Assert.Equal("ESGOTO GERAL", V(doc, 13, Catalogo.Classificacao));
        Assert.Equal("EP", V(doc, 14, Catalogo.Sistema));          // the family's Yes/No mark
        // Pool 15 has no system or system type, so Sistema stays unset, while its hand-set Piscina
        // classification is kept.
        Assert.Equal("", V(doc, 15, Catalogo.Sistema) ?? "");
        Assert.Equal("Piscina", V(doc, 15, Catalogo.Classificacao));
        Assert.Contains("➕ 'ZENMEVEX_Sistema': CRIADO no projeto", txt);
        Assert.Contains("8 elemento(s) hidro no modelo.", txt);
        // 5 + 0 + 1 + 2 adds up to the 8 hydraulic elements; the one kept is fitting 12, whose
        // system comes only through its link.
        Assert.Contains("• ZENMEVEX_Sistema: 5 atualizado(s) · 0 já certo(s) · 1 mantido(s): já tinham valor e o sistema só saiu pela vizinhança · 2 sem sistema nem tipo de sistema", txt);
        // 6 + 0 + 1 + 1 is again 8; the one kept is pool 15 with its hand-set Piscina.
        Assert.Contains("• ZENMEVEX_Classificação: 6 atualizado(s) · 0 já certo(s) · 1 mantido(s) (CASTELO/PISCINA marcados à mão) · 1 sem regra", txt);
    }

    [Fact]
    public void AutomaticoNaSelecaoSoMexeNaSelecao()
    {
        // Adds insulation 16 hosted on pipe 11, so the selection count can show that a selected
        // pipe's insulation is taken along.
        var doc = Modelo1(""", { "id": 16, "class": "PipeInsulation", "category": "OST_PipeInsulations", "hostId": 11 }""");
        var txt = ParametrosCommand.Auto(doc, new[] { new ElementId(11) }, new OpcoesAuto());

        Assert.Equal("EP", V(doc, 11, Catalogo.Sistema));
        Assert.Equal("CINTAMENTO", V(doc, 11, Catalogo.Classificacao));
        // Pipe 10 stays empty, and fitting 12 keeps its ES without gaining a classification even
        // though it is linked to pipe 11: nothing outside the selection is touched.
        Assert.Equal("", V(doc, 10, Catalogo.Sistema) ?? "");
        Assert.Equal("ES", V(doc, 12, Catalogo.Sistema));
        Assert.Equal("", V(doc, 12, Catalogo.Classificacao) ?? "");
        // The 2 is pipe 11 plus its insulation 16.
        Assert.Contains("2 elemento(s) hidro na seleção (com o isolamento dos tubos).", txt);
        // The NewLine right after "0 já certo(s)" pins that no kept or no-system counts follow on
        // that line.
        Assert.Contains("• ZENMEVEX_Sistema: 1 atualizado(s) · 0 já certo(s)" + System.Environment.NewLine, txt);
    }

    [Fact]
    public void AplicarGravaUmParametroNaSelecao()
    {
        var doc = Modelo1();
        // Both pipes and the fitting; fixture 13 is left out so a later assert can check it is not
        // written.
        var ids = new[] { 10L, 11, 12 }.Select(i => new ElementId(i)).ToList();
        // Before the parameters exist: the pipes have Unidade only on their type, the fitting not at all.
        var txt = ParametrosCommand.Aplicar(doc, ids, Catalogo.Unidade, "un");
        // Unidade exists only on pipe type 5 at this point, so both pipes are reported and skipped
        // and the type keeps its "m". Fitting 12 has no Unidade at all and is counted under its
        // category.
        Assert.Contains("⚠ 2 elemento(s) têm 'ZENMEVEX_Unidade' como parâmetro de TIPO — não mexi", txt);
        Assert.Contains("SEM o parâmetro em Conexões de tubo 1", txt);
        Assert.Equal("m", V(doc, 5, Catalogo.Unidade));

        // Binds the catalogue's parameters, after which the following Aplicar calls can write to
        // all three elements.
        ParametrosCommand.CriarParametros(doc);
        // The value is trimmed before writing, as both the report and the read-back "Cozinha"
        // show.
        txt = ParametrosCommand.Aplicar(doc, ids, Catalogo.Ambiente, " Cozinha ");
        Assert.StartsWith("ZENMEVEX_Ambiente = Cozinha em 3 elemento(s)", txt);
        Assert.Contains("• ZENMEVEX_Ambiente: 3 atualizado(s) · 0 já certo(s)", txt);
        Assert.All(ids, i => Assert.Equal("Cozinha", V(doc, i.Value, Catalogo.Ambiente)));
        Assert.Null(V(doc, 13, Catalogo.Ambiente));

        // Text is converted to the parameter's storage: "sim" becomes integer 1 on
        // NaoQuantificavel and "2.5" becomes the double 2.5 on Quantidade.
        ParametrosCommand.Aplicar(doc, ids, Catalogo.NaoQuantificavel, "sim");
        ParametrosCommand.Aplicar(doc, ids, Catalogo.Quantidade, "2.5");
        Assert.Equal(1, doc.GetElement(ids[0]).get_Parameter(Catalogo.NaoQuantificavel.Guid.Value).AsInteger());
        Assert.Equal(2.5, doc.GetElement(ids[2]).get_Parameter(Catalogo.Quantidade.Guid.Value).AsDouble());
        // A value that does not parse as a number for a numeric parameter returns only this
        // message instead of a report.
        Assert.Equal("'abc' não é número.", ParametrosCommand.Aplicar(doc, ids, Catalogo.Quantidade, "abc"));
    }

    [Fact]
    public void CriarParametrosVinculaAsCategoriasDoCatalogoUmaVez()
    {
        var doc = Modelo1();
        var app = doc.Application;
        // Sets a user shared-parameter file so the test can check that the same path is restored
        // afterwards and that no working file is left in the temp directory.
        app.SharedParametersFilename = "/tmp/compartilhados-do-usuario.txt";
        var txt = ParametrosCommand.CriarParametros(doc);

        // Counts the lines that announce a newly created project parameter; twelve are expected on
        // this model.
        Assert.Equal(12, txt.Split('\n').Count(l => l.Contains("CRIADO no projeto")));
        Assert.Contains("➕ 'ZENMEVEX_Classificação': CRIADO no projeto — Tubulações, Tubos flexíveis, Conexões de tubo, Acessórios de tubulação, Peças hidrossanitárias, Equipamento mecânico, Sistemas de tubulação", txt);
        // The NewLine after "Equipamento mecânico" pins that Material's category list ends there,
        // without the Sistemas de tubulação that Classificação has.
        Assert.Contains("➕ 'ZENMEVEX_Material': CRIADO no projeto — Tubulações, Tubos flexíveis, Conexões de tubo, Acessórios de tubulação, Peças hidrossanitárias, Equipamento mecânico" + System.Environment.NewLine, txt);
        // Fixture 13 gains Bitola and pipe type 5 does not, because the binding is an instance
        // binding. Piping system 3 gets no Material, since that category is not in Material's
        // list.
        Assert.NotNull(doc.GetElement(new ElementId(13)).get_Parameter(Catalogo.Bitola.Guid.Value));
        Assert.Null(doc.GetElement(new ElementId(5)).get_Parameter(Catalogo.Bitola.Guid.Value));     // instance binding: not on types
        Assert.Null(doc.GetElement(new ElementId(3)).get_Parameter(Catalogo.Material.Guid.Value));
        Assert.True(SharedParameterElement.Lookup(doc, Catalogo.Sistema.Guid.Value).GetDefinition().VariesAcrossGroups);
        // A second run finds every parameter bound and reports nothing.
        Assert.Equal("", ParametrosCommand.CriarParametros(doc));
        Assert.Equal("/tmp/compartilhados-do-usuario.txt", app.SharedParametersFilename);
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "ParametrosZenmevex_compartilhados.txt")));

        // An existing type binding gets the missing categories and stays a type binding.
        var doc2 = Modelo.Abrir($$"""
            { "elements": [
              { "id": 1, "class": "SharedParameterElement", "name": "ZENMEVEX_Sistema", "guid": "{{Catalogo.Sistema.Guid}}", "spec": "{{SpecTypeId.String.Text.TypeId}}",
                "binding": "type", "categories": [ "OST_PipeCurves" ], "group": "{{GroupTypeId.IdentityData.TypeId}}" },
              { "id": 2, "class": "FamilyInstance", "category": "OST_PipeFitting", "family": "Joelho", "type": "90" } ] }
            """).ActiveUIDocument.Document;
        txt = ParametrosCommand.CriarParametros(doc2);
        Assert.Contains("➕ 'ZENMEVEX_Sistema': categorias acrescentadas — Tubos flexíveis, Conexões de tubo, Acessórios de tubulação, Peças hidrossanitárias, Equipamento mecânico, Sistemas de tubulação", txt);
        // Walks the binding map up to the Sistema definition. The loop body is empty because
        // MoveNext and the name test do all the work.
        var it = doc2.ParameterBindings.ForwardIterator();
        while (it.MoveNext() && it.Key.Name != "ZENMEVEX_Sistema") { }
        Assert.IsType<TypeBinding>(it.Current);
        // 7 categories: the pipe category the binding already had plus the six added.
        Assert.Equal(7, ((TypeBinding)it.Current).Categories.Size);
        var fi = (FamilyInstance)doc2.GetElement(new ElementId(2));
        // With the binding still a type binding, the fitting's symbol carries Sistema and the
        // instance does not.
        Assert.NotNull(fi.Symbol.get_Parameter(Catalogo.Sistema.Guid.Value));
        Assert.Null(fi.get_Parameter(Catalogo.Sistema.Guid.Value));
    }

    [Fact]
    public void ParametroDeTipoComPedidosDiferentesNaoEGravado()
    {
        // Instances 3 and 4 share type 2, where Classificação is a type parameter, and their
        // Yes/No marks (Pluvial, Água) ask for different classifications.
        var doc = Modelo.Abrir($$"""
            { "elements": [
              { "id": 1, "class": "Family", "category": "OST_PlumbingFixtures", "name": "Ralo" },
              { "id": 2, "class": "FamilySymbol", "name": "100", "familyId": 1, "parameters": { {{P(Catalogo.Classificacao, "")}} } },
              { "id": 3, "class": "FamilyInstance", "typeId": 2, "parameters": { "Pluvial": true } },
              { "id": 4, "class": "FamilyInstance", "typeId": 2, "parameters": { "Água": true } } ] }
            """).ActiveUIDocument.Document;
        // With parameter creation turned off, the run works only with the parameters the model
        // already has.
        var txt = ParametrosCommand.Auto(doc, null, new OpcoesAuto { CriarParametros = false });

        Assert.Contains("• ZENMEVEX_Classificação: 0 atualizado(s) · 0 já certo(s) · 2 erro(s)", txt);
        // The shared type value cannot serve both requests, so it is left as it was and both
        // instances count as errors.
        Assert.Contains("⚠ tipo '100' (2): 'ZENMEVEX_Classificação' é parâmetro de TIPO e os elementos pedem PLUVIAL / INDIVIDUAL — não gravei", txt);
        Assert.Equal("", V(doc, 2, Catalogo.Classificacao));
    }

    [Fact]
    public void DiagnosticoListaAsSecoes()
    {
        var doc = Modelo1();
        // Auto runs first, so the diagnostic has filled values to list.
        ParametrosCommand.Auto(doc, null, new OpcoesAuto());
        // Besides the full text, the call hands back a two-line summary and the path of a file
        // written with that same text.
        var txt = ParametrosCommand.Diagnostico(doc, out var resumo, out var caminho);

        // Sections 1 through 8 must all have a header.
        for (int i = 1; i <= 8; i++) Assert.Contains($"=== {i}. ", txt);
        Assert.Contains("  Tubulações: 2", txt);
        Assert.Contains("  'ZENMEVEX_Sistema' · GUID " + Catalogo.Sistema.Guid, txt);
        Assert.Contains("      parâmetro de projeto: instância · grupo Dados de identidade · varia entre grupos: sim · Tubulações", txt);
        Assert.Contains("  'AF' · abreviatura do sistema: 1 · Tubulações 1", txt);
        Assert.Contains("  'EP' · tipo 'EP - Esgoto Primário' do próprio elemento: 1 · Tubulações 1", txt);
        // 3 elements in Modelo1 have Térreo: pipe 11, fitting 12 and drain 14.
        Assert.Contains("  'Térreo': 3  ← conta como TÉRREO", txt);
        Assert.Contains("  'CINTAMENTO' → 'CINTAMENTO': 3", txt);
        // Both pipes use PVC type 5; their diameters of 0.1640419948 and 0.3280839895 ft are 50
        // and 100 mm.
        Assert.Contains("  PVC · material '': 2 · bitolas Ø50 Ø100 ·", txt);
        Assert.Equal("8 elemento(s) hidro" + System.Environment.NewLine + "12 de 14 parâmetros da planilha existem nos elementos", resumo);
        // The file at caminho holds exactly the returned text.
        Assert.Equal(txt, File.ReadAllText(caminho));
    }
}
