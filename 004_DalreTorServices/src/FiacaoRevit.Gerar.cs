using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace DalreTor.Services
{
    public static partial class FiacaoRevit
    {

        /// <summary>
        /// Gera a fiação 3D dos condutores como eletrodutos dos tipos
        /// "Condutor &lt;cor&gt; …". Remove antes a fiação anterior.
        /// </summary>
        public static string Gerar(Document doc, FamilyInstance quadro, Plano plano, Quadro q, OpcoesFiacao op, out string detalhe)
        {
            var relato = new StringBuilder();
            var faltatipos = new List<string>();
            // The earlier wiring is deleted first, so running this again does not stack copies.
            int apagados = Apagar(doc, quadro);

            // peças de pente que ficaram sem uso ("Barramento de Fase · Ralnetix N") — apaga o tipo
            int apagadosPentes = 0;
            // Cleaning up old comb types is best effort. A failure leaves apagadosPentes at 0.
            try { apagadosPentes = LimparPentesAntigos(doc); } catch { }

            var tipos = TiposDeCondutor(doc);
            if (tipos.Count == 0)
            {
                detalhe = "Faltam no projeto os tipos de conduíte 'Condutor Vermelho/Preto/Branco/Azul/Verde' (com as curvas 'Curva Generica para condutor …'). Copie do arquivo do quadro modelo: Gerenciar › Transferir normas de projeto › Tipos de conduíte.";
                return "fiação NÃO gerada: faltam os tipos 'Condutor …'";
            }
            // A missing colour is reported, and that colour's wires use the first available type.
            foreach (var f in CORES.Where(c => !tipos.ContainsKey(c)))
                faltatipos.Add($"falta o tipo 'Condutor {f}' — usei outro");

            Transform tf;
            LayoutQuadro lay = Ler(doc, quadro, plano, faltatipos, out tf);
            // fases do barramento
            try
            {
                string motivo;
                lay.Barramento.AddRange(FasesDoBarramento(doc, quadro, out motivo));
            }
            catch { }
            foreach (var x in lay.Componentes) Fiacao.Bornes(x, lay.Trilhos ? 24 : 12);

            // ajusta cada borne à face real da peça na família
            int acertados = 0;
            try { acertados = AjustarFaces(doc, lay, tf, 25d); } catch { }

            var col = new Colocador(doc, tf, quadro.UniqueId);

            // pentes dos DPS
            var sbPente = new StringBuilder();
            var penteFalhou = new HashSet<string>();
            try
            {
                op.PenteDps = Pentes(doc, quadro, lay, col, q, sbPente, penteFalhou);
            }
            catch (Exception exP) { sbPente.AppendLine($"    pentes dos DPS falharam: {exP.Message}"); }
            // Only the lower DPS comb is used when the panel has rails and the combs were made,
            // but either no pin count was read or the phase comb failed.
            op.PenteDpsSoEmbaixo = lay.Trilhos && op.PenteDps
                && (lay.PinosPenteDps < 0 || penteFalhou.Any(n => n.StartsWith("pente dos DPS de fase")));
            op.SemPenteDpsBaixo = op.PenteDps && penteFalhou.Any(n => n.StartsWith("pente dos DPS (embaixo)"));
            // peças cujo pente de circuitos falhou deixam de ser peça de pente
            foreach (var x in lay.Componentes.Where(c => c.PentePeca && penteFalhou.Contains(c.Pente + " (circuitos)")).ToList())
            {
                x.PentePeca = false;
                if (x.Tipo == TipoPeca.Idr)
                {
                    x.Pente = "";
                    x.Fases = "";
                    x.Fonte = "";
                }
            }

            op.SoInternas = lay.Trilhos;

            // furos das barras a partir do plano dos bornes
            double corte = Fiacao.LimiteFrente(lay);
            foreach (var b in lay.Barras)
                if (!Fiacao.FurosReais(b)) Fiacao.Furos(b, op.Passo, corte);
            foreach (var b in lay.Barras)
            {
                int vir = Fiacao.VirarFurosDaParede(b, lay, 8d);
                if (vir > 0) sbPente.AppendLine($"    {b.Nome}: os furos estão virados para a parede (sem espaço para o fio) — liguei os {vir} pelo outro lado da barra; se quiser, espelhe a barra na família do quadro");
            }

            // eletrodutos do circuito
            var sbBocas = new StringBuilder();
            List<Boca> bocas;
            // If reading the circuit conduits fails, routing goes on with no entries, and the
            // wires use generic exits.
            try { bocas = Bocas(doc, quadro, tf, lay, q?.Circuitos, sbBocas); }
            catch (Exception exB) { bocas = new List<Boca>(); sbBocas.AppendLine($"    (não consegui ler os eletrodutos: {exB.Message})"); }
            // projeto com peça WAGO ou terminador de fase: folga de 12 mm para o terminal
            if (Simbolo(doc, delegate(string s) { return s.Contains("WAGO"); }) != null ||
                Simbolo(doc, delegate(string s) { return s.Contains("TERMINA FASE"); }) != null) op.FolgaTerminal = 12d;
            // terminal simples em furo: Ø do fio + 2 mm
            if (Simbolo(doc, delegate(string s) { return s.StartsWith("TERMINAL"); }) != null)
            {
                op.TerminalAlemDoFio = 2d;
                sbPente.AppendLine("    terminal no furo: Ø do fio + 2 mm — o furo colado no de cima fica pulado quando os dois terminais não cabem (enquanto sobrar furo)");
            }
            // bornes logo embaixo de barra vão para a frente dela
            int frentes = Fiacao.FrenteDasBarras(lay, 9d);
            if (frentes > 0) sbPente.AppendLine($"    {frentes} borne(s) logo embaixo de barra foram para a frente dela (o terminal e a curva não cabiam entre o disjuntor e a barra)");
            if (lay.Trilhos) { try { int top = BornesNoTopoPlano(doc, lay, tf, sbPente); if (top > 0) sbPente.AppendLine($"    {top} borne(s) foram para o topo plano do polo (o terminal inteiro em cima da peça, entre a quina e o pente)"); } catch (Exception exT) { sbPente.AppendLine($"    topo dos polos: {exT.Message}"); } }

            // fios planejados
            var fios = Fiacao.Planejar(lay, q, plano?.Circuitos, op, faltatipos, bocas);
            var nivel = NivelDe(doc, quadro);

            // bitolas comerciais disponíveis
            var tamanhos = Tamanhos(doc);

            // mede a curva no próprio Revit, por diâmetro: quanto ela come de cada lado e o raio mínimo da peça
            Fiacao.CortesMedidos.Clear();
            var diametroDe = new Dictionary<double, double>();   // diâmetro do conduíte medido
            var raioDe = new Dictionary<double, double>();    // raio mínimo da curva
            var medidas = new List<string>();
            // Trial elbows are measured at a point 5000 mm below the panel origin so they don't
            // touch the real wiring. Dividing by MM_PE (304.8) turns millimetres into Revit's internal
            // feet, and every "/ MM_PE" and "* MM_PE" below does the same conversion.
            var pEval = tf.Origin - XYZ.BasisZ * (5000 / MM_PE);
            // Wires are grouped by diameter rounded to 2 decimals. The same rounding is used for
            // the lookups into diametroDe, raioDe and CortesMedidos further down, so the keys must
            // keep matching it.
            foreach (var g in fios.GroupBy(x => Math.Round(x.Diametro, 2)).OrderBy(x => x.Key))
            {
                double medido = 0, diametro = 0;
                double raioMin = double.NaN;
                string motivoCurva = "";       // por que o arco no raio pedido não deu
                foreach (var c in g.Select(x => x.Cor).Distinct())
                {
                    ConduitType tp;
                    if (!tipos.TryGetValue(c, out tp)) tp = tipos.Values.First();
                    double diam = Mais(tamanhos, g.Key);
                    string motivo;
                    var m = MedirCurva(doc, tp.Id, nivel, diam, pEval, out motivo);
                    if (motivo.Length > 0) motivoCurva = motivo;
                    if (m != null)
                    {
                        // When one diameter comes in several colours, the largest cut and the
                        // largest conduit size are kept, so a bend always fits the worst type.
                        medido = Math.Max(medido, m.Value.Item2);
                        diametro = Math.Max(diametro, m.Value.Item1);
                        if (!double.IsNaN(m.Value.Item3)) raioMin = m.Value.Item3;
                    }
                }
                // If nothing was measured, the diameter gets no entry in CortesMedidos, diametroDe or
                // raioDe, and later steps fall back to Fiacao.Corte and to the nominal diameter.
                if (medido <= 0) medidas.Add($"Ø{g.Key.ToString("0.#", INV)} → não consegui medir (estimativa)");
                else
                {
                    Fiacao.CortesMedidos[g.Key] = medido;
                    diametroDe[g.Key] = diametro;
                    if (!double.IsNaN(raioMin)) raioDe[g.Key] = raioMin;
                    medidas.Add($"Ø{g.Key.ToString("0.#", INV)} → conduíte Ø{diametro.ToString("0.#", INV)}"
                        + $", a curva come {medido.ToString("0.#", INV)} mm de cada lado"
                        + (double.IsNaN(raioMin)
                            ? (motivoCurva.Length > 0 ? " (raio menor não deu: " + motivoCurva + ")" : "")
                            : $" (raio da curva {raioMin.ToString("0.#", INV)} mm, o mínimo da peça)"));
                }
            }
            sbPente.AppendLine("    curvas medidas no Revit: " + string.Join(" · ", medidas));

            // grava o replay do roteamento para diagnóstico
            try
            {
                var dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "WelvoNix", "diag", "quadro-3d");
                System.IO.Directory.CreateDirectory(dir);
                // Writing the replay is only for diagnosis. Any I/O error is ignored so the wiring
                // still gets generated.
                Fiacao.GravarReplay(System.IO.Path.Combine(dir, "Quadro3D_Replay.txt"), lay, q, plano?.Circuitos, op, bocas);
            }
            catch { }

            // roteamento
            string roteado = Fiacao.Rotear(lay, fios, op, faltatipos);

            int feitos = 0, cantos = 0, raizes = 0, canosVivos = 0;
            var feitosDe = new Dictionary<FioQuadro, (Conduit, Conduit)>();     // pontas de cada fio (para os terminais)
            var soldaDe = new Dictionary<FioQuadro, bool[]>();                 // cantos de cada fio que viraram curva
            var soldaComRaio = new HashSet<(FioQuadro, bool)>();               // pontas que precisam da conferência do raio
            var cantosDe = new Dictionary<string, int>();                      // fios com canto vivo (trecho curto para a curva)
            var trechosFeitos = new List<(FioQuadro, Conduit)>();              // cada trecho criado (para a conferência)
            var cantoFio = new Dictionary<string, FamilyInstance>(StringComparer.OrdinalIgnoreCase); // uma curva de cada cor
            // Wires without a route, or with a single point, are skipped and show as failed in the
            // report.
            foreach (var x in fios.Where(x => x.Rota != null && x.Rota.Count >= 2))
            {
                ConduitType tp;
                if (!tipos.TryGetValue(x.Cor, out tp)) tp = tipos.Values.First();
                double diam = Mais(tamanhos, x.Diametro);
                double diamRev;
                if (!diametroDe.TryGetValue(Math.Round(x.Diametro, 2), out diamRev)) diamRev = diam;
                double medCurva = Math.Max(Fiacao.Corte(x.Diametro), Fiacao.Corte(diam));
                int n = x.Rota.Count;
                var work = new List<P3>(x.Rota);
                var sol = new bool[n];                // `true` = canto vira solda em vez de curva
                // The terminal gap only applies when the route has at least one corner, meaning 3
                // or more points.
                if (op.FolgaTerminal > 0 && n >= 3) foreach (bool inicio in new[] { true, false })
                {
                    // ponta que termina num borne: abre espaço para o terminal antes da curva
                    Borne mine = inicio ? x.A : x.B;
                    if (mine == null) continue;
                    int iB  = inicio ? 1 : n - 2, iC = inicio ? 0 : n - 1;  // canto junto do borne e a ponta
                    double lenT = work[iC].Dist(work[iB]);
                    // Worked example with the 2 mm gap: a 15 mm end segment gives dTerm 13. With
                    // corteB 9.2 and medCurva 10, 9.2 + 10 − 13 = 6.2 is above 5, so the terminal
                    // and the bend collide and the checks go on.
                    double dTerm = lenT - 2;                                // o fio termina 2 mm antes do borne
                    double corteB = Fiacao.EhWago(mine, x.Bitola) ? 10 : 9.2;
                    if (corteB + medCurva - dTerm <= 5) continue;
                    // If half the conduit size still leaves the terminal within 3.5 mm of the end,
                    // the corner becomes a sharp corner instead of a bend. For example, diamRev 6
                    // gives 9.2 + 3 − 13 = −0.8, which is at most 3.5, so it becomes a sharp
                    // corner.
                    if (corteB + diamRev / 2 - dTerm <= 3.5) { sol[iB] = true; continue; }
                    soldaComRaio.Add((x, inicio));                          // terminal no canto: vale a conferência do raio
                    // The shortfall needed for a bend plus 3.5 mm of straight run, with 0.05 mm of
                    // slack. With lenT 10 and medCurva 10, c = 3.55.
                    double c = medCurva + 3.5 + 0.05 - lenT;
                    if (c <= 0 || lenT < 1e-6) continue;
                    // The end point is pushed outward along the end segment, away from the corner,
                    // by min(8, c) mm. In the example above it moves 3.55 mm. A longer shortfall
                    // is capped at 8 mm, and the bend may still not fit.
                    double f = Math.Min(8, c) / lenT;                       // estica a ponta no máximo 8 mm
                    work[iC] = new P3(work[iC].X + (work[iC].X - work[iB].X) * f,
                                      work[iC].Y + (work[iC].Y - work[iB].Y) * f,
                                      work[iC].Z + (work[iC].Z - work[iB].Z) * f);
                }
                // trechos proibidos pelo usuário: o canto vira solda
                for (int k = 0; k + 1 < n; k++)
                {
                    int p;
                    if (!op.Proibidos.TryGetValue((x.Nome, k), out p)) continue;
                    // A forbidden segment k turns the corner at its far end into a sharp corner.
                    // If that far end is the last point, the corner at its start is used instead.
                    // When the value is above 1, both corners become sharp.
                    if (k + 1 <= n - 2) sol[k + 1] = true;
                    else if (k >= 1) sol[k] = true;
                    if (p > 1 && k >= 1) sol[k] = true;
                }
                bool[] curva = new bool[n];              // `true` = canto que fecha o raio da curva
                var dobParede = new double[n];
                for (int i = 1; i + 1 < n; i++)
                {
                    // A corner that already became a bend used medCurva of this segment, so the
                    // length left is checked again for the next corner.
                    double before = work[i - 1].Dist(work[i]) - dobParede[i - 1];  // o canto já virado revalida o trecho seguinte
                    double after = work[i].Dist(work[i + 1]);
                    // A bend needs medCurva + 3.5 mm of straight run on both sides. The 0.01
                    // allows for rounding. Anything shorter is counted as a sharp corner for this
                    // wire.
                    if (sol[i] || before < medCurva + 3.5 - 0.01 || after < medCurva + 3.5 - 0.01) // canto que não fecha o raio
                    {
                        int c0; cantosDe[x.Nome] = (cantosDe.TryGetValue(x.Nome, out c0) ? c0 : 0) + 1;
                        continue;
                    }
                    curva[i] = true;
                    // Each bend takes medCurva from both segments that meet at it.
                    dobParede[i - 1] += medCurva; dobParede[i] += medCurva;        // as pontas viram meia curva
                }
                soldaDe[x] = curva;
                // Route points in millimetres in panel axes are converted to feet and mapped into
                // model space.
                var pts = work.Select(p => tf.OfPoint(new XYZ(p.X / MM_PE, p.Y / MM_PE, p.Z / MM_PE))).ToList();
                var cond = new List<Conduit>();
                try
                {
                    for (int i = 0; i + 1 < pts.Count; i++)
                    {
                        // canto sem curva: o trecho avança meio diâmetro para cobrir o canto
                        XYZ a0 = pts[i], a1 = pts[i + 1];
                        var d3 = (a1 - a0).Normalize();
                        // At a sharp corner both segments are stretched by half the conduit size,
                        // so the two pipes overlap and the corner shows no gap.
                        if (i > 0 && !curva[i]) a0 = a0 - d3 * (diamRev / 2 / MM_PE);
                        if (i + 2 < pts.Count && !curva[i + 1]) a1 = a1 + d3 * (diamRev / 2 / MM_PE);
                        var cd = Conduit.Create(doc, tp.Id, a0, a1, nivel);
                        try { cd.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM)?.Set(diam / MM_PE); } catch { }
                        Marcar(cd, quadro.UniqueId, x.Nome);
                        cond.Add(cd);
                        trechosFeitos.Add((x, cd));
                        op.Trechos[cd.Id.Value] = (x.Nome, i);
                        feitos++;
                    }
                }
                catch (Exception exc) { x.Falha = "o Revit recusou um trecho: " + exc.Message; }
                // If Revit rejects a segment partway through, cond holds only the segments created
                // before it. The elbow loop below is bounded by cond.Count, so it never reads past
                // them.
                if (cond.Count > 0) feitosDe[x] = (cond[0], cond[cond.Count - 1]);
                for (int i = 1; i < cond.Count; i++)
                {
                    // A corner that was not chosen as a bend gets no fitting. It is counted here,
                    // and raizes counts only the bends that failed to connect.
                    if (!curva[i]) { canosVivos++; continue; }          // canto vivo não gera conexão
                    try
                    {
                        var ca = Conector(cond[i - 1], pts[i]);
                        var cb = Conector(cond[i], pts[i]);
                        if (ca == null || cb == null) { raizes++; continue; }
                        var cu = doc.Create.NewElbowFitting(ca, cb);
                        if (cu != null) { Marcar(cu, quadro.UniqueId, x.Nome); cantos++;
                            // One elbow per colour is kept for the colour overrides in the view.
                            if (!cantoFio.ContainsKey(x.Cor)) cantoFio[x.Cor] = cu;   // uma curva de cada tipo
                            double crr;
                            // The elbow radius is set only for diameters where Revit reported a
                            // minimum radius.
                            if (raioDe.TryGetValue(Math.Round(x.Diametro, 2), out crr))
                                try { RaioDaCurva(cu)?.Set(crr / MM_PE); } catch { }
                        }
                        else raizes++;
                    }
                    catch { raizes++; }
                }
            }

            // terminal de cada fio que termina num borne
            try { Terminais(doc, fios, col, sbPente, feitosDe, soldaDe, soldaComRaio); } catch (Exception exT) { sbPente.AppendLine("    terminais falharam: " + exT.Message); }

            // conferência: os trechos traçados no modelo estão nos eixos do quadro?
            int tortos = 0, curtos = 0; var tortosNomes = new List<string>(); var curtosNomes = new List<string>();
            try
            {
                doc.Regenerate();
                // End points are brought back to the panel axes so each segment can be checked
                // along X, Y and Z.
                Transform tfOfPoint = tf.Inverse;
                foreach (var item in trechosFeitos)
                {
                    FioQuadro x = item.Item1; Conduit cd = item.Item2;
                    if (!cd.IsValidObject) continue;
                    var lc = cd.Location as LocationCurve;
                    if (lc == null) continue;
                    XYZ p0 = tfOfPoint.OfPoint(lc.Curve.GetEndPoint(0));
                    XYZ p1 = tfOfPoint.OfPoint(lc.Curve.GetEndPoint(1));
                    double compMm = lc.Curve.Length * MM_PE;
                    // Segments under 3 mm are listed. The list holds at most 8 names and no
                    // repeats.
                    if (compMm < 3) { curtos++; if (curtosNomes.Count < 8 && !curtosNomes.Contains(x.Nome)) curtosNomes.Add(x.Nome); }
                    // A straight segment along one axis has only one large difference. If the
                    // second largest is over 0.05 mm, the segment is counted as skewed.
                    var dif = new double[] { Math.Abs(p1.X - p0.X) * MM_PE, Math.Abs(p1.Y - p0.Y) * MM_PE, Math.Abs(p1.Z - p0.Z) * MM_PE }.OrderByDescending(v => v).ToArray();
                    if (dif[1] > 0.05)
                    {
                        tortos++;
                        if (tortosNomes.Count < 8) tortosNomes.Add($"{x.Nome} ({dif[1]:0.#} mm de desvio num trecho de {dif[0]:0} mm)");
                    }
                }
            }
            catch (Exception exC) { tortosNomes.Add("conferência falhou: " + exC.Message); }

            // cores dos tipos na vista 3D
            string cores;
            try { cores = Colorir(doc, doc.ActiveView, tipos, cantoFio); }
            catch (Exception exC) { cores = "cores não aplicadas: " + exC.Message; }

            // A wire counts as connected only when it has a route and no failure text.
            int ligados = fios.Count(f => f.Rota != null && f.Falha.Length == 0);
            string resumo = $"fiação: {ligados} de {fios.Count} fio(s), {feitos} trecho(s), {cantos} curva(s)"
                          + (raizes > 0 ? $", {raizes} canto(s) sem curva" : "")
                          + (canosVivos > 0 ? $", {canosVivos} canto(s) vivo(s) (trecho curto para a curva)" : "")
                          + (apagados > 0 ? $" · apaguei {apagados} peça(s) da fiação anterior" : "")
                          + (apagadosPentes > 0 ? $" · apaguei {apagadosPentes} tipo(s) do pente antigo (Barramento de Fase · Ralnetix N) sem uso" : "");
            relato.AppendLine(resumo);
            relato.AppendLine(tortos == 0 ? $"  conferência: nenhum trecho torto (todos nos eixos do quadro)"
                                          : $"  conferência: {tortos} trecho(s) torto(s): {string.Join("; ", tortosNomes)}{(tortos > 8 ? "…" : "")}");
            if (curtos > 0) relato.AppendLine($"  conferência: {curtos} trecho(s) com menos de {3:0.#} mm (o Revit pode recusar ao gravar): {string.Join("; ", curtosNomes)}");
            var foraBoca = fios.Where(x => x.Rota != null && x.ForaDaBoca).Select(x => x.Nome).ToList();
            relato.AppendLine(foraBoca.Count == 0
                          ? "  conferência: todo fio de saída entra no eletroduto do circuito"
                          : $"  conferência: {foraBoca.Count} fio(s) FORA do eletroduto do circuito (não coube na boca): {string.Join("; ", foraBoca)}");
            if (cantosDe.Count > 0)
            {
                relato.AppendLine("  conferência: canto(s) vivo(s) (trecho curto para a curva): " + string.Join("; ", cantosDe.Select(kv => kv.Value > 1 ? $"{kv.Key} ({kv.Value})" : kv.Key)));
                foreach (var x in fios.Where(x => x.Rota != null && cantosDe.ContainsKey(x.Nome)).Take(4))
                    relato.AppendLine($"    percurso de {x.Nome}: " + string.Join(" ", x.Rota.Select(p => $"({p.X.ToString("0.#", INV)};{p.Y.ToString("0.#", INV)};{p.Z.ToString("0.#", INV)})")));
            }
            relato.AppendLine($"  roteamento: {roteado} · fios atrás de Y {corte:0} mm (plano dos bornes)");
            relato.AppendLine("  " + cores);
            relato.AppendLine("  componentes:");
            relato.Append(sbPente);
            relato.AppendLine($"  peças lidas: {lay.Componentes.Count} · barras: {string.Join(", ", lay.Barras.Select(b => $"{b.Nome} ({(b.Papel == PapelBarra.Terra ? "PE" : "N")}, X {b.CentroX:0}, " + (b.Reais.Count > 0 ? $"{b.Reais.Count} furos reais" : $"furos estimados") + ")"))} · face real achada em {acertados} borne(s)");
            relato.AppendLine($"  caixa (por dentro) nos eixos do quadro: X {lay.Min.X:0}…{lay.Max.X:0} · Y {lay.Min.Y:0}…{lay.Max.Y:0} · Z {lay.Min.Z:0}…{lay.Max.Z:0} mm · " + lay.Interior);
            foreach (var x in lay.Componentes.OrderBy(c => c.Fileira).ThenBy(c => c.Min.X).ThenByDescending(c => c.Max.Z))
                relato.AppendLine($"    {x.Posicao,-16} {x.Tipo,-12} {x.Polos}P · X {x.Min.X:0}…{x.Max.X:0} · Y {x.Min.Y:0}…{x.Max.Y:0} · Z {x.Min.Z:0}…{x.Max.Z:0} · {x.Nome}");
            foreach (var b in lay.Barras)
            {
                relato.AppendLine($"    {b.Nome,-16} barra        · X {b.Min.X:0}…{b.Max.X:0} · Y {b.Min.Y:0}…{b.Max.Y:0} · Z {b.Min.Z:0}…{b.Max.Z:0} · {b.Esq.Count} furos por lado");
                if (b.Leitura.Length > 0) relato.AppendLine("      furos: " + b.Leitura);
            }
            relato.AppendLine($"    peças internas do quadro (obstáculos): {lay.Obstaculos.Count}");
            foreach (var o in lay.Obstaculos.OrderByDescending(o => (o.Item2.X - o.Item1.X) * (o.Item2.Y - o.Item1.Y) * (o.Item2.Z - o.Item1.Z)).Take(25))
            {
                var a = o.Item1; var b = o.Item2;
                relato.AppendLine($"      X {a.X:0}…{b.X:0} · Y {a.Y:0}…{b.Y:0} · Z {a.Z:0}…{b.Z:0}");
            }
            relato.AppendLine($"  eletrodutos que entram no quadro: {bocas.Count}");
            relato.Append(sbBocas);
            // resumo por saída: em qual boca o fio vai parar
            foreach (var g in fios.Where(f => !double.IsNaN(f.SaidaX0)).GroupBy(f => f.Grupo))
            {
                var x0 = g.First();
                string alvo = x0.Boca != null ? $"{x0.Boca.Nome} ({(x0.Boca.Cima ? "por cima" : "por baixo")})"
                                              : $"boca genérica X {x0.SaidaX0:0}…{x0.SaidaX1:0} ({(x0.ParaBaixo ? "por baixo" : "por cima")})";
                relato.AppendLine($"    saída {g.Key,2} → {alvo}: {string.Join(", ", g.Select(f => f.Nome + (f.ForaDaBoca ? " [não coube na boca]" : "")))}");
            }
            foreach (var x in faltatipos) relato.AppendLine("  ⚠ " + x);
            relato.AppendLine();
            foreach (var x in fios)
            {
                double comp = 0;
                if (x.Rota != null) for (int i = 1; i < x.Rota.Count; i++) comp += x.Rota[i].Dist(x.Rota[i - 1]);
                relato.AppendLine($"  {(x.Rota == null || x.Falha.Length > 0 ? "✗" : (x.Apertado ? "~" : "✓"))} {x.Nome,-36} {x.Cor,-8} {x.Bitola.ToString("0.#", INV),4} mm² Ø{x.Diametro.ToString("0.#", INV),-3} " +
                    (x.Rota != null
                        ? $"{x.Rota.Count - 1} trecho(s), {comp:0} mm" + (x.Apertado ? " (apertado: alguma curva pode virar canto)" : "") + (x.ForaDaBoca ? " (não coube na boca do circuito)" : "") + (x.Falha.Length > 0 ? " — " + x.Falha : "")
                        : "— " + x.Falha + $" ({x.A?.Nome} → {x.B?.Nome ?? (x.ParaBaixo ? "saída por baixo" : "saída por cima")})"));
            }
            detalhe = relato.ToString();
            return resumo;
        }
    }
}
