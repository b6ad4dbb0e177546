/*
 * Tests the panel builder on ModeloQuadro's models. Montar plans the slots from the load schedule
 * and writes the chosen symbols. Fiar then draws wires as conduits between the breakers' terminals
 * and the entering conduit. Other tests cover the phase-bar family fix, the diagnostic command and
 * the geometry and ordering helpers (Roteador, Fiacao, P3, Montador). The wiring tests need Montar
 * to run before Fiar so that the slots hold breakers. Each drawn wire is recognised by an
 * extensible-storage entity holding the panel's UniqueId and the wire's name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using DalreTor;
using DalreTor.Services;
using Xunit;

public class Quadro3DTests
{
    /// <summary>
    /// Looks the panel up again by its fixed id each time it is needed.
    /// </summary>
    static FamilyInstance Painel(Autodesk.Revit.UI.UIApplication ui) => ui.Elemento<FamilyInstance>(ModeloQuadro.Painel);
    /// <summary>
    /// Returns the first report line that starts with the slot name. The trailing space keeps
    /// "Posição 1" from matching "Posição 10".
    /// </summary>
    static string Linha(string texto, string inicio) => texto.Split('\n').First(l => l.StartsWith(inicio + " "));

    [Fact]
    public void Montar_PlanejaQuadroFixo_GravaAsPosicoes_EMarcaOsCircuitos()
    {
        var ui = Modelo.Abrir(ModeloQuadro.Json(false));
        var doc = ui.ActiveUIDocument.Document;
        string texto = Quadro3D.Montar(doc, Painel(ui), ModeloQuadro.Planilha(), new ParametrosDps(), out Plano plano);

        // DPS 275 V (1,1 × 380/√3 = 241 V → 275), fases + N nas posições DPS 1..4
        foreach (var d in new[] { "DPS 1", "DPS 2", "DPS 3", "DPS 4" }) Assert.Contains("DPS 275V 40kA", Linha(texto, d));
        Assert.Contains("Tripolar C63", Linha(texto, "Disjuntor Geral"));
        Assert.Contains("IDR tetrapolar 63A", Linha(texto, "IDR"));
        // The IDR is asked for 40 A but the model only has a 63 A four-pole IDR, so Montar uses
        // that one and warns.
        Assert.Contains("⚠ IDR: não há 40A — usei 63A", texto);
        Assert.Contains("circ 10 Banheiro (DR)", Linha(texto, "DPS 5"));
        Assert.Contains("(livre)", Linha(texto, "DPS 6"));
        // colunas A,B,C de cima para baixo: A na fileira 1, B na 2, AB nas fileiras 1-2 da outra coluna
        Assert.Contains("barramento A", Linha(texto, "Posição 1"));
        Assert.Contains("barramento B", Linha(texto, "Posição 3"));
        Assert.Contains("Bipolar C32", Linha(texto, "Posição 4"));
        Assert.Contains("ocupada pelo circ 9", Linha(texto, "Posição 2"));
        Assert.Contains("reserva", Linha(texto, "Posição 5"));
        // 10 + 16 = 26 slots: the top row plus the sixteen positions.
        Assert.Contains("10 posição(ões) trocada(s), 16 já estavam certas.", texto);

        var p = Painel(ui);
        // Slots store the chosen symbol's id. The main C63 becomes the three-pole symbol, circuit
        // 9 (two phases) becomes the two-pole symbol in Posição 4, and Posição 2, taken up by
        // circuit 9, stays free.
        Assert.Equal(ModeloQuadro.Tri, p.LookupParameter("Disjuntor Geral").AsElementId().Value);
        Assert.Equal(ModeloQuadro.Bi, p.LookupParameter("Posição 4").AsElementId().Value);
        Assert.Equal(ModeloQuadro.Livre, p.LookupParameter("Posição 2").AsElementId().Value);

        // a marca de cada disjuntor de circuito: "7" → "C07"; o geral fica sem marca
        Assert.Contains("marca do circuito: 4 disjuntor(es) marcado(s), 0 já certo(s)", texto);
        // Keeps only nested breakers with a non-empty mark and maps each mark to its symbol id.
        var marcas = p.GetSubComponentIds().Select(id => (FamilyInstance)doc.GetElement(id))
            .Where(e => (e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString() ?? "").Length > 0)
            .ToDictionary(e => e.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString(), e => e.Symbol.Id.Value);
        // Circuit numbers are zero-padded to two digits after the C.
        Assert.Equal(new[] { "C07", "C08", "C09", "C10" }, marcas.Keys.OrderBy(k => k));
        Assert.Equal(ModeloQuadro.Bi, marcas["C09"]);

        // um disjuntor com marca de circuito que ficou sem circuito é limpo na próxima marcação
        plano.Circuitos.Remove("Posição 3");
        // After Posição 3 is dropped from the plan, its breaker's mark belongs to no circuit.
        // MarcarCircuitos runs inside an open transaction here and reports 3 still right and 1
        // cleared.
        using (var t = new Transaction(doc, "t")) { t.Start(); Assert.Contains("3 já certo(s), 1 limpo(s)", FiacaoRevit.MarcarCircuitos(doc, p, plano)); t.Commit(); }
    }

    [Fact]
    public void Gerar_SemOsTiposDeCondutor_RecusaENaoCriaNada()
    {
        var ui = Modelo.Abrir(ModeloQuadro.Json(false));
        var doc = ui.ActiveUIDocument.Document;
        string r;
        using (var t = new Transaction(doc, "t"))
        {
            t.Start();
            // Without conductor types Gerar refuses, and its detail points to transferring the
            // project standards.
            r = FiacaoRevit.Gerar(doc, Painel(ui), null, ModeloQuadro.Planilha(), new OpcoesFiacao(), out string detalhe);
            Assert.Contains("Transferir normas de projeto", detalhe);
            t.Commit();
        }
        Assert.Equal("fiação NÃO gerada: faltam os tipos 'Condutor …'", r);
        Assert.Equal(0, new FilteredElementCollector(doc).OfClass(typeof(Conduit)).GetElementCount());
    }

    [Fact]
    public void Fiar_CriaOsEletrodutosDosBornesAteABoca_EApagarTiraSoADesteQuadro()
    {
        var ui = Modelo.Abrir(ModeloQuadro.Json(true));
        var doc = ui.ActiveUIDocument.Document;
        var q = ModeloQuadro.Planilha();
        Quadro3D.Montar(doc, Painel(ui), q, new ParametrosDps(), out _);
        // Montar and Fiar are called with no open transaction, unlike the FiacaoRevit calls in
        // this class.
        string r = Quadro3D.Fiar(doc, Painel(ui), q, new ParametrosDps(), out string detalhe);

        Assert.StartsWith("fiação: 19 de 19 fio(s)", r);
        // The entry is found from conduit 200 at X −100, Y 45 coming from above, and its C07
        // comment ties circuit 7 to it.
        Assert.Contains("eletroduto 200 · por CIMA · boca X -100 Y 45", detalhe);
        Assert.Contains("circuitos 7 (coment.)", detalhe);
        Assert.Contains("saída  0 → eletroduto 200 (por cima): circ 7 fase A, circ 7 neutro, circ 7 terra", detalhe);
        Assert.Contains("nenhum trecho torto", detalhe);

        // o fio de fase do circ 7: do borne de saída do disjuntor da Posição 1 (X −140 + 2, Z 100) até a boca (Z 300)
        var esq = Schema.Lookup(new Guid("bcf94c90-62fe-4551-b9bf-712219e23ebf"));
        var fios = new FilteredElementCollector(doc).OfClass(typeof(Conduit)).Cast<Conduit>()
            .Where(c => c.GetEntity(esq).IsValid()).ToList();
        Assert.All(fios, c => Assert.Equal(Painel(ui).UniqueId, c.GetEntity(esq).Get<string>("Quadro")));
        // Collects both endpoints of every segment of circuit 7's phase A wire, converted to mm.
        var fase = fios.Where(c => c.GetEntity(esq).Get<string>("Fio") == "circ 7 fase A")
                       .SelectMany(c => new[] { ((LocationCurve)c.Location).Curve.GetEndPoint(0), ((LocationCurve)c.Location).Curve.GetEndPoint(1) })
                       .Select(p => p * 304.8).ToList();
        Assert.Equal("Condutor Vermelho", doc.GetElement(fios.First(c => c.GetEntity(esq).Get<string>("Fio") == "circ 7 fase A").GetTypeId()).Name);
        Assert.Contains(fase, p => Math.Abs(p.X + 138) < 0.01 && Math.Abs(p.Z - 100) < 0.01);
        // Another endpoint lies at the box top, Z 300, within 10.5 mm of the entry's axis in X.
        Assert.Contains(fase, p => Math.Abs(p.Z - 300) < 0.01 && Math.Abs(p.X + 100) <= 10.5);
        Assert.True(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_ConduitFitting).GetElementCount() > 0);
        var filtros = doc.ActiveView.GetFilters().Select(id => doc.GetElement(id).Name).ToList();
        // A view filter per wire colour is added to the active view.
        Assert.Contains("RALNETIX - Fio Vermelho", filtros);

        // um eletroduto marcado por outro quadro fica
        Conduit outro;
        // Adds a conduit marked as belonging to another panel, so the test can check that deletion
        // keeps it.
        using (var t = new Transaction(doc, "t"))
        {
            t.Start();
            outro = Conduit.Create(doc, new ElementId(40), XYZ.Zero, new XYZ(1, 0, 0), ElementId.InvalidElementId);
            var ent = new Entity(esq); ent.Set("Quadro", "outro-quadro"); ent.Set("Fio", "x"); outro.SetEntity(ent);
            t.Commit();
        }
        // All marked elements minus that foreign conduit is the number the delete command must
        // report.
        int marcados = new FilteredElementCollector(doc).WherePasses(new ExtensibleStorageFilter(esq.GUID)).GetElementCount() - 1;
        Assert.Equal(Autodesk.Revit.UI.Result.Succeeded, Modelo.Rodar(new ApagarFiacaoCommand(), ui, ModeloQuadro.Painel));
        Assert.Contains($"apaguei {marcados} peça(s) da fiação do quadro", Modelo.Dialogos);
        var sobra = new FilteredElementCollector(doc).WherePasses(new ExtensibleStorageFilter(esq.GUID)).ToElementIds();
        Assert.Equal(new[] { outro.Id }, sobra);

        // de novo: a fiação anterior sai antes
        string r2 = Quadro3D.Fiar(doc, Painel(ui), q, new ParametrosDps(), out _);
        Assert.DoesNotContain("apaguei", r2);
        Assert.Contains("apaguei", Quadro3D.Fiar(doc, Painel(ui), q, new ParametrosDps(), out _));
    }

    [Fact]
    public void Fiar_QuadroDeTrilhos_AlimentaEmArcoAsPecasSemPente_EOPenteNaoGanhaFioDobrado()
    {
        // Builds a rail panel with or without the phase-bar family, runs Montar and Fiar, and
        // returns the wiring detail.
        string Fiar(bool comPente)
        {
            var ui = Modelo.Abrir(ModeloQuadro.Json(true, comPente, trilhos: true));
            var doc = ui.ActiveUIDocument.Document;
            var q = ModeloQuadro.Planilha();
            string plano = Quadro3D.Montar(doc, Painel(ui), q, new ParametrosDps(), out _);
            // o circuito com DR logo depois do IDR, no pente dele; um módulo vago antes do pente do geral
            Assert.Contains("trilho 2 · módulo 5 · circ 10 Banheiro · pente do DR", plano);
            Assert.Contains("trilho 2 · módulo 6 · vago, separa os pentes", plano);
            Quadro3D.Fiar(doc, Painel(ui), q, new ParametrosDps(), out string detalhe);
            return detalhe;
        }

        // sem a família de pente: trilho 1 = DPS 1-4, geral; trilho 2 = IDR, circ 10 (DR), vago, circ 7, 8, 9 (AB)
        string semPente = Fiar(false);
        Assert.Contains("pentes: o projeto não tem a família 'Barramento de Fase' — liguei por fio", semPente);
        foreach (var fio in new[] { "Disjuntor Geral → circ 7 fase A", "Disjuntor Geral → circ 8 fase B", "circ 7 → circ 9 fase A", "circ 8 → circ 9 fase B",
                                    "IDR → circ 10 fase C", "Disjuntor Geral → DPS 2 fase A", "Disjuntor Geral → DPS 3 fase B", "Disjuntor Geral → DPS 4 fase C" })
            Assert.Contains("✓ alimentação " + fio + " ", semPente);
        // Exactly eight feed lines carry a cross-section in mm², one for each feed listed above.
        Assert.Equal(8, semPente.Split('\n').Count(l => l.Contains(" alimentação ") && l.Contains(" mm² ")));
        Assert.Contains("✓ DPS 4 terra", semPente);

        // com os pentes postos: nenhum fio de alimentação, um só terra dos DPS (o pente de baixo junta as saídas)
        // e as fases dos fios de saída são os pinos do pente (circ 9 ficou em CA)
        string comPente = Fiar(true);
        Assert.Contains("pente do geral (circuitos): 'Barramento de Fase : Trifásico'", comPente);
        // With the bars, no feed wire is drawn, only one DPS earth remains, and circuit 9's output
        // phases come from the bar's pins, so one of them is C.
        Assert.DoesNotContain("alimentação", comPente);
        Assert.Contains("✓ DPS 1 terra", comPente);
        Assert.DoesNotContain("DPS 2 terra", comPente);
        Assert.Contains("✓ circ 9 fase C", comPente);
    }

    [Fact]
    public void CorrigirFamiliaPente_PoeOsDentesUmAUm_SoForaDeTransacao_EUmaVez()
    {
        var ui = Modelo.Abrir(ModeloQuadro.Json(false, comPente: true));
        var doc = ui.ActiveUIDocument.Document;
        using (var t = new Transaction(doc, "t"))
        {
            t.Start();
            // The family cannot be fixed inside a transaction, so only a message comes back, and
            // RollBack leaves the model unchanged.
            Assert.Equal("pente: a família 'Barramento de Fase' precisa de correção, mas não dá no meio de uma transação", FiacaoRevit.CorrigirFamiliaPente(doc));
            t.RollBack();
        }
        // sem a correção, 4 pinos trifásico quebram; 6 saem do tipo de 12 diminuindo 6
        var antes = FamiliaPente.Achar(doc);
        // Before the fix, no symbol serves 3 phases with 4 pins. For 6 pins, Trifásico (61) is
        // chosen with 6 to take off its 12.
        Assert.Null(antes.Escolher(3, 4, out _));
        Assert.Equal(61, antes.Escolher(3, 6, out int diminuir).Id.Value);
        Assert.Equal(6, diminuir);

        // Outside a transaction the fix runs.
        string r = FiacaoRevit.CorrigirFamiliaPente(doc);
        Assert.StartsWith("pente: corrigi a família 'Barramento de Fase'", r);
        Assert.Contains("pus 24 dentes um a um", r);
        Assert.Contains("comprimento como estava", r);
        // Both symbols get 1 in the version parameter.
        foreach (long id in new long[] { 61, 62 })
            Assert.Equal(1, doc.GetElement(new ElementId(id)).LookupParameter("Versão Ralnetix").AsInteger());
        Assert.NotNull(FamiliaPente.Achar(doc).Escolher(3, 4, out _));
        // Opens the family to count its 24 extrusions and read pin 07's formula; Close(false)
        // discards the family document.
        var fd = doc.EditFamily((Family)doc.GetElement(new ElementId(60)));
        Assert.Equal(24, new FilteredElementCollector(fd).OfClass(typeof(Extrusion)).GetElementCount());
        Assert.Equal("and(Pinos do pente >= 7, Fases > 0)", fd.FamilyManager.get_Parameter("Ralnetix pino 07").Formula);
        fd.Close(false);
        // A second run has nothing to fix and returns an empty string.
        Assert.Equal("", FiacaoRevit.CorrigirFamiliaPente(doc));
    }

    [Fact]
    public void Diagnostico_RelataAsSecoes_EASondaNaoDeixaRastro()
    {
        var ui = Modelo.Abrir(ModeloQuadro.Json(true));
        var doc = ui.ActiveUIDocument.Document;
        Quadro3D.Montar(doc, Painel(ui), ModeloQuadro.Planilha(), new ParametrosDps(), out _);
        // Snapshots every ElementId parameter of the panel, so the test can prove afterwards that
        // the probe restored them all.
        var antes = Painel(ui).Parameters.Cast<Parameter>().Where(p => p.StorageType == StorageType.ElementId)
                              .ToDictionary(p => p.Definition.Name, p => p.AsElementId().Value);

        Assert.Equal(Autodesk.Revit.UI.Result.Succeeded, Modelo.Rodar(new DiagnosticoCommand(), ui, ModeloQuadro.Painel));
        string d = Modelo.Dialogos;
        foreach (var s in new[] { "=== 1. O QUADRO SELECIONADO", "=== 1b. EIXOS", "=== 2. PEÇAS ANINHADAS", "=== 3. PEÇAS DENTRO",
                                  "=== 3b. FIOS", "=== 3c. FIAÇÃO", "=== 3d. ELETRODUTOS", "=== 4. CIRCUITOS", "=== 5. FAMÍLIAS", "=== 6. FAMÍLIA DO PENTE" })
            Assert.Contains(s, d);
        // 26 = 10 top slots + 16 positions; the two bar slots have no parameter.
        Assert.Contains("• 26 posição(ões) configuráveis no quadro", d);
        Assert.Contains("• 1 conduíte(s) de fio e 0 curva(s) dentro da caixa", d);
        Assert.Contains("'Disjuntor Geral' = 'TRIPOLAR 63A CURVA C' · aceita 6 tipo(s)", d);
        // Json(true) adds no phase-bar family.
        Assert.Contains("o projeto não tem a família de pente 'Barramento de Fase'", d);
        // a sonda pôs um disjuntor em cada posição e desfez
        Assert.Contains("26 de 26 posição(ões) achadas", d);
        // Each slot parameter must match its snapshot.
        foreach (var kv in antes) Assert.Equal(kv.Value, Painel(ui).LookupParameter(kv.Key).AsElementId().Value);
    }

    [Fact]
    public void Roteador_DesviaDoBloco_EFalhaQuandoEmparedado()
    {
        // Router over the box from (0,0,0) to (100,50,100).
        var r = new Roteador(new P3(0, 0, 0), new P3(100, 50, 100), 5, new P3(0, 0, 0), 0);
        // The block spans all of Y and Z 0–60 between X 40 and 60, so a path at Z 10 must climb
        // over it.
        r.Bloquear(new P3(40, 0, 0), new P3(60, 50, 60));
        // Both ends lie at Y 25, Z 10 on either side of the block, with Normal 4, the value Bornes
        // gives the top (+Z) terminals.
        var a = new Ponta { P = new P3(10, 25, 10), Normal = 4, Rabicho = 5 };
        var b = new Ponta { P = new P3(90, 25, 10), Normal = 4, Rabicho = 5 };
        // Both ends are reserved for wire 0 before routing.
        Assert.True(r.Reservar(0, a) && r.Reservar(0, b));
        var rota = r.Rotear(0, a, b, 3);
        Assert.NotNull(rota);
        Assert.Equal(a.P, rota[0]);
        Assert.Equal(b.P, rota[rota.Count - 1]);
        // The route rises above the block's top at Z 60.
        Assert.True(rota.Max(p => p.Z) > 60);
        // Each step changes exactly one coordinate, so the route is made only of axis-parallel
        // segments.
        for (int i = 1; i < rota.Count; i++)
            Assert.Equal(1, new[] { 0, 1, 2 }.Count(e => Math.Abs(rota[i][e] - rota[i - 1][e]) > 1e-9));

        // outro fio cercado por todos os lados não tem caminho
        var c = new Ponta { P = new P3(10, 25, 80), Normal = 4, Rabicho = 5 };
        var d = new Ponta { P = new P3(90, 25, 80), Normal = 4, Rabicho = 5 };
        Assert.True(r.Reservar(1, c) && r.Reservar(1, d));
        // The new block covers end c itself (X 10, Y 25, Z 80), so no route exists.
        r.Bloquear(new P3(0, 0, 70), new P3(30, 50, 100));
        Assert.Null(r.Rotear(1, c, d, 3));
    }

    [Fact]
    public void Regras_DosBornes_DoBarramento_EDoPente()
    {
        var p = new P3(1, 2, 3);
        Assert.Equal(3, p[2]);
        // Com replaces the coordinate at the given index: index 1 sets Y to 7. The distance from
        // the origin to (3,4,0) is 5.
        Assert.Equal(new P3(1, 7, 3), p.Com(1, 7));
        Assert.Equal(5, new P3(0, 0, 0).Dist(new P3(3, 4, 0)));

        // em pé: entrada em cima (+Z) e saída embaixo (−Z) por polo, 2 mm para dentro da face
        var topo = new Componente { Posicao = "Geral", Tipo = TipoPeca.Disjuntor, Polos = 2, Fileira = Fileira.Topo, Min = new P3(0, 0, 0), Max = new P3(36, 50, 80) };
        Fiacao.Bornes(topo, 12);
        // A 36 mm, two-pole breaker has 18 mm per pole, so the terminals sit at the pole centres,
        // X 9 and 27. The entry is 2 mm inside the top face at Z 80 − 2 = 78.
        Assert.Equal(new[] { 9.0, 27.0 }, topo.Entrada.Select(b => b.P.X));
        Assert.All(topo.Entrada, b => { Assert.Equal(4, b.Normal); Assert.Equal(78, b.P.Z); Assert.Equal(6, b.P.Y); });
        Assert.All(topo.Saida, b => { Assert.Equal(5, b.Normal); Assert.Equal(2, b.P.Z); });
        // deitado nas colunas: só a saída, para fora do quadro (−X à esquerda, +X à direita)
        foreach (var (fil, normal, x) in new[] { (Fileira.Esquerda, 1, 2.0), (Fileira.Direita, 0, 78.0) })
        {
            // An 80 mm-long breaker lying in a column has only an output: on the left with normal
            // 1 at X 0 + 2, on the right with normal 0 at X 80 − 2.
            var c = new Componente { Tipo = TipoPeca.Disjuntor, Polos = 1, Fileira = fil, Min = new P3(0, 0, 0), Max = new P3(80, 50, 18) };
            Fiacao.Bornes(c, 12);
            Assert.Empty(c.Entrada);
            Assert.Equal(normal, c.Saida.Single().Normal);
            Assert.Equal(x, c.Saida.Single().P.X);
        }

        // barramento A,B,C: o lado do eletroduto manda na coluna; sem lugar na fase, o primeiro livre (não certo)
        Func<int, string> letra = lin => "ABC"[(lin - 1) % 3].ToString();
        // The last list gives each piece's conduit side. The three-phase piece gets (−1, 0,
        // false), meaning no place.
        var lugares = Fiacao.PosicoesNoBarramento(new List<(int, string)> { (1, "A"), (1, "A"), (3, "ABC"), (1, "B") }, letra, 3, new List<int> { 1, -1, -1, -1 });
        Assert.Equal(new[] { (1, 1, true), (0, 1, true), (-1, 0, false), (0, 2, true) }, lugares);
        Assert.Equal((0, 1, false), Fiacao.PosicoesNoBarramento(new List<(int, string)> { (1, "B"), (1, "B"), (1, "B") }, letra, 3, null)[2]);
        // LetrasDe upper-cases the phase string and splits it into letters.
        Assert.Equal(new List<string> { "A", "B" }, Fiacao.LetrasDe("ab"));

        // pente: a ordem põe cada peça no pino da sua fase; depois do IDR (3 pinos de fase) começa em A
        var ordem = Fiacao.OrdemNoPente(new List<(int, string)> { (1, "C"), (1, "A"), (1, "B") }, 3, 3, out int inicio, out int acertos, 3);
        Assert.Equal((0, 3), (inicio, acertos));
        Assert.Equal(new[] { 1, 2, 0 }, ordem);
        // Five pins after an offset of 1 on a three-phase bar start at B.
        Assert.Equal("BCABC", Fiacao.FasesDosPinos(5, 3, 1));

        // caixa moldada: a corrente depois das palavras ("DISJUNTOR CAIXA MOLDADA TETRAPOLAR 100A") ou antes delas
        var cm = Modelo.Abrir(@"{ ""elements"": [ { ""id"": 1, ""class"": ""Family"", ""name"": ""DISJUNTOR CAIXA MOLDADA TETRAPOLAR"" },
            { ""id"": 2, ""class"": ""FamilySymbol"", ""name"": ""100A"", ""familyId"": 1 }, { ""id"": 3, ""class"": ""FamilySymbol"", ""name"": ""125A CAIXA MOLDADA"", ""familyId"": 1 } ] }");
        // Montador.Ler reads type, current and poles from the family and type names: TETRAPOLAR
        // gives 4 poles, and the current is read at either end of the type name.
        Assert.Equal((TipoPeca.CaixaMoldada, 100.0, 4), Lido(cm.Elemento<FamilySymbol>(2)));
        Assert.Equal((TipoPeca.CaixaMoldada, 125.0, 4), Lido(cm.Elemento<FamilySymbol>(3)));
        static (TipoPeca, double, int) Lido(FamilySymbol s) { var p = Montador.Ler(s); return (p.Tipo, p.A, p.Polos); }
    }
}
