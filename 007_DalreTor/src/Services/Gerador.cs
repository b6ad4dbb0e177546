/*
 * Turns the selected route lines into Revit pipes and elbows, all inside one transaction group,
 * and first deepens a receiving box when a route ends below its bottom. Gerar drives the work: it
 * deepens boxes through Aprofundar. For each line it then finds the lower bend with CurvaDeBaixo
 * and measures the two 45° elbows with MedirJoelhos in a discarded subtransaction. It shortens the
 * diagonal with AjustarCurva and builds the run with Criar, which calls Encaixar to join the
 * elbows. If that fitted attempt throws, Criar runs again with a plain pipe on the diagonal.
 * Helpers pick the pipe type, system and level, find connectors by proximity and tick the
 * connection parameter on elbows, and a text log is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace DalreTor.Services
{
    /// <summary>
    /// Gera a ligação, sem diálogo.
    ///
    /// Aprofunda a caixa quando alguma ponta chega abaixo do fundo. Depois cria os tubos e
    /// os joelhos de cada linha e liga o fim na entrada da caixa. Os dois joelhos de 45° da
    /// curva de baixo são encaixados direto um no outro, sem tubo entre eles.
    /// </summary>
    public static class Gerador
    {
        /// <summary>
        /// Metres per foot. Revit lengths are in feet, so values are multiplied by FT to get metres
        /// and divided by FT to get feet.
        /// </summary>
        private const double FT = 0.3048;

        /// <summary>
        /// Returns the log text. geradas receives only lines whose transaction committed. If the
        /// document lacks any pipe type, piping system type or level, it returns a message at once
        /// and geradas stays empty.
        /// </summary>
        public static string Gerar(Document doc, List<LinhaRota> linhas, out List<LinhaRota> geradas)
        {
            geradas = new List<LinhaRota>();
            var log = new StringBuilder();

            // Levels are sorted by elevation, so a later First() falls back to the lowest level.
            var tipos = new FilteredElementCollector(doc).OfClass(typeof(PipeType)).Cast<PipeType>().ToList();
            var sistemas = new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>().ToList();
            var niveis = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
            if (tipos.Count == 0 || sistemas.Count == 0 || niveis.Count == 0)
            {
                return "O arquivo não tem tipo de tubo, tipo de sistema de tubulação ou nível — nada foi criado.";
            }

            // Only lines marked for generation, valid, with at least two vertices and a box are
            // built; the others are skipped without a log entry.
            var gerar = linhas.Where(x => x.Gerar && x.Ok && x.Vertices.Count >= 2 && x.Caixa != null).ToList();

            // The group wraps the deepening transactions and every per-line transaction.
            // Assimilate at the end merges them into a single undo step.
            using (var grupo = new TransactionGroup(doc, "Ligação de prumadas — " + gerar.Count + " ponta(s)"))
            {
                grupo.Start();

                // Below-bottom lines are grouped by box key, so each box is deepened once, by the
                // largest BaixarFundoFt among its lines.
                foreach (var cx in gerar.Where(x => x.AbaixoDoFundo).GroupBy(x => x.Caixa.Chave).ToList())
                {
                    double baixar = cx.Max(x => x.BaixarFundoFt);
                    using (var t = new Transaction(doc, "Aprofundar caixa"))
                    {
                        t.Start();
                        // On failure the rollback undoes any partial parameter edits. The filter
                        // then drops only this box's below-bottom lines, so its other lines are
                        // still generated.
                        var o = Aprofundar(doc, cx.First().Caixa, baixar, out bool aprofundou);
                        if (aprofundou)
                            t.Commit();
                        else
                        {
                            t.RollBack();
                            // Aprofundar não conseguiu: as pontas abaixo do fundo desta caixa ficam de fora.
                            gerar = gerar.Where(x => !x.AbaixoDoFundo || x.Caixa.Chave != cx.Key).ToList();
                        }
                        // The Aprofundar message is logged whether it succeeded or not.
                        log.AppendLine(o);
                    }
                }

                foreach (var ln in gerar)
                {
                    var p = ln.Ponto;
                    var tipo = AcharTipo(tipos, p);
                    var sistema = AcharSistema(sistemas, p);
                    // Norm strips accents and upper-cases, so levels whose name holds REMOVER in
                    // any case are excluded, unless that leaves none. The level then chosen may
                    // sit up to 0.01 ft above the point.
                    var niveisNaPerna = niveis.Where(n => !Norm(n.Name).Contains("REMOVER")).ToList();
                    if (niveisNaPerna.Count == 0)
                    {
                        niveisNaPerna = niveis;
                    }
                    // Usa o nível mais alto que não passa do ponto; se nenhum serve, o mais baixo.
                    var nivel = niveisNaPerna.Where(n => n.Elevation <= p.Pos.Z + 0.01).OrderByDescending(n => n.Elevation).FirstOrDefault()
                        ?? niveisNaPerna.First();

                    using (var t = new Transaction(doc, "Ligação " + p.Rotulo))
                    {
                        // SemAvisos is installed before Start, so warnings raised while pipes and
                        // elbows are created are deleted instead of stopping the commit.
                        var fo = t.GetFailureHandlingOptions();
                        fo.SetFailuresPreprocessor(new SemAvisos());
                        t.SetFailureHandlingOptions(fo);
                        t.Start();
                        try
                        {
                            // falhas gathers elbow failures from Criar and box-connection
                            // problems. fa describes how the lower bend was resolved. Both end up
                            // in the log line.
                            var falhas = new List<string>();
                            var fa = "";
                            Trajeto tj = null;

                            // Entre os joelhos de 45°: medidos numa subtransação descartável ANTES
                            // de criar o trajeto, para encurtar a diagonal o quanto os joelhos ocupam.
                            int nc = CurvaDeBaixo(ln.Vertices);
                            // nc is the vertex where the diagonal starts: v[nc]→v[nc+1] is the
                            // diagonal and v[nc+1]→v[nc+2] the following run. A value of -1 means
                            // no lower bend, and only the plain build runs.
                            if (nc > 0)
                            {
                                var v = ln.Vertices;
                                double t1, t2;
                                string oj;
                                // Measuring uses the same system, type, level and diameter that
                                // Criar will use, so the measured elbows are the ones that will be
                                // placed.
                                if (MedirJoelhos(doc, sistema.Id, tipo.Id, nivel.Id, p.DiamFt,
                                    v[nc], (v[nc + 1] - v[nc]).Normalize(), (v[nc + 2] - v[nc + 1]).Normalize(),
                                    out t1, out t2, out oj))
                                {
                                    // SubTransaction: se o encaixe falhar, desfaz só o que ela criou
                                    // e o trajeto é refeito sem o encaixe.
                                    using (var st = new SubTransaction(doc))
                                    {
                                        st.Start();
                                        try
                                        {
                                            // AjustarCurva shortens the diagonal to t1 + t2, the
                                            // length both elbows take on it, so their inner ends
                                            // should meet. Any throw from Criar or Encaixar lands
                                            // in the catch.
                                            tj = Criar(doc, sistema.Id, tipo.Id, nivel.Id, p.DiamFt, AjustarCurva(v, nc, t1 + t2), nc, falhas);
                                            st.Commit();
                                            fa = tj.Parametro ? "joelhos de 45° encaixados (Ligação em Conexão ✓)" : "joelhos de 45° encaixados, mas o \"Ligação em Conexão\" NÃO ficou marcado: " + tj.ObsParametro;
                                        }
                                        catch (Exception e)
                                        {
                                            if (st.HasStarted() && !st.HasEnded()) st.RollBack();
                                            // After the rollback nothing from the fitted attempt
                                            // remains, so tj and its recorded failures are cleared
                                            // and the plain build below runs.
                                            tj = null; falhas.Clear();
                                            fa = "tubo entre os joelhos de 45° (não encaixaram: " + e.Message + ")";
                                        }
                                    }
                                }
                                else
                                {
                                    fa = "tubo entre os joelhos de 45° (não consegui medir os joelhos: " + oj + ")";
                                }
                            }
                            // Plain build: kc = -1 gives one pipe per segment, including one along
                            // the unchanged diagonal, and an elbow at every inner vertex.
                            if (tj == null) tj = Criar(doc, sistema.Id, tipo.Id, nivel.Id, p.DiamFt, ln.Vertices, -1, falhas);

                            // Só o fim é ligado na caixa; a outra ponta fica livre.
                            if (ln.ConectorOrigem != null)
                            {
                                // tj.Tubos holds only permanent pipes, so its last pipe ends at
                                // the last vertex. Conector picks that pipe's end nearest the
                                // vertex, which is the end joined to the box.
                                var ca = Conector(tj.Tubos[tj.Tubos.Count - 1], ln.Vertices[ln.Vertices.Count - 1]);
                                Connector cb = null;
                                // Every box piece is scanned for an unconnected piping connector
                                // within 15.0/457.2 ft of the recorded inlet origin. If several
                                // qualify, the last one found is used.
                                foreach (var f in Pegada.PecasDaCaixa(ln.Caixa.Fi))
                                {
                                    var cs = f.MEPModel?.ConnectorManager?.Connectors;
                                    if (cs == null) continue;
                                    foreach (Connector c in cs)
                                        if (c.Domain == Domain.DomainPiping && !c.IsConnected && c.Origin.DistanceTo(ln.ConectorOrigem) < (15.0 / 457.2))
                                            cb = c;
                                }
                                // A missing inlet or a failed ConnectTo is only logged; the pipes
                                // stay and the transaction still commits.
                                if (cb == null) { falhas.Add("não achei a entrada da caixa para ligar (ela mudou de lugar?)"); }
                                else
                                {
                                    try { ca.ConnectTo(cb); } catch (Exception e) { falhas.Add("ligar na entrada da caixa: " + e.Message); }
                                }
                            }

                            // Marking runs inside the line's transaction, so it is undone with the
                            // pipes on rollback.
                            Marcas.MarcarLigado(doc, p);

                            // Commit can end with a status other than Committed after failure
                            // processing. The line is then not added to geradas and only the
                            // failure is logged.
                            if (t.Commit() == TransactionStatus.Committed)
                            {
                                geradas.Add(ln);
                                // The pipe count excludes the two temporary diagonal pipes, since
                                // those never enter tj.Tubos.
                                log.AppendLine(string.Format(
                                    "✔ {0} ({1} Ø{2}) · {3}: {4} tubo(s) {5}, {6} joelho(s)",
                                    p.Rotulo, p.Sigla, p.DiamMm, ln.Forma, tj.Tubos.Count, tipo.Name, tj.Joelhos)
                                    + (fa.Length > 0 ? " · " + fa : "")
                                    + (falhas.Count > 0 ? " — sem joelho em: " + string.Join("; ", falhas) : ""));
                            }
                            else
                            {
                                log.AppendLine("✘ " + p.Rotulo + ": o Revit desfez a criação.");
                            }
                        }
                        catch (Exception e)
                        {
                            // An exception undoes this line alone; lines already committed inside
                            // the group stay.
                            if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                            log.AppendLine("✘ " + p.Rotulo + ": " + e.Message);
                        }
                    }
                }

                grupo.Assimilate();
            }

            return log.ToString();
        }

        /// <summary>
        /// Aumenta os parâmetros de profundidade das peças da caixa, em múltiplos de 5 cm,
        /// o que for preciso para cobrir o ponto mais baixo. Devolve o texto do que fez; se o
        /// fundo não desceu, avisa que não foi possível.
        /// </summary>
        private static string Aprofundar(Document doc, Pegada cx, double baixarFt, out bool ok)
        {
            ok = false;
            // Example: baixarFt = 0.5 gives 0.1524 m = 15.24 cm; 15.24 / 5 = 3.048, ceiling 4, so
            // d = 20 cm and df = 0.2 / 0.3048 ≈ 0.656 ft.
            double d = Math.Ceiling(baixarFt * FT * 100 / 5.0) * 5.0;  // cm, múltiplo de 5
            double df = d / 100.0 / FT;                                 // pés internos

            var pecas = Pegada.PecasDaCaixa(cx.Fi);
            var mexidos = new System.Collections.Generic.List<string>();
            var travados = new System.Collections.Generic.List<string>();
            foreach (var f in pecas)
            {
                // If the family name cannot be read, fam stays empty and the label still carries
                // the element id.
                string fam = ""; try { fam = f.Symbol.Family.Name; } catch { }
                string rot = fam + " " + f.Id.Value;

                // Grouped or nested pieces are only noted in travados; the loop below still tries
                // to edit their parameters.
                if (f.GroupId != null && f.GroupId != ElementId.InvalidElementId)
                    travados.Add(rot + " está DENTRO DE UM GRUPO");
                if (f.SuperComponent != null)
                    travados.Add(rot + " está ANINHADA em outra família");

                foreach (Parameter p in f.Parameters)
                {
                    string nome = p.Definition?.Name ?? "";
                    // Upper-cased without removing accents; only names containing PROFUNDIDADE go
                    // on.
                    string n = nome.ToUpperInvariant();
                    if (!n.Contains("PROFUNDIDADE")) continue;

                    // A parameter is skipped, with its value and reason logged, when its name
                    // mentions INTERNA or TUBO, when it is read-only, or when it is neither double
                    // nor integer.
                    string motivo = n.Contains("INTERNA") || n.Contains("TUBO") ? "ignorado: interno/tubo"
                        : p.IsReadOnly ? "travado: fórmula/relatório da família"
                        : (p.StorageType != StorageType.Double && p.StorageType != StorageType.Integer) ? "não é número"
                        : null;
                    if (motivo != null) { travados.Add(rot + ": '" + nome + "' = " + p.AsValueString() + " (" + motivo + ")"); continue; }

                    try
                    {
                        string antes = p.AsValueString();
                        bool editou;
                        string como;
                        // Integer parameters get d as a whole number, length parameters get df in
                        // feet, and other doubles get d. Set's bool result is kept, so a refusal
                        // is reported instead of thrown.
                        if (p.StorageType == StorageType.Integer)
                        {
                            como = "inteiro";
                            editou = p.Set(p.AsInteger() + (int)d);
                        }
                        else if (p.Definition.GetDataType() == SpecTypeId.Length) { como = "comprimento"; editou = p.Set(p.AsDouble() + df); }
                        else { como = "número"; editou = p.Set(p.AsDouble() + d); }
                        mexidos.Add(rot + ": '" + nome + "' (" + como + (p.IsShared ? ", compartilhado" : "") + ") " + antes + " → " + p.AsValueString()
                            + (editou ? "" : " — o Revit RECUSOU"));
                    }
                    catch (Exception e) { mexidos.Add(rot + ": '" + nome + "': " + e.Message); }
                }
            }
            // Regenerate so Pegada.De reads the box geometry after the edits.
            doc.Regenerate();
            var depois = Pegada.De(cx.Fi);
            // Success needs the bottom to drop by at least 80% of df. For df ≈ 0.656 ft the new
            // ZFundo must be at most cx.ZFundo − 0.525. Otherwise ok stays false and the caller
            // rolls back.
            if (depois.ZFundo > cx.ZFundo - df * 0.8)
            {
                return string.Format("✘ Não consegui aprofundar a caixa {0} ({1:0} cm): o fundo não desceu ", cx.Fi.Id.Value, d)
                    + string.Format("(fundo {0:0.00} → {1:0.00} m). As pontas que chegam abaixo do fundo ficaram de fora.", cx.ZFundo * FT, depois.ZFundo * FT)
                    + Environment.NewLine + "   tentei: " + (mexidos.Count == 0 ? "nenhum parâmetro editável" : string.Join(" | ", mexidos))
                    + (travados.Count > 0 ? Environment.NewLine + "   observações: " + string.Join(" | ", travados) : "");
            }
            // ok turns true only on this path.
            ok = true;
            return string.Format("↓ Caixa {0} aprofundada {1:0} cm ({2} peça(s)): {3}.", cx.Fi.Id.Value, d, pecas.Count, string.Join("; ", mexidos));
        }

        // Distância em planta.
        private static double EmPlanta(XYZ v) { return Math.Sqrt(v.X * v.X + v.Y * v.Y); }

        /// <summary>
        /// MedirJoelhos fails when an elbow reading along the diagonal is shorter than this.
        /// </summary>
        private const double CURTO = 0.001 / FT;    // 1 mm
        /// <summary>
        /// Length of the probe and temporary pipes. For diam = 0.5 ft, 6 × 0.5 = 3 ft beats 0.6 /
        /// 0.3048 ≈ 1.97 ft, so 3 ft is used.
        /// </summary>
        private static double Comprido(double diam)  // seis diâmetros, no mínimo 60 cm
        {
            return Math.Max(0.6 / FT, 6.0 * diam);
        }

        /// <summary>
        /// Tubo com o diâmetro já gravado.
        /// </summary>
        private static Pipe NovoTubo(Document doc, ElementId sis, ElementId tipo, ElementId nivel, double diam, XYZ a, XYZ b)
        {
            var t = Pipe.Create(doc, sis, tipo, nivel, a, b);
            try
            {
                // The diameter is set after creation. A missing parameter or a throwing Set is
                // ignored, and the pipe is still returned.
                t.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)?.Set(diam);
            }
            catch { }
            return t;
        }

        /// <summary>
        /// O índice do vértice onde começa a curva de baixo: uma descida vertical, seguida
        /// de uma diagonal descendo a 45° e de um trecho quase horizontal. -1 se não houver.
        /// </summary>
        private static int CurvaDeBaixo(System.Collections.Generic.List<XYZ> v)
        {
            // i runs from 1 to two before the end, so a, b and c all exist. The first vertex that
            // matches is returned.
            for (int i = 1; i + 2 < v.Count; i++)
            {
                var a = v[i] - v[i - 1];
                var b = v[i + 1] - v[i];
                var c = v[i + 2] - v[i + 1];
                double la = EmPlanta(a), lb = EmPlanta(b), lc = EmPlanta(c);
                // The vertical check requires a downward segment: less than 2 mm in plan and Z
                // going down.
                bool vertical = la < 0.002 / FT && a.Z < 0;
                // The diagonal must drop, be over 1 cm in plan, and drop by its plan length within
                // 5%. Example: b = (1, 0, -1.03) gives |1.03 − 1| = 0.03 < 0.05.
                bool descida = lb > 0.01 / FT && b.Z < 0 && Math.Abs(-b.Z - lb) < 0.05 * lb;
                // The next run must be over 1 cm in plan and change height by less than 20% of
                // that plan length.
                bool fim = lc > 0.01 / FT && Math.Abs(c.Z) < 0.2 * lc;
                if (vertical && descida && fim) return i;
            }
            return -1;
        }

        /// <summary>
        /// Mede, numa subtransação desfeita no fim, quanto cada joelho de 45° ocupa ao longo
        /// da diagonal (t1 e t2). Devolve false com o motivo se não houver leitura.
        /// </summary>
        private static bool MedirJoelhos(Document doc, ElementId sis, ElementId tipo, ElementId nivel, double diam,
            XYZ v1, XYZ dDiag, XYZ dEnterrado, out double t1, out double t2, out string erro)
        {
            // Outputs are zeroed first, so every false return leaves t1 = t2 = 0.
            t1 = t2 = 0; erro = null;
            double len = Comprido(diam);
            // v2 is a probe end one Comprido length down the diagonal, not the route's own vertex.
            var v2 = v1 + dDiag * len;
            // The subtransaction is never committed; the finally rolls it back, so no probe
            // element survives, early returns included.
            using (var st = new SubTransaction(doc))
            {
                st.Start();
                try
                {
                    // The three probes are a vertical pipe down into v1, the diagonal from v1 to
                    // v2, and the next run out of v2 along dEnterrado, matching the real bend's
                    // directions.
                    var g = NovoTubo(doc, sis, tipo, nivel, diam, v1 + XYZ.BasisZ * len, v1);
                    var a = NovoTubo(doc, sis, tipo, nivel, diam, v1, v2);
                    var b = NovoTubo(doc, sis, tipo, nivel, diam, v2, v2 + dEnterrado * len);
                    doc.Regenerate();
                    var j1 = doc.Create.NewElbowFitting(Conector(g, v1), Conector(a, v1));
                    var j2 = doc.Create.NewElbowFitting(Conector(a, v2), Conector(b, v2));
                    // Elbows are marked before the second Regenerate, as Criar does, so the
                    // measured elbows carry the same parameter state.
                    LigacaoEmConexao(j1);
                    LigacaoEmConexao(j2);
                    doc.Regenerate();
                    // Each elbow connector attached to the diagonal probe is where that elbow ends
                    // on the diagonal; its distance from the vertex gives t1 or t2.
                    var p1 = LigadoA(j1, a.Id);
                    var p2 = LigadoA(j2, a.Id);
                    if (p1 == null || p2 == null) { erro = "não achei a ponta dos joelhos"; return false; }
                    t1 = p1.Origin.DistanceTo(v1);
                    t2 = p2.Origin.DistanceTo(v2);
                    if (t1 < CURTO || t2 < CURTO) { erro = "joelho sem comprimento"; return false; }
                    return true;
                }
                catch (Exception e) { erro = e.Message; return false; }
                finally { if (st.HasStarted() && !st.HasEnded()) st.RollBack(); }
            }
        }

        /// <summary>
        /// Troca os dois primeiros vértices da curva de baixo para que a diagonal de 45°
        /// tenha o comprimento D ocupado pelos dois joelhos, mantendo a inclinação do trecho
        /// seguinte.
        /// </summary>
        private static System.Collections.Generic.List<XYZ> AjustarCurva(System.Collections.Generic.List<XYZ> v, int k, double D)
        {
            // j1 is the top of the diagonal, j2 its bottom and j3 the end of the next run.
            var j1 = v[k]; var j2 = v[k + 1]; var j3 = v[k + 2];
            var d = new XYZ(j2.X - j1.X, j2.Y - j1.Y, 0).Normalize();
            double trecho = new XYZ(j2.X - j1.X, j2.Y - j1.Y, 0).GetLength();
            double lf = EmPlanta(j3 - j2);
            // Example: j2 = (1, 0, -1) and j3 = (11, 0, -1.2) give lf = 10 and slope = 0.02.
            double slope = lf > 1e-9 ? (j2.Z - j3.Z) / lf : 0;   // inclinação do trecho seguinte, por unidade em planta
            double a = D / Math.Sqrt(2);                         // a diagonal de 45° de comprimento D: um cateto a em cada eixo
            // Continuing with j1 = (0, 0, 0) and D = 0.5: a ≈ 0.354, n1 = (0.354, 0, -1 + 0.02 ×
            // 0.646) ≈ (0.354, 0, -0.987) lies on the next run extended back, and n2 ≈ (0, 0,
            // -0.634) sits under j1. The diagonal n2→n1 is then 0.5 long at 45°.
            var n1 = new XYZ(j1.X + d.X * a, j1.Y + d.Y * a, j2.Z + slope * (trecho - a));
            var n2 = new XYZ(j1.X, j1.Y, n1.Z + a);
            // Returns a copy with two vertices replaced; v itself is unchanged. The vertical leg
            // now ends lower, at n2.
            return new System.Collections.Generic.List<XYZ>(v) { [k] = n2, [k + 1] = n1 };
        }

        /// <summary>
        /// Monta uma perna — UM tubo por trecho entre vértices, com um joelho em cada vértice.
        /// No trecho kc (a diagonal entre os dois joelhos de 45°) cria dois tubos provisórios,
        /// que saem depois para os joelhos serem encaixados direto um no outro.
        /// </summary>
        private static Trajeto Criar(Document doc, ElementId sis, ElementId tipo, ElementId nivel, double diam,
            System.Collections.Generic.List<XYZ> v, int kc, System.Collections.Generic.List<string> falhas)
        {
            var tj = new Trajeto();
            var tubos = new List<Pipe>();
            Pipe ta = null, td = null;
            // tubos gets one entry per segment, null on the diagonal, so tubos[i] stays aligned
            // with segment i. tj.Tubos gets only permanent pipes.
            for (int i = 0; i + 1 < v.Count; i++)
            {
                if (i == kc)
                {
                    // Um tubo provisório saindo de cada ponta da diagonal.
                    var dir = (v[i + 1] - v[i]).Normalize();
                    double len = Comprido(diam);
                    // ta starts at the diagonal's top vertex and td ends at its bottom vertex.
                    // This gives each of the two elbows a pipe end at its vertex.
                    ta = NovoTubo(doc, sis, tipo, nivel, diam, v[i], v[i] + dir * len);
                    td = NovoTubo(doc, sis, tipo, nivel, diam, v[i + 1] - dir * len, v[i + 1]);
                    tubos.Add(null);   // este trecho não tem tubo só dele
                    continue;
                }
                var t = NovoTubo(doc, sis, tipo, nivel, diam, v[i], v[i + 1]);
                tubos.Add(t);
                tj.Tubos.Add(t);
            }
            // Regenerate before connectors are read for the elbows.
            doc.Regenerate();

            FamilyInstance j1 = null, j2 = null;
            // The elbow at inner vertex i joins segments i−1 and i. Around the diagonal the
            // temporary pipes stand in: ta after vertex kc and td before vertex kc+1.
            for (int i = 1; i + 1 < v.Count; i++)
            {
                var tA = (i - 1 == kc) ? td : tubos[i - 1];
                var tB = (i == kc) ? ta : tubos[i];
                try
                {
                    var cA = Conector(tA, v[i]);
                    var cB = Conector(tB, v[i]);
                    if (cA == null || cB == null) throw new InvalidOperationException("conector não achado");
                    var j = doc.Create.NewElbowFitting(cA, cB);
                    // Joelhos counts every elbow created, including j1 and j2, which stay as the
                    // fitted pair.
                    tj.Joelhos++;
                    if (i == kc) j1 = j;
                    else if (i == kc + 1) j2 = j;
                }
                catch (Exception e)
                {
                    // Os joelhos da curva de baixo são essenciais para o encaixe —
                    // repropaga a exceção para que quem chamar saiba da falha.
                    if (kc >= 0 && (i == kc || i == kc + 1)) throw;
                    // Any other vertex failure is only recorded; the build continues without that
                    // elbow.
                    falhas.Add("curva " + i + ": " + e.Message);
                }
            }

            if (kc >= 0)
            {
                if (j1 == null || j2 == null) throw new InvalidOperationException("faltou joelho");
                // Both elbows are marked, and distinct non-empty reasons are kept. Parametro is
                // true only when both calls returned "".
                var naoMarcados = new[] { LigacaoEmConexao(j1), LigacaoEmConexao(j2) }.Where(x => x.Length > 0).Distinct().ToList();
                tj.Parametro = naoMarcados.Count == 0;
                tj.ObsParametro = string.Join("; ", naoMarcados);
                doc.Regenerate();
                Encaixar(doc, j1, ta, j2, td);
                // JoelhoDeCima is set only in the fitted build; otherwise it stays null.
                tj.JoelhoDeCima = j1;
            }
            return tj;
        }

        /// <summary>
        /// Encaixa os dois joelhos um no outro: confere que as pontas ligadas aos tubos
        /// provisórios se tocam, apaga esses tubos e liga as pontas livres dos joelhos.
        /// </summary>
        private static void Encaixar(Document doc, FamilyInstance j1, Pipe tA, FamilyInstance j2, Pipe tB)
        {
            if (j1 == null || j2 == null) throw new InvalidOperationException("faltou joelho");
            // These are the inner ends attached to the temporary pipes, which AjustarCurva placed
            // so they should meet.
            var cA = LigadoA(j1, tA.Id);
            var cB = LigadoA(j2, tB.Id);
            if (cA == null || cB == null) throw new InvalidOperationException("não achei a ponta dos joelhos");
            var pA = cA.Origin;
            var pB = cB.Origin;
            double gap = pA.DistanceTo(pB);
            // A gap over 2 mm aborts with the distance in mm, and the caller's subtransaction then
            // rolls back.
            if (gap > 0.002 / FT) throw new InvalidOperationException(string.Format("as pontas ficaram a {0:0} mm uma da outra", gap * FT * 1000));

            doc.Delete(new List<ElementId> { tA.Id, tB.Id });   // um único delete: nenhum joelho junto
            doc.Regenerate();
            // Deletion can take attached elements with it, so both elbows are checked before their
            // ends are used.
            if (!j1.IsValidObject || !j2.IsValidObject) throw new InvalidOperationException("o Revit apagou um joelho junto com o tubo provisório");
            // After the deletion those inner ends are free; Livre finds them again near the saved
            // points.
            var c1 = Livre(j1, pA);
            var c2 = Livre(j2, pB);
            if (c1 == null || c2 == null) throw new InvalidOperationException("a ponta do joelho não ficou livre");
            c1.ConnectTo(c2);
        }

        /// <summary>O conector da peça que está ligado ao elemento dado.</summary>
        private static Connector LigadoA(FamilyInstance fi, ElementId outro)
        {
            // Returns the first connected connector whose references include an element with the
            // given id. Returns null when the instance has no MEP connectors or no match.
            var cs = fi?.MEPModel?.ConnectorManager?.Connectors;
            if (cs == null) return null;
            foreach (Connector c in cs)
                if (c.IsConnected)
                    foreach (Connector r in c.AllRefs)
                        if (r.Owner != null && r.Owner.Id == outro) return c;
            return null;
        }

        /// <summary>A saída do joelho que está livre e mais perto do ponto.</summary>
        private static Connector Livre(FamilyInstance fi, XYZ perto)
        {
            // Picks the nearest unconnected connector. Unlike Conector, it returns null when the
            // nearest one is farther than 15.0/457.2 ft.
            Connector melhor = null; double m = double.MaxValue;
            foreach (Connector c in fi.MEPModel.ConnectorManager.Connectors)
            {
                if (c.IsConnected) continue;
                double d = c.Origin.DistanceTo(perto);
                if (d < m) { m = d; melhor = c; }
            }
            return m < 15.0 / 457.2 ? melhor : null;
        }

        /// <summary>
        /// Apaga os avisos da transação para que não interrompam a criação.
        /// </summary>
        private class SemAvisos : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
            {
                // Only warnings are deleted; errors are left to Revit's normal failure handling.
                foreach (var m in fa.GetFailureMessages())
                    if (m.GetSeverity() == FailureSeverity.Warning) fa.DeleteWarning(m);
                return FailureProcessingResult.Continue;
            }
        }

        /// <summary>
        /// Returns "?" when the symbol or family cannot be read.
        /// </summary>
        private static string Familia(FamilyInstance fi)
        {
            try { return fi.Symbol.Family.Name; }
            catch { return "?"; }
        }

        /// <summary>
        /// Marca "Ligação em Conexão" como Sim na instância. Devolve "" se ficou marcado,
        /// ou o motivo se não ficou.
        /// </summary>
        private static string LigacaoEmConexao(FamilyInstance j)
        {
            var fam = Familia(j);

            var achados = new System.Collections.Generic.List<Parameter>();
            try
            {
                foreach (Parameter p in j.Parameters)
                {
                    // Strips accents, upper-cases, turns underscores into spaces and collapses
                    // whitespace. For example "Ligação_em  Conexão" becomes "LIGACAO EM CONEXAO",
                    // which contains both keys.
                    var n = string.Join(" ", Norm(p.Definition?.Name).Replace('_', ' ').Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries));
                    if (n.Contains("LIGACAO") && n.Contains("CONEX"))
                        achados.Add(p);
                }
            }
            catch { }
            if (achados.Count == 0) return fam + " sem o parâmetro na instância";

            var motivos = new System.Collections.Generic.List<string>();
            foreach (var p in achados)
            {
                string nome = p.Definition.Name;
                try
                {
                    // Yes/No values are stored as integers, so other storage types are reported as
                    // not yes/no.
                    if (p.StorageType != StorageType.Integer)
                    {
                        motivos.Add(fam + ": '" + nome + "' não é sim/não");
                        continue;
                    }
                    // Returns "" as soon as any matching parameter already holds 1 or accepts 1.
                    // Reasons are returned only when none did.
                    if (p.AsInteger() == 1) return "";
                    if (p.IsReadOnly)
                    {
                        motivos.Add(fam + ": '" + nome + "' travado (fórmula na família)");
                        continue;
                    }
                    if (p.Set(1) && p.AsInteger() == 1) return "";
                    motivos.Add(fam + ": o Revit recusou marcar '" + nome + "'");
                }
                catch (Exception e) { motivos.Add(fam + ": '" + nome + "': " + e.Message); }
            }
            return string.Join("; ", motivos);
        }

        /// <summary>O conector do tubo que está mais perto de um ponto.</summary>
        private static Connector Conector(Pipe p, XYZ ponto)
        {
            // Nearest connector regardless of distance; null only when the pipe has no connectors.
            Connector melhor = null;
            double m = double.MaxValue;
            foreach (Connector c in p.ConnectorManager.Connectors)
            {
                double d = c.Origin.DistanceTo(ponto);
                if (d < m) { m = d; melhor = c; }
            }
            return melhor;
        }

        private static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // FormD splits accented letters into base plus combining mark; dropping the marks and
            // upper-casing turns "Série" into "SERIE". Null or empty gives an empty string.
            var f = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (var c in f)
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToUpperInvariant(c));
            return sb.ToString();
        }

        private static PipeType AcharTipo(List<PipeType> tipos, PontoLigacao p)
        {
            // Exact name match ignoring case first. Otherwise the type is chosen by diameter: 120
            // mm → SERIE REFORCADA, 75 mm → SERIE NORMAL, 32 mm → SOLDAVEL. If nothing matches,
            // the first type is used; Gerar ensures the list is not empty.
            var t = tipos.FirstOrDefault(x => string.Equals(x.Name, p.TipoTubo, StringComparison.OrdinalIgnoreCase));
            if (t != null) return t;
            string alvo = p.DiamMm >= 100 ? "SERIE REFORCADA" : (p.DiamMm >= 40 ? "SERIE NORMAL" : "SOLDAVEL");
            return tipos.FirstOrDefault(x => Norm(x.Name).Contains(alvo)) ?? tipos.First();
        }

        private static PipingSystemType AcharSistema(List<PipingSystemType> sistemas, PontoLigacao p)
        {
            // Tries the system name, then the trimmed abbreviation against Sigla, then the first
            // domestic cold water type, then the first in the list.
            var s = sistemas.FirstOrDefault(x => string.Equals(x.Name, p.Sistema, StringComparison.OrdinalIgnoreCase));
            if (s != null) return s;
            var p1 = sistemas.FirstOrDefault(x => string.Equals((x.Abbreviation ?? "").Trim(), p.Sigla, StringComparison.OrdinalIgnoreCase));
            if (p1 != null) return p1;
            return sistemas.FirstOrDefault(x => x.SystemClassification == MEPSystemClassification.DomesticColdWater)
                   ?? sistemas.First();
        }
        /// <summary>
        /// Result of Criar. Tubos holds the permanent pipes, Joelhos every elbow created, and
        /// JoelhoDeCima the upper fitted elbow. Parametro and ObsParametro record whether both
        /// fitted elbows got the connection parameter marked.
        /// </summary>
        private class Trajeto
        {
            public int Joelhos;
            public List<Pipe> Tubos = new List<Pipe>();
            public FamilyInstance JoelhoDeCima;
            public bool Parametro;
            public string ObsParametro = "";
        }
    }
}
