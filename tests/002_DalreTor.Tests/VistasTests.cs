/*
 * Runs the view, list, sheet, map and export services on the calculated M1 and checks the views,
 * overrides, tags, text notes and JSON they produce by reading the model back. Modelo3 adds the
 * types these services look up, each family built through Fam, which puts its symbol at the family
 * id plus one. Deleting 79, 81, or 47 and 49 therefore removes the pipe tag, the room tag or both
 * title blocks. Calculado runs Calcular first, and every later job goes through Tx in its own
 * transaction. The sheet jobs need the views from the earlier jobs to exist already.
 */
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
    /// <summary>
    /// Returns two JSON elements, each with a trailing comma: the Family and one FamilySymbol
    /// "Padrão" at id + 1. extra goes into the symbol, so the sheet sizes sit on the title block
    /// type.
    /// </summary>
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
        // raiz is inserted at the JSON root, which makes plan 82 the active view.
        var doc = M1(Modelo3, raiz: "\"activeView\": 82,");
        Calcular(doc, false);
        return doc;
    }

    /// <summary>
    /// Commits whatever the job returns. The delete-only jobs return 0 just to fit Func&lt;T&gt;.
    /// </summary>
    private static T Tx<T>(Document doc, Func<T> job)
    {
        using var t = new Transaction(doc, "Kit HID");
        t.Start();
        T r = job();
        t.Commit();
        return r;
    }

    /// <summary>
    /// Matches by name prefix and sorts by name, which fixes the order the expected arrays are
    /// written in.
    /// </summary>
    private static List<T> Vistas<T>(Document doc, string prefixo) where T : View =>
        new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().Where(v => v.Name.StartsWith(prefixo)).OrderBy(v => v.Name).ToList();

    private static T Vista<T>(Document doc, string nome) where T : View => Vistas<T>(doc, nome).Single(v => v.Name == nome);

    /// <summary>
    /// Keeps only view-specific elements, those whose OwnerViewId is v: the text notes, tags and
    /// filled regions drawn in it.
    /// </summary>
    private static List<T> Da<T>(Document doc, View v) where T : Element =>
        new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().Where(e => e.OwnerViewId == v.Id).ToList();

    /// <summary>
    /// The text notes are joined with "|" in collector order, the form the assertions compare.
    /// </summary>
    private static string Textos(Document doc, View v) => string.Join("|", Da<TextNote>(doc, v).Select(t => t.Text));

    private static string Rgb(Color c) => $"{c.Red},{c.Green},{c.Blue}";

    /// <summary>
    /// Single throws unless each tag marks exactly one local element. The ids are sorted, so the
    /// expected arrays do not depend on creation order.
    /// </summary>
    private static long[] Marcados(Document doc, View v) =>
        Da<IndependentTag>(doc, v).Select(t => t.GetTaggedLocalElementIds().Single().Value).OrderBy(i => i).ToArray();

    [Fact]
    public void ExplodidasPintamPorDnEtiquetamAlinhamEmColunasEGuardamALegenda()
    {
        var doc = Calculado();
        var ex = new HidExplodida(doc) { Escala = 25, Orientacao = "Iso SO" };
        string msg = null, rel = null;
        // msg and rel are assigned inside the lambda, so they have to be declared before it.
        int n = Tx(doc, () => ex.GerarTodas(out _, out msg, out rel));
        string relTags = Tx(doc, () => ex.CriarTagsPendentes(out int _));

        // One exploded view for each sub-piece: H-01.1, H-02.1 and H-02.2.
        Assert.Equal(3, n);
        Assert.Equal("3 vista(s) explodida(s) · 3 legenda(s) DN", msg);
        var v = Vista<View3D>(doc, "KIT HID - EXPLODIDA SUB PEÇA H-02.1");
        Assert.True(v.IsLocked);
        Assert.Equal(new XYZ(1, 1, -1).Normalize().ToString(), v.GetOrientation().ForwardDirection.ToString());   // "Iso SO" is no longer Iso NE
        Assert.Equal("30,170,220", Rgb(v.GetElementOverrides(new ElementId(10)).ProjectionLineColor));              // DN100
        Assert.Equal("30,170,220", Rgb(v.GetElementOverrides(new ElementId(30)).ProjectionLineColor));              // the ring: DN of S3's end beside it
        Assert.Equal("200,40,110", Rgb(Vista<View3D>(doc, "KIT HID - EXPLODIDA SUB PEÇA H-02.2").GetElementOverrides(new ElementId(13)).ProjectionLineColor));
        // The description is the family name followed by the DN of its run, which is 100 mm for
        // the junction.
        Assert.Equal("Junção Simples Esgoto DN100", doc.GetElement(new ElementId(11)).LookupParameter("RALNETIX_Descrição").AsString());
        var leg = Vista<ViewDrafting>(doc, "KIT HID - LEGENDA DN SUB PEÇA H-02.1");
        Assert.Equal("LEGENDA DN - SUB PEÇA H-02.1|DN 100", Textos(doc, leg));
        // The swatch is the legend's single filled region, painted in the same colour as the DN100
        // pipes.
        Assert.Equal("30,170,220", Rgb(leg.GetElementOverrides(Da<FilledRegion>(doc, leg).Single().Id).SurfaceForegroundPatternColor));
        // H-01.1 has 4 elements but only 3 tags queued, because the elbow 21 gets none.
        Assert.Contains("SUB PEÇA H-01.1: 4 elem. · 3 tag(s) na fila · DN 25", rel);

        // One tag per element, none on the ring nor on the elbow (FAMILIAS_SEM_TAG).
        Assert.Equal(new long[] { 10, 11, 12, 14 }, Marcados(doc, v));
        Assert.Equal(new long[] { 20, 22, 23 }, Marcados(doc, Vista<View3D>(doc, "KIT HID - EXPLODIDA SUB PEÇA H-01.1")));
        // 8 = 4 in H-02.1 + 3 in H-01.1 + 1 on S4 in H-02.2.
        Assert.Contains("8 tag(s) criada(s) em 3 vista(s)", relTags);

        string col = Tx(doc, () => HidExplodida.AjustarColunas(doc, 25, false));
        Assert.Contains("'KIT HID - EXPLODIDA SUB PEÇA H-02.1': 4 tag(s) · 2 à esquerda · 2 à direita", col);
        // Each tag head is projected onto the view's right and up directions. Grouping by the
        // rounded right coordinate counts the columns.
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
        // Same object: the locked view was reused, not deleted and recreated.
        Assert.Same(v, Vista<View3D>(doc, "KIT HID - EXPLODIDA SUB PEÇA H-02.1"));
        // The pipes 10 and 12 have lost their tags; only the junction 11 and the fixture 14 keep
        // one.
        Assert.Equal(new long[] { 11, 14 }, Marcados(doc, v));
        Assert.Contains("⚠ Sem tag de TUBO", rel);
        // 3 = 2 in H-02.1 + 1 on register 23 in H-01.1 + 0 in H-02.2, whose only element is a
        // pipe.
        Assert.Contains("Total: 3 vista(s) explodida(s) · 3 tag(s)", HidExplodida.CensoPosCommit(doc));

        // This model was never calculated, so it has no codes and nothing is generated. The call
        // runs outside a transaction.
        var nada = new HidExplodida(M1(Modelo3));
        Assert.Equal(0, nada.GerarTodas(out var aberta, out msg, out _));
        Assert.Equal("Nenhuma subpeça calculada — rode 'Calcular' antes.", msg);
    }

    [Fact]
    public void PlantasDeKitEPlantasGeraisPintamPorCodigoComLegendaEAmbientes()
    {
        var doc = Calculado();
        string msg = null;
        int n = Tx(doc, () => new HidPlantas(doc) { Escala = 50 }.GerarPlantasPorKit(out _, out msg));

        // Two plans per sub-piece, PLANTA-PECA and PLANTA-SUB, for three sub-pieces.
        Assert.Equal(6, n);
        Assert.Equal(new[] { "KIT HID - PLANTA-PECA SUB PEÇA H-01.1", "KIT HID - PLANTA-PECA SUB PEÇA H-02.1", "KIT HID - PLANTA-PECA SUB PEÇA H-02.2",
                             "KIT HID - PLANTA-SUB SUB PEÇA H-01.1", "KIT HID - PLANTA-SUB SUB PEÇA H-02.1", "KIT HID - PLANTA-SUB SUB PEÇA H-02.2" },
                     Vistas<ViewPlan>(doc, "KIT HID - PLANTA-").Select(v => v.Name));
        var sub = Vista<ViewPlan>(doc, "KIT HID - PLANTA-SUB SUB PEÇA H-02.2");
        // The scale of 50 set through Escala comes back as the plan's scale.
        Assert.Equal((1L, 50, ViewDiscipline.Coordination, true), (sub.LevelId.Value, sub.Scale, sub.Discipline, sub.CropBoxActive));
        Assert.InRange(sub.CropBox.Min.X, 2, 5);                                                  // cropped around S4 (x = 5), the water (x ≥ 12) is out
        Assert.InRange(sub.CropBox.Max.X, 5, 8);
        // Walls stay visible, faded to 80 transparency.
        Assert.Equal(80, sub.GetCategoryOverrides(new ElementId(BuiltInCategory.OST_Walls)).Transparency);
        Assert.Equal("0,100,255", Rgb(sub.GetElementOverrides(new ElementId(13)).ProjectionLineColor));   // piece H-02: 2nd colour of the series
        Assert.Equal(10.0, sub.GetViewRange().GetOffset(PlanViewPlane.TopClipPlane));
        var peca = Vista<ViewPlan>(doc, "KIT HID - PLANTA-PECA SUB PEÇA H-01.1");
        Assert.Equal("230,0,0", Rgb(peca.GetElementOverrides(new ElementId(22)).ProjectionLineColor));
        // The water run lies between x = 12 and 15, so its crop starts just left of it.
        Assert.InRange(peca.CropBox.Min.X, 9, 12);

        var geral = Tx(doc, () => new HidPlantas(doc).GerarPlantaGeral(false, out msg));
        Assert.Equal("'KIT HID - PLANTA GERAL PEÇAS' criada · 2 peças · 2 cor(es) + legenda · 2 ambiente(s) nomeado(s)", msg);
        // One parameter filter per piece code, read back in the order of the view's filter list.
        var filtros = geral.GetFilters().Select(f => (ParameterFilterElement)doc.GetElement(f)).ToList();
        Assert.Equal(new[] { "KIT HID PEÇA PEÇA H-01", "KIT HID PEÇA PEÇA H-02" }, filtros.Select(f => f.Name));
        Assert.Equal("0,100,255", Rgb(geral.GetFilterOverrides(filtros[1].Id).SurfaceForegroundPatternColor));
        // The filter's rule selects S4, which carries the code PEÇA H-02.
        Assert.True(filtros[1].GetElementFilter().PassesFilter(doc.GetElement(new ElementId(13))));
        // The room tag family from Fam(80) is loaded, so each of the two rooms gets a RoomTag.
        Assert.Equal(new[] { "BWC 55", "COZINHA" }, Da<RoomTag>(doc, geral).Select(t => t.Room.Name).OrderBy(x => x));
        Assert.Equal("LEGENDA - PEÇAS|PEÇA H-01  (COZINHA)|PEÇA H-02  (BWC 55)", Textos(doc, Vista<ViewDrafting>(doc, "KIT HID - LEGENDA PEÇAS")));

        // By sub-piece, with no room tag loaded: the room names go as 3 mm text.
        Tx(doc, () => { doc.Delete(new ElementId(81)); return 0; });
        var geralSub = Tx(doc, () => new HidPlantas(doc).GerarPlantaGeral(true, out msg));
        Assert.Contains("3 subpeças · 3 cor(es) + legenda · 2 ambiente(s) nomeado(s)", msg);
        Assert.Equal("BWC 55|COZINHA", Textos(doc, geralSub));
        // The names use a 3 mm text type named RALNETIX_KITHID_TXT_3.0mm. The template's only text
        // type, 43, is 2.5 mm.
        Assert.Equal("RALNETIX_KITHID_TXT_3.0mm", Da<TextNote>(doc, geralSub)[0].TextNoteType.Name);

        // Not calculated: without Garantir the piece parameter is missing, so the general plan
        // comes back null and no per-kit plans are made.
        var cru = M1(Modelo3);
        Assert.Null(Tx(cru, () => new HidPlantas(cru).GerarPlantaGeral(false, out msg)));
        Assert.Equal("Parâmetro 'RALNETIX_Peça HID' não encontrado — rode 'Calcular' antes.", msg);
        Assert.Equal(0, Tx(cru, () => new HidPlantas(cru).GerarPlantasPorKit(out _, out msg)));
    }

    [Fact]
    public void VistasListasEPranchasA4AchamCadaBlocoPeloCodigo()
    {
        var doc = Calculado();
        string msg = null;
        Assert.Equal(3, Tx(doc, () => new HidVistas(doc).GerarTodas(true, out msg)));
        Assert.Equal(new[] { "KIT HID - SUB PEÇA H-01.1", "KIT HID - SUB PEÇA H-02.1", "KIT HID - SUB PEÇA H-02.2" },
                     Vistas<View3D>(doc, "KIT HID - SUB").Select(v => v.Name));

        int criadas = 0, vazias = 0;
        // 5 lists = 2 pieces + 3 sub-pieces. None is empty and msg stays null.
        Tx(doc, () => new HidQuantitativos(doc).GerarListas(out criadas, out vazias, out msg));
        Assert.Equal((5, 0, (string)null), (criadas, vazias, msg));
        string lista = Textos(doc, Vista<ViewDrafting>(doc, "KIT HID - LISTA PEÇA H-02"));
        Assert.StartsWith("LISTA DE MATERIAIS - PEÇA H-02  (BWC 55)|QUANT.|UN.MED.|CÓD.SAP|DESCRIÇÃO|", lista);
        // Pipes are summed by length (1,07 m for S4; 2,44 m for S1 plus S3), and the other items
        // are counted as units.
        Assert.EndsWith("1,07|m|TUBO Pvc Esgoto DN 50mm|2,44|m|TUBO Pvc Esgoto DN 100mm|1|un.|Anel de vedação - 100 DN 100mm|1|un.|Junção Simples Esgoto - 100x50 DN 100mm|1|un.|Padrão DN 100mm", lista);
        Assert.EndsWith("1,07|m|TUBO Pvc Esgoto DN 50mm", Textos(doc, Vista<ViewDrafting>(doc, "KIT HID - LISTA SUB PEÇA H-02.2")));

        var ex = new HidExplodida(doc);
        // The sheets collect the views the earlier jobs made, so exploded views, tags and plans
        // are generated first.
        Tx(doc, () => ex.GerarTodas(out _, out _, out _));
        Tx(doc, () => ex.CriarTagsPendentes(out int _));
        Tx(doc, () => new HidPlantas(doc).GerarPlantasPorKit(out _, out _));
        var primeira = Tx(doc, () => new HidPranchas(doc).Gerar(out msg));

        // "6 com planta" means each of the 3 sheets holds both plans of its sub-piece.
        Assert.Equal("3 prancha(s) · 3 com vista explodida · 6 com planta · 3 com lista · 3 com legenda DN.", msg);
        var folhas = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().OrderBy(f => f.SheetNumber).ToList();
        Assert.Equal(new[] { "KH-01 SUB PEÇA H-01.1", "KH-02 SUB PEÇA H-02.1", "KH-03 SUB PEÇA H-02.2" }, folhas.Select(f => f.SheetNumber + " " + f.Name));
        Assert.Same(folhas[0], primeira);
        // Viewport, then view, then name, sorted: the sheet for H-02.1 holds all six views of that
        // sub-piece.
        var naFolha = folhas[1].GetAllViewports().Select(id => ((View)doc.GetElement(((Viewport)doc.GetElement(id)).ViewId)).Name).OrderBy(x => x);
        Assert.Equal(new[] { "KIT HID - EXPLODIDA SUB PEÇA H-02.1", "KIT HID - LEGENDA DN SUB PEÇA H-02.1", "KIT HID - LISTA SUB PEÇA H-02.1",
                             "KIT HID - PLANTA-PECA SUB PEÇA H-02.1", "KIT HID - PLANTA-SUB SUB PEÇA H-02.1", "KIT HID - SUB PEÇA H-02.1" }, naFolha);

        // 47 and 49 are the symbols of both title blocks, so none is left loaded.
        Tx(doc, () => { doc.Delete(new ElementId(47)); doc.Delete(new ElementId(49)); return 0; });
        Assert.Null(Tx(doc, () => new HidPranchas(doc).Gerar(out msg)));
        Assert.Equal("Nenhum carimbo (title block) carregado no projeto.", msg);
    }

    [Fact]
    public void MapaQuantitativoGeralPranchaA1EJson()
    {
        var doc = Calculado();
        string msg = null;
        // Until the two general plans, the map and the general list exist, the A1 sheet is refused
        // and null is returned.
        Assert.Null(Tx(doc, () => new HidPranchas(doc).GerarGeral(out msg)));
        Assert.Equal("Gere primeiro estas vistas: Planta Geral (Peças) · Planta Geral (Subpeças) · Mapa de Peças · Quantitativo Geral.", msg);

        var mapa = Tx(doc, () => new HidMapa(doc).Gerar(false, out msg));
        Assert.Equal("'KIT HID - MAPA DE PEÇAS' criada · 2 peças · 2 cor(es)", msg);
        Assert.Equal(new[] { "230,0,0", "0,100,255" }, mapa.GetFilters().Select(f => Rgb(mapa.GetFilterOverrides(f).ProjectionLineColor)));

        int itens = 0;
        var geral = Tx(doc, () => new HidQuantitativos(doc).GerarGeral("Tipo A", 3, out itens, out msg));
        Assert.Equal("KIT HID - QUANTITATIVO GERAL - Tipo A", geral.Name);
        string txt = Textos(doc, geral);
        Assert.StartsWith("LISTA DE MATERIAIS - TIPO A  (x3 apto)|QT/APTO|QT.TOTAL|", txt);
        Assert.Contains("|2,44|7,32|m|TUBO Pvc Esgoto DN 100mm|", txt);                   // QT.TOTAL = 3 × QT/APTO

        Tx(doc, () => new HidPlantas(doc).GerarPlantaGeral(false, out _));
        Tx(doc, () => new HidPlantas(doc).GerarPlantaGeral(true, out _));
        // Now that all four frames exist, the A1 sheet is built: 4 views plus 2 code-to-colour
        // legends make its 6 viewports.
        var a1 = Tx(doc, () => new HidPranchas(doc).GerarGeral(out msg));
        Assert.Equal(("KIT HID - PRANCHA GERAL", "KH-GERAL", 6), (a1.Name, a1.SheetNumber, a1.GetAllViewports().Count));
        Assert.StartsWith("Prancha Geral (A1) criada/atualizada com 4 quadro(s) + 2 legenda(s) código→cor", msg);

        // The JSON export, as BtnExportarJson_Click builds it (apartment "Tipo A", ×3).
        Directory.CreateDirectory(Path.Combine(casa, "Desktop"));
        var estrutura = new HidCalculator(doc).ObterEstrutura();
        // CalcularTudo groups the totals three ways. PorPeca and PorSubpeca are indexed with the
        // ids from ObterEstrutura, so each code must be present in both.
        var agrupado = new HidQuantitativos(doc).CalcularTudo();
        var info = doc.ProjectInformation;
        var dados = new HidJsonExporter.DadosExport
        {
            ProjetoNome = info.Name, ProjetoNumero = info.Number, ProjetoCliente = info.ClientName, Arquivo = doc.PathName,
            ApartamentoNome = "Tipo A", Multiplicador = 3, QuantitativoGeral = agrupado.Geral,
        };
        foreach (var p in estrutura)
        {
            var ap = new HidJsonExporter.PecaExport { Id = p.Id, Sistema = p.Sistema, Ambiente = p.Ambiente, Quantitativo = agrupado.PorPeca[p.Id] };
            foreach (var sp in p.SubPecas)
                ap.Subpecas.Add(new HidJsonExporter.SubPecaExport { Id = sp.Id, Diametro = sp.Diametro, Quantitativo = agrupado.PorSubpeca[sp.Id] });
            dados.Pecas.Add(ap);
        }
        string arq = HidJsonExporter.ExportarQuantitativos(dados, info.Name);
        // The returned path is the file written. Its name ends with the apartment name and two
        // digit groups of 8 and 6 before .json.
        Assert.Matches(@"Kit_Fabrica_Hidro_Tipo A_\d{8}_\d{6}\.json$", arq);
        var json = JsonNode.Parse(File.ReadAllText(arq));
        Assert.Equal(("ralnetix-kit-hid/quantitativo", 1), ((string)json["schema"], (int)json["versaoSchema"]));
        Assert.Equal(("Edifício X", "123", "Cliente Y"), ((string)json["projeto"]["nome"], (string)json["projeto"]["numero"], (string)json["projeto"]["cliente"]));
        // 2 pieces and 3 sub-pieces, as calculated, and the general item count GerarGeral
        // reported.
        Assert.Equal((2, 3, itens), ((int)json["resumo"]["totalPecas"], (int)json["resumo"]["totalSubpecas"], (int)json["resumo"]["totalItensGeral"]));
        var tubo = json["quantitativoGeral"].AsArray().First(i => (string)i["descricao"] == "TUBO Pvc Esgoto DN 100mm");
        // The DN100 pipe as read from the JSON: 2.44 m per apartment, 7.32 m for three, and its DN
        // as 100.0 mm.
        Assert.Equal((2.44, 7.32, "m", 100.0), ((double)tubo["quant"], (double)tubo["quantTotal"], (string)tubo["unidade"], (double)tubo["dnMm"]));
    }
}
