/*
 * Checks that running CoordenacaoPlugin on a JSON model opened by Modelo.Abrir copies each piping
 * element's system abbreviation, trimmed, into the quantity parameter, and that the dialog summary
 * counts every way an element can miss. The first test builds one element per case and asserts
 * both the written values and the lines collected in Modelo.Dialogos. The second checks that a
 * model without piping only produces a warning and leaves the document unmodified.
 */
using Autodesk.Revit.DB;
using DalreTor;
using Xunit;

public class SistemaZenmevexTests
{
    /// <summary>
    /// Interpolated into both the JSON model and the expected summary line, so the parameter name
    /// and the message stay in step.
    /// </summary>
    private const string Destino = "ZENMEVEX_Sistema (Quantitativo)";

    [Fact]
    public void CopiaAAbreviaturaAparadaEContaOsQueFaltam()
    {
        // The seven cases trace to the expected counts. Element 1 ' AF ' is trimmed to 'AF'.
        // Element 2's blank source is the one empty origin. Element 3 lacks the destination and
        // element 5's destination is read-only, which makes the two 'no destination' elements.
        // Element 4 lacks the source. Element 6's numeric 7 is filled. Element 7 is a wall, so six
        // are analysed and two are filled.
        var ui = Modelo.Abrir($@"{{ ""elements"": [
            {{ ""id"": 1, ""class"": ""Element"", ""category"": ""OST_PipeCurves"", ""parameters"": {{ ""Abreviatura do sistema"": "" AF "", ""{Destino}"": """" }} }},
            {{ ""id"": 2, ""class"": ""FamilyInstance"", ""category"": ""OST_PipeFitting"", ""parameters"": {{ ""Abreviatura do sistema"": ""  "", ""{Destino}"": """" }} }},
            {{ ""id"": 3, ""class"": ""FamilyInstance"", ""category"": ""OST_PipeAccessory"", ""parameters"": {{ ""Abreviatura do sistema"": ""ES"" }} }},
            {{ ""id"": 4, ""class"": ""FamilyInstance"", ""category"": ""OST_PlumbingFixtures"", ""parameters"": {{ ""{Destino}"": """" }} }},
            {{ ""id"": 5, ""class"": ""Element"", ""category"": ""OST_PipeCurves"", ""parameters"": {{ ""Abreviatura do sistema"": ""AQ"", ""{Destino}"": {{ ""value"": """", ""readOnly"": true }} }} }},
            {{ ""id"": 6, ""class"": ""FamilyInstance"", ""category"": ""OST_PipeFitting"", ""parameters"": {{ ""Abreviatura do sistema"": 7, ""{Destino}"": """" }} }},
            {{ ""id"": 7, ""class"": ""Element"", ""category"": ""OST_Walls"", ""parameters"": {{ ""Abreviatura do sistema"": ""AF"", ""{Destino}"": """" }} }} ] }}");

        Modelo.Rodar(new CoordenacaoPlugin(), ui);

        Assert.Equal("AF", ui.Elemento<Element>(1).Texto(Destino));
        // A numeric source value is written into the text parameter as its text form.
        Assert.Equal("7", ui.Elemento<Element>(6).Texto(Destino));
        Assert.Equal("", ui.Elemento<Element>(2).Texto(Destino));
        // The wall has both parameters but is outside the analysed categories, so its destination
        // stays blank.
        Assert.Equal("", ui.Elemento<Element>(7).Texto(Destino));
        // Each summary line must appear exactly as written among the recorded dialog output.
        foreach (var linha in new[] { "Elementos analisados: 6", "Preenchidos com sucesso: 2", "Origem vazia: 1",
                     "Sem parâmetro de origem (Abreviatura do sistema): 1", $"Sem parâmetro de destino ({Destino}): 2",
                     "Erros: 0", "Pronto — Elementos atualizados com sucesso!" })
            Assert.Contains(linha, Modelo.Dialogos);
    }

    [Fact]
    public void ModeloSemTubulacaoSoAvisa()
    {
        var ui = Modelo.Abrir(@"{ ""elements"": [ { ""id"": 1, ""class"": ""Element"", ""category"": ""OST_Walls"" } ] }");
        Assert.Equal(Autodesk.Revit.UI.Result.Succeeded, Modelo.Rodar(new CoordenacaoPlugin(), ui));
        Assert.Contains("Nenhum elemento de tubulação", Modelo.Dialogos);
        // Only a warning is shown, so no change reaches the document.
        Assert.False(ui.ActiveUIDocument.Document.IsModified);
    }
}
