// Part of the stand-in for Revit's API (added for part 004): transforms and element geometry.
// A solid is an axis-aligned box in its own coordinates (six planar faces with a material, twelve
// edges); a family instance shows its symbol's solids through a GeometryInstance with the
// instance's transform. Solid.IntersectWithCurve clips a line to the box. Real maths only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Transform
    {
        internal Transform(XYZ origem, XYZ x, XYZ y, XYZ z) { Origin = origem; BasisX = x; BasisY = y; BasisZ = z; }
        public Transform(Transform source) : this(source.Origin, source.BasisX, source.BasisY, source.BasisZ) { }

        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        public XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);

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

        /// <summary>The inverse of the affine map (3×3 inverse by cofactors, then the origin).</summary>
        public Transform Inverse
        {
            get
            {
                XYZ a = BasisX, b = BasisY, c = BasisZ;
                double det = a.DotProduct(b.CrossProduct(c));
                if (Math.Abs(det) < 1e-12) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transformação não é inversível.");
                XYZ r0 = b.CrossProduct(c) / det, r1 = c.CrossProduct(a) / det, r2 = a.CrossProduct(b) / det;
                XYZ x = new XYZ(r0.X, r1.X, r2.X), y = new XYZ(r0.Y, r1.Y, r2.Y), z = new XYZ(r0.Z, r1.Z, r2.Z);
                var inv = new Transform(XYZ.Zero, x, y, z);
                inv.Origin = -inv.OfVector(Origin);
                return inv;
            }
        }
    }

    public partial class Options
    {
        public Options() { }
        public bool ComputeReferences { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
    }

    public abstract partial class GeometryObject { }

    public partial class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> itens;
        internal GeometryElement(IEnumerable<GeometryObject> objetos) { itens = objetos.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => itens.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The geometry of a family instance: its symbol's geometry placed by the instance transform.</summary>
    public partial class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement simbolo;
        internal GeometryInstance(GeometryElement doSimbolo, Transform t) { simbolo = doSimbolo; Transform = t; }
        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => simbolo;
        public GeometryElement GetInstanceGeometry() =>
            new GeometryElement(simbolo.OfType<Solid>().Select(s => (GeometryObject)s.Transformado(Transform)));
    }

    public partial class Mesh : GeometryObject
    {
        internal Mesh(IList<XYZ> v) { Vertices = v; }
        public IList<XYZ> Vertices { get; }
    }

    public partial class Solid : GeometryObject
    {
        private readonly XYZ[] cantos;   // the 8 corners, in the solid's coordinates
        private readonly XYZ min, max;   // the box, when the solid is an axis-aligned box
        private readonly bool caixa;
        private readonly ElementId material;

        /// <summary>Stand-in only: an axis-aligned box with one material on every face.</summary>
        internal Solid(XYZ a, XYZ b, ElementId materialId)
        {
            min = new XYZ(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
            max = new XYZ(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
            caixa = true;
            material = materialId ?? ElementId.InvalidElementId;
            cantos = Enumerable.Range(0, 8).Select(i => new XYZ((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z)).ToArray();
        }

        private Solid(XYZ[] c, ElementId m) { cantos = c; material = m; }

        internal Solid Transformado(Transform t) => new Solid(cantos.Select(t.OfPoint).ToArray(), material);

        public FaceArray Faces
        {
            get
            {
                // corner index bits: 1 = X, 2 = Y, 4 = Z
                int[][] f = { new[] { 0, 2, 6, 4 }, new[] { 1, 5, 7, 3 }, new[] { 0, 4, 5, 1 }, new[] { 2, 3, 7, 6 }, new[] { 0, 1, 3, 2 }, new[] { 4, 6, 7, 5 } };
                return new FaceArray(f.Select(ix => (Face)new PlanarFace(ix.Select(i => cantos[i]).ToList(), material)));
            }
        }

        public EdgeArray Edges
        {
            get
            {
                var pares = new List<Edge>();
                for (int i = 0; i < 8; i++)
                    foreach (int bit in new[] { 1, 2, 4 })
                        if ((i & bit) == 0) pares.Add(new Edge(cantos[i], cantos[i | bit]));
                return new EdgeArray(pares);
            }
        }

        public double Volume
        {
            get
            {
                XYZ a = cantos[1] - cantos[0], b = cantos[2] - cantos[0], c = cantos[4] - cantos[0];
                return Math.Abs(a.DotProduct(b.CrossProduct(c)));
            }
        }

        /// <summary>The parts of the line inside the solid (slab clipping against the box).</summary>
        public SolidCurveIntersection IntersectWithCurve(Curve curve, SolidCurveIntersectionOptions options)
        {
            var segs = new List<Curve>();
            if (!caixa) throw new Autodesk.Revit.Exceptions.InvalidOperationException("O sólido não é uma caixa nos seus eixos.");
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
            else
            {
                if (!dentro) segs.Add(curve);
                else
                {
                    if (t0 * curve.Length > 1e-9) segs.Add(Line.CreateBound(p, p + (q - p) * t0));
                    if ((1 - t1) * curve.Length > 1e-9) segs.Add(Line.CreateBound(p + (q - p) * t1, q));
                }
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

    public partial class FaceArray : IEnumerable
    {
        private readonly List<Face> lista;
        internal FaceArray(IEnumerable<Face> faces) { lista = faces.ToList(); }
        public int Size => lista.Count;
        public bool IsEmpty => lista.Count == 0;
        public Face get_Item(int index) => lista[index];
        public IEnumerator GetEnumerator() => lista.GetEnumerator();
    }

    public partial class EdgeArrayArray : IEnumerable
    {
        private readonly List<EdgeArray> lista;
        internal EdgeArrayArray(IEnumerable<EdgeArray> lacos) { lista = lacos.ToList(); }
        public int Size => lista.Count;
        public IEnumerator GetEnumerator() => lista.GetEnumerator();
    }

    public partial class EdgeArray : IEnumerable
    {
        private readonly List<Edge> lista;
        internal EdgeArray(IEnumerable<Edge> arestas) { lista = arestas.ToList(); }
        public int Size => lista.Count;
        public IEnumerator GetEnumerator() => lista.GetEnumerator();
    }

    public partial class Edge : GeometryObject
    {
        private readonly XYZ a, b;
        internal Edge(XYZ inicio, XYZ fim) { a = inicio; b = fim; }
        public IList<XYZ> Tessellate() => new List<XYZ> { a, b };
        public Curve AsCurve() => Line.CreateBound(a, b);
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

    public abstract partial class Face : GeometryObject
    {
        public ElementId MaterialElementId { get; internal set; } = ElementId.InvalidElementId;
        public abstract EdgeArrayArray EdgeLoops { get; }
        public abstract BoundingBoxUV GetBoundingBox();
        public abstract XYZ Evaluate(UV params_);
        public abstract XYZ ComputeNormal(UV point);
    }

    /// <summary>A flat quadrilateral face; (u, v) run along its first two edges.</summary>
    public partial class PlanarFace : Face
    {
        private readonly List<XYZ> laco;
        internal PlanarFace(List<XYZ> cantos, ElementId material)
        {
            laco = cantos;
            MaterialElementId = material;
            Origin = cantos[0];
            XVector = (cantos[1] - cantos[0]).Normalize();
            YVector = (cantos[3] - cantos[0]).Normalize();
            FaceNormal = XVector.CrossProduct(YVector).Normalize();
        }
        public XYZ Origin { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }
        public XYZ FaceNormal { get; }
        public override EdgeArrayArray EdgeLoops =>
            new EdgeArrayArray(new[] { new EdgeArray(laco.Select((p, i) => new Edge(p, laco[(i + 1) % laco.Count]))) });
        public override BoundingBoxUV GetBoundingBox() => new BoundingBoxUV(0, 0, (laco[1] - laco[0]).GetLength(), (laco[3] - laco[0]).GetLength());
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
        public override EdgeArrayArray EdgeLoops
        {
            get
            {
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
            var l = CreateBound(origin, origin + direction.Normalize());
            l.semLimite = true;
            return l;
        }
        public bool IsUnbound => semLimite;
    }

    public partial class Plane
    {
        private Plane(XYZ n, XYZ o) { Normal = n.Normalize(); Origin = o; }
        public XYZ Normal { get; }
        public XYZ Origin { get; }
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new Plane(normal, origin);
    }

    public partial class SketchPlane : Element
    {
        public Plane GetPlane() => plano;
        internal Plane plano;
        public static SketchPlane Create(Document document, Plane plane)
        {
            return document.Adicionar(new SketchPlane { plano = plane });
        }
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

    /// <summary>A reference to an element (a reference plane, for placing on it).</summary>
    public partial class Reference
    {
        internal Reference(Element e) { ElementId = e.Id; }
        public ElementId ElementId { get; }
    }

    public partial class Element
    {
        /// <summary>The element's geometry, or null when it has none.</summary>
        public GeometryElement get_Geometry(Options options) => Geometria(options ?? new Options());

        /// <summary>Stand-in only: the geometry an element class builds from its model data.</summary>
        internal virtual GeometryElement Geometria(Options opcoes) => null;
    }
}
