using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using DalreTor.Services;
using Xunit;

/// <summary>
/// The view jobs of the window's buttons 1–10 and the JSON export, through the service calls the
/// window makes (each in its own transaction), on M1 as the calculation coded it: H-01.1 = water
/// (W1, elbow, W3, register), H-02.1 = fixture, S1, junction, S3 and the ring, H-02.2 = S4.
/// The model carries what a template has: view types, text, solid fill, title blocks A4/A1,
/// viewport types, the tag families, a room tag, an active plan and the project information.
/// </summary>
public partial class KitHidTests
{
    private static string Fam(long id, string cat, string nome, string extra = "") => $$"""
        { "id": {{id}}, "class": "Family", "name": "{{nome}}", "category": "{{cat}}" },
        { "id": {{id + 1}}, "class": "FamilySymbol", "name": "Padrão", "familyId": {{id}}, "category": "{{cat}}" {{extra}} },
        """;

    private static readonly string Modelo3 = """
        { "id": 40, "class": "ViewFamilyType", "name": "3D", "viewFamily": "ThreeDimensional" },
        { "id": 41, "class": "ViewFamilyType", "name": "Desenho", "viewFamily": "Drafting" },
        { "id": 42, "class": "ViewFamilyType", "name": "Planta", "viewFamily": "FloorPlan" },
        { "id": 43, "class": "TextNoteType", "name": "2.5 mm", "parameters": { "TEXT_SIZE": 0.0082 } },
        { "id": 44, "class": "FillPatternElement", "name": "Sólido", "solid": true },
        { "id": 45, "class": "FilledRegionType", "name": "Sólido", "foregroundPatternId": 44 },
        { "id": 70, "class": "ElementType", "name": "Título com linha", "category": "OST_Viewports" },
        { "id": 71, "class": "ElementType", "name": "Sem título", "category": "OST_Viewports" },
        { "id": 82, "class": "ViewPlan", "name": "Planta Baixa", "viewType": "FloorPlan", "levelId": 1 },
        { "id": 83, "class": "ProjectInfo", "name": "Edifício X", "number": "123", "parameters": { "Nome do cliente": "Cliente Y" } },
        """
        + Fam(46, "OST_TitleBlocks", "ZENMEVEX_INS_FOLHA-A4_2021_HID", ", \"parameters\": { \"SHEET_WIDTH\": 0.97, \"SHEET_HEIGHT\": 0.69 }")
        + Fam(48, "OST_TitleBlocks", "ZENMEVEX_INS_FOLHA-A1", ", \"parameters\": { \"SHEET_WIDTH\": 2.759, \"SHEET_HEIGHT\": 1.949 }")
        + Fam(72, "OST_PipeFittingTags", "Ralnetix_descrição conexões") + Fam(74, "OST_PlumbingFixtureTags", "Ralnetix-Descrição peças")
        + Fam(76, "OST_PipeAccessoryTags", "RALNETIX_descricao acessórios") + Fam(78, "OST_PipeTags", "Tag Tubo Comprimento")
        + Fam(80, "OST_RoomTags", "Etiqueta de ambiente");

    /// <summary>M1 with the template's content, calculated (what BtnCalcular_Click does).</summary>
    private static Document Calculado()
    {
        var doc = M1(Modelo3, raiz: "\"activeView\": 82,");
        Calcular(doc, false);
        return doc;
    }

    private static T Tx<T>(Document doc, Func<T> job)
    {
        using var t = new Transaction(doc, "Kit HID");
        t.Start();
        T r = job();
        t.Commit();
        return r;
    }

    private static List<T> Vistas<T>(Document doc, string prefixo) where T : View =>
        new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().Where(v => v.Name.StartsWith(prefixo)).OrderBy(v => v.Name).ToList();

    private static T Vista<T>(Document doc, string nome) where T : View => Vistas<T>(doc, nome).Single(v => v.Name == nome);

    private static List<T> Da<T>(Document doc, View v) where T : Element =>
        new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().Where(e => e.OwnerViewId == v.Id).ToList();

    private static string Textos(Document doc, View v) => string.Join("|", Da<TextNote>(doc, v).Select(t => t.Text));

    private static string Rgb(Color c) => $"{c.Red},{c.Green},{c.Blue}";

    private static long[] Marcados(Document doc, View v) =>
        Da<IndependentTag>(doc, v).Select(t => t.GetTaggedLocalElementIds().Single().Value).OrderBy(i => i).ToArray();

