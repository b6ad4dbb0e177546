/*
 * Tests the single-line diagram feature in two halves. QuadroCargas.Ler reads a load-forecast
 * workbook into Quadro objects, DPS parameters and a summary. Unifilar measures an example diagram
 * into a Molde and generates or updates one drafting view per panel. Aba and Planilha hand-build a
 * minimal .xlsx zip with workbook, relationships and one sheet per tab, writing numbers as values
 * and text as inline strings; PlanilhaF1 is the shared fixture. Modelo_ builds a JSON model with
 * the detail families, optionally an example diagram, and NaVista reads instances of one family
 * back in top-to-bottom order.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using Autodesk.Revit.DB;
using DalreTor.Services;
using Xunit;

public class UnifilarTests
{
    // ---------- a planilha de previsão de cargas (gaps/013.md F1) ----------

    // linhas 5 (nomes) e 6 (cabeçalho), colunas B..P; os quadros começam na linha 7
    const string Nomes = "|OBSERVAÇÃO|CARGA TOTAL|TENSÃO (V)|FASES|A|B|C|PROTEÇÃO||CONDUTOR|DR DO CIRCUITO|QDC (VA)|IDR|";
    const string Cab = "CIRCUITO||(VA)||(1F/2F/3F)|||||CURVA|||||Nº DE IDRS NO QUADRO";

    /// <summary>
    /// Puts Nomes and Cab on rows 5 and 6, then the given lines from row 7. Each non-empty piece
    /// becomes 'REF=value'; for example piece 0 of the first line becomes B5.
    /// </summary>
    static string[] Aba(params string[] linhas)
    {
        var c = new List<string>();
        var todas = new[] { Nomes, Cab }.Concat(linhas).ToArray();
        for (int l = 0; l < todas.Length; l++)
        {
            string[] v = todas[l].Split('|');
            for (int k = 0; k < v.Length; k++) if (v[k].Length > 0) c.Add(Xlsx.Coluna(k + 2) + (l + 5) + "=" + v[k]);
        }
        return c.ToArray();
    }

    /// <summary>
    /// Each tab is a name, a hidden flag and a list of 'REF=value' cells.
    /// </summary>
    static string Planilha(params (string Nome, bool Oculta, string[] Celulas)[] abas)
    {
        string caminho = Path.Combine(Path.GetTempPath(), "plan-" + System.Guid.NewGuid().ToString("N") + ".xlsx");
        using (var zip = ZipFile.Open(caminho, ZipArchiveMode.Create))
        {
            // UTF-8 without a byte-order mark.
            void Escrever(string nome, string xml) { using (var w = new StreamWriter(zip.CreateEntry(nome).Open(), new UTF8Encoding(false))) w.Write(xml); }
            const string ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";
            // Tabs are numbered from 1 in order, and sheetId, rId and the sheet file share that
            // number; hidden tabs get state="hidden".
            Escrever("xl/workbook.xml", $"<workbook {ns}><sheets>" + string.Concat(abas.Select((a, i) =>
                $"<sheet name=\"{a.Nome}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"{(a.Oculta ? " state=\"hidden\"" : "")}/>")) + "</sheets></workbook>");
            Escrever("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + string.Concat(abas.Select((a, i) =>
                $"<Relationship Id=\"rId{i + 1}\" Target=\"worksheets/sheet{i + 1}.xml\"/>")) + "</Relationships>");
            // Every cell of a sheet goes into a single row element, and the r attribute carries
            // each cell's real position.
            for (int i = 0; i < abas.Length; i++)
                Escrever($"xl/worksheets/sheet{i + 1}.xml", $"<worksheet {ns}><sheetData><row>" + string.Concat(abas[i].Celulas.Select(c =>
                {
                    // Split at the first '=', so a value may itself contain '='; the value is
                    // XML-escaped.
                    string r = c.Substring(0, c.IndexOf('=')), v = SecurityElement.Escape(c.Substring(c.IndexOf('=') + 1));
                    // A value that parses as an invariant number becomes a numeric cell; anything
                    // else becomes an inline string, so no formulas or shared strings are written.
                    return double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _)
                        ? $"<c r=\"{r}\"><v>{v}</v></c>" : $"<c r=\"{r}\" t=\"inlineStr\"><is><t>{v}</t></is></c>";
                })) + "</row></sheetData></worksheet>");
        }
        return caminho;
    }

    /// <summary>
    /// QD-01 and QD-02 are panels with a TOTAL row, and QD-03 has none. DPS, LISTAS and BODY are
    /// hidden; LISTAS marks QD-02 as subordinate, and QDC gives QD-02's busbar and reserves. BODY
    /// has a header cell yet yields no panel.
    /// </summary>
    static string PlanilhaF1() => Planilha(
        ("QD-01", false, Aba(
            "1|ILUMINAÇÃO SALA|600||1F|600|||10|B|1.5|GRUPO|||",
            "2|TUG COZINHA|1800||1F||1800||20|C|2.50|GRUPO|||",
            "3|CHUVEIRO|5400||2F|2700|2700||32|C|6|-|||",
            "4|QD-02|3000||3F|1000|1000|1000|25|C|4||3000||",
            "TOTAL|AG5|10800|380|3F||||50|C|10|40||CLASSICO - 2P/30 A|1")),
        ("QD-02", false, Aba("1|TUG ÁREA|1200||1F|||1200|16|C|2.5||||", "TOTAL||1200|220|1F||||25|C|4||||")),
        ("QD-03", false, Aba("1|TUG|100||1F|100|||10|C|2.5||||")),
        ("DPS", true, new[] { "B3=Imax adotado (kA)", "C3=20", "B4=Esquema de aterramento", "C4=TT", "B5=Fator Uc/U0 - TT", "C5=1.55",
                              "F2=Série comercial", "F3=175", "F4=275", "F5=320", "F6=440" }),
        ("QDC", false, new[] { "B10=Quadro", "C10=Tipo do barramento", "D10=Reserva (módulos)", "B11=QD-02", "C11=Espinha de peixe", "D11=5" }),
        ("LISTAS", true, new[] { "A1=ABA", "B1=SUBORDINADO", "A2=QD-02", "B2=SIM" }),
        ("BODY", true, new[] { "B6=CIRCUITO" }));

    [Fact]
    public void LeQuadrosCircuitosDpsEPaiDaPlanilha()
    {
        var quadros = QuadroCargas.Ler(PlanilhaF1(), out ParametrosDps dps, out string resumo);

        Assert.Equal(new[] { "QD-01", "QD-02" }, quadros.Select(q => q.Aba));
        Assert.StartsWith("2 quadro(s) na planilha.", resumo);
        Assert.Contains("aba 'QD-03' ignorada: sem a linha TOTAL", resumo);
        Assert.Contains("⚠ A planilha está sem os resultados das fórmulas", resumo);
        Quadro q1 = quadros[0], q2 = quadros[1];
        // The TOTAL row gives the panel. The name joins AG5 from OBSERVAÇÃO with the tab, then
        // come 3F, 380 V, 10800 VA, a 50 A main breaker and a size-10 cable. IdrIn 40 comes from
        // DR DO CIRCUITO, the poles '2P' from the IDR text, and the count 1 from the last column.
        Assert.Equal(("AG5 - QD-01", 3, 380.0, 10800.0, 50.0, "10", 40.0, "2P", 1), (q1.Nome, q1.Fases, q1.Tensao, q1.VA, q1.DisjGeral, q1.Cabo, q1.IdrIn, q1.IdrPolos, q1.NumIdrs));
        // Breakers by pole count: circuits 1 and 2 are 1F, 3 is 2F and 4 is 3F. QD-01 is absent
        // from the QDC tab, so its busbar comes out 'calculado'.
        Assert.Equal((2, 1, 1, 4, "Pente (barramento horizontal)", "calculado"), (q1.Disj1F, q1.Disj2F, q1.Disj3F, q1.Reservas, q1.Barramento, q1.OrigemBarramento));
        // Fase joins the phase columns holding a load; circuit 3, with A and B, gives 'AB'.
        Assert.Equal(new[] { "1 A 10 B 1.5 GRUPO True False", "2 B 20 C 2.5 GRUPO True False", "3 AB 32 C 6  False False", "4 ABC 25 C 4  True True" },
            q1.Circuitos.Select(c => $"{c.Numero} {c.Fase} {c.Disjuntor} {c.Curva} {c.Bitola} {c.DR} {c.Neutro} {c.Alimentador}"));
        Assert.Equal(("REDE", true), (q1.VemDe, q1.Medidor));
        // QD-02 hangs under QD-01, is fed from its name, has no meter, and is subordinate as
        // marked in LISTAS.
        Assert.Equal((q1, "AG5 - QD-01", false, true), (q2.Pai, q2.VemDe, q2.Medidor, q2.Subordinado));
        // Busbar type and five reserve modules come from QD-02's row in the QDC tab.
        Assert.Equal(("Espinha de peixe", "planilha", 5, "TUG ÁREA"), (q2.Barramento, q2.OrigemBarramento, q2.Reservas, q2.Circuitos.Single().Nome));
        // Imax, the TT scheme and the Uc/U0 factor come from the hidden DPS tab.
        Assert.Equal((20.0, true, 1.55), (dps.ImaxKA, dps.TT, dps.FatorTT));
        Assert.Equal(440, dps.Uc(q1));                       // 1,55 × 380/√3 = 340 V → 440 da série
        dps.TT = false;
        Assert.Equal(275, dps.Uc(q2));                       // TN: 1,1 × 220 = 242 V → 275
    }

    [Fact]
    public void LinhaComFaseESemProtecaoNaoContaComoDisjuntor()
    {
        // The second circuit has a phase load but an empty PROTEÇÃO column.
        var q = QuadroCargas.Ler(Planilha(("QD-01", false, Aba(
            "1|TUG SALA|600||1F|600|||10|C|2.5||||",
            "2|TUG QUARTO|600||1F|600||||C|2.5||||",
            "TOTAL||1200|220|1F||||25|C|4||||"))), out _, out _).Single();
        // Only circuit 1 counts as a 1F breaker, but both circuits are kept, and the warning names
        // circuit 2.
        Assert.Equal((1, 2), (q.Disj1F, q.Circuitos.Count));
        Assert.Contains("circuito 2 sem disjuntor", q.Avisos);
    }

    // ---------- o modelo: as quatro famílias da template e o unifilar de exemplo ----------

    static string Familia(int id, string nome, string parametros) =>
        $@"{{ ""id"": {id}, ""class"": ""Family"", ""name"": ""{nome}"", ""category"": ""OST_DetailComponents"", ""instanceParameters"": {{ {parametros} }} }},
           {{ ""id"": {id + 1}, ""class"": ""FamilySymbol"", ""name"": ""Padrão"", ""familyId"": {id}, ""parameters"": {{ ""Largura"": 0.25 }} }}";

    /// <summary>
    /// Places an instance in view 20 at (x, y) in feet. typeId picks a symbol, which Familia
    /// numbers as its family id + 1.
    /// </summary>
    static string Instancia(int id, int tipo, double x, double y, string parametros = "") =>
        $@"{{ ""id"": {id}, ""class"": ""FamilyInstance"", ""typeId"": {tipo}, ""ownerViewId"": 20, ""point"": [{x}, {y}, 0], ""parameters"": {{ {parametros} }} }}";

    /// <summary>
    /// The drafting ViewFamilyType and the circuit and reserve families are always present; the
    /// header and DR families can be left out to test their absence.
    /// </summary>
    static Document Modelo_(bool exemplo, bool cabecalho = true, bool dr = true)
    {
        var el = new List<string> { @"{ ""id"": 1, ""class"": ""ViewFamilyType"", ""name"": ""Vista de desenho"", ""viewFamily"": ""Drafting"" }" };
        if (cabecalho) el.Add(Familia(2, Unifilar.FamCabecalho, @"""Nome"": """", ""Tensão (V)"": 0.0, ""Fases"": 0, ""DPS Uc (V)"": 0.0, ""Medidor"": 0, ""Disjuntor do DPS (A)"": 0.0"));
        el.Add(Familia(4, Unifilar.FamCircuito, @"""Número"": """", ""Nome"": """", ""Potência (VA)"": 0.0, ""Bitola (mm²)"": """", ""Fase"": """", ""Neutro"": 0"));
        el.Add(Familia(6, Unifilar.FamReserva, ""));
        if (dr) el.Add(Familia(8, Unifilar.FamDr, @"""In (A)"": 0.0, ""Circuitos"": """""));
        // Example view at 1:50 with a header at the origin, circuits at y −1.0 and −0.5, and a DR
        // at (0.3, −0.5). Medir reads the first circuit at −0.5, a step of −0.5 and a DR offset of
        // (0.3, 0).
        if (exemplo)
            el.AddRange(new[] { @"{ ""id"": 20, ""class"": ""ViewDrafting"", ""name"": ""Diagrama Unifilar"", ""scale"": 50 }",
                Instancia(21, 3, 0, 0, @"""Nome"": ""QD-EXEMPLO"", ""Tensão (V)"": 220.0"), Instancia(22, 5, 0, -1.0), Instancia(23, 5, 0, -0.5), Instancia(24, 9, 0.3, -0.5) });
        return Modelo.Abrir("{ \"elements\": [" + string.Join(",", el) + "] }").ActiveUIDocument.Document;
    }

    /// <summary>
    /// Finds the drafting view by exact name (Single throws if it is absent or repeated). It
    /// returns the named family's instances with the highest Y first, so index 0 is the top of the
    /// diagram.
    /// </summary>
    static List<FamilyInstance> NaVista(Document doc, string vista, string familia)
    {
        var v = new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<View>().Single(x => x.Name == vista);
        return new FilteredElementCollector(doc, v.Id).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
            .Where(f => f.Symbol.FamilyName == familia).OrderByDescending(f => ((LocationPoint)f.Location).Point.Y).ToList();
    }

    /// <summary>
    /// Rounded to 4 places so float positions compare exactly.
    /// </summary>
    static double Y(FamilyInstance f) => System.Math.Round(((LocationPoint)f.Location).Point.Y, 4);

    [Fact]
    public void GeraAVistaDoQuadroNoArranjoDoExemploEAtualizaNaSegundaVez()
    {
        Document doc = Modelo_(exemplo: true);
        var quadros = QuadroCargas.Ler(PlanilhaF1(), out ParametrosDps dps, out _);
        var passos = new StringBuilder();

        Molde molde = Unifilar.Medir(doc, passos);
        Assert.True(molde.Medido);
        Assert.Equal((50, 0.0, -0.5, 0.0, -0.5, 0.3, 0.0), (molde.Escala, molde.Primeiro.X, molde.Primeiro.Y, molde.Passo.X, molde.Passo.Y, molde.DrOffset.X, molde.DrOffset.Y));
        Assert.Contains("medido na vista 'Diagrama Unifilar'", molde.Descricao);

        string rel = Unifilar.Gerar(doc, quadros, molde, dps, out int erros, passos);
        Assert.Equal(0, erros);
        // Four circuits, four reserves and one DR for the group of circuits 1 and 2. QD-02 has no
        // OBSERVAÇÃO, so its name is the bare tab.
        Assert.Contains("✔ AG5 - QD-01: vista 'DIAGRAMA UNIFILAR - AG5 - QD-01' criada · 4 circuito(s) + 4 reserva(s) · 1 DR(s)", rel);
        Assert.Contains("✔ QD-02: vista 'DIAGRAMA UNIFILAR - QD-02' criada · 1 circuito(s) + 5 reserva(s) · 0 DR(s)", rel);
        Assert.Contains(Unifilar.FamCabecalho + ": Barramento", rel);          // o que a família não tem fica listado

        const string V = "DIAGRAMA UNIFILAR - AG5 - QD-01";
        var cab = NaVista(doc, V, Unifilar.FamCabecalho).Single();
        Assert.Equal(("AG5 - QD-01", 380.0, 3, 440.0, 1), (cab.Texto("Nome"), cab.LookupParameter("Tensão (V)").AsDouble(),
            cab.LookupParameter("Fases").AsInteger(), cab.LookupParameter("DPS Uc (V)").AsDouble(), cab.LookupParameter("Medidor").AsInteger()));
        Assert.Equal(0.0, cab.LookupParameter("Disjuntor do DPS (A)").AsDouble());    // sem "Disj. DPS" marcado
        var cir = NaVista(doc, V, Unifilar.FamCircuito);
        // Circuits run from Primeiro y −0.5 in steps of −0.5.
        Assert.Equal(new[] { -0.5, -1.0, -1.5, -2.0 }, cir.Select(Y));
        Assert.Equal(("2", "TUG COZINHA", 1800.0, "2.5", "B", 1), (cir[1].Texto("Número"), cir[1].Texto("Nome"),
            cir[1].LookupParameter("Potência (VA)").AsDouble(), cir[1].Texto("Bitola (mm²)"), cir[1].Texto("Fase"), cir[1].LookupParameter("Neutro").AsInteger()));
        // Reserves continue the same step after the fourth circuit: −2.5 to −4.0.
        Assert.Equal(new[] { -2.5, -3.0, -3.5, -4.0 }, NaVista(doc, V, Unifilar.FamReserva).Select(Y));
        var dr = NaVista(doc, V, Unifilar.FamDr).Single();
        // The DR sits at its group's first circuit (y −0.5) plus the (0.3, 0) offset, lists
        // circuits 1 and 2, and takes In 40 A.
        Assert.Equal((0.3, -0.5, "1, 2", 40.0), (((LocationPoint)dr.Location).Point.X, Y(dr), dr.Texto("Circuitos"), dr.LookupParameter("In (A)").AsDouble()));

        // de novo, com o Disj. DPS marcado e uma reserva a menos: a mesma vista, redesenhada
        long vista = cab.OwnerViewId.Value;
        quadros[0].DisjDps = true; quadros[0].Reservas = 3;
        // Only the first panel is regenerated. The view already exists, so it is redrawn in place:
        // its id and 1:50 scale are kept, and its contents are replaced rather than added to.
        rel = Unifilar.Gerar(doc, quadros.Take(1).ToList(), molde, dps, out erros, passos);
        Assert.Equal(0, erros);
        Assert.Contains("vista '" + V + "' atualizada · 4 circuito(s) + 3 reserva(s)", rel);
        Assert.Single(new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).Cast<View>(), x => x.Name == V);
        cab = NaVista(doc, V, Unifilar.FamCabecalho).Single();
        Assert.Equal((vista, 16.0), (cab.OwnerViewId.Value, cab.LookupParameter("Disjuntor do DPS (A)").AsDouble()));
        Assert.Equal((4, 3, 1), (NaVista(doc, V, Unifilar.FamCircuito).Count, NaVista(doc, V, Unifilar.FamReserva).Count, NaVista(doc, V, Unifilar.FamDr).Count));
        Assert.Equal(50, doc.GetElement(new ElementId(vista)) is View vv ? vv.Scale : 0);
    }

    [Fact]
    public void SemExemploGeraNasPosicoesEstimadas()
    {
        Document doc = Modelo_(exemplo: false);
        var quadros = QuadroCargas.Ler(PlanilhaF1(), out ParametrosDps dps, out _);
        var passos = new StringBuilder();

        // Without an example view the measurement is only estimated, and Passo stays null.
        Molde molde = Unifilar.Medir(doc, passos);
        Assert.False(molde.Medido);
        Assert.Null(molde.Passo);
        Assert.StartsWith("estimado", molde.Descricao);
        Assert.Contains("Nenhuma vista com um 'x_EM_Diagrama Unifilar'", passos.ToString());

        string rel = Unifilar.Gerar(doc, quadros, molde, dps, out int erros, passos);
        Assert.Equal(0, erros);
        double p = -10 * 50 / 304.8;                                     // 10 mm no papel a 1:50
        // Circuit i goes at p·i, so with p ≈ −1.6404 ft the first four are −1.6404, −3.2808,
        // −4.9213 and −6.5617.
        Assert.Equal(new[] { 1, 2, 3, 4 }.Select(i => System.Math.Round(p * i, 4)), NaVista(doc, "DIAGRAMA UNIFILAR - AG5 - QD-01", Unifilar.FamCircuito).Select(Y));
        var dr = NaVista(doc, "DIAGRAMA UNIFILAR - AG5 - QD-01", Unifilar.FamDr).Single();
        Assert.Equal(System.Math.Round(p, 4), Y(dr));                    // no ponto do 1º circuito do grupo
    }

    [Fact]
    public void DiagnosticoListaFamiliasEParametrosEFaltaDeFamiliaConta()
    {
        // Model with an example diagram but no DR family.
        Document doc = Modelo_(exemplo: true, dr: false);
        // o que o botão Diagnóstico faz, família por família
        var carregadas = new[] { Unifilar.FamCabecalho, Unifilar.FamCircuito, Unifilar.FamReserva, Unifilar.FamDr }
            .Select(n => Unifilar.Simbolo(doc, n, null)?.Name ?? "NÃO carregada");
        // Simbolo returns null for the missing DR family, which maps to 'NÃO carregada'.
        Assert.Equal(new[] { "Padrão", "Padrão", "Padrão", "NÃO carregada" }, carregadas);
        var r = new StringBuilder();
        Unifilar.DiagnosticoFamilia(doc, r);
        string d = r.ToString();
        // \r is removed so the check holds with either line ending.
        Assert.Contains("Parâmetros do tipo 'Padrão':\n  Largura = 0.25 [Double]", d.Replace("\r", ""));
        Assert.Contains("Parâmetros de instância (id 21, vista 'Diagrama Unifilar'):", d);
        Assert.Contains("  Tensão (V) = 220 [Double]", d);
        // ✔ marks an expected parameter the header family has, and ✘ one it lacks.
        Assert.Contains("  ✔ Nome", d);
        Assert.Contains("  ✘ Barramento", d);

        var quadros = QuadroCargas.Ler(PlanilhaF1(), out ParametrosDps dps, out _);
        string rel = Unifilar.Gerar(doc, quadros, Unifilar.Medir(doc, new StringBuilder()), dps, out int erros, new StringBuilder());
        Assert.Equal(0, erros);
        // A missing DR family does not count as an error: the DR is skipped and reported.
        Assert.Contains("DR não desenhado: família '" + Unifilar.FamDr + "' não carregada", rel);

        // sem a família do cabeçalho, nenhum quadro sai e nada fica no modelo
        doc = Modelo_(exemplo: false, cabecalho: false);
        // Without the header family both panels fail, and no drafting view is left in the model.
        rel = Unifilar.Gerar(doc, quadros, Unifilar.Medir(doc, new StringBuilder()), dps, out erros, new StringBuilder());
        Assert.Equal(2, erros);
        Assert.Contains("✘ AG5 - QD-01: família 'x_EM_Diagrama Unifilar' não carregada", rel);
        Assert.Empty(new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)));
    }
}
