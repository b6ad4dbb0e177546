using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using DalreTor;
using DalreTor.Services;
using Xunit;

public class ParametrosTests
{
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
          { "id": 5, "class": "PipeType", "category": "OST_PipeCurves", "name": "PVC" },
          { "id": 10, "class": "Pipe", "category": "OST_PipeCurves", "typeId": 5, "curve": [[0,0,0],[10,0,0]],
            "connectors": [ { "system": 3 } ], "parameters": { {{P(Catalogo.Pavimento, "1º PAVIMENTO")}} } },
          { "id": 11, "class": "Pipe", "category": "OST_PipeCurves", "typeId": 5, "curve": [[0,5,0],[10,5,0]],
            "connectors": [ { "to": [12], "system": 4 } ], "parameters": { {{P(Catalogo.Pavimento, "Térreo")}} } },
          { "id": 12, "class": "FamilyInstance", "category": "OST_PipeFitting", "family": "Joelho", "type": "90", "connectors": [ { "to": [11] } ],
            "parameters": { {{P(Catalogo.Pavimento, "Térreo")}}, {{P(Catalogo.Sistema, "ES")}} } },
          { "id": 13, "class": "FamilyInstance", "category": "OST_PlumbingFixtures", "family": "Caixa de Gordura", "type": "CG 60",
            "parameters": { {{P(Catalogo.Pavimento, "1º PAVIMENTO")}} } },
          { "id": 14, "class": "FamilyInstance", "category": "OST_PlumbingFixtures", "family": "Ralo", "type": "100",
            "parameters": { {{P(Catalogo.Pavimento, "Térreo")}}, "Esgoto": true } },
          { "id": 15, "class": "FamilyInstance", "category": "OST_PlumbingFixtures", "family": "Piscina", "type": "P",
            "parameters": { {{P(Catalogo.Classificacao, "Piscina")}} } } {{extra}} ] }
        """).ActiveUIDocument.Document;

    private static string V(Document doc, long id, ParamZenmevex p) => doc.GetElement(new ElementId(id)).get_Parameter(p.Guid.Value)?.AsString();

    [Fact]
    public void AutomaticoNoModeloPreencheSistemaEClassificacao()
    {
        var doc = Modelo1();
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
        Assert.Equal("", V(doc, 15, Catalogo.Sistema) ?? "");
        Assert.Equal("Piscina", V(doc, 15, Catalogo.Classificacao));
        Assert.Contains("➕ 'ZENMEVEX_Sistema': CRIADO no projeto", txt);
        Assert.Contains("8 elemento(s) hidro no modelo.", txt);
        Assert.Contains("• ZENMEVEX_Sistema: 5 atualizado(s) · 0 já certo(s) · 1 mantido(s): já tinham valor e o sistema só saiu pela vizinhança · 2 sem sistema nem tipo de sistema", txt);
        Assert.Contains("• ZENMEVEX_Classificação: 6 atualizado(s) · 0 já certo(s) · 1 mantido(s) (CASTELO/PISCINA marcados à mão) · 1 sem regra", txt);
    }
}
