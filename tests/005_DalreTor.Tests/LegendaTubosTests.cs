/*
 * Drives the pipe-legend command against small JSON models opened with Modelo.Abrir and run
 * through Modelo.Rodar. It then checks the resulting view, its text notes and filled regions, and
 * the dialog text collected in Modelo.Dialogos. Modelo1 builds the shared model: view 10 is the
 * active floor plan, and each test injects its filter list. Beside it are three pipe filters, one
 * wall filter, a text type, a solid fill pattern with its region type and a drafting view family
 * type.
 */
using System.Linq;
using Autodesk.Revit.DB;
using DalreTor;
using Xunit;

public class LegendaTubosTests
{
    /// <summary>
    /// The extras text is spliced right after view 10 inside the elements array, so a caller must
    /// begin it with a comma, as the duplicate test does.
    /// </summary>
    private static string Modelo1(string filtrosDaVista, string extras = "") => $@"{{ ""activeView"": 10, ""elements"": [
        {{ ""id"": 1, ""class"": ""ParameterFilterElement"", ""name"": ""ES - Esgoto"", ""categories"": [""OST_PipeCurves""] }},
        {{ ""id"": 2, ""class"": ""ParameterFilterElement"", ""name"": ""AF - Água Fria"", ""categories"": [""OST_PipeCurves"", ""OST_PipeFitting""] }},
        {{ ""id"": 3, ""class"": ""ParameterFilterElement"", ""name"": ""AQ - Água Quente"", ""categories"": [""OST_PipeCurves""] }},
        {{ ""id"": 4, ""class"": ""ParameterFilterElement"", ""name"": ""Paredes"", ""categories"": [""OST_Walls""] }},
        {{ ""id"": 5, ""class"": ""TextNoteType"", ""name"": ""2.5 mm"", ""parameters"": {{ ""TEXT_SIZE"": 0.0082 }} }},
        {{ ""id"": 6, ""class"": ""FillPatternElement"", ""name"": ""<Preenchimento sólido>"", ""solid"": true }},
        {{ ""id"": 7, ""class"": ""FilledRegionType"", ""name"": ""Sólido"", ""foregroundPatternId"": 6 }},
        {{ ""id"": 8, ""class"": ""ViewFamilyType"", ""name"": ""Vista de desenho"", ""viewFamily"": ""Drafting"" }},
        {{ ""id"": 10, ""class"": ""ViewPlan"", ""name"": ""Térreo"", ""viewType"": ""FloorPlan"", ""filters"": [{filtrosDaVista}] }} {extras} ] }}";

    /// <summary>
    /// Filter 1 is colored through its surface pattern color and filter 2 through its line color,
    /// while filter 3 has no overrides; filter 4 is colored but applies to walls, so only 1 and 2
    /// should reach the legend.
    /// </summary>
    private const string Coloridos = @"
        { ""id"": 1, ""overrides"": { ""surfaceForegroundPatternColor"": [120, 60, 0] } },
        { ""id"": 2, ""overrides"": { ""projectionLineColor"": [0, 0, 255] } },
        { ""id"": 3 }, { ""id"": 4, ""overrides"": { ""projectionLineColor"": [9, 9, 9] } }";

    [Fact]
    public void CriaALegendaComOsFiltrosColoridosEmOrdemERefazNaSegundaVez()
    {
        var ui = Modelo.Abrir(Modelo1(Coloridos));
        var doc = ui.ActiveUIDocument.Document;

        // Running twice checks that a second run replaces the legend instead of adding one; view
        // 10 is made active again first because each run leaves the legend as the active view.
        for (int vez = 0; vez < 2; vez++)
        {
            ui.ActiveUIDocument.ActiveView = ui.Elemento<View>(10);
            Modelo.Rodar(new LegendaTubosCommand(), ui);

            var vistas = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().ToList();
            var legenda = Assert.Single(vistas, v => v.Name.StartsWith("LEGENDA - FILTROS DE TUBOS"));
            Assert.Equal("LEGENDA - FILTROS DE TUBOS", legenda.Name);
            Assert.Equal(ViewType.DraftingView, legenda.ViewType);
            Assert.Equal(legenda.Id, ui.ActiveUIDocument.ActiveView.Id);

            var textos = new FilteredElementCollector(doc, legenda.Id).OfClass(typeof(TextNote)).Cast<TextNote>().ToList();
            // The header comes first and the filters follow sorted by name, so AF precedes ES even
            // though ES has the lower id.
            Assert.Equal(new[] { "LEGENDA - TUBULAÇÃO", "AF - Água Fria", "ES - Esgoto" }, textos.Select(t => t.Text));
            var regioes = new FilteredElementCollector(doc, legenda.Id).OfClass(typeof(FilledRegion)).ToList();
            Assert.Equal(2, regioes.Count);
            // AF's line color is read back as the first region's fill color and ES's fill color as
            // the second region's line color, so either override kind can color a swatch.
            Assert.Equal(new byte[] { 0, 0, 255 }, Rgb(legenda.GetElementOverrides(regioes[0].Id).SurfaceForegroundPatternColor));
            Assert.Equal(new byte[] { 120, 60, 0 }, Rgb(legenda.GetElementOverrides(regioes[1].Id).ProjectionLineColor));
            // A higher Max.Y on the first region means the swatches run top-down in the same order
            // as the texts.
            Assert.True(regioes[0].get_BoundingBox(null).Max.Y > regioes[1].get_BoundingBox(null).Max.Y);
        }
        // Dialog text builds up over both runs; the uncolored pipe filter is reported as skipped,
        // while the wall filter is never named.
        Assert.Contains("Ignorados (sem cor): AQ - Água Quente", Modelo.Dialogos);
        Assert.DoesNotContain("Paredes", Modelo.Dialogos);
        Assert.Contains("VISTA DE DESENHO", Modelo.Dialogos);
    }

    [Fact]
    public void DuplicaUmaLegendaExistenteEApagaADeDesenhoAntiga()
    {
        // Legend view 20 is the template to copy, and drafting view 22 already carries the
        // legend's name as if left by an earlier run.
        var ui = Modelo.Abrir(Modelo1(Coloridos, @",
            { ""id"": 20, ""class"": ""View"", ""name"": ""Legenda 1"", ""viewType"": ""Legend"" },
            { ""id"": 21, ""class"": ""TextNote"", ""ownerViewId"": 20, ""typeId"": 5, ""text"": ""componente"" },
            { ""id"": 22, ""class"": ""ViewDrafting"", ""name"": ""LEGENDA - FILTROS DE TUBOS"" },
            { ""id"": 23, ""class"": ""TextNote"", ""ownerViewId"": 22, ""typeId"": 5, ""text"": ""antiga"" }"));

        Modelo.Rodar(new LegendaTubosCommand(), ui);

        var doc = ui.ActiveUIDocument.Document;
        var legenda = ui.ActiveUIDocument.ActiveView;
        // With a Legend view present the command copies it instead of creating a drafting view,
        // deletes the old drafting view 22 of the same name, and leaves the source legend's note
        // 21 in place.
        Assert.Equal(ViewType.Legend, legenda.ViewType);
        Assert.Equal("LEGENDA - FILTROS DE TUBOS", legenda.Name);
        Assert.Null(doc.GetElement(new ElementId(22)));
        Assert.NotNull(doc.GetElement(new ElementId(21)));
        // Three notes in the copy means only the header plus the two colored filters.
        Assert.Equal(3, new FilteredElementCollector(doc, legenda.Id).OfClass(typeof(TextNote)).GetElementCount());
        Assert.DoesNotContain("VISTA DE DESENHO", Modelo.Dialogos);
    }

    [Fact]
    public void SemFiltroColoridoOuSemSuporteNadaECriado()
    {
        // Filter 2 has a color but is hidden in the view and filter 3 has none, so nothing
        // qualifies; the report counts only filter 3 as uncolored, leaving the hidden one out.
        var ui = Modelo.Abrir(Modelo1(@"{ ""id"": 3 }, { ""id"": 2, ""visible"": false, ""overrides"": { ""projectionLineColor"": [0, 0, 255] } }"));
        Modelo.Rodar(new LegendaTubosCommand(), ui);
        Assert.Contains("não tem filtro de TUBULAÇÃO com cor", Modelo.Dialogos);
        Assert.Contains("Filtros de tubo SEM cor de override (1): AQ - Água Quente", Modelo.Dialogos);
        // IsModified stays false, so the refused run leaves the document untouched.
        Assert.False(ui.ActiveUIDocument.Document.IsModified);

        // A schedule as the active view is the unsupported case, answered by a dialog alone.
        var agenda = Modelo.Abrir(@"{ ""activeView"": 1, ""elements"": [ { ""id"": 1, ""class"": ""View"", ""name"": ""Tabela"", ""viewType"": ""Schedule"" } ] }");
        Modelo.Rodar(new LegendaTubosCommand(), agenda);
        Assert.Contains("não suporta filtros de vista", Modelo.Dialogos);
    }

    /// <summary>
    /// Flattens a Color into its three channels so Assert.Equal can compare them as a sequence.
    /// </summary>
    private static byte[] Rgb(Color c) => new[] { c.Red, c.Green, c.Blue };
}
