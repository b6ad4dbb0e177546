/*
 * Finds the hole bores in a bar family instance and decides toward which end along X each one
 * opens, working in millimetres in the frame given by inv. Cylindrical faces become candidate
 * bores. These are merged by axis, grouped by Y and, when light-coloured solids exist, clipped to
 * the box of that white part. Each group is then probed with lines parallel to X. ToqueEmVolta
 * finds where a ring of lines around the bore first meets solid, and PassaLivre checks whether a
 * short line at the mouth stays clear. FurosDaBarra returns one tuple per opening hole, plus a
 * text summary in leitura.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalreTor.Services
{
    public static partial class FiacaoRevit
    {
        /// <summary>
        /// Scales each coordinate by MM_PE with no change of frame, so the result keeps the frame
        /// of the input XYZ.
        /// </summary>
        static P3 Mm(Autodesk.Revit.DB.XYZ p)
        {
            return new P3(p.X * MM_PE, p.Y * MM_PE, p.Z * MM_PE);
        }

        /// <summary>
        /// Caixa da geometria do elemento, em mm, no referencial dado por inv. Devolve false
        /// quando não há geometria.
        /// </summary>
        static bool Caixa(Autodesk.Revit.DB.Element e, Autodesk.Revit.DB.Transform inv, out P3 min, out P3 max)
        {
            // a holds the running minimum and b the running maximum per axis; starting at MaxValue
            // and MinValue lets the first point set both.
            double[] a = { double.MaxValue, double.MaxValue, double.MaxValue };
            double[] b = { double.MinValue, double.MinValue, double.MinValue };
            System.Action<Autodesk.Revit.DB.XYZ> somar = delegate (Autodesk.Revit.DB.XYZ w)
            {
                // Every collected point is mapped through inv before comparison, so the box is
                // axis-aligned in inv's frame rather than in model coordinates.
                Autodesk.Revit.DB.XYZ d = inv.OfPoint(w);
                a[0] = Math.Min(a[0], d.X); a[1] = Math.Min(a[1], d.Y); a[2] = Math.Min(a[2], d.Z);
                b[0] = Math.Max(b[0], d.X); b[1] = Math.Max(b[1], d.Y); b[2] = Math.Max(b[2], d.Z);
            };
            // Declared as null first so that the delegate body can call itself for nested geometry
            // instances.
            System.Action<Autodesk.Revit.DB.GeometryElement, Autodesk.Revit.DB.Transform> coletar = null;
            coletar = delegate (Autodesk.Revit.DB.GeometryElement ge, Autodesk.Revit.DB.Transform t)
            {
                if (ge == null) return;
                foreach (Autodesk.Revit.DB.GeometryObject o in ge)
                {
                    Autodesk.Revit.DB.Solid s = o as Autodesk.Revit.DB.Solid;
                    // Solids with no faces are skipped; for the rest only tessellated edge points
                    // are sampled, so the box covers the edges, not face interiors.
                    if (s != null && s.Faces.Size > 0)
                    {
                        foreach (Autodesk.Revit.DB.Edge aresta in s.Edges)
                            foreach (Autodesk.Revit.DB.XYZ p in aresta.Tessellate()) somar(t.OfPoint(p));
                        continue;
                    }
                    Autodesk.Revit.DB.GeometryInstance gi = o as Autodesk.Revit.DB.GeometryInstance;
                    // The instance transform is composed onto the accumulated one, so symbol
                    // geometry reaches model coordinates before inv is applied.
                    if (gi != null) { coletar(gi.GetSymbolGeometry(), t.Multiply(gi.Transform)); continue; }
                    Autodesk.Revit.DB.Mesh m = o as Autodesk.Revit.DB.Mesh;
                    if (m != null) for (int i = 0; i < m.Vertices.Count; i++) somar(t.OfPoint(m.Vertices[i]));
                }
            };
            // An exception during extraction is swallowed; points gathered before it still count
            // toward the box.
            try
            {
                Autodesk.Revit.DB.Options opt = new Autodesk.Revit.DB.Options();
                opt.DetailLevel = Autodesk.Revit.DB.ViewDetailLevel.Fine;
                coletar(e.get_Geometry(opt), Autodesk.Revit.DB.Transform.Identity);
            }
            catch { }
            // If no point was ever added, a[0] is still MaxValue and exceeds b[0]; this is the
            // no-geometry case.
            if (a[0] > b[0]) { min = default(P3); max = default(P3); return false; }
            min = new P3(a[0] * MM_PE, a[1] * MM_PE, a[2] * MM_PE);
            max = new P3(b[0] * MM_PE, b[1] * MM_PE, b[2] * MM_PE);
            return true;
        }

        /// <summary>
        /// Furos da barra: faces cilíndricas côncavas de raio entre 0,5 e 4 mm com eixo ao longo
        /// de X, agrupadas por eixo (Y, Z) e restritas à parte branca quando ela existe. Para
        /// cada furo diz se abre à esquerda e/ou à direita; leitura resume a análise.
        /// </summary>
        static List<System.ValueTuple<double, double, double, double, bool, bool>> FurosDaBarra(
            Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.FamilyInstance fi,
            Autodesk.Revit.DB.Transform inv, P3 bmin0, P3 bmax0, out string leitura)
        {
            // eixos dos furos: centro (Y, Z), extensão em X, raio e quantas faces o formam
            var eixos = new List<System.ValueTuple<double, double, double, double, double, int>>();
            // One entry per concave bore face: axis Y, axis Z, X extent low and high, radius, all
            // in mm.
            var furos = new List<System.ValueTuple<double, double, double, double, double>>();
            // cnt counts faces passing the radius and direction tests, and cnt2 those that are
            // also concave; both only feed leitura.
            int cnt = 0, cnt2 = 0;
            double[] v0 = { double.MaxValue, double.MaxValue, double.MaxValue };
            double[] v1 = { double.MinValue, double.MinValue, double.MinValue };
            bool temAba = false;
            foreach (var so in SolidosT(fi))
            {
                Autodesk.Revit.DB.Solid s = so.Item1;
                Autodesk.Revit.DB.Transform tsol = so.Item2;
                bool aba = false;
                foreach (Autodesk.Revit.DB.Face fa in s.Faces)
                {
                    Autodesk.Revit.DB.Material m = doc.GetElement(fa.MaterialElementId) as Autodesk.Revit.DB.Material;
                    // A solid is white when any of its face materials has all three colour
                    // channels at 185 or more; the first such face ends the scan.
                    if (m != null && m.Color != null && m.Color.IsValid
                        && m.Color.Red >= 185 && m.Color.Green >= 185 && m.Color.Blue >= 185)
                    {
                        aba = true;
                        break;
                    }
                }
                if (aba)
                {
                    temAba = true;
                    // The white part's box is the union of all white solids' boxes in the bar
                    // frame, in mm as CaixaDoSolido gives them.
                    System.ValueTuple<P3, P3> bx = CaixaDoSolido(s, tsol, inv);
                    P3 p0 = bx.Item1; P3 p1 = bx.Item2;
                    v0[0] = Math.Min(v0[0], p0.X); v0[1] = Math.Min(v0[1], p0.Y); v0[2] = Math.Min(v0[2], p0.Z);
                    v1[0] = Math.Max(v1[0], p1.X); v1[1] = Math.Max(v1[1], p1.Y); v1[2] = Math.Max(v1[2], p1.Z);
                }
                foreach (Autodesk.Revit.DB.Face f in s.Faces)
                {
                    Autodesk.Revit.DB.CylindricalFace cf = f as Autodesk.Revit.DB.CylindricalFace;
                    if (cf == null) continue;
                    double raioMm = cf.get_Radius(0).GetLength() * MM_PE;
                    if (raioMm < 0.5 || raioMm > 4.0) continue;
                    // The axis goes to model space through tsol and then into the bar frame
                    // through inv; OfVector ignores translation.
                    Autodesk.Revit.DB.XYZ eixo = inv.OfVector(tsol.OfVector(cf.Axis));
                    if (eixo.GetLength() < 1e-9) continue;
                    // Requiring |X| of the unit axis to be at least 0.9 keeps axes within about
                    // 25.8 degrees of X.
                    if (Math.Abs(eixo.Normalize().X) < 0.9) continue;
                    cnt++;
                    // só a face côncava (a normal aponta para o eixo) é parede de furo
                    try
                    {
                        Autodesk.Revit.DB.BoundingBoxUV bb = f.GetBoundingBox();
                        // The normal is sampled at the centre of the face's UV box.
                        Autodesk.Revit.DB.UV meio = (bb.Min + bb.Max) / 2.0;
                        Autodesk.Revit.DB.XYZ pf = f.Evaluate(meio);
                        Autodesk.Revit.DB.XYZ nf = f.ComputeNormal(meio);
                        Autodesk.Revit.DB.XYZ rel = pf - cf.Origin;
                        // radial is the part of (point − origin) perpendicular to the axis,
                        // pointing away from it. A normal with a negative dot product faces the
                        // axis and marks a hole wall. Any evaluation error skips the face.
                        Autodesk.Revit.DB.XYZ radial = rel - cf.Axis.Normalize() * rel.DotProduct(cf.Axis.Normalize());
                        if (nf.DotProduct(radial) >= 0) continue;
                    }
                    catch { continue; }
                    cnt2++;
                    // Only Y and Z of the origin are used; the X extent comes from the tessellated
                    // edge points below.
                    Autodesk.Revit.DB.XYZ c = inv.OfPoint(tsol.OfPoint(cf.Origin));
                    double extLo = double.MaxValue, extHi = double.MinValue;
                    foreach (Autodesk.Revit.DB.EdgeArray laco in cf.EdgeLoops)
                        foreach (Autodesk.Revit.DB.Edge aresta in laco)
                            foreach (Autodesk.Revit.DB.XYZ pt in aresta.Tessellate())
                            {
                                double xe = inv.OfPoint(tsol.OfPoint(pt)).X * MM_PE;
                                extLo = Math.Min(extLo, xe); extHi = Math.Max(extHi, xe);
                            }
                    // The check fails only when the face yielded no edge points, and such a face
                    // is dropped.
                    if (extLo <= extHi)
                        furos.Add(new System.ValueTuple<double, double, double, double, double>(
                            c.Y * MM_PE, c.Z * MM_PE, extLo, extHi, raioMm));
                }
            }
            // faces do mesmo eixo (Y, Z) se juntam: centro médio, extensão somada, menor raio
            foreach (var ac in furos.Where(fb => fb.Item5 >= 3.5 && fb.Item5 <= 4.0))
            {
                // Only faces with radius 3.5–4 mm reach this point. A face joins an axis whose
                // running mean centre is within 0.5 mm in both Y and Z. Example: Y 10.0, then
                // 10.4, gives a mean of 10.2 and count 2, so a later 10.6 still matches.
                int ix = eixos.FindIndex(ef => Math.Abs(ef.Item1 - ac.Item1) < 0.5 && Math.Abs(ef.Item2 - ac.Item2) < 0.5);
                if (ix < 0) eixos.Add(new System.ValueTuple<double, double, double, double, double, int>(
                    ac.Item1, ac.Item2, ac.Item3, ac.Item4, ac.Item5, 1));
                else
                {
                    var ef = eixos[ix];
                    // The centre is a count-weighted mean, the X extent is the union, the radius
                    // the smallest, and the count is incremented.
                    eixos[ix] = new System.ValueTuple<double, double, double, double, double, int>(
                        (ef.Item1 * ef.Item6 + ac.Item1) / (ef.Item6 + 1), (ef.Item2 * ef.Item6 + ac.Item2) / (ef.Item6 + 1),
                        Math.Min(ef.Item3, ac.Item3), Math.Max(ef.Item4, ac.Item4), Math.Min(ef.Item5, ac.Item5),
                        ef.Item6 + 1);
                }
            }
            var grupos = new List<System.ValueTuple<double, double, double, double, double>>(); // Y, Z, xLo, xHi, raio
            double yFila = double.NaN;
            if (eixos.Count > 0)
            {
                // yFila is the Y of the axis with the most faces, the earliest on ties; it is used
                // only in leitura.
                yFila = eixos.OrderByDescending(e2 => e2.Item6).First().Item1;
                // Only axes built from three or more faces are kept. In ascending Y, an axis
                // within 0.5 mm of a group's Y merges into it regardless of Z, keeping that
                // group's Y and Z.
                foreach (var ex in eixos.Where(ef => ef.Item6 >= 3).OrderBy(ef => ef.Item1))
                {
                    int gi = grupos.FindIndex(g => Math.Abs(g.Item1 - ex.Item1) < 0.5);
                    if (gi < 0) grupos.Add(new System.ValueTuple<double, double, double, double, double>(
                        ex.Item1, ex.Item2, ex.Item3, ex.Item4, ex.Item5));
                    else
                    {
                        var g = grupos[gi];
                        grupos[gi] = new System.ValueTuple<double, double, double, double, double>(
                            g.Item1, g.Item2, Math.Min(g.Item3, ex.Item3), Math.Max(g.Item4, ex.Item4), Math.Min(g.Item5, ex.Item5));
                    }
                }
            }
            string L = "sem parte branca identificada";
            if (temAba)
            {
                double x0 = v0[0], x1 = v1[0];
                double y0 = v0[1], y1 = v1[1];
                double z0 = v0[2], z1 = v1[2];
                L = string.Format("parte branca X {0:0}…{1:0} Y {2:0}…{3:0} Z {4:0}…{5:0}", x0, x1, y0, y1, z0, z1);
                // A group counts as inside when its X span overlaps the white box shrunk by 0.5 mm
                // at each end, and its Y and Z lie within the box grown by 0.5 mm. Its span is
                // then clipped: with box X 0…40, a span of 35…60 becomes 35…40.
                List<System.ValueTuple<double, double, double, double, double>> dentro =
                    grupos.Where(g => g.Item4 > x0 + 0.5 && g.Item3 < x1 - 0.5 && g.Item1 > y0 - 0.5 && g.Item1 < y1 + 0.5
                                      && g.Item2 > z0 - 0.5 && g.Item2 < z1 + 0.5)
                        .Select(g => new System.ValueTuple<double, double, double, double, double>(
                            g.Item1, g.Item2, Math.Max(g.Item3, x0), Math.Min(g.Item4, x1), g.Item5)).ToList();
                // When no group falls inside, the unclipped groups are kept.
                if (dentro.Count > 0) grupos = dentro;
            }
            // cada grupo abre para um lado quando a reta na boca passa livre pelos sólidos; sem
            // toque em volta, vale a boca junto à caixa da barra
            var sols = SolidosT(fi);
            // tfq maps bar-frame points back to model coordinates for the probe lines.
            Autodesk.Revit.DB.Transform tfq = inv.Inverse;
            var lados = new List<System.ValueTuple<double, double, double, double, bool, bool>>();
            var det = new List<string>();
            foreach (var g in grupos.OrderByDescending(g2 => g2.Item3 - g2.Item2))
            {
                // toccima probes from 25 mm before the bar box's minimum X to 1 mm past its
                // maximum, and tocbaixo runs the reverse way. NaN means no ring line touched
                // solid, and the group's own X end is used instead.
                double toccima = ToqueEmVolta(sols, tfq, g.Item1, g.Item2, g.Item5, bmin0.X - 25, bmax0.X + 1);
                double tocbaixo = ToqueEmVolta(sols, tfq, g.Item1, g.Item2, g.Item5, bmax0.X + 25, bmin0.X - 1);
                double ix0 = double.IsNaN(toccima) ? g.Item3 : toccima;
                double ix1 = double.IsNaN(tocbaixo) ? g.Item4 : tocbaixo;
                bool temQuina = !double.IsNaN(toccima) || !double.IsNaN(tocbaixo);
                // With a touch, each mouth is tested by a line from 4 mm outside to 2 mm inside
                // the touch point. Without one, a side opens when the bore end lies within 2.5 mm
                // of the bar box end: with bmin0.X 0 and Item3 2, cima is true.
                bool cima = temQuina ? PassaLivre(sols, tfq, g.Item1, g.Item2, ix0 - 4, ix0 + 2) : g.Item3 <= bmin0.X + 2.5;
                bool baixo = temQuina ? PassaLivre(sols, tfq, g.Item1, g.Item2, ix1 + 4, ix1 - 2) : g.Item4 >= bmax0.X - 2.5;
                // A group that opens on neither side is dropped when the probes touched solid;
                // otherwise it is counted as opening to the left.
                if (!cima && !baixo)
                {
                    if (temQuina) continue;
                    cima = true;
                }
                lados.Add(new System.ValueTuple<double, double, double, double, bool, bool>(g.Item1, g.Item2, ix0, ix1, cima, baixo));
                // Each detail entry reads Z, then the mouth X for each open side, then the radius.
                det.Add(g.Item2.ToString("0", INV) + (cima ? " esq " + ix0.ToString("0.#", INV) : "")
                    + (baixo ? " dir " + ix1.ToString("0.#", INV) : "") + " r" + g.Item5.ToString("0.#", INV));
            }
            leitura = string.Format("{0} cilindro(s) de lado, {1} côncavo(s), {2} eixo(s) · fileira Y {3:0.#}: {4} furo(s) · {5}", cnt, cnt2, eixos.Count, double.IsNaN(yFila) ? 0 : yFila, lados.Count, L)
                + (lados.Count > 0 ? string.Format(" · abrem: {0} à esquerda, {1} à direita · furos (Z, boca X, raio): {2}",
                    lados.Count(f => f.Item5), lados.Count(f => f.Item6), string.Join(" | ", det)) : "");
            return lados;
        }

        /// <summary>
        /// Quatro retas paralelas a X em volta do furo (raio + 0,8 mm), de xDe a xAte: devolve o
        /// X do primeiro toque nos sólidos, ou NaN quando nenhuma cruza sólido algum.
        /// </summary>
        static double ToqueEmVolta(List<System.ValueTuple<Autodesk.Revit.DB.Solid, Autodesk.Revit.DB.Transform>> sols,
            Autodesk.Revit.DB.Transform tfq, double y, double z, double r, double xDe, double xAte)
        {
            // CurveSegmentsInside makes the intersection return the pieces of the line lying
            // inside the solid.
            var opt = new Autodesk.Revit.DB.SolidCurveIntersectionOptions();
            opt.ResultType = Autodesk.Revit.DB.SolidCurveIntersectionMode.CurveSegmentsInside;
            double alvo = double.MaxValue;
            // Four lines sit offset by ±(r + 0.8) mm in Y and in Z, so they pass just outside the
            // bore wall.
            double yy = r + 0.8;
            foreach (var des in new[] { new System.ValueTuple<double, double>(yy, 0.0), new System.ValueTuple<double, double>(-yy, 0.0),
                                         new System.ValueTuple<double, double>(0.0, yy), new System.ValueTuple<double, double>(0.0, -yy) })
            {
                double dy = des.Item1, dz = des.Item2;
                // Ends are built in bar-frame mm, converted to internal units, taken to model
                // space by tfq, then into each solid's frame by tS.Inverse.
                var pDentro = tfq.OfPoint(new Autodesk.Revit.DB.XYZ(xDe / MM_PE, (y + dy) / MM_PE, (z + dz) / MM_PE));
                var pFora = tfq.OfPoint(new Autodesk.Revit.DB.XYZ(xAte / MM_PE, (y + dy) / MM_PE, (z + dz) / MM_PE));
                foreach (var x2 in sols)
                {
                    Autodesk.Revit.DB.Solid s = x2.Item1;
                    Autodesk.Revit.DB.Transform tS = x2.Item2;
                    try
                    {
                        var tInv = tS.Inverse;
                        var ponto = tInv.OfPoint(pDentro);
                        var cruza = s.IntersectWithCurve(Autodesk.Revit.DB.Line.CreateBound(ponto, tInv.OfPoint(pFora)), opt);
                        for (int i = 0; i < cruza.SegmentCount; i++)
                        {
                            Autodesk.Revit.DB.Curve seg = cruza.GetCurveSegment(i);
                            // The nearest inside-segment endpoint to the line start, in mm, is
                            // kept as the minimum over all four lines and all solids. A solid
                            // whose intersection throws is ignored.
                            alvo = Math.Min(alvo, Math.Min(seg.GetEndPoint(0).DistanceTo(ponto), seg.GetEndPoint(1).DistanceTo(ponto)) * MM_PE);
                        }
                    }
                    catch { }
                }
            }
            // The distance becomes an X by stepping from xDe toward xAte: with xDe −25, xAte 101
            // and alvo 30, the result is 5.
            return alvo != double.MaxValue ? xDe + Math.Sign(xAte - xDe) * alvo : double.NaN;
        }

        /// <summary>
        /// true se a reta de xDe a xAte, na posição (y, z), não cruza nenhum sólido por mais
        /// de 0,2 mm.
        /// </summary>
        static bool PassaLivre(List<System.ValueTuple<Autodesk.Revit.DB.Solid, Autodesk.Revit.DB.Transform>> sols,
            Autodesk.Revit.DB.Transform tfq, double y, double z, double xDe, double xAte)
        {
            var opt = new Autodesk.Revit.DB.SolidCurveIntersectionOptions();
            opt.ResultType = Autodesk.Revit.DB.SolidCurveIntersectionMode.CurveSegmentsInside;
            var pDentro = tfq.OfPoint(new Autodesk.Revit.DB.XYZ(xDe / MM_PE, y / MM_PE, z / MM_PE));
            var pFora = tfq.OfPoint(new Autodesk.Revit.DB.XYZ(xAte / MM_PE, y / MM_PE, z / MM_PE));
            foreach (var x3 in sols)
            {
                Autodesk.Revit.DB.Solid s = x3.Item1;
                Autodesk.Revit.DB.Transform tS = x3.Item2;
                try
                {
                    var tInv = tS.Inverse;
                    var cruza = s.IntersectWithCurve(Autodesk.Revit.DB.Line.CreateBound(tInv.OfPoint(pDentro), tInv.OfPoint(pFora)), opt);
                    for (int i = 0; i < cruza.SegmentCount; i++)
                        if (cruza.GetCurveSegment(i).Length * MM_PE > 0.2) return false;
                }
                catch { }
            }
            // Reached when no solid gave a longer segment, including when sols is empty or every
            // intersection threw.
            return true;
        }

    }
}
