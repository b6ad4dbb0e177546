/*
 * Exercises view generation per room end to end. A JSON model is opened with Modelo.Abrir,
 * AmbienteDetector.Detectar assigns pipes to rooms by their room parameter and splits them by
 * system abbreviation into HID and SAN, and VistasAmbienteCommand.Gerar turns the selected rooms
 * into plan and isometric views per discipline. Assertions read the views back by name and check
 * their crop or section boxes and which elements each one hides. The summary is read through
 * Modelo.Dialogos from the shared TaskDialog.Mostrados list. The two booleans given to Gerar
 * switch plans and isometrics on, as the view counts show.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalreTor;
using DalreTor.Models;
using DalreTor.Services;
using Xunit;

public class VistasAmbienteTests
{
    /// <summary>
    /// Builds one pipe as JSON, running at height 1 from (x0,y0) to (x1,y1); extra is spliced in
    /// right after the curve, so it has to begin with a comma, as the typeId case does.
    /// </summary>
    private static string Tubo(int id, double x0, double y0, double x1, double y1, string ambiente, string abrev, string extra = "") => $@"
      {{ ""id"": {id}, ""class"": ""Element"", ""category"": ""OST_PipeCurves"", ""curve"": [[{x0}, {y0}, 1], [{x1}, {y1}, 1]] {extra},
        ""parameters"": {{ ""Ambiente (Construção)"": ""{ambiente}"", ""Abreviatura do sistema"": ""{abrev}"" }} }}";

    // Banheiro (0,0,0)-(3,2,3) m; Cozinha beside it; Depósito with no level; Área técnica not placed.
    private static string Modelo14(bool tipo3d = true) => $@"{{ ""elements"": [
      {{ ""id"": 1, ""class"": ""Level"", ""name"": ""Térreo"", ""elevation"": 0 }},
      {{ ""id"": 2, ""class"": ""ViewFamilyType"", ""name"": ""Planta de piso"", ""viewFamily"": ""FloorPlan"" }},
      {(tipo3d ? @"{ ""id"": 3, ""class"": ""ViewFamilyType"", ""name"": ""Vista 3D"", ""viewFamily"": ""ThreeDimensional"" }," : "")}
      {{ ""id"": 5, ""class"": ""ElementType"", ""name"": ""Tubo AF"", ""parameters"": {{ ""Abreviatura do sistema"": ""AF"" }} }},
      {{ ""id"": 10, ""class"": ""Room"", ""name"": ""Banheiro"", ""number"": ""1"", ""levelId"": 1, ""bbox"": [[0, 0, 0], [9.843, 6.562, 9.843]] }},
      {{ ""id"": 11, ""class"": ""Space"", ""name"": ""Cozinha"", ""number"": ""2"", ""levelId"": 1, ""bbox"": [[20, 0, 0], [30, 10, 9.843]] }},
      {{ ""id"": 12, ""class"": ""Room"", ""name"": ""Depósito"", ""bbox"": [[40, 0, 0], [45, 5, 9]] }},
      {{ ""id"": 13, ""class"": ""Room"", ""name"": ""Área técnica"", ""levelId"": 1 }},
      {Tubo(21, 1, 1, 5, 1, "Banheiro", "AF")}, {Tubo(22, 1, 2, 5, 2, "banheiro ", "", @", ""typeId"": 5")},
      {Tubo(23, 1, 3, 5, 3, "Banheiro", "ES")}, {Tubo(25, 1, 4, 5, 4, "Banheiro", "GAS")},
      {Tubo(24, 60, 1, 65, 1, "", "AF")}, {Tubo(31, 21, 1, 25, 1, "Cozinha", "AQ")}, {Tubo(32, 21, 3, 25, 3, "Cozinha", "EP")},
      {Tubo(41, 41, 1, 44, 1, "Depósito", "AF")}, {Tubo(42, 70, 1, 72, 1, "Área técnica", "ES")},
      {{ ""id"": 40, ""class"": ""Element"", ""category"": ""OST_Walls"", ""curve"": [[-5, 3, 0], [15, 3, 0]] }} ] }}";

    /// <summary>
    /// Single throws when no view, or more than one view, of type T has that name, so each call
    /// also asserts that the name exists exactly once.
    /// </summary>
    private static T Vista<T>(Document doc, string nome) where T : View =>
        new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().Single(v => v.Name == nome);

    private static bool Oculto(Document doc, View v, long id) => doc.GetElement(new ElementId(id)).IsHidden(v);

    [Fact]
    public void GeraPlantaEIsometricoPorAmbienteEDisciplinaOcultandoAOutra()
    {
        var doc = Modelo.Abrir(Modelo14()).ActiveUIDocument.Document;
        var cfg = new DisciplinaConfig();
        var ambientes = new AmbienteDetector(doc, cfg).Detectar();

        var ban = ambientes.Single(a => a.Nome == "Banheiro");
        // Pipe 22 reaches the room even though its value is lowercase with a trailing space, and
        // GAS pipe 25 is included though it belongs to neither discipline; pipe 24, with an empty
        // room, stays out.
        Assert.Equal(new[] { 21L, 22, 23, 25 }, ban.TodosIds.Select(i => i.Value).OrderBy(i => i));
        // Pipe 22 has an empty abbreviation yet counts as HID, because its type, id 5, carries AF.
        Assert.Equal(new[] { 21L, 22 }, ban.HidIds.Select(i => i.Value).OrderBy(i => i));
        Assert.Equal(new[] { 23L }, ban.SanIds.Select(i => i.Value));
        Assert.Equal("Banheiro   •   HID: 2   |   SAN: 1   •   Térreo", ban.Resumo);
        // All four rooms and spaces are detected, including the one without a level and the one
        // without a box; they are sorted out only when views are made.
        Assert.Equal(4, ambientes.Count);

        TaskDialog.Mostrados.Clear();
        // Gerar is called directly rather than through Execute, so the dialog list is cleared by
        // hand beforehand.
        Assert.Equal(Result.Succeeded, VistasAmbienteCommand.Gerar(doc, cfg, ambientes, true, true));

        var hidPlanta = Vista<ViewPlan>(doc, "BC - Banheiro - HID - PLANTA");
        Assert.Equal(new ElementId(1), hidPlanta.LevelId);
        Assert.Equal(25, hidPlanta.Scale);
        Assert.Equal(ViewDetailLevel.Fine, hidPlanta.DetailLevel);
        Assert.Equal(DisplayStyle.FlatColors, hidPlanta.DisplayStyle);
        Assert.True(hidPlanta.CropBoxActive && hidPlanta.CropBoxVisible);
        // The crop box is the room box grown by 0.984252 on every side: x max 9.843 + 0.984252 =
        // 10.827252, y max 6.562 + 0.984252 = 7.546252, and each min 0 - 0.984252.
        Assert.True(hidPlanta.CropBox.Min.IsAlmostEqualTo(new XYZ(-0.984252, -0.984252, -0.984252), 1e-6));
        Assert.True(hidPlanta.CropBox.Max.IsAlmostEqualTo(new XYZ(10.827252, 7.546252, 10.827252), 1e-6));
        // Inside the room the plan hides the other discipline's pipes and also the unclassified
        // GAS pipe, while wall 40, which is not a room pipe, stays visible.
        Assert.True(Oculto(doc, hidPlanta, 23) && Oculto(doc, hidPlanta, 25));
        Assert.False(Oculto(doc, hidPlanta, 21) || Oculto(doc, hidPlanta, 22) || Oculto(doc, hidPlanta, 40));

        var sanPlanta = Vista<ViewPlan>(doc, "BC - Banheiro - SAN - PLANTA");
        Assert.True(Oculto(doc, sanPlanta, 21) && Oculto(doc, sanPlanta, 22) && Oculto(doc, sanPlanta, 25));
        Assert.False(Oculto(doc, sanPlanta, 23));

        var hidIso = Vista<View3D>(doc, "BC - Banheiro - HID - ISO");
        Assert.True(hidIso.IsSectionBoxActive);
        Assert.True(hidIso.GetSectionBox().Max.IsAlmostEqualTo(new XYZ(10.827252, 7.546252, 10.827252), 1e-6));
        // Unlike the plan, the isometric hides the wall.
        Assert.True(Oculto(doc, hidIso, 23) && Oculto(doc, hidIso, 40));
        // Pipes outside the room are left visible, such as 24, which has no room, and 31 in
        // Cozinha.
        Assert.False(Oculto(doc, hidIso, 21) || Oculto(doc, hidIso, 24) || Oculto(doc, hidIso, 31));
        var sanIso = Vista<View3D>(doc, "BC - Banheiro - SAN - ISO");
        Assert.True(Oculto(doc, sanIso, 21) && Oculto(doc, sanIso, 22) && Oculto(doc, sanIso, 40));
        // EP pipe 32 is hidden in Cozinha's HID plan, so EP is not a HID abbreviation by default.
        Assert.True(Oculto(doc, Vista<ViewPlan>(doc, "BC - Cozinha - HID - PLANTA"), 32));

        // Depósito has no level: its isometric only; Área técnica is not placed: nothing.
        Vista<View3D>(doc, "BC - Depósito - HID - ISO");
        // Nine views: four each for Banheiro and Cozinha, plus a single HID isometric for
        // Depósito, whose only pipe is AF. The count also shows that the model starts with no
        // views.
        Assert.Equal(9, new FilteredElementCollector(doc).OfClass(typeof(View)).GetElementCount());
        string d = Modelo.Dialogos;
        Assert.Contains("Ambientes processados: 4", d);
        // The HID isometrics are Banheiro, Cozinha and Depósito; the SAN ones are Banheiro and
        // Cozinha.
        Assert.Contains("Vistas criadas: 9  (plantas HID 2, SAN 2; isométricos HID 3, SAN 2)", d);
        Assert.Contains("Ambiente 'Depósito' sem nível definido — plantas ignoradas.", d);
        Assert.Contains("Ambiente 'Área técnica' sem geometria — ignorado.", d);
        Assert.DoesNotContain("Erros", d);
    }

    [Fact]
    public void SegundaRodadaNumeraOsNomesEConfigDaJanelaValem()
    {
        var doc = Modelo.Abrir(Modelo14()).ActiveUIDocument.Document;
        var cfg = new DisciplinaConfig();
        VistasAmbienteCommand.Gerar(doc, cfg, new AmbienteDetector(doc, cfg).Detectar(), true, true);

        // What the window's Gerar does: the fields go into the config, the rooms are detected
        // again, the unticked ones stay out.
        cfg.AbreviaturasHid = DisciplinaConfig.ParseAbreviaturas("AF; gas");
        // ParseAbreviaturas splits on the semicolon, and "gas" then matches pipe 25's GAS, so the
        // match ignores case.
        var ambientes = new AmbienteDetector(doc, cfg).Detectar();
        foreach (var a in ambientes) a.Selecionado = a.Nome == "Banheiro";
        // Pipes 21, 22 and now 25 make three HID pipes.
        Assert.Equal(3, ambientes.Single(a => a.Nome == "Banheiro").QtdHid);
        VistasAmbienteCommand.Gerar(doc, cfg, ambientes, true, false);

        // The first run already took the plain name, so this plan gets the (2) suffix. The earlier
        // plan still hides 25 because existing views are left as they were.
        var segunda = Vista<ViewPlan>(doc, "BC - Banheiro - HID - PLANTA (2)");
        Assert.False(Oculto(doc, segunda, 25));
        Assert.True(Oculto(doc, Vista<ViewPlan>(doc, "BC - Banheiro - HID - PLANTA"), 25));
        // Mostrados is not cleared in this test, so Dialogos holds the text of every run so far.
        Assert.Contains("Ambientes processados: 1", Modelo.Dialogos);
        Assert.Contains("Vistas criadas: 2  (plantas HID 1, SAN 1; isométricos HID 0, SAN 0)", Modelo.Dialogos);

        // A whitespace-only prefix drops both the prefix and its separator from the name; that
        // name is new, so it takes no number.
        cfg.PrefixoVista = " ";
        VistasAmbienteCommand.Gerar(doc, cfg, ambientes, true, false);
        Vista<ViewPlan>(doc, "Banheiro - SAN - PLANTA");

        foreach (var a in ambientes) a.Selecionado = false;
        // With nothing selected, Gerar creates no view and returns Cancelled.
        Assert.Equal(Result.Cancelled, VistasAmbienteCommand.Gerar(doc, cfg, ambientes, true, true));
        Assert.Contains("Nenhum ambiente selecionado.", Modelo.Dialogos);
    }

    [Fact]
    public void MesmoNomeEmNiveisDiferentesFicaComOsElementosDoSeuNivel()
    {
        // Two rooms share the name Banheiro on different levels, and each pipe carries a levelId.
        var doc = Modelo.Abrir(@"{ ""elements"": [
          { ""id"": 1, ""class"": ""Level"", ""name"": ""Térreo"", ""elevation"": 0 },
          { ""id"": 2, ""class"": ""Level"", ""name"": ""1º Pavimento"", ""elevation"": 10 },
          { ""id"": 10, ""class"": ""Room"", ""name"": ""Banheiro"", ""levelId"": 1, ""bbox"": [[0, 0, 0], [10, 10, 9]] },
          { ""id"": 11, ""class"": ""Room"", ""name"": ""Banheiro"", ""levelId"": 2, ""bbox"": [[0, 0, 10], [10, 10, 19]] },
          { ""id"": 21, ""class"": ""Pipe"", ""category"": ""OST_PipeCurves"", ""levelId"": 1, ""curve"": [[1, 1, 1], [5, 1, 1]],
            ""parameters"": { ""Ambiente (Construção)"": ""Banheiro"", ""Abreviatura do sistema"": ""AF"" } },
          { ""id"": 22, ""class"": ""Pipe"", ""category"": ""OST_PipeCurves"", ""levelId"": 2, ""curve"": [[1, 1, 11], [5, 1, 11]],
            ""parameters"": { ""Ambiente (Construção)"": ""Banheiro"", ""Abreviatura do sistema"": ""ES"" } } ] }").ActiveUIDocument.Document;
        var ambientes = new AmbienteDetector(doc, new DisciplinaConfig()).Detectar();

        // Each Banheiro is found by its level name, so both must exist exactly once.
        var terreo = ambientes.Single(a => a.NivelNome == "Térreo");
        var pav1 = ambientes.Single(a => a.NivelNome == "1º Pavimento");
        // Both pipes name Banheiro, yet each room receives only the pipe on its own level.
        Assert.Equal(new[] { 21L }, terreo.TodosIds.Select(i => i.Value));
        Assert.Equal(new[] { 21L }, terreo.HidIds.Select(i => i.Value));
        Assert.Equal(new[] { 22L }, pav1.TodosIds.Select(i => i.Value));
        Assert.Equal(new[] { 22L }, pav1.SanIds.Select(i => i.Value));
    }

    [Fact]
    public void SemTipoDeVista3DOuSemAmbientes()
    {
        var doc = Modelo.Abrir(Modelo14(tipo3d: false)).ActiveUIDocument.Document;
        var cfg = new DisciplinaConfig();
        TaskDialog.Mostrados.Clear();
        VistasAmbienteCommand.Gerar(doc, cfg, new AmbienteDetector(doc, cfg).Detectar(), true, true);
        // Without a 3D view family type, isometrics are skipped with a notice while plans are
        // still made: 4 = HID and SAN plans for Banheiro and Cozinha.
        Assert.Contains("Nenhum tipo de vista 3D encontrado — isométricos não serão gerados.", Modelo.Dialogos);
        Assert.Contains("Vistas criadas: 4  (plantas HID 2, SAN 2; isométricos HID 0, SAN 0)", Modelo.Dialogos);

        var vazio = Modelo.Abrir(@"{ ""elements"": [ { ""id"": 1, ""class"": ""Level"", ""name"": ""Térreo"" } ] }");
        // A model holding only a level goes through Execute via Modelo.Rodar, which clears the
        // dialogs itself, and stops with Cancelled.
        Assert.Equal(Result.Cancelled, Modelo.Rodar(new VistasAmbienteCommand(), vazio));
        Assert.Contains("Nenhum ambiente (Room ou Space) encontrado no modelo.", Modelo.Dialogos);
    }
}
