/*
 * Geometry helpers for wiring a panel in Revit: they gather an element's solids with their
 * accumulated transforms, bound them in millimetres in the panel frame, and cast line segments
 * through them with IntersectWithCurve to measure distances. Points in the layout are in mm. They
 * go to the model through tf after dividing by MM_PE, and come back through its inverse,
 * multiplied by MM_PE. BornesNoTopoPlano and AjustarFaces rewrite the terminal points (P, Y0, Y1)
 * of each component, while Interior pulls the layout's bounds in to the inner walls of the
 * enclosure. Height maps are cached in MapasDeAltura under the document title and symbol, and
 * findings go to the rel report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;

namespace DalreTor.Services
{
    public static partial class FiacaoRevit
    {
        // bornes de cima/baixo da primeira fileira: o ponto vai para o trecho
        // plano mais alto do perfil da peça (mapa de alturas por coluna e
        // linha de 1 mm), com a largura do borne tirada do símbolo "TERMINA FASE"
        private static int BornesNoTopoPlano(Document doc, LayoutQuadro L, Transform tf, StringBuilder rel)
        {
            // inv takes model points back into the panel frame, and moveu counts only the
            // terminals whose point actually changed.
            var inv = tf.Inverse; int moveu = 0;
            double? fila;
            // The 4 mm half-width is kept whenever the terminal symbol cannot be found or
            // measured, because any exception in the block below is swallowed.
            var hw = 4.0; // semi-largura do borne em mm
            try
            {
                var s = Simbolo(doc, nm => nm.Contains("TERMINA FASE"));
                var tam = s != null ? TamanhoDoSimbolo(doc, s) : null;
                if (tam != null)
                {
                    // The three sizes are sorted and the middle one is halved. For example, sizes
                    // 20, 6 and 12 sort to 6, 12 and 20, which gives hw = 6, and a middle size of
                    // 1 mm or less is ignored.
                    var v = new[] { tam.Value.X, tam.Value.Y, tam.Value.Z }.OrderBy(x => x).ToArray();
                    if (v[1] > 1) hw = v[1] / 2;
                }
            } catch { }
            // fila do plano = o menor Y dos obstáculos, +0,5 mm menos a semi-largura
            fila = L.Obstaculos.Count > 0 ? L.Obstaculos.Min(o => o.Item1.Y) + 0.5 - hw : (double?)null;
            // Only components in the first row (Fileira 0) are processed.
            foreach (var c in L.Componentes.Where(c => c.Fileira == 0))
            {
                // Ids that no longer resolve to a family instance are skipped.
                var fi = doc.GetElement(new ElementId(c.Id)) as FamilyInstance;
                if (fi == null) continue;
                // mapa 2-D de alturas: colunas X × K linhas Y a passo de 1 mm
                var k = Math.Max(1, (int)Math.Floor(c.Max.Y - c.Min.Y)) + 1;
                // Instances of the same symbol in the same document share one cached map, and the
                // component name stands in when there is no symbol.
                var chave = doc.Title + "|" + (fi.Symbol?.UniqueId ?? c.Nome);
                (double[,], double[,], int) mapa;
                // The map is rebuilt when it is missing or when its stored row count differs from
                // this component's k.
                if (!MapasDeAltura.TryGetValue(chave, out mapa) || mapa.Item3 != k)
                {
                    // Each solid keeps its box in the panel frame so that alto can skip solids
                    // whose XY footprint does not cover the sample point.
                    var sols = SolidosT(fi).Select(s =>
                    {
                        var cx0 = CaixaDoSolido(s.Item1, s.Item2, inv);
                        return (s.Item1, s.Item2, cx0.Item1, cx0.Item2);
                    }).ToList();
                    var opc = new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside };
                    // cx is the X centre of the first pole. With Min.X = 0, Max.X = 54 and three
                    // poles, cx = 9, and a pole count of 0 is treated as 1.
                    double cx = c.Min.X + 0.5 * (c.Max.X - c.Min.X) / Math.Max(1, c.Polos);
                    // distância em mm da face (topo ou fundo) da peça até o primeiro sólido
                    double alto(double px, double py, bool superior)
                    {
                        // The probe runs across the whole height of the box, from the chosen face
                        // to the opposite one.
                        double z0 = superior ? c.Max.Z : c.Min.Z;
                        double z1 = superior ? c.Min.Z : c.Max.Z;
                        XYZ w0 = tf.OfPoint(new XYZ(px / MM_PE, py / MM_PE, z0 / MM_PE));
                        XYZ w1 = tf.OfPoint(new XYZ(px / MM_PE, py / MM_PE, z1 / MM_PE));
                        double melhor = double.MaxValue;
                        foreach (var (sol, tr, mn, mx) in sols)
                        {
                            if (px < mn.X || px > mx.X || py < mn.Y || py > mx.Y) continue;
                            try
                            {
                                // Intersections are computed in each solid's own coordinates, so
                                // both ends are first taken through the inverse of that solid's
                                // transform.
                                var tri = tr.Inverse;
                                XYZ p0 = tri.OfPoint(w0);
                                var ix = sol.IntersectWithCurve(Line.CreateBound(p0, tri.OfPoint(w1)), opc);
                                for (int seg = 0; seg < ix.SegmentCount; seg++)
                                {
                                    var cv = ix.GetCurveSegment(seg);
                                    // Within each inside segment, the end nearer the probe's start
                                    // gives the distance in mm from the face to the material.
                                    double d = Math.Min(cv.GetEndPoint(0).DistanceTo(p0), cv.GetEndPoint(1).DistanceTo(p0)) * MM_PE;
                                    if (d < melhor) melhor = d;
                                }
                            }
                            catch { }
                        }
                        // NaN marks a point where no solid lies under the probe.
                        return melhor == double.MaxValue ? double.NaN : melhor;
                    }
                    // h holds the depths from the top and a2 holds those from the bottom, both
                    // indexed as [column offset in COLUNAS, Y row].
                    var h = new double[COLUNAS.Length, k];
                    var a2 = new double[COLUNAS.Length, k];
                    for (int col = 0; col < COLUNAS.Length; col++)
                    {
                        for (int i = 0; i < k; i++)
                        {
                            h[col, i] = alto(cx + COLUNAS[col], c.Min.Y + i, true);
                            a2[col, i] = alto(cx + COLUNAS[col], c.Min.Y + i, false);
                        }
                    }
                    // k is stored with the maps so that the check above can detect a change in
                    // depth.
                    mapa = (h, a2, k);
                    MapasDeAltura[chave] = mapa;
                    var linhas = new List<string>();
                    // The report samples every second row at the middle column as "Y:top/bottom",
                    // with "·" where there was no reading.
                    for (int i = 0; i < k; i += 2)
                    {
                        double v = h[COLUNAS.Length / 2, i], v2 = a2[COLUNAS.Length / 2, i];
                        linhas.Add(string.Format("{0:0}:{1}/{2}", c.Min.Y + i, double.IsNaN(v) ? "·" : v.ToString("0"), double.IsNaN(v2) ? "·" : v2.ToString("0")));
                    }
                    rel.AppendLine(string.Format("    perfil de '{0} : {1}' no centro do polo (Y: mm abaixo do topo / acima do fundo da caixa, Z {2:0.#}…{3:0.#}): {4}", fi.Symbol?.FamilyName, fi.Symbol?.Name, c.Min.Z, c.Max.Z, string.Join(" ", linhas)));
                }
                foreach (var b in c.Entrada.Concat(c.Saida))
                {
                    // Normal 4 and 5 are the +Z and −Z directions (axis = Normal >> 1, and an even
                    // Normal is positive, as in AjustarFaces), so only terminals facing the top or
                    // bottom are moved.
                    if (b.Normal != 4 && b.Normal != 5) continue;
                    bool cima = b.Normal == 4;
                    var topoP = cima ? mapa.Item1 : mapa.Item2;
                    double cEnd = cima ? c.Max.Z : c.Min.Z;
                    // The obstacles kept are those that overlap the terminal's X span of ±hw and
                    // whose outer Z end lies between the face and 0.33 mm beyond it.
                    var obs = L.Obstaculos.Where(o => {
                        double zlo = Math.Min(o.Item1.Z, o.Item2.Z), zhi = Math.Max(o.Item1.Z, o.Item2.Z);
                        return Math.Min(o.Item1.X, o.Item2.X) <= b.P.X + hw && Math.Max(o.Item1.X, o.Item2.X) >= b.P.X - hw
                            && (cima ? zhi >= cEnd - 1e-6 : zlo <= cEnd + 1e-6)
                            && (cima ? zhi - cEnd <= 0.33 : cEnd - zlo <= 0.33);
                    }).ToList();
                    // altura da linha i: a menor entre as colunas; NaN se alguma não leu
                    double perfil(int i)
                    {
                        // The smallest depth across the columns is the highest point of the
                        // profile in that row, so the flat stretch must clear every column.
                        double menor = double.MaxValue;
                        for (int col = 0; col < topoP.GetLength(0); col++)
                        {
                            double a = topoP[col, i];
                            if (double.IsNaN(a)) return double.NaN;
                            menor = Math.Min(menor, a);
                        }
                        return menor;
                    }
                    // Y candidatos: sob todo o borne o perfil é lido e plano (variação até 1 mm)
                    var cand = new List<(double, double)>();
                    // Y is scanned in 0.25 mm steps from Y0 to Y1, and the 1e-6 allowance lets Y1
                    // itself be tested.
                    for (double y = b.Y0; y <= b.Y1 + 1e-6; y += 0.25)
                    {
                        // Any Y that falls within an obstacle's Y span cannot be a candidate.
                        if (obs.Any(o => y >= Math.Min(o.Item1.Y, o.Item2.Y) - 1e-6 && y <= Math.Max(o.Item1.Y, o.Item2.Y) + 1e-6)) continue;
                        double mi = double.MaxValue, ma = double.MinValue;
                        int n = 0;
                        bool obstruido = false;
                        for (int i = 0; i < mapa.Item3; i++)
                        {
                            double yy = c.Min.Y + i;
                            // Only rows under the terminal's footprint are used, trimmed by 0.5 mm
                            // on each side. With hw = 4 and y = 20, rows from 16.5 to 23.5 are
                            // used.
                            if (yy < y - hw + 0.5 || yy > y + hw - 0.5) continue;
                            double a = perfil(i);
                            n++;
                            if (double.IsNaN(a)) { obstruido = true; break; }
                            mi = Math.Min(mi, a);
                            ma = Math.Max(ma, a);
                        }
                        // A Y is rejected if no row lies under it, if any row has no reading, or
                        // if the depth varies by more than 1 mm. Otherwise its shallowest depth is
                        // stored.
                        if (n == 0 || obstruido || ma - mi > 1) continue;
                        cand.Add((y, mi));
                    }
                    if (cand.Count == 0) continue;
                    // The smallest stored depth is the highest flat level, and candidates within 1
                    // mm of it count as being at that level.
                    double alto = cand.Min(x => x.Item2);
                    // trechos contínuos de Y na altura mais alta
                    var ysAltos = cand.Where(x => x.Item2 <= alto + 1).Select(x => x.Item1).OrderBy(x => x).ToList();
                    var trechos = new List<(double, double)>();
                    foreach (var yv in ysAltos)
                    {
                        // Y values no more than 0.26 mm apart (one 0.25 step plus tolerance) are
                        // merged into one run, so any larger gap starts a new run.
                        if (trechos.Count > 0 && yv - trechos[trechos.Count - 1].Item2 <= 0.26)
                            trechos[trechos.Count - 1] = (trechos[trechos.Count - 1].Item1, yv);
                        else
                            trechos.Add((yv, yv));
                    }
                    // The run nearest the current Y is chosen, and a run that already contains the
                    // point has distance 0.
                    var maisPerto = trechos.OrderBy(t => b.P.Y < t.Item1 ? t.Item1 - b.P.Y : b.P.Y > t.Item2 ? b.P.Y - t.Item2 : 0).First();
                    double meia = Math.Min(0.5, (maisPerto.Item2 - maisPerto.Item1) / 2);
                    // Y is clamped into that run with a margin of up to 0.5 mm. For a run from 20
                    // to 30, a point at Y = 35 becomes 29.5, and a run only 0.6 mm long gets a
                    // margin of 0.3.
                    double yNovo = Math.Min(Math.Max(b.P.Y, maisPerto.Item1 + meia), maisPerto.Item2 - meia);
                    double y0 = maisPerto.Item1, y1 = maisPerto.Item2;
                    // The test looks for a run that covers the whole 5.9 mm window ending at fila.
                    // Because FirstOrDefault returns (0, 0) when nothing matches, the Item2 > 0
                    // test below treats that case as no match.
                    var naFila = trechos.FirstOrDefault(t => fila.HasValue && t.Item1 <= fila.Value - 5.9 + 1e-6 && t.Item2 >= fila.Value - 1e-6);
                    if (fila.HasValue && naFila.Item2 > 0)
                    {
                        // When such a run exists, the terminal is snapped to that window and
                        // centred 2.95 mm before fila.
                        y0 = fila.Value - 5.9;
                        y1 = fila.Value;
                        yNovo = fila.Value - 2.95;
                    }
                    // zFace is the Z of the chosen flat surface, measured from the top or the
                    // bottom of the box. The point is set 2 mm from it on the side opposite the
                    // normal, which is the same offset AjustarFaces keeps.
                    double zFace = cima ? c.Max.Z - alto : c.Min.Z + alto;
                    var novo = new P3(b.P.X, yNovo, cima ? zFace - 2 : zFace + 2);
                    // Y0 and Y1 are narrowed to the run even when the point itself stays put.
                    b.Y0 = y0;
                    b.Y1 = y1;
                    // Changes of 0.05 mm or less are not applied and are not counted.
                    if (novo.Dist(b.P) > 0.05)
                    {
                        b.P = novo;
                        moveu++;
                    }
                }
            }
            return moveu;
        }

        // recua as pontas que entram no sólido da peça: raio vindo de 30 mm
        // fora da face até a primeira superfície, deixando 2 mm de folga
        private static int AjustarFaces(Document doc, LayoutQuadro L, Transform tf, double maxEntra = 25.0)
        {
            int encurtados = 0;
            var opc = new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside };
            foreach (var c in L.Componentes)
            {
                var fi = doc.GetElement(new ElementId(c.Id)) as FamilyInstance;
                if (fi == null) continue;
                var sols = SolidosT(fi);
                if (sols.Count == 0) continue;
                foreach (var b in c.Entrada.Concat(c.Saida))
                {
                    // Normal encodes both the axis (Normal >> 1: 0 for X, 1 for Y, 2 for Z) and
                    // the sense, where an even value means positive.
                    int eixo = b.Normal >> 1; int sn = (b.Normal & 1) == 0 ? +1 : -1;
                    // The point is taken to lie 2 mm on the −sn side of its face.
                    double face = b.P[eixo] + sn * 2;
                    // The probe starts 30 mm beyond the face and runs maxEntra + 5 mm past it into
                    // the part. For P.X = 100 with sn = +1, the face is at 102 and the probe runs
                    // from X = 132 to X = 72.
                    P3 inicio = b.P.Com(eixo, face + sn * 30), fim = b.P.Com(eixo, face - sn * (maxEntra + 5));
                    XYZ d0 = tf.OfPoint(new XYZ(inicio.X / MM_PE, inicio.Y / MM_PE, inicio.Z / MM_PE));
                    XYZ d1 = tf.OfPoint(new XYZ(fim.X / MM_PE, fim.Y / MM_PE, fim.Z / MM_PE));
                    double andado = double.MaxValue;
                    foreach (var (sol, t2) in sols)
                    {
                        try
                        {
                            var t2i = t2.Inverse; XYZ a = t2i.OfPoint(d0);
                            var ix = sol.IntersectWithCurve(Line.CreateBound(a, t2i.OfPoint(d1)), opc);
                            for (int k = 0; k < ix.SegmentCount; k++)
                            {
                                var cv = ix.GetCurveSegment(k);
                                // andado is how far the probe travels from its start before it
                                // meets the first material of any solid.
                                double aq = Math.Min(cv.GetEndPoint(0).DistanceTo(a), cv.GetEndPoint(1).DistanceTo(a)) * MM_PE;
                                if (aq < andado) andado = aq;
                            }
                        }
                        catch { }
                    }
                    if (andado != double.MaxValue)
                    {
                        // Continuing the example, a surface at X = 95 gives andado = 37, salX = 95
                        // and entra = 7. Because entra lies between 0.3 and maxEntra, P.X becomes
                        // 93, again 2 mm from the surface that was found.
                        var salX = inicio[eixo] - sn * andado;
                        var entra = (face - salX) * sn;
                        if (!(entra < 0.3) && !(entra > maxEntra))
                        {
                            b.P = b.P.Com(eixo, salX - sn * 2); encurtados++;
                        }
                    }
                }
            }
            return encurtados;
        }

        // conector mais avançado no eixo 'a' no sentido 'sn', em mm no sistema de 'inv'
        private static P3? PontoDeLigacao(FamilyInstance fi, Transform inv, int a, int sn)
        {
            // No value is returned for elements without an MEP model or a connector manager.
            var cm = fi.MEPModel?.ConnectorManager;
            if (cm == null) return null;
            P3? m = null; double melhor = double.MinValue;
            foreach (Connector c in cm.Connectors)
            {
                // Only conduit and cable tray connectors are considered.
                if (c.Domain != Domain.DomainCableTrayConduit) continue;
                var p = inv.OfPoint(c.Origin);
                var p3 = new P3(p.X * MM_PE, p.Y * MM_PE, p.Z * MM_PE);
                // The connector that lies furthest along axis a in the sense sn wins, and the
                // method returns null if there is no such connector.
                if (p3[a] * sn > melhor) { melhor = p3[a] * sn; m = p3; }
            }
            return m;
        }

        // Tamanho em mm do símbolo pelo contorno dos seus sólidos; null se não der para ler
        private static P3? TamanhoDoSimbolo(Document doc, FamilySymbol s)
        {
            try
            {
                // An inactive symbol is activated and the document regenerated before its geometry
                // is read. Any exception, including one raised here, makes the method return null.
                if (!s.IsActive) { s.Activate(); doc.Regenerate(); }
                var mn = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
                var mx = new[] { double.MinValue, double.MinValue, double.MinValue };
                foreach (var (sol, tf) in SolidosT(s))
                {
                    // The boxes are taken in the symbol's own geometry frame because the inverse
                    // passed is the identity.
                    var (a, b) = CaixaDoSolido(sol, tf, Transform.Identity);
                    // A solid with no edges leaves an inverted box (min > max), and such a box is
                    // skipped here.
                    if (a.X > b.X) continue;
                    for (int i = 0; i < 3; i++) { mn[i] = Math.Min(mn[i], a[i]); mx[i] = Math.Max(mx[i], b[i]); }
                }
                if (mn[0] > mx[0]) return null;
                return new P3(mx[0] - mn[0], mx[1] - mn[1], mx[2] - mn[2]);
            }
            catch { return null; }
        }

        // caixa girada em quartos de volta (q) em torno do eixo 'a', com centro 'c'
        private static (P3, P3) Girada(P3 mn, P3 mx, P3 c, int a, int q)
        {
            // u and w are the two axes that follow a cyclically, so for a = 2 (Z), u is X and w is
            // Y.
            int u = (a + 1) % 3;
            int w = (a + 2) % 3;
            double u0 = mn[u] - c[u];
            double u1 = mx[u] - c[u];
            double w0 = mn[w] - c[w];
            double w1 = mx[w] - c[w];
            double nu0, nu1, nw0, nw1;
            // q & 3 reduces any count, negative ones included, to 0–3 quarter turns, and 0 returns
            // the box unchanged.
            switch (q & 3)
            {
                case 1:
                    // For a quarter turn, (u, w) becomes (−w, u). For example, X 0..10 and Y 0..4
                    // about the origin turn into X −4..0 and Y 0..10.
                    nu0 = -w1; nu1 = -w0; nw0 = u0; nw1 = u1;
                    break;
                case 2:
                    nu0 = -u1; nu1 = -u0; nw0 = -w1; nw1 = -w0;
                    break;
                case 3:
                    nu0 = w0; nu1 = w1; nw0 = -u1; nw1 = -u0;
                    break;
                default:
                    return (mn, mx);
            }
            return (mn.Com(u, c[u] + nu0).Com(w, c[w] + nw0), mx.Com(u, c[u] + nu1).Com(w, c[w] + nw1));
        }

        // volume de sobreposição de duas caixas, descontando 0,3 mm por eixo
        private static double Sobrepoe(P3 a0, P3 a1, P3 b0, P3 b1)
        {
            double vol = 1.0;
            for (int i = 0; i < 3; i++)
            {
                // Each axis loses 0.3 mm of overlap. Boxes that only touch, or overlap by 0.3 mm
                // or less on any axis, give 0.
                double d = Math.Min(a1[i], b1[i]) - Math.Max(a0[i], b0[i]) - 0.3;
                if (d <= 0) return 0;
                vol *= d;
            }
            return vol;
        }

        // o segmento p-q passa pela caixa inflada de 'r'?
        private static bool SegmentoNaCaixa(P3 p, P3 q, P3 mn, P3 mx, double r)
        {
            // The parameter range [t0, t1] along p→q is clipped against each axis slab in turn.
            double t0 = 0.0;
            double t1 = 1.0;
            for (int i = 0; i < 3; i++)
            {
                double d = q[i] - p[i];
                double lo = mn[i] - r;
                double hi = mx[i] + r;
                if (Math.Abs(d) < 1e-9)
                {
                    // A segment parallel to an axis must lie strictly inside that slab, so running
                    // along the boundary does not count as crossing it.
                    if (p[i] <= lo || p[i] >= hi) return false;
                }
                else
                {
                    double ta = (lo - p[i]) / d;
                    double tb = (hi - p[i]) / d;
                    if (ta > tb) { double tmp = ta; ta = tb; tb = tmp; }
                    t0 = Math.Max(t0, ta);
                    t1 = Math.Min(t1, tb);
                    // An empty or single-point range means the segment misses the box or only
                    // grazes it.
                    if (t0 >= t1) return false;
                }
            }
            return true;
        }

        // extensão das partes de plástico e das demais a partir da face, no eixo 'a'
        private static (bool, double, double, bool, double, double, double, double) Partes(Document doc, FamilyInstance fi, Transform inv, int a, double face, int sn)
        {
            double plMin = double.MaxValue;
            double plMax = double.MinValue;
            double outMin = double.MaxValue;
            double outMax = double.MinValue;
            double totMin = double.MaxValue;
            double totMax = double.MinValue;
            foreach (var (sol, tr) in SolidosT(fi))
            {
                var (mn, mx) = CaixaDoSolido(sol, tr, inv);
                // Both ends of each solid's box are measured along axis a from the face, in the
                // sense sn, and then put in order.
                double d0 = (mn[a] - face) * sn;
                double d1 = (mx[a] - face) * sn;
                if (d0 > d1) { double tmp = d0; d0 = d1; d1 = tmp; }
                totMin = Math.Min(totMin, d0);
                totMax = Math.Max(totMax, d1);
                bool plastico = false;
                foreach (Face f in sol.Faces)
                {
                    var mat = doc.GetElement(f.MaterialElementId) as Material;
                    // A solid counts as plastic if any of its faces has a material whose
                    // normalized name contains "PLAST".
                    if (mat != null && Montador.Norm(mat.Name).Contains("PLAST"))
                    {
                        plastico = true;
                        break;
                    }
                }
                if (plastico)
                {
                    plMin = Math.Min(plMin, d0);
                    plMax = Math.Max(plMax, d1);
                }
                else
                {
                    outMin = Math.Min(outMin, d0);
                    outMax = Math.Max(outMax, d1);
                }
            }
            // The two flags report whether any plastic solid or any other solid was found. totMin
            // and totMax cover every solid and stay at MaxValue and MinValue when there are none.
            return (plMin <= plMax, plMin, plMax, outMin <= outMax, outMin, outMax, totMin, totMax);
        }

        // caixas (mm, no sistema de 'inv') dos sólidos não vazios do elemento
        private static List<(P3, P3)> Solidos(Element e, Transform inv)
        {
            // The filter drops the inverted boxes that CaixaDoSolido returns for solids without
            // edges.
            return SolidosT(e).Select(x => CaixaDoSolido(x.Item1, x.Item2, inv)).Where(x => x.Item1.X <= x.Item2.X).ToList();
        }

        // sólidos com faces do elemento, cada um com a transformação acumulada
        private static List<(Solid, Transform)> SolidosT(Element e)
        {
            var r = new List<(Solid, Transform)>();
            void Coletar(GeometryElement ge, Transform t)
            {
                if (ge == null) return;
                foreach (GeometryObject c in ge)
                {
                    // Solids without faces are skipped, and nested instances are walked
                    // recursively.
                    if (c is Solid f && f.Faces.Size > 0)
                        r.Add((f, t));
                    else if (c is GeometryInstance g)
                        Coletar(g.GetSymbolGeometry(), t.Multiply(g.Transform));
                }
            }
            try
            {
                // Any exception leaves the list with whatever was gathered before it, and that
                // list may be empty.
                Coletar(e.get_Geometry(new Options { DetailLevel = ViewDetailLevel.Fine }), Transform.Identity);
            }
            catch { }
            return r;
        }

        // caixa do sólido em mm no sistema de 'inv', pelas arestas tesseladas
        private static (P3, P3) CaixaDoSolido(Solid s, Transform t, Transform inv)
        {
            var mn = new[] { double.MaxValue, double.MaxValue, double.MaxValue };
            var mx = new[] { double.MinValue, double.MinValue, double.MinValue };
            foreach (Edge ed in s.Edges)
            {
                // Curved edges are bounded by their tessellated points, so the box is as close as
                // the tessellation allows.
                foreach (XYZ pt in ed.Tessellate())
                {
                    // Each point goes from the solid's frame to the model through t, and from
                    // there into the panel frame through inv.
                    XYZ p = inv.OfPoint(t.OfPoint(pt));
                    mn[0] = Math.Min(mn[0], p.X);
                    mn[1] = Math.Min(mn[1], p.Y);
                    mn[2] = Math.Min(mn[2], p.Z);
                    mx[0] = Math.Max(mx[0], p.X);
                    mx[1] = Math.Max(mx[1], p.Y);
                    mx[2] = Math.Max(mx[2], p.Z);
                }
            }
            return (new P3(mn[0] * MM_PE, mn[1] * MM_PE, mn[2] * MM_PE), new P3(mx[0] * MM_PE, mx[1] * MM_PE, mx[2] * MM_PE));
        }

        // paredes de dentro da caixa do quadro, medidas por raios a partir do
        // centro nos sólidos grandes; ajusta o contorno do layout (mm)
        private static string Interior(FamilyInstance quadro, Transform tf, LayoutQuadro L)
        {
            // A measured distance is accepted only when it exceeds half of the current distance
            // from the centre to that bound.
            bool ok(double v, double metade) => !double.IsNaN(v) && v > 0.5 * metade;
            var inv = tf.Inverse;
            double area = (L.Max.X - L.Min.X) * (L.Max.Z - L.Min.Z);
            var grandes = new List<(Solid, Transform)>();
            foreach (var (s, t) in SolidosT(quadro))
            {
                var (mn, mx) = Tentar(() => CaixaDoSolido(s, t, inv), (new P3(0, 0, 0), new P3(0, 0, 0)));
                // Only solids whose XZ box covers more than half of the layout's XZ area are
                // probed. A box that fails to measure falls back to zero size and is left out.
                if ((mx.X - mn.X) * (mx.Z - mn.Z) > 0.5 * area) grandes.Add((s, t));
            }
            if (grandes.Count == 0)
                return "paredes da caixa: não achei sólido grande — usei o contorno da família";
            var opc = new SolidCurveIntersectionOptions { ResultType = SolidCurveIntersectionMode.CurveSegmentsInside };
            double cx = (L.Min.X + L.Max.X) / 2, cz = (L.Min.Z + L.Max.Z) / 2;
            // Probes start at two depths: 12 mm in front of Max.Y and at mid-depth.
            var ys = new[] { L.Max.Y - 12, (L.Min.Y + L.Max.Y) / 2 };
            // distância (mm) da origem até o primeiro sólido grande na direção dada
            double raio(P3 origem, P3 dir)
            {
                // The reach is the sum of the three extents plus 100 mm, which is longer than any
                // diagonal of the box, so a probe cannot stop short of a wall.
                double alcance = (L.Max.X - L.Min.X) + (L.Max.Y - L.Min.Y) + (L.Max.Z - L.Min.Z) + 100;
                var fim = new P3(origem.X + dir.X * alcance, origem.Y + dir.Y * alcance, origem.Z + dir.Z * alcance);
                XYZ w0 = tf.OfPoint(new XYZ(origem.X / MM_PE, origem.Y / MM_PE, origem.Z / MM_PE));
                XYZ w1 = tf.OfPoint(new XYZ(fim.X / MM_PE, fim.Y / MM_PE, fim.Z / MM_PE));
                double melhor = double.MaxValue;
                foreach (var (sol, tr) in grandes)
                {
                    try
                    {
                        var tri = tr.Inverse;
                        XYZ p0 = tri.OfPoint(w0);
                        var ix = sol.IntersectWithCurve(Line.CreateBound(p0, tri.OfPoint(w1)), opc);
                        for (int k = 0; k < ix.SegmentCount; k++)
                        {
                            var cv = ix.GetCurveSegment(k);
                            double d = Math.Min(cv.GetEndPoint(0).DistanceTo(p0), cv.GetEndPoint(1).DistanceTo(p0)) * MM_PE;
                            if (d < melhor) melhor = d;
                        }
                    }
                    catch { }
                }
                return melhor == double.MaxValue ? double.NaN : melhor;
            }
            // parede mais próxima na direção, pelos raios nas alturas Y de 'ys'
            double lado(P3 dir)
            {
                // For each direction the nearest reading from the two depths is used, or NaN when
                // neither finds a wall.
                return ys.Select(y => raio(new P3(cx, y, cz), dir)).Where(v => !double.IsNaN(v)).DefaultIfEmpty(double.NaN).Min();
            }
            var esq = lado(new P3(-1, 0, 0));
            var dir2 = lado(new P3(1, 0, 0));
            var baixo = lado(new P3(0, 0, -1));
            var cima = lado(new P3(0, 0, 1));
            // The back wall is probed only once, from mid-depth towards +Y.
            var fundo = raio(new P3(cx, (L.Min.Y + L.Max.Y) / 2, cz), new P3(0, 1, 0));
            var mexeu = new List<string>();
            // Every probe runs before any bound is changed, so the updates do not affect one
            // another. For example, with X from 0 to 600, cx is 300, and a reading of 280 on the
            // left (greater than 150) sets Min.X to 20, whereas a reading of 100 would be ignored.
            if (ok(esq, cx - L.Min.X)) { L.Min = L.Min.Com(0, cx - esq); mexeu.Add(string.Format("esq. X {0:0}", cx - esq)); }
            if (ok(dir2, L.Max.X - cx)) { L.Max = L.Max.Com(0, cx + dir2); mexeu.Add(string.Format("dir. X {0:0}", cx + dir2)); }
            if (ok(baixo, cz - L.Min.Z)) { L.Min = L.Min.Com(2, cz - baixo); mexeu.Add(string.Format("baixo Z {0:0}", cz - baixo)); }
            if (ok(cima, L.Max.Z - cz)) { L.Max = L.Max.Com(2, cz + cima); mexeu.Add(string.Format("cima Z {0:0}", cz + cima)); }
            double yint = (L.Min.Y + L.Max.Y) / 2;
            // The back is accepted only when the new Max.Y lies less than 1 mm beyond the current
            // one.
            if (!double.IsNaN(fundo) && yint + fundo < L.Max.Y + 1) { L.Max = L.Max.Com(1, yint + fundo); mexeu.Add(string.Format("fundo Y {0:0}", yint + fundo)); }
            return mexeu.Count == 0 ? "paredes da caixa: os raios não acharam parede — usei o contorno da família"
                : "paredes de dentro da caixa (pelos raios): " + string.Join(" · ", mexeu);
        }
    }
}
