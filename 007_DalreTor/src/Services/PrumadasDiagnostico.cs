/*
 * Builds a read-only text report on the open Revit document before risers are connected. It covers
 * host levels and base points, each linked model with the vertical pipe columns found in it, box
 * families in the host, pipe networks already drawn in the host, and, for each horizontal pipe end
 * at a riser foot, the ground below it, the nearest boxes and nearby host pipe ends. Gerar runs
 * the sections in a fixed order because later sections use what earlier ones return: the ligação
 * points, the boxes, the networks and one shared ground ray-caster. Link geometry goes through
 * each link's total transform, so every coordinate is in host internal feet, printed in metres
 * with pt-BR formatting. Most Revit calls sit in try/catch, so one failing element prints "?" or
 * is skipped instead of stopping the report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace DalreTor.Services
{
    /// <summary>
    /// Só leitura: diagnóstico do arquivo antes da ligação das prumadas.
    /// As torres são VÍNCULOS — coordenadas abaixo já passadas pela transformada do link.
    /// </summary>
    public static class PrumadasDiagnostico
    {
        /// <summary>
        /// Revit internal lengths are feet, and this factor turns feet into metres. Dividing a
        /// metre value by it gives feet, as tolXY, sobeTol and the ray height do.
        /// </summary>
        private const double FT = 0.3048;

        /// <summary>
        /// For example, 10 ft gives 3.048, printed as "3,05" because pt-BR uses a decimal comma.
        /// </summary>
        private static string M(double ft)  // coordenada interna em metros
        {
            return (ft * FT).ToString("0.00", PT);
        }

        /// <summary>
        /// Rounds to whole centimetres: 0.5 ft gives 15.24, printed as "15". Math.Round sends exact
        /// halves to the even neighbour.
        /// </summary>
        private static string Cm(double ft)
        {
            return Math.Round(ft * FT * 100).ToString(PT);
        }

        /// <summary>
        /// 304.8 is millimetres per foot, so 0.3281 ft gives 100.0 and prints as "100".
        /// </summary>
        private static string Mm(double ft)  // diâmetro em milímetros — todos os diâmetros saem em mm
        {
            return Math.Round(ft * 304.8).ToString(PT);
        }

        /// <summary>
        /// The semicolon separates coordinates because the comma is already the pt-BR decimal mark.
        /// </summary>
        private static string P(XYZ p)
        {
            return p == null ? "?" : "(" + M(p.X) + "; " + M(p.Y) + "; " + M(p.Z) + ")";
        }

        /// <summary>
        /// Prints the raw unitless components of a direction vector, without metre conversion.
        /// </summary>
        private static string D(XYZ v)
        {
            return v == null ? "?" : "(" + v.X.ToString("0.00", PT) + "; " + v.Y.ToString("0.00", PT) + "; " + v.Z.ToString("0.00", PT) + ")";
        }

        /// <summary>
        /// The pt-BR culture used by every number-formatting helper in the class.
        /// </summary>
        private static readonly CultureInfo PT = CultureInfo.GetCultureInfo("pt-BR");

        /// <summary>
        /// Decomposes to FormD, drops the non-spacing accent marks and upper-cases, so "Saída"
        /// becomes "SAIDA". Family, parameter and type names are matched through this, so the
        /// substring tests ignore accents and case. Null or empty input gives "".
        /// </summary>
        private static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            string formD = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (var c in formD)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToUpperInvariant(c));
            return sb.ToString();
        }

        /// <summary>
        /// Label for the report: "family : type" for family instances, "Tubo : pipe type" for
        /// pipes, otherwise "category : name". Any exception gives "?".
        /// </summary>
        private static string NomeFam(Element e)
        {
            try
            {
                var fi = e as FamilyInstance;
                if (fi != null) return fi.Symbol.Family.Name + " : " + fi.Symbol.Name;
                var pipe = e as Pipe;
                if (pipe != null) return "Tubo : " + (pipe.PipeType?.Name ?? "?");
                return (e.Category?.Name ?? "?") + " : " + e.Name;
            }
            catch { return "?"; }
        }

        /// <summary>
        /// Returns a family name only for family instances. For other elements, or on failure, it
        /// returns "", which can never match the CAIXA/BOCA filter.
        /// </summary>
        private static string Familia(Element e)
        {
            try { return (e as FamilyInstance)?.Symbol?.Family?.Name ?? string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Pipes are reached through MEPCurve and MEP family instances through MEPModel. Anything
        /// else, or an exception, gives null, so every caller checks for null before looping.
        /// </summary>
        private static ConnectorSet Conectores(Element e)
        {
            try
            {
                if (e is MEPCurve mc) return mc.ConnectorManager?.Connectors;
                if (e is FamilyInstance fi) return fi.MEPModel?.ConnectorManager?.Connectors;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Never returns null. A missing parameter, a null value string or an exception all give
        /// "(sem sistema)", so unassigned elements are counted under one key.
        /// </summary>
        private static string Sistema(Element e)
        {
            try { return e.get_Parameter(BuiltInParameter.RBS_SYSTEM_NAME_PARAM)?.AsValueString() ?? "(sem sistema)"; }
            catch { }
            return "(sem sistema)";
        }

        /// <summary>
        /// Keeps the text before the first " - ", so "ES - Esgoto" becomes "ES". Names without that
        /// separator pass through unchanged.
        /// </summary>
        private static string SiglaSistema(string s)
        {
            return s.Length >= 2 && s.Contains(" - ") ? s.Substring(0, s.IndexOf(" - ")) : s;
        }

        /// <summary>
        /// A pipe reports its own diameter. Other elements report the largest round connector
        /// diameter (2 × radius), or 0 when they have no round connector or no connectors at all.
        /// </summary>
        private static double DiamFt(Element e)
        {
            try { if (e is Pipe pp) return pp.Diameter; } catch { }
            double d = 0;
            var cs = Conectores(e);
            if (cs != null)
                foreach (Connector c in cs)
                    try { if (c.Shape == ConnectorProfileType.Round && c.Radius * 2 > d) d = c.Radius * 2; } catch { }
            return d;
        }

        /// <summary>Ponta livre, de escoamento ou ventilação.</summary>
        private static bool PontaAberta(Connector c)
        {
            // Only End-type piping connectors that are not connected count. Curve or physical
            // connectors, other domains and any exception give false.
            try { return c.ConnectorType == ConnectorType.End && c.Domain == Domain.DomainPiping && !c.IsConnected; }
            catch { return false; }
        }

        private static string Inclinacao(Line ln)
        {
            // Slope is reported as rise over run in percent. When |Z| of the unit direction is
            // above 0.7 (steeper than about 44°) it is reported as "vert". For example, direction
            // (0.995; 0; 0.0995) gives a run of 0.995 and 0.0995 / 0.995 × 100 = "10,0%".
            var d = ln.Direction;
            if (Math.Abs(d.Z) > 0.7) return "vert";
            double h = Math.Sqrt(d.X * d.X + d.Y * d.Y);
            return (Math.Abs(d.Z) / Math.Max(h, 1e-9) * 100).ToString("0.0", PT) + "%";
        }

        public class Resumo
        {
            /// <summary>
            /// Counts handed back to the caller through Gerar's out parameter. Links counts every
            /// link instance, LinksCarregados only those with a loaded document, and Prumadas and
            /// Pontos are summed over loaded links that have pipes. Caixas and TubosHost come from
            /// the host.
            /// </summary>
            public int Links, LinksCarregados, Prumadas, Pontos, Caixas, TubosHost;
        }

        private class Ponto
        {
            /// <summary>
            /// An open piping end found at or near a riser foot. Torre is the link instance name,
            /// Prumada the riser index and Passos the breadth-first steps from the riser's lowest
            /// pipe. Dono and DonoId identify the owning element, and Pos and Dir are in host
            /// coordinates.
            /// </summary>
            public string Torre, Sistema, Dono;
            public int Prumada, Passos;
            public double DiamFt;
            public XYZ Pos, Dir;  // Dir = direção do conector, na ponta
            public long DonoId;
            /// <summary>
            /// True only for a pipe end whose direction is within about 17° of horizontal. Only
            /// these points are returned to Gerar and matched against boxes.
            /// </summary>
            public bool EhLigacao;
        }

        /// <summary>Uma prumada: tubos verticais empilhados na mesma posição XY.</summary>
        private class Prumada
        {
            public int Indice;
            /// <summary>
            /// Pe is the lower end of the lowest-starting pipe in the column, in host coordinates,
            /// and ZMin is its Z. ZMax is the highest upper-end Z over all pipes in the column.
            /// </summary>
            public XYZ Pe;
            public double ZMin, ZMax;
            public int NLigacao;  // pontas horizontais de tubo no pé
            /// <summary>
            /// Sorted sets, so each diameter or system string appears once, in order, when joined
            /// with "/".
            /// </summary>
            public SortedSet<string> Diams = new SortedSet<string>();
            public SortedSet<string> Sistemas = new SortedSet<string>();
            /// <summary>
            /// Filled after the downward walk with the sequence of element labels met below the
            /// foot.
            /// </summary>
            public string CaminhoPe = "";
            /// <summary>
            /// Ids of the vertical pipes grouped into this column. The walk starts from the lowest
            /// of them.
            /// </summary>
            public List<ElementId> Tubos = new List<ElementId>();
        }

        private class AnaliseVinculo
        {
            /// <summary>
            /// Counts every pipe in the link, not only the vertical candidates.
            /// </summary>
            public int NTubos;
            public Dictionary<string, int> PorSistema = new Dictionary<string, int>();
            public List<string> Niveis = new List<string>();
            public List<Prumada> Prumadas = new List<Prumada>();
            public List<Ponto> Pontos = new List<Ponto>();
        }

        public static string Gerar(Document doc, out Resumo resumo)
        {
            // Sections are appended in dependency order, and resumo is filled along the way.
            resumo = new Resumo();
            var sb = new StringBuilder();
            sb.AppendLine("NORDAX — LIGAÇÃO DE PRUMADAS — DIAGNÓSTICO v2 (só leitura)");
            // Timestamp uses local machine time.
            sb.AppendLine(string.Format("Gerado em {0:yyyy-MM-dd HH:mm:ss} · arquivo '{1}'", DateTime.Now, doc.Title));
            sb.AppendLine("Caminho: " + doc.PathName);
            sb.AppendLine("Coordenadas em metros, no sistema interno do arquivo aberto (vínculo já transformado).");
            sb.AppendLine();

            // Built once, it picks a 3D view and one ray intersector that is reused for every
            // ground query, for boxes and for points.
            var chao = new Chao(doc);
            SecaoArquivo(doc, sb, chao);
            List<Ponto> pontos = SecaoVinculos(doc, sb, resumo);
            List<Caixa> caixas = SecaoCaixas(doc, sb, resumo, chao);
            List<Rede> redes = SecaoRedes(doc, sb, resumo, caixas);
            SecaoPontosXCaixas(doc, sb, pontos, caixas, redes, chao);
            SecaoTiposTubo(doc, sb);

            return sb.ToString();
        }

        // ------------------------------------------------ arquivo de partida

        private static void SecaoArquivo(Document doc, StringBuilder sb, Chao chao)
        {
            sb.AppendLine("=== ARQUIVO ===");
            // Host level elevations are already host feet, so they need only M, with no transform.
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
            sb.AppendLine(string.Format("Níveis ({0}): ", levels.Count) + string.Join(" · ", levels.Select(l => l.Name + "=" + M(l.Elevation))));

            // The collector yields both the project base point and the survey point, and IsShared
            // tells them apart.
            foreach (BasePoint bp in new FilteredElementCollector(doc).OfClass(typeof(BasePoint)).Cast<BasePoint>())
            {
                try { sb.AppendLine((bp.IsShared ? "Ponto de levantamento" : "Ponto base do projeto") + ": " + P(bp.Position)); }
                catch { }
            }

            sb.AppendLine("Raio do terreno: " + chao.Descricao);
            sb.AppendLine();
        }

        // -------------------------------------------------------- vínculos

        private static List<Ponto> SecaoVinculos(Document doc, StringBuilder sb, Resumo resumo)
        {
            var pontos = new List<Ponto>();
            sb.AppendLine("=== VÍNCULOS ===");
            var links = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).Cast<RevitLinkInstance>().ToList();
            resumo.Links = links.Count;
            // Titles of link documents already detailed, compared case-insensitively. Several
            // instances of the same file each get a header and their counts, but the systems,
            // levels and riser list are printed only for the first one.
            var vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (RevitLinkInstance link in links)
            {
                Document ld = null;
                try { ld = link.GetLinkDocument(); } catch { }
                Transform t = Transform.Identity;
                try { t = link.GetTotalTransform(); } catch { }
                // Plan rotation of the link, taken from its X axis: BasisX = (0; 1; 0) gives
                // atan2(1, 0) = 90.0°.
                double rot = Math.Atan2(t.BasisX.Y, t.BasisX.X) * 180.0 / Math.PI;

                sb.AppendLine(string.Format("• id {0} · '{1}' · ", link.Id.Value, link.Name)
                    + (ld == null ? "NÃO CARREGADO" : "doc '" + ld.Title + "'")
                    + string.Format(" · origem {0} · rotação {1:0.0}°", P(t.Origin), rot));

                // An unloaded link gets only its header line and counts in Links but not in
                // LinksCarregados.
                if (ld == null) continue;
                resumo.LinksCarregados++;

                var a = AnalisarVinculo(ld, t, link.Name);
                if (a.NTubos == 0) { sb.AppendLine("    sem tubos"); continue; }

                // Only horizontal pipe ends are counted in Pontos and passed on. The other open
                // ends near the foot appear only in the "outras pontas" count.
                var lig = a.Pontos.Where(p => p.EhLigacao).ToList();
                resumo.Prumadas += a.Prumadas.Count;
                resumo.Pontos += lig.Count;
                pontos.AddRange(lig);

                // Groups are keyed by system abbreviation plus diameter, such as "ES Ø100", each
                // followed by its count.
                sb.AppendLine(string.Format("    tubos {0} · prumadas {1} · pontos de ligação (ponta HORIZONTAL de tubo no pé) {2}: ",
                    a.NTubos, a.Prumadas.Count, lig.Count)
                    + string.Join(" · ", lig.GroupBy(p => SiglaSistema(p.Sistema) + " Ø" + Mm(p.DiamFt)).OrderBy(g => g.Key)
                        .Select(g => g.Key + "=" + g.Count()))
                    + string.Format(" · outras pontas no pé (caixa sifonada, ponta vertical) {0}",
                        a.Pontos.Count - lig.Count));

                // HashSet.Add returns false for a title already seen, which skips the repeated
                // detail.
                if (vistos.Add(ld.Title))
                {
                    sb.AppendLine("    sistemas: " + string.Join(" · ", a.PorSistema.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + "=" + kv.Value)));
                    sb.AppendLine("    níveis: " + string.Join(" · ", a.Niveis));

                    sb.AppendLine("    --- PRUMADAS (Z no arquivo) ---");
                    foreach (var pr in a.Prumadas)
                        sb.AppendLine(string.Format("    P{0}: XY ({1}; {2}) · Z {3} → {4} · Ø {5} · ",
                            pr.Indice, M(pr.Pe.X), M(pr.Pe.Y), M(pr.ZMin), M(pr.ZMax), string.Join("/", pr.Diams))
                            + string.Format("{0} · pé: {1} · ligação: {2}",
                                string.Join("/", pr.Sistemas.Select(SiglaSistema)), pr.CaminhoPe, pr.NLigacao));
                }
            }

            sb.AppendLine();
            return pontos;  // os pontos precisam continuar disponíveis após o método
        }

        /// <summary>Tubos de um vínculo: colunas que saem do pé subindo até o topo.</summary>
        private static AnaliseVinculo AnalisarVinculo(Document ld, Transform t, string torre)
        {
            // Collects pipes, fittings, accessories and fixtures from the linked document and
            // links them by connector adjacency. It then groups straight vertical pipes into
            // columns and walks breadth-first from each column's lowest pipe through elements that
            // stay near or below the foot, recording open ends there.
            var a = new AnaliseVinculo();
            var pipes = new FilteredElementCollector(ld).OfClass(typeof(Pipe)).Cast<Pipe>().ToList();
            a.NTubos = pipes.Count;
            // Without pipes it returns at once, leaving PorSistema, Niveis, Prumadas and Pontos
            // empty.
            if (pipes.Count == 0) return a;

            var fits = new FilteredElementCollector(ld).OfCategory(BuiltInCategory.OST_PipeFitting).WhereElementIsNotElementType().ToList();
            var accs = new FilteredElementCollector(ld).OfCategory(BuiltInCategory.OST_PipeAccessory).WhereElementIsNotElementType().ToList();
            var frans = new FilteredElementCollector(ld).OfCategory(BuiltInCategory.OST_PlumbingFixtures).WhereElementIsNotElementType().ToList();

            foreach (Pipe p in pipes)
            {
                string s = Sistema(p);
                a.PorSistema[s] = a.PorSistema.TryGetValue(s, out int n) ? n + 1 : 1;
            }

            // A level has only an elevation, so the point (0; 0; elevation) is transformed and
            // only its Z is kept.
            a.Niveis = new FilteredElementCollector(ld).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation)
                .Select(l => l.Name + "=" + M(t.OfPoint(new XYZ(0, 0, l.Elevation)).Z)).ToList();

            var todos = new List<Element>();
            todos.AddRange(pipes);
            todos.AddRange(fits);
            todos.AddRange(accs);
            todos.AddRange(frans);
            // The adjacency keeps only neighbours present in porId, so walks never leave these
            // four categories of this link.
            var porId = new Dictionary<ElementId, Element>();
            foreach (Element e in todos) porId[e.Id] = e;
            var adj = Adjacencia(todos, porId);

            // candidatos a prumada: tubo reto, vertical, com pelo menos 0,5 m
            var bruto = new List<(Pipe Pipe, XYZ Ini, XYZ Fim)>();
            // Only pipes whose location is a straight Line qualify. Their endpoints are moved into
            // host coordinates before the tests.
            foreach (Pipe p in pipes)
            {
                var lc = p.Location as LocationCurve;
                if (!(lc?.Curve is Line ln)) continue;
                XYZ q = t.OfPoint(ln.GetEndPoint(0)), r = t.OfPoint(ln.GetEndPoint(1));
                XYZ dd = r - q;
                // Needs at least 0.5 m of length and a unit direction with |Z| of 0.95 or more,
                // which is within about 18° of vertical. A 0.4 m pipe, or a sloped one, is not a
                // riser candidate.
                if (dd.GetLength() * FT < 0.5 || Math.Abs(dd.Normalize().Z) < 0.95) continue;
                // Ini is always the lower end and Fim the upper end, whichever way the curve was
                // drawn.
                bruto.Add((p, q.Z <= r.Z ? q : r, q.Z <= r.Z ? r : q));
            }

            // 1) uma prumada para cada COLUNA: tubos empilhados na mesma descida são agrupados em XY
            double tolXY = 0.05 / FT;
            var colunas = new List<List<(Pipe Pipe, XYZ Ini, XYZ Fim)>>();
            // In X-then-Y order, each candidate joins the first column that has any member whose
            // lower end is within tolXY in both X and Y. Otherwise it starts a new column. Because
            // any member can match, pipes 4 cm apart in a row chain into one column even when the
            // ends are more than 5 cm apart.
            foreach (var v in bruto.OrderBy(v => v.Ini.X).ThenBy(v => v.Ini.Y))
            {
                var grupo = colunas.FirstOrDefault(gr => gr.Any(o =>
                    Math.Abs(o.Ini.X - v.Ini.X) < tolXY && Math.Abs(o.Ini.Y - v.Ini.Y) < tolXY));
                if (grupo == null) colunas.Add(new List<(Pipe Pipe, XYZ Ini, XYZ Fim)> { v });
                else grupo.Add(v);
            }

            // Maps each column pipe to its riser index. The walk uses it to stop at pipes that
            // belong to another riser.
            var porTubo = new Dictionary<ElementId, int>();
            int ni = 0;
            // Indices start at 1 and follow each column's smallest X, then smallest Y, so the same
            // geometry always gets the same numbers.
            foreach (var grupo in colunas.OrderBy(g => g.Min(v => v.Ini.X)).ThenBy(g => g.Min(v => v.Ini.Y)))
            {
                var pr = new Prumada { Indice = ++ni };
                var baixo = grupo.OrderBy(v => v.Ini.Z).First();
                pr.Pe = baixo.Ini;
                pr.ZMin = baixo.Ini.Z;
                pr.ZMax = grupo.Max(v => v.Fim.Z);
                foreach (var (tb, _, _) in grupo)
                {
                    pr.Diams.Add(Mm(tb.Diameter));
                    pr.Sistemas.Add(Sistema(tb));
                    pr.Tubos.Add(tb.Id);
                    porTubo[tb.Id] = pr.Indice;
                }
                a.Prumadas.Add(pr);
            }

            // 2) de cada PÉ, percorre a rede abaixo dele
            const double sobeTol = 0.30 / FT;
            // Keyed "elementId:connectorId" and shared by all risers of this link, so an open end
            // reachable from two risers is recorded once, for the riser walked first.
            var jaPontados = new HashSet<string>();

            foreach (Prumada pr in a.Prumadas)
            {
                // The walk starts from the column pipe with the lowest point. It is found in porId
                // because every pipe was added there.
                Element entrada = pr.Tubos.Select(id => porId[id]).OrderBy(e => ZMin(e, t)).First();
                var vis = new HashSet<ElementId> { entrada.Id };
                var fila = new Queue<(ElementId Id, int N)>();
                fila.Enqueue((entrada.Id, 0));
                // Labels of up to 6 walked elements, skipping the start pipe, with a repeat of the
                // previous label dropped. The walk is breadth-first, so this is visit order, not
                // one path: tubo, tubo, X, tubo prints "tubo → X → tubo".
                var pass = new List<string>();

                while (fila.Count > 0)
                {
                    var (id, n) = fila.Dequeue();
                    Element e = porId[id];

                    if (n > 0 && pass.Count < 6)
                    {
                        string tag = e is Pipe ? "tubo" : Familia(e);
                        if (pass.Count == 0 || pass[pass.Count - 1] != tag) pass.Add(tag);
                    }

                    // Every open end of the current element that is no higher than ZMin + sobeTol
                    // becomes a Ponto, including the entry pipe's own lower end when it is open.
                    var cs = Conectores(e);
                    if (cs != null)
                        foreach (Connector c in cs)
                        {
                            if (!PontaAberta(c)) continue;
                            XYZ wp;
                            try { wp = t.OfPoint(c.Origin); } catch { continue; }
                            if (wp.Z > pr.ZMin + sobeTol) continue;  // acima do pé da prumada

                            if (!jaPontados.Add(id.Value + ":" + c.Id)) continue;
                            XYZ d = null;
                            // BasisZ of the connector's coordinate system is its outward
                            // direction. OfVector applies the link rotation but not its
                            // translation.
                            try { d = t.OfVector(c.CoordinateSystem.BasisZ); } catch { }
                            // The diameter comes from the connector when it is round, otherwise
                            // from the owner through DiamFt. EhLigacao requires a pipe owner and
                            // |Dir.Z| < 0.3.
                            var pt = new Ponto
                            {
                                Torre = torre, Prumada = pr.Indice, Passos = n,
                                Sistema = Sistema(e), Dono = NomeFam(e), DonoId = id.Value,
                                DiamFt = c.Shape == ConnectorProfileType.Round ? c.Radius * 2 : DiamFt(e),
                                Pos = wp, Dir = d,
                                EhLigacao = e is Pipe && d != null && Math.Abs(d.Z) < 0.3  // quem ENTRA na prumada
                            };
                            if (pt.EhLigacao) pr.NLigacao++;
                            a.Pontos.Add(pt);
                        }

                    // Depth cap of 25 steps. Elements at depth 25 still have their open ends
                    // recorded but are not expanded.
                    if (n >= 25) continue;
                    foreach (ElementId viz in adj[id])
                    {
                        if (vis.Contains(viz)) continue;
                        Element ve = porId[viz];
                        // ZMin returns double.MaxValue when nothing is readable, so such
                        // neighbours are always skipped as too high.
                        if (ZMin(ve, t) > pr.ZMin + sobeTol) continue;  // horizontal no mesmo chão passa, nunca sobe
                        // Pipes of another riser stop the walk, so one riser never takes over
                        // another riser's foot.
                        if (porTubo.TryGetValue(viz, out int prDona) && prDona != pr.Indice) continue; // outra prumada
                        vis.Add(viz);
                        fila.Enqueue((viz, n + 1));
                    }
                }

                // "(nada abaixo)" means only the entry pipe was reached.
                pr.CaminhoPe = pass.Count == 0 ? "(nada abaixo)" : string.Join(" → ", pass);
            }

            return a;
        }

        /// <summary>Vizinhos de cada item pelos conectores que de fato ligam.</summary>
        private static Dictionary<ElementId, HashSet<ElementId>> Adjacencia(List<Element> rede, Dictionary<ElementId, Element> porId)
        {
            // Every element in rede gets an entry, possibly empty, so adj[id] never misses for a
            // member. A neighbour is any other element in porId that is reached through AllRefs of
            // one of its connected connectors, and each element's set is built from its own
            // connectors.
            var adj = new Dictionary<ElementId, HashSet<ElementId>>();
            foreach (Element e in rede)
            {
                var s = new HashSet<ElementId>();
                ConnectorSet cs = Conectores(e);
                if (cs != null)
                    foreach (Connector c in cs)
                    {
                        ConnectorSet refs = null;
                        try { if (c.IsConnected) refs = c.AllRefs; } catch { }
                        if (refs == null) continue;
                        foreach (Connector r in refs)
                            try
                            {
                                Element o = r.Owner;
                                if (o != null && o.Id != e.Id && porId.ContainsKey(o.Id)) s.Add(o.Id);
                            }
                            catch { }
                    }
                adj[e.Id] = s;
            }
            return adj;
        }

        private static double ZMin(Element e, Transform t)
        {
            try
            {
                // Tries the curve endpoints first, then the bounding box corners, then the
                // location point, all moved into host coordinates.
                if (e.Location is LocationCurve lc) return Math.Min(t.OfPoint(lc.Curve.GetEndPoint(0)).Z, t.OfPoint(lc.Curve.GetEndPoint(1)).Z);
                var bb = e.get_BoundingBox(null);
                if (bb != null) return Math.Min(t.OfPoint(bb.Min).Z, t.OfPoint(bb.Max).Z);
                if (e.Location is LocationPoint lp) return t.OfPoint(lp.Point).Z;
            }
            catch { }
            // Nothing readable gives double.MaxValue, which callers treat as above any foot.
            return double.MaxValue;
        }

        // ------------------------------------------------- caixas do host

        private class Caixa
        {
            /// <summary>
            /// Host box instance. Ponto is null when the instance is not point-based, and Chao is
            /// null when there is no point or the ray finds nothing.
            /// </summary>
            public FamilyInstance Fi;
            public string Familia, Curto;
            public XYZ Ponto;
            public BoundingBoxXYZ Bb;
            public double? Chao;
            /// <summary>
            /// Piping connectors only, in host coordinates, with 0 as the diameter of non-round
            /// ones and Ligado taken from IsConnected.
            /// </summary>
            public List<(XYZ Pos, XYZ Dir, double DiamFt, bool Ligado)> Conectores
                = new List<(XYZ, XYZ, double, bool)>();
        }

        private static List<Caixa> SecaoCaixas(Document doc, StringBuilder sb, Resumo resumo, Chao chao)
        {
            sb.AppendLine("=== CAIXAS NO ARQUIVO (família com CAIXA ou BOCA DE LOBO no nome) ===");
            // Keeps host family instances whose accent-free, upper-case family name contains
            // "CAIXA" or "BOCA". Any family with those fragments anywhere in its name qualifies.
            var caixas = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>()
                .Where(fi => { string f = Norm(Familia(fi)); return f.Contains("CAIXA") || f.Contains("BOCA"); })
                .Select(fi =>
                {
                    var c = new Caixa
                    {
                        Fi = fi,
                        Familia = Familia(fi),
                        Ponto = (fi.Location as LocationPoint)?.Point,
                        Bb = fi.get_BoundingBox(null)
                    };
                    // Strips three fixed name prefixes for shorter labels. Other names are kept
                    // unchanged.
                    c.Curto = c.Familia.Replace("ZENMEVEX_HID_", "").Replace("PBR_HID_", "").Replace("PBR_INS_", "");
                    ConnectorSet cs = Conectores(fi);
                    if (cs != null)
                        foreach (Connector k in cs)
                            try
                            {
                                // Non-piping connectors are skipped. A connector that throws is
                                // skipped alone, and the rest of the box is kept.
                                if (k.Domain != Domain.DomainPiping) continue;
                                c.Conectores.Add((k.Origin, k.CoordinateSystem.BasisZ,
                                    k.Shape == ConnectorProfileType.Round ? k.Radius * 2 : 0, k.IsConnected));
                            }
                            catch { }
                    // Ground under the box insertion point. The text describing what was hit is
                    // discarded here.
                    if (c.Ponto != null) c.Chao = chao.Em(c.Ponto, out _);
                    return c;
                }).ToList();
            resumo.Caixas = caixas.Count;

            sb.AppendLine("por família: " + string.Join(" · ", caixas.GroupBy(c => c.Familia).OrderByDescending(g => g.Count()).Select(g => g.Key + "=" + g.Count())));

            // Accent-free upper-case fragments tested against normalized parameter names, so
            // "Diâmetro" and "Nível" match.
            string[] pesq = { "ENTRADA", "SAIDA", "PROFUND", "DIAM", "COTA", "FUNDO", "TAMPA", "ALTURA", "NIVEL", "DESLOC", "ELEVA", "BITOLA" };
            foreach (var g in caixas.GroupBy(c => c.Familia))
            {
                // Only the first instance of each family is inspected, for both instance and type
                // parameters.
                var c = g.First();
                var pars = new List<string>();
                foreach (Parameter p in c.Fi.Parameters)
                    if (pesq.Any(x => Norm(p.Definition?.Name ?? "").Contains(x)))
                        pars.Add(p.Definition.Name + "=" + Valor(p));
                try
                {
                    foreach (Parameter p in c.Fi.Symbol.Parameters)  // parâmetros do TIPO
                        if (pesq.Any(x => Norm(p.Definition?.Name ?? "").Contains(x)))
                            pars.Add("[tipo] " + p.Definition.Name + "=" + Valor(p));
                }
                catch { }
                // Distinct connector counts across the family's instances, such as "2/3" when
                // instances differ.
                sb.AppendLine("[" + g.Key + "] tipos: " + string.Join(", ", g.Select(x => x.Fi.Symbol.Name).Distinct())
                    + " · conectores de tubo: " + string.Join("/", g.Select(x => x.Conectores.Count).Distinct())
                    + " · parâmetros (1ª): " + string.Join(" · ", pars.OrderBy(s => s)));
            }

            sb.AppendLine("--- uma linha por caixa: id · família · ponto · topo/fundo · chão (raio) · conectores (Z, dir, Ø, ligado) ---");
            // Ordered by family, then by insertion X. A box without a point sorts as X = 0.
            foreach (var c in caixas.OrderBy(c => c.Familia).ThenBy(c => c.Ponto?.X ?? 0))
            {
                string el = c.Bb == null ? "?" : "topo " + M(c.Bb.Max.Z) + " fundo " + M(c.Bb.Min.Z);
                string chaoTxt = c.Chao.HasValue ? "chão " + M(c.Chao.Value) : "chão ?";
                string cts = string.Join(" | ", c.Conectores.Select(k => "Z" + M(k.Pos.Z) + " dir" + D(k.Dir) + " Ø" + Mm(k.DiamFt) + " " + (k.Ligado ? "ligado" : "solto")));
                sb.AppendLine(string.Format("{0} · {1} : {2} · {3} · {4} · {5} · {6}",
                    c.Fi.Id.Value, c.Curto, c.Fi.Symbol.Name, P(c.Ponto), el, chaoTxt, cts));
            }

            sb.AppendLine();
            return caixas;
        }

        private static string Valor(Parameter p)
        {
            try
            {
                // "(vazio)" for no value and raw text for string parameters. Other types use the
                // display string with units, falling back to the raw internal double when that is
                // null. An exception gives "?".
                if (!p.HasValue) return "(vazio)";
                if (p.StorageType == StorageType.String) return p.AsString() ?? "";
                return p.AsValueString() ?? p.AsDouble().ToString(PT);
            }
            catch { return "?"; }
        }

        // ------------------------------------------------- rede do host

        private class Rede
        {
            /// <summary>
            /// Membros are in breadth-first visit order. Ids allows fast lookups when host pipe
            /// ends are tagged with their network.
            /// </summary>
            public int Indice;
            public List<Element> Membros = new List<Element>();
            public HashSet<ElementId> Ids = new HashSet<ElementId>();
        }

        private static List<Rede> SecaoRedes(Document doc, StringBuilder sb, Resumo resumo, List<Caixa> caixas)
        {
            sb.AppendLine("=== REDES JÁ DESENHADAS NO ARQUIVO (tubos + conexões + caixas ligados entre si) ===");

            var tubos = new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Pipe>().ToList();
            resumo.TubosHost = tubos.Count;
            sb.AppendLine(string.Format("{0} tubo(s) · por sistema: ", tubos.Count)
                + string.Join(" · ", tubos.GroupBy(Sistema).Select(g => g.Key + "=" + g.Count()))
                + " · por tipo: " + string.Join(" · ", tubos.GroupBy(p => p.PipeType?.Name ?? "?").Select(g => g.Key + "=" + g.Count())));

            var fits = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_PipeFitting).WhereElementIsNotElementType().ToList();
            var todos = new List<Element>();
            todos.AddRange(tubos);
            todos.AddRange(fits);
            // Boxes are added as network members so each network can show the boxes it touches.
            todos.AddRange(caixas.Select(c => c.Fi));  // caixa entra na rede

            var porId = new Dictionary<ElementId, Element>();
            foreach (Element e in todos) porId[e.Id] = e;
            var adj = Adjacencia(todos, porId);

            // Keyed by instance id, it marks which members are boxes.
            var caixaPorId = caixas.ToDictionary(c => c.Fi.Id, c => c);

            var redes = new List<Rede>();
            // Shared across all networks: an element claimed by one network is never added to
            // another. Only pipes seed networks, so fittings reachable from no pipe never appear.
            var noUso = new HashSet<ElementId>();
            foreach (Pipe seed in tubos)
            {
                if (noUso.Contains(seed.Id)) continue;
                var r = new Rede { Indice = redes.Count + 1 };
                var fila = new Queue<ElementId>();
                fila.Enqueue(seed.Id);
                noUso.Add(seed.Id);

                while (fila.Count > 0)
                {
                    var id = fila.Dequeue();
                    r.Membros.Add(porId[id]);
                    r.Ids.Add(id);
                    // a caixa entra na rede, mas a rede não a atravessa
                    if (caixaPorId.ContainsKey(id)) continue;
                    foreach (ElementId viz in adj[id])
                        if (noUso.Add(viz)) fila.Enqueue(viz);
                }

                redes.Add(r);
            }

            foreach (Rede r in redes)
            {
                // Diameter, length, Z range, slope and open ends use pipes only. Fittings are
                // counted separately by category id.
                var membros = r.Membros.OfType<Pipe>().ToList();
                var caixasNaRede = r.Membros.Where(m => caixaPorId.ContainsKey(m.Id)).Select(m => caixaPorId[m.Id]).ToList();
                // Lines grouped by their Inclinacao label, most frequent first, such as "1,0%×5
                // vert×2".
                var inclinacoes = membros.Select(p => (p.Location as LocationCurve)?.Curve).OfType<Line>()
                    .GroupBy(Inclinacao).OrderByDescending(g => g.Count()).Select(g => g.Key + "×" + g.Count());
                // Host curves are already in host feet, so no transform is needed. Pipes without a
                // curve add 0.
                double comp = membros.Sum(p => (p.Location as LocationCurve)?.Curve?.Length ?? 0);
                var zs = membros.SelectMany(p =>
                {
                    Curve cv = (p.Location as LocationCurve)?.Curve;
                    return cv == null ? new double[0] : new[] { cv.GetEndPoint(0).Z, cv.GetEndPoint(1).Z };
                }).ToList();

                // pontas abertas dentro da rede (onde ela poderia ser ampliada)
                var pontas = new List<string>();
                // Only pipe connectors are checked, so open fitting ends are not counted. At most
                // three are printed.
                foreach (Pipe p in membros)
                {
                    ConnectorSet cs = Conectores(p);
                    if (cs == null) continue;
                    foreach (Connector c in cs)
                        if (PontaAberta(c)) pontas.Add(P(c.Origin) + " dir" + D(c.CoordinateSystem.BasisZ));
                }

                sb.AppendLine(string.Format("R{0}: {1} tubo(s) Ø{2} ", r.Indice, membros.Count,
                    string.Join("/", membros.Select(p => Mm(p.Diameter)).Distinct()))
                    + "[" + string.Join("/", membros.Select(p => p.PipeType?.Name).Distinct()) + "] · "
                    + M(comp) + " m · Z " + (zs.Count > 0 ? M(zs.Min()) + " → " + M(zs.Max()) : "?") + " · "
                    + string.Format("inclinação {0} · conexões {1} · ", string.Join(" ", inclinacoes),
                        r.Membros.Count(m => m.Category?.Id.Value == (long)BuiltInCategory.OST_PipeFitting))
                    + "caixas: " + (caixasNaRede.Count == 0 ? "nenhuma" : string.Join(", ", caixasNaRede.Select(c => c.Curto + " " + c.Fi.Id.Value)))
                    + " · " + string.Format("pontas abertas {0}", pontas.Count) + (pontas.Count > 0 ? ": " + string.Join(" | ", pontas.Take(3)) : ""));
            }

            sb.AppendLine();
            return redes;
        }

        // ---------------------------------- cada ponto × caixa mais perto

        /// <summary>Para cada ponteira do vínculo: chão, a caixa mais perto e o tubo do
        /// próprio arquivo que já está encostado ali.</summary>
        private static void SecaoPontosXCaixas(Document doc, StringBuilder sb,
            List<Ponto> pontos, List<Caixa> caixas, List<Rede> redes, Chao chao)
        {
            sb.AppendLine("=== CADA PONTO DE LIGAÇÃO: chão, caixa mais perto e tubo do arquivo encostado ===");
            sb.AppendLine("(caixa: distância em planta da ponta até a BORDA da caixa; 'à frente' = a ponta aponta para ela; tubo: ponta de tubo do arquivo a até 1,5 m)");

            // extremidade de cada tubo do arquivo, já marcada com o número da rede
            var extremidades = new List<(Pipe Pipe, XYZ Pos, int Rede)>();
            // Maps element ids to network indices. A pipe missing from every network gets 0.
            var redeDe = new Dictionary<ElementId, int>();
            foreach (Rede r in redes)
                foreach (ElementId id in r.Ids)
                    redeDe[id] = r.Indice;
            foreach (Pipe p in new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Pipe>())
            {
                Curve c = (p.Location as LocationCurve)?.Curve;
                if (c == null) continue;
                int rede = redeDe.TryGetValue(p.Id, out int rd) ? rd : 0;
                extremidades.Add((p, c.GetEndPoint(0), rede));
                extremidades.Add((p, c.GetEndPoint(1), rede));
            }

            // One block per link instance name. Points from several instances of the same file
            // stay apart.
            foreach (var grupo in pontos.GroupBy(p => p.Torre))
            {
                sb.AppendLine("-- " + grupo.Key);
                foreach (var pt in grupo.OrderBy(p => SiglaSistema(p.Sistema)).ThenBy(p => p.Pos.X).ThenBy(p => p.Pos.Y))
                {
                    // The centimetre figure is ground Z minus end Z, positive when the end lies
                    // below the ground. For example, ground at 10,00 m and end at 9,40 m prints
                    // "60".
                    double? ch = chao.Em(pt.Pos, out string oque);
                    string chaoTxt = ch.HasValue
                        ? "chão " + M(ch.Value) + " (" + oque + "; ponta " + Cm(ch.Value - pt.Pos.Z) + " cm abaixo)"
                        : "chão ? (" + oque + ")";

                    // as 2 caixas mais perto em planta + se a direção do tubo aponta para a caixa
                    var dirXY = new XYZ(pt.Dir.X, pt.Dir.Y, 0);
                    // A vertical direction has no plan component, so +X is used instead of
                    // dividing by zero.
                    dirXY = dirXY.GetLength() > 1e-6 ? dirXY.Normalize() : XYZ.BasisX;
                    var perto = caixas.Where(c => c.Bb != null).Select(c =>
                    {
                        // Plan gap from the point to the box's bounding box, 0 when inside on that
                        // axis. For box X from 10 to 12: a point at X 13 gives dx = 1, and a point
                        // at X 11 gives 0.
                        double dx = Math.Max(Math.Max(c.Bb.Min.X - pt.Pos.X, 0), pt.Pos.X - c.Bb.Max.X);
                        double dy = Math.Max(Math.Max(c.Bb.Min.Y - pt.Pos.Y, 0), pt.Pos.Y - c.Bb.Max.Y);
                        XYZ centro = (c.Bb.Min + c.Bb.Max) / 2.0;
                        var rel = new XYZ(centro.X - pt.Pos.X, centro.Y - pt.Pos.Y, 0);
                        // "à frente" when the direction to the box centre is within about 45° of
                        // the pipe end's plan direction (cosine above 0.7).
                        bool aponta = rel.GetLength() > 1e-6 && rel.Normalize().DotProduct(dirXY) > 0.7;
                        return (Caixa: c, Dist: Math.Sqrt(dx * dx + dy * dy), Frente: aponta);
                    }).OrderBy(x => x.Dist).Take(2).ToList();
                    string cx = string.Join(" ; ", perto.Select(x => x.Caixa.Curto + " " + x.Caixa.Fi.Id.Value
                        + " a " + M(x.Dist) + " m" + (x.Frente ? " à frente" : "")
                        + " (topo " + M(x.Caixa.Bb.Max.Z) + ", conector Z " + (x.Caixa.Conectores.Count > 0 ? string.Join("/", x.Caixa.Conectores.Select(k => M(k.Pos.Z))) : "-") + ")"));

                    // tubo do arquivo com ponta a até 1,5 m
                    var encostado = extremidades.Where(e => e.Pos.DistanceTo(pt.Pos) < 4.921259842519685)
                        .OrderBy(e => e.Pos.DistanceTo(pt.Pos)).FirstOrDefault();
                    // With no match, FirstOrDefault yields a default tuple whose Pipe is null.
                    string tubo = encostado.Pipe == null ? "nenhum tubo"
                        : string.Format("tubo {0} (R{1}) a {2} cm, ponta Z {3}, {4}", encostado.Pipe.Id.Value, encostado.Rede,
                            Cm(encostado.Pos.DistanceTo(pt.Pos)), M(encostado.Pos.Z),
                            Inclinacao(((encostado.Pipe.Location as LocationCurve)?.Curve)as Line));

                    sb.AppendLine(string.Format("P{0} {1} Ø{2} · ponta {3} dir {4} · {5} · caixa: {6} · {7}",
                        pt.Prumada, SiglaSistema(pt.Sistema), Mm(pt.DiamFt), P(pt.Pos), D(pt.Dir), chaoTxt, cx, tubo));
                }
            }
            sb.AppendLine();
        }

        // -------------------------------------------- tipos e conexões existentes

        /// <summary>Conexões preferidas de cada tipo de tubo usado no arquivo.</summary>
        private static void SecaoTiposTubo(Document doc, StringBuilder sb)
        {
            sb.AppendLine("=== TIPOS DE TUBO USADOS NO ARQUIVO E CONEXÕES PREFERIDAS ===");
            // Ids of the types used by host pipes.
            var usados = new HashSet<ElementId>(new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Pipe>().Select(p => p.GetTypeId()));
            foreach (PipeType pt in new FilteredElementCollector(doc).OfClass(typeof(PipeType)).Cast<PipeType>())
            {
                string n = Norm(pt.Name);
                // A type is listed when host pipes use it, or when its normalized name contains
                // "SERIE" or "SOLDAVEL".
                if (!usados.Contains(pt.Id) && !n.Contains("SERIE") && !n.Contains("SOLDAVEL")) continue;
                var txt = new List<string>();
                try
                {
                    RoutingPreferenceManager rpm = pt.RoutingPreferenceManager;
                    // Each rule's MEPPartId is resolved to an element and printed as its family
                    // name when it is a FamilySymbol, otherwise by element name, or "?".
                    foreach (RoutingPreferenceRuleGroupType grp in new[] {
                        RoutingPreferenceRuleGroupType.Elbows, RoutingPreferenceRuleGroupType.Junctions,
                        RoutingPreferenceRuleGroupType.Transitions, RoutingPreferenceRuleGroupType.Unions })
                    {
                        var nomes = new List<string>();
                        for (int i = 0; i < rpm.GetNumberOfRules(grp); i++)
                        {
                            Element fam = doc.GetElement(rpm.GetRule(grp, i).MEPPartId);
                            nomes.Add(fam is FamilySymbol fs ? fs.Family.Name : (fam?.Name ?? "?"));
                        }
                        txt.Add(grp + ": " + (nomes.Count == 0 ? "—" : string.Join(" | ", nomes)));
                    }
                }
                catch (Exception e) { txt.Add("(erro: " + e.Message + ")"); }
                sb.AppendLine("• " + pt.Name + (usados.Contains(pt.Id) ? " [USADO]" : "") + ": " + string.Join(" · ", txt));
            }
        }

        // -------------------------------------------------- chão (RayCast)

        private class Chao
        {
            /// <summary>
            /// Null when no 3D view exists or construction failed, and Em then returns null for
            /// every query.
            /// </summary>
            private readonly ReferenceIntersector _ri;
            private readonly Document _doc;
            public string Descricao;

            public Chao(Document doc)
            {
                _doc = doc;
                // Takes non-template orthographic 3D views and orders those with "{" in the name
                // first. OrderBy is stable, so ties keep collector order.
                View3D v = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>()
                    .Where(x => !x.IsTemplate && !x.IsPerspective)
                    .OrderBy(x => x.Name.Contains("{") ? 0 : 1).FirstOrDefault();
                if (v == null) { Descricao = "sem vista 3D — chão não medido"; return; }

                // Surfaces counted as ground: topography, toposolids, floors, site and roads.
                var cats = new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_Topography, BuiltInCategory.OST_Toposolid,
                    BuiltInCategory.OST_Floors, BuiltInCategory.OST_Site,
                    BuiltInCategory.OST_Roads
                };
                try
                {
                    _ri = new ReferenceIntersector(new ElementMulticategoryFilter(cats),
                        FindReferenceTarget.All, v) { FindReferencesInRevitLinks = true };
                    Descricao = "vista 3D '" + v.Name + "', categorias topografia/toposólido/piso/terreno/vias, também nos vínculos";
                }
                catch (Exception ex) { Descricao = "raio indisponível: " + ex.Message; }
            }

            public double? Em(XYZ p, out string oque)
            {
                oque = "";
                if (_ri == null || p == null) return null;
                try
                {
                    // The ray starts 2 m above the point and shoots straight down, so a surface up
                    // to 2 m above the end still counts as ground.
                    var origem = new XYZ(p.X, p.Y, p.Z + 2.0 / FT);  // 2 m acima da ponta
                    ReferenceWithContext hit = _ri.FindNearest(origem, XYZ.BasisZ.Negate());
                    if (hit == null) { oque = "nada abaixo"; return null; }
                    Reference r = hit.GetReference();
                    Element el = null;
                    // On a linked hit, ElementId is the link instance and LinkedElementId is the
                    // element inside the linked document.
                    if (r.LinkedElementId != ElementId.InvalidElementId)
                        el = (_doc.GetElement(r.ElementId) as RevitLinkInstance)?.GetLinkDocument()?.GetElement(r.LinkedElementId);
                    else
                        el = _doc.GetElement(r.ElementId);
                    oque = (el == null) ? "?" : el.Category?.Name + " '" + ((el as FamilyInstance)?.Symbol?.Family?.Name ?? el.Name) + "'";
                    // Proximity is the distance in feet from the origin to the hit. For an end at
                    // 5,00 m: origin 7,00 m and proximity 2,6 m give ground at 4,40 m.
                    return origem.Z - hit.Proximity;
                }
                catch (Exception ex) { oque = "erro: " + ex.Message; return null; }
            }
        }
    }
}
