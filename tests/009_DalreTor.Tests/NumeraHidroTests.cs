/*
 * Tests NumeraHidroCommand, run through Modelo.Rodar on JSON models, which writes a box code into
 * the 'Identificação do elemento (Construção)' parameter of pipe accessories and plumbing
 * fixtures. The code depends on which box checkbox is set: some codes get a sequence number in
 * reading order, others only the bare code, and unrecognised boxes stay blank and are listed.
 * Results are checked on the elements and in the dialog text gathered in Modelo.Dialogos, which
 * the command also saves to a file in the temp folder.
 */
using System.IO;
using Autodesk.Revit.DB;
using DalreTor;
using Xunit;

public class NumeraHidroTests
{
    private const string Destino = "Identificação do elemento (Construção)";

    /// <summary>
    /// Builds one box as JSON. Its bounding box is the point ±1 in x and y; the checkbox named by
    /// marcado is set to 1, 'Caixa de Esgoto' to 0, and the destination is empty. Because extra is
    /// appended inside the parameters object, it must start with a comma.
    /// </summary>
    private static string Caixa(int id, double x, double y, string marcado, string extra = "", string categoria = "OST_PipeAccessory") => $@"
      {{ ""id"": {id}, ""class"": ""FamilyInstance"", ""category"": ""{categoria}"", ""family"": ""Caixa"", ""type"": ""60x60"",
        ""point"": [{x}, {y}, 0], ""bbox"": [[{x - 1}, {y - 1}, 0], [{x + 1}, {y + 1}, 1]],
        ""parameters"": {{ ""Profundidade da caixa"": 1.5, ""{marcado}"": 1, ""Caixa de Esgoto"": 0, ""{Destino}"": """" {extra} }} }}";

    [Fact]
    public void NumeraAsCaixasEmOrdemDeLeituraPorSigla()
    {
        // Boxes 1 (y 10) and 3 (y 5) are both inspection boxes and get 01 and 02, so higher y
        // comes first. Element 6 is a pipe and keeps 'x', and element 5 has an unknown checkbox.
        var ui = Modelo.Abrir($@"{{ ""elements"": [
            {Caixa(1, 0, 10, "Caixa de Inspeção")}, {Caixa(2, 5, 9, "Caixa de Gordura")},
            {Caixa(3, 2, 5, "Caixa de Inspeção")}, {Caixa(4, 1, 4, "Caixa de Sabão")}, {Caixa(5, 9, 0, "Outro")},
            {{ ""id"": 6, ""class"": ""FamilyInstance"", ""category"": ""OST_PipeCurves"", ""parameters"": {{ ""{Destino}"": ""x"" }} }} ] }}");

        Assert.Equal(Autodesk.Revit.UI.Result.Succeeded, Modelo.Rodar(new NumeraHidroCommand(), ui));

        Assert.Equal("CI-01", ui.Elemento<Element>(1).Texto(Destino));
        Assert.Equal("CDG-01", ui.Elemento<Element>(2).Texto(Destino));
        // The soap box gets only the code K, with no number.
        Assert.Equal("K", ui.Elemento<Element>(4).Texto(Destino));
        Assert.Equal("CI-02", ui.Elemento<Element>(3).Texto(Destino));
        Assert.Equal("", ui.Elemento<Element>(5).Texto(Destino));
        Assert.Equal("x", ui.Elemento<Element>(6).Texto(Destino));
        Assert.Contains("Caixas gravadas em '" + Destino + "': 4", Modelo.Dialogos);
        Assert.Contains("• CI: 2 (numeradas)", Modelo.Dialogos);
        Assert.Contains("• K: 1 (só a sigla)", Modelo.Dialogos);
        Assert.Contains("Caixas SEM regra (checkbox não reconhecido): 1", Modelo.Dialogos);
        Assert.Contains("[Outro] — 1 un.", Modelo.Dialogos);
        // The saved file holds the dialog text without its first line.
        Assert.Equal(Modelo.Dialogos.Substring(Modelo.Dialogos.IndexOf('\n') + 1),
            File.ReadAllText(Path.Combine(Path.GetTempPath(), "RalnetixNumeraHidro_Resultado.txt")));
    }

    [Fact]
    public void CaixaModeladaComoPecaHidrossanitariaTambemENumerada()
    {
        var ui = Modelo.Abrir($@"{{ ""elements"": [ {Caixa(1, 0, 0, "Caixa de Inspeção", categoria: "OST_PlumbingFixtures")} ] }}");
        Modelo.Rodar(new NumeraHidroCommand(), ui);
        Assert.Equal("CI-01", ui.Elemento<Element>(1).Texto(Destino));
    }

    [Fact]
    public void DestinoAusenteGastaONumeroESomenteLeituraEContado()
    {
        // All five boxes sit in one row at y 10, x 0 to 12, so they are taken in x order. Box 2
        // lacks the destination and box 4 has it read-only, yet both use up a number, which is why
        // 3 and 5 get CI-03 and CI-05.
        var ui = Modelo.Abrir($@"{{ ""elements"": [
            {Caixa(1, 0, 10, "Caixa de Inspeção")},
            {{ ""id"": 2, ""class"": ""FamilyInstance"", ""category"": ""OST_PipeAccessory"", ""point"": [3, 10, 0],
               ""parameters"": {{ ""Profundidade da caixa"": 1.0, ""Caixa de Inspeção"": 1 }} }},
            {Caixa(3, 6, 10, "Caixa de Inspeção")},
            {{ ""id"": 4, ""class"": ""FamilyInstance"", ""category"": ""OST_PipeAccessory"", ""point"": [9, 10, 0],
               ""parameters"": {{ ""Profundidade da caixa"": 1.0, ""Caixa de Inspeção"": 1, ""{Destino}"": {{ ""value"": """", ""readOnly"": true }} }} }},
            {{ ""id"": 5, ""class"": ""FamilyInstance"", ""category"": ""OST_PipeAccessory"", ""point"": [12, 10, 0],
               ""parameters"": {{ ""Profundidade da caixa"": 1.0, ""Caixa de Inspeção"": 1, ""Identificacao do Elemento (Construcao)"": """" }} }} ] }}");

        Modelo.Rodar(new NumeraHidroCommand(), ui);

        Assert.Equal("CI-01", ui.Elemento<Element>(1).Texto(Destino));
        Assert.Equal("CI-03", ui.Elemento<Element>(3).Texto(Destino));
        // Box 5 names the parameter without accents and with different casing, and it is still
        // written.
        Assert.Equal("CI-05", ui.Elemento<Element>(5).Texto("Identificacao do Elemento (Construcao)"));
        Assert.Contains($"Sem o parâmetro '{Destino}': 1", Modelo.Dialogos);
        Assert.Contains("Parâmetro somente-leitura: 1", Modelo.Dialogos);
    }

    [Fact]
    public void SemCaixasOuSemRegraNadaEGravado()
    {
        // A model with only a level has no hydraulic piece at all.
        var vazio = Modelo.Abrir(@"{ ""elements"": [ { ""id"": 1, ""class"": ""Level"", ""name"": ""Térreo"" } ] }");
        Modelo.Rodar(new NumeraHidroCommand(), vazio);
        Assert.Contains("Nenhuma peça hidrossanitária encontrada", Modelo.Dialogos);

        var semRegra = Modelo.Abrir($@"{{ ""elements"": [ {Caixa(1, 0, 0, "Outro")} ] }}");
        Modelo.Rodar(new NumeraHidroCommand(), semRegra);
        Assert.Contains("Nenhuma caixa casou as regras", Modelo.Dialogos);
        Assert.Contains("Caixa: Outro", Modelo.Dialogos);
        Assert.Equal("", semRegra.Elemento<Element>(1).Texto(Destino));
        // When no box matches a rule, nothing is written and the document stays unmodified.
        Assert.False(semRegra.ActiveUIDocument.Document.IsModified);
    }
}