    [Fact]
    public void ExplodidasPintamPorDnEtiquetamAlinhamEmColunasEGuardamALegenda()
    {
        var doc = Calculado();
        var ex = new HidExplodida(doc) { Escala = 25, Orientacao = "Iso SO" };
        string msg = null, rel = null;
        int n = Tx(doc, () => ex.GerarTodas(out _, out msg, out rel));
        string relTags = Tx(doc, () => ex.CriarTagsPendentes(out int _));

        Assert.Equal(3, n);
        Assert.Equal("3 vista(s) explodida(s) · 3 legenda(s) DN", msg);
        var v = Vista<View3D>(doc, "KIT HID - EXPLODIDA SUB PEÇA H-02.1");
        Assert.True(v.IsLocked);
        Assert.Equal(new XYZ(1, 1, -1).Normalize().ToString(), v.GetOrientation().ForwardDirection.ToString());   // "Iso SO" is no longer Iso NE
        Assert.Equal("30,170,220", Rgb(v.GetElementOverrides(new ElementId(10)).ProjectionLineColor));              // DN100
        Assert.Equal("30,170,220", Rgb(v.GetElementOverrides(new ElementId(30)).ProjectionLineColor));              // the ring: DN of S3's end beside it
        Assert.Equal("200,40,110", Rgb(Vista<View3D>(doc, "KIT HID - EXPLODIDA SUB PEÇA H-02.2").GetElementOverrides(new ElementId(13)).ProjectionLineColor));
        Assert.Equal("Junção Simples Esgoto DN100", doc.GetElement(new ElementId(11)).LookupParameter("RALNETIX_Descrição").AsString());
        var leg = Vista<ViewDrafting>(doc, "KIT HID - LEGENDA DN SUB PEÇA H-02.1");
        Assert.Equal("LEGENDA DN - SUB PEÇA H-02.1|DN 100", Textos(doc, leg));
        Assert.Equal("30,170,220", Rgb(leg.GetElementOverrides(Da<FilledRegion>(doc, leg).Single().Id).SurfaceForegroundPatternColor));
        Assert.Contains("SUB PEÇA H-01.1: 4 elem. · 3 tag(s) na fila · DN 25", rel);

        // One tag per element, none on the ring nor on the elbow (FAMILIAS_SEM_TAG).
        Assert.Equal(new long[] { 10, 11, 12, 14 }, Marcados(doc, v));
        Assert.Equal(new long[] { 20, 22, 23 }, Marcados(doc, Vista<View3D>(doc, "KIT HID - EXPLODIDA SUB PEÇA H-01.1")));
        Assert.Contains("8 tag(s) criada(s) em 3 vista(s)", relTags);

        string col = Tx(doc, () => HidExplodida.AjustarColunas(doc, 25, false));
        Assert.Contains("'KIT HID - EXPLODIDA SUB PEÇA H-02.1': 4 tag(s) · 2 à esquerda · 2 à direita", col);
        var cabecas = Da<IndependentTag>(doc, v).Select(t => (t.TagHeadPosition.DotProduct(v.RightDirection), t.TagHeadPosition.DotProduct(v.UpDirection), t.HasLeader))
            .GroupBy(c => Math.Round(c.Item1, 6)).ToList();
        Assert.Equal(2, cabecas.Count);                                                          // two columns, each at one x
        foreach (var c in cabecas)
            Assert.Equal(6 * 25 / 304.8, Math.Abs(c.First().Item2 - c.Last().Item2), 6);           // rows 6 mm apart on paper at 1:25
        Assert.All(Da<IndependentTag>(doc, v), t => Assert.True(t.HasLeader));
        Assert.Contains("'KIT HID - EXPLODIDA SUB PEÇA H-02.1': travada · 4 tag(s)", HidExplodida.CensoPosCommit(doc));

        // A second run keeps the locked views (and their angle) and redoes their tags; without the
        // pipe tag family the pipes get none and the report says so.
        Tx(doc, () => { doc.Delete(new ElementId(79)); return 0; });
        var ex2 = new HidExplodida(doc);
        Tx(doc, () => ex2.GerarTodas(out _, out _, out rel));
        Tx(doc, () => ex2.CriarTagsPendentes(out int _));
        Assert.Same(v, Vista<View3D>(doc, "KIT HID - EXPLODIDA SUB PEÇA H-02.1"));
        Assert.Equal(new long[] { 11, 14 }, Marcados(doc, v));
        Assert.Contains("⚠ Sem tag de TUBO", rel);
        Assert.Contains("Total: 3 vista(s) explodida(s) · 3 tag(s)", HidExplodida.CensoPosCommit(doc));

        var nada = new HidExplodida(M1(Modelo3));
        Assert.Equal(0, nada.GerarTodas(out var aberta, out msg, out _));
        Assert.Equal("Nenhuma subpeça calculada — rode 'Calcular' antes.", msg);
    }
}
