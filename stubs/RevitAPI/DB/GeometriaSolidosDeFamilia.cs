// Part of the stand-in for Revit's API (added for part 004, on 012's geometry): transforms that
// compose, turn, move and mirror; the solids of a family symbol as axis-aligned boxes in its own
// coordinates (six planar faces with a material), shown by an instance through a GeometryInstance
// with its transform; Solid.IntersectWithCurve clipping a line to the box; faces
// evaluated in (u, v); cylinder faces; curve arrays. Real maths only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Transform
    {
        /// <summary>This transform applied after 'right' (this × right).</summary>
        public Transform Multiply(Transform right) =>
            new Transform(OfPoint(right.Origin), OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ));

        public static Transform CreateTranslation(XYZ vector) => new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

        /// <summary>A turn of 'angle' radians about the axis through the origin (Rodrigues' formula).</summary>
        public static Transform CreateRotation(XYZ axis, double angle)
        {
            var k = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            XYZ Girar(XYZ v) => v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
            return new Transform(XYZ.Zero, Girar(XYZ.BasisX), Girar(XYZ.BasisY), Girar(XYZ.BasisZ));
        }

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            var r = CreateRotation(axis, angle);
            r.Origin = origin - r.OfVector(origin);
            return r;
        }

        /// <summary>The mirror in a plane.</summary>
        public static Transform CreateReflection(Plane plane)
        {
            var n = plane.Normal.Normalize();
            XYZ Refletir(XYZ v) => v - n * (2 * n.DotProduct(v));
            var t = new Transform(XYZ.Zero, Refletir(XYZ.BasisX), Refletir(XYZ.BasisY), Refletir(XYZ.BasisZ));
            t.Origin = plane.Origin - t.OfVector(plane.Origin);
            return t;
        }

        public double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));
        public bool HasReflection => Determinant < 0;

    }

    /// <summary>The geometry of a family instance: its symbol's geometry placed by the instance transform.</summary>
    public partial class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement simbolo;
        internal GeometryInstance(GeometryElement doSimbolo, Transform t) { simbolo = doSimbolo; Transform = t; }
        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => simbolo;
    }

    public partial class Solid
    {
        private XYZ min, max;   // the box, when the solid is an axis-aligned box
        private bool caixa;

        /// <summary>Stand-in only: an axis-aligned box with one material on every face.</summary>
        internal static Solid Caixa(XYZ a, XYZ b, ElementId materialId)
        {
            var mn = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
            var mx = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
            var c = Enumerable.Range(0, 8).Select(i => new XYZ((i & 1) == 0 ? mn.X : mx.X, (i & 2) == 0 ? mn.Y : mx.Y, (i & 4) == 0 ? mn.Z : mx.Z)).ToArray();
            // corner index bits: 1 = X, 2 = Y, 4 = Z; each loop runs counter-clockwise seen from outside
            int[][] f = { new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 }, new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 } };
            XYZ[] n = { -XYZ.BasisX, XYZ.BasisX, -XYZ.BasisY, XYZ.BasisY, -XYZ.BasisZ, XYZ.BasisZ };
            var faces = f.Select((ix, k) => (Face)new PlanarFace(n[k], new List<List<XYZ>> { ix.Select(i => c[i]).ToList() })
                                        { MaterialElementId = materialId ?? ElementId.InvalidElementId }).ToList();
            return new Solid(faces) { min = mn, max = mx, caixa = true };
        }

        /// <summary>The parts of the line inside (or outside) the solid, by slab clipping against the box.</summary>
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
        {
            var segs = new List<Curve>();
            // Only solids built by Caixa can be cut here, and any other solid throws, whereas
            // Revit's IntersectWithCurve works on the real shape of any solid.
            if (!caixa) throw new Autodesk.Revit.Exceptions.InvalidOperationException("O sólido não é uma caixa nos seus eixos.");
            // Only the two end points are read, so the curve is cut as the straight segment
            // between them and an arc is treated as its chord, unlike Revit, which follows the
            // curve itself.
            XYZ p = curve.GetEndPoint(0), q = curve.GetEndPoint(1);
            double t0 = 0, t1 = 1;
            bool fora = false;
            for (int e = 0; e < 3 && !fora; e++)
            {
                double d = q[e] - p[e];
                if (Math.Abs(d) < 1e-12) { if (p[e] < min[e] || p[e] > max[e]) fora = true; continue; }
                double ta = (min[e] - p[e]) / d, tb = (max[e] - p[e]) / d;
                if (ta > tb) { var x = ta; ta = tb; tb = x; }
                t0 = Math.Max(t0, ta);
                t1 = Math.Min(t1, tb);
                if (t0 > t1) fora = true;
            }
            bool dentro = !fora && (t1 - t0) * curve.Length > 1e-9;
            if ((options?.ResultType ?? SolidCurveIntersectionMode.CurveSegmentsInside) == SolidCurveIntersectionMode.CurveSegmentsInside)
            {
                if (dentro) segs.Add(Line.CreateBound(p + (q - p) * t0, p + (q - p) * t1));
            }
            else if (!dentro) segs.Add(curve);
            else
            {
                if (t0 * curve.Length > 1e-9) segs.Add(Line.CreateBound(p, p + (q - p) * t0));
                if ((1 - t1) * curve.Length > 1e-9) segs.Add(Line.CreateBound(p + (q - p) * t1, q));
            }
            return new SolidCurveIntersection(segs);
        }
    }

    public enum SolidCurveIntersectionMode { CurveSegmentsInside = 0, CurveSegmentsOutside = 1 }

    public partial class SolidCurveIntersectionOptions
    {
        public SolidCurveIntersectionOptions() { }
        public SolidCurveIntersectionMode ResultType { get; set; } = SolidCurveIntersectionMode.CurveSegmentsInside;
    }

    public partial class SolidCurveIntersection
    {
        private readonly List<Curve> segmentos;
        internal SolidCurveIntersection(List<Curve> s) { segmentos = s; }
        public int SegmentCount => segmentos.Count;
        public Curve GetCurveSegment(int index) => segmentos[index];
    }

    public partial class UV
    {
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
        public static UV operator +(UV a, UV b) => new UV(a.U + b.U, a.V + b.V);
        public static UV operator /(UV a, double f) => new UV(a.U / f, a.V / f);
    }

    public partial class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; }
        public UV Max { get; set; }
    }

    public abstract partial class Face
    {
        public ElementId MaterialElementId { get; internal set; } = ElementId.InvalidElementId;
        public abstract BoundingBoxUV GetBoundingBox();
        public abstract XYZ Evaluate(UV params_);
        public abstract XYZ ComputeNormal(UV point);
    }

    /// <summary>A flat face: (u, v) run along its X and Y vectors from its origin.</summary>
    public partial class PlanarFace
    {
        private IEnumerable<XYZ> Pontos => EdgeLoops.Cast<EdgeArray>().SelectMany(l => l.Cast<Edge>()).SelectMany(e => e.Tessellate());
        public override BoundingBoxUV GetBoundingBox()
        {
            var uv = Pontos.Select(p => (U: XVector.DotProduct(p - Origin), V: YVector.DotProduct(p - Origin))).ToList();
            return new BoundingBoxUV(uv.Min(x => x.U), uv.Min(x => x.V), uv.Max(x => x.U), uv.Max(x => x.V));
        }
        public override XYZ Evaluate(UV p) => Origin + XVector * p.U + YVector * p.V;
        public override XYZ ComputeNormal(UV point) => FaceNormal;
    }

    /// <summary>A cylinder's side: u is the angle, v the height along the axis; the normal points out of the axis (or in, for a hole).</summary>
    public partial class CylindricalFace : Face
    {
        private readonly double raio, altura;
        private readonly bool concava;
        internal CylindricalFace(XYZ origem, XYZ eixo, double r, double h, bool furo, ElementId material)
        {
            Origin = origem; Axis = eixo.Normalize(); raio = r; altura = h; concava = furo; MaterialElementId = material;
        }
        public XYZ Origin { get; }
        public XYZ Axis { get; }
        private XYZ Ref => (Math.Abs(Axis.Z) < 0.9 ? XYZ.BasisZ : XYZ.BasisX).CrossProduct(Axis).Normalize();
        public XYZ get_Radius(int index) => (index == 0 ? Ref : Axis.CrossProduct(Ref)) * raio;
        private XYZ Radial(double u) => Ref * Math.Cos(u) + Axis.CrossProduct(Ref) * Math.Sin(u);
        public override BoundingBoxUV GetBoundingBox() => new BoundingBoxUV(0, 0, 2 * Math.PI, altura);
        public override XYZ Evaluate(UV p) => Origin + Radial(p.U) * raio + Axis * p.V;
        public override XYZ ComputeNormal(UV p) => concava ? -Radial(p.U) : Radial(p.U);
        public override IntersectionResult Project(XYZ point)
        {
            XYZ rel = point - Origin;
            double v = rel.DotProduct(Axis);
            if (v < 0 || v > altura) return null;
            XYZ radial = rel - Axis * v;
            if (radial.IsZeroLength()) return null;
            XYZ pe = Origin + Axis * v + radial.Normalize() * raio;
            return new IntersectionResult { XYZPoint = pe, Distance = pe.DistanceTo(point) };
        }
        public override EdgeArrayArray EdgeLoops
        {
            get
            {
                // Each rim circle comes back as twelve straight edges between points 30 degrees
                // apart, not as the curved edges Revit gives a cylinder's rims.
                List<XYZ> Circulo(double v) => Enumerable.Range(0, 12).Select(i => Evaluate(new UV(i * Math.PI / 6, v))).ToList();
                EdgeArray Laco(List<XYZ> c) => new EdgeArray(c.Select((p, i) => new Edge(p, c[(i + 1) % c.Count])));
                return new EdgeArrayArray(new[] { Laco(Circulo(0)), Laco(Circulo(altura)) });
            }
        }
    }

    public partial class Line
    {
        private bool semLimite;
        public static Line CreateUnbound(XYZ origin, XYZ direction)
        {
            // The unbound line is held as the bound segment from origin one unit along the
            // direction, with a flag set, so its end points and length answer as that segment
            // does, whereas a Revit unbound line has no end points.
            var l = CreateBound(origin, origin + direction.Normalize());
            l.semLimite = true;
            return l;
        }
        public bool IsUnbound => semLimite;
    }

    public partial class CurveArray : IEnumerable
    {
        internal readonly List<Curve> lista = new List<Curve>();
        public CurveArray() { }
        public void Append(Curve curve) => lista.Add(curve);
        public int Size => lista.Count;
        public IEnumerator GetEnumerator() => lista.GetEnumerator();
    }

    public partial class CurveArrArray : IEnumerable
    {
        internal readonly List<CurveArray> lista = new List<CurveArray>();
        public CurveArrArray() { }
        public void Append(CurveArray curveArray) => lista.Add(curveArray);
        public int Size => lista.Count;
        public IEnumerator GetEnumerator() => lista.GetEnumerator();
    }
}
