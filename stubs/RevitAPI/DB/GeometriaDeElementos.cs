// Part of the stand-in for Revit's API (added for part 012): transforms and element geometry —
// solids of planar faces with their edge loops, references to faces and planes, projection of a
// point onto a face (null outside the face's outline). Real maths, no Revit behind it.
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

        /// <summary>The inverse of the affine map (3×3 inverse by cofactors, then the origin).</summary>
        public Transform Inverse
        {
            get
            {
                XYZ a = BasisX, b = BasisY, c = BasisZ;
                double det = a.DotProduct(b.CrossProduct(c));
                if (Math.Abs(det) < 1e-12) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transformação não é inversível.");
                // Rows of the inverse are the cross products of the columns divided by det.
                XYZ r0 = b.CrossProduct(c) / det, r1 = c.CrossProduct(a) / det, r2 = a.CrossProduct(b) / det;
                XYZ x = new XYZ(r0.X, r1.X, r2.X), y = new XYZ(r0.Y, r1.Y, r2.Y), z = new XYZ(r0.Z, r1.Z, r2.Z);
                var inv = new Transform(XYZ.Zero, x, y, z);
                inv.Origin = -inv.OfVector(Origin);
                return inv;
            }
        }

        /// <summary>Stand-in only: a turn about the vertical by angle (radians), then a move to origem.</summary>
        internal static Transform RotacaoZ(double angulo, XYZ origem)
        {
            double c = Math.Cos(angulo), s = Math.Sin(angulo);
            return new Transform(origem, new XYZ(c, s, 0), new XYZ(-s, c, 0), XYZ.BasisZ);
        }
    }

    public partial class BoundingBoxXYZ
    {
        public Transform Transform { get; set; } = Transform.Identity;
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

    public partial class Solid : GeometryObject
    {
        internal Solid(IEnumerable<Face> faces) { Faces = new FaceArray(faces); }
        public FaceArray Faces { get; }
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

    public partial class IntersectionResult
    {
        public XYZ XYZPoint { get; internal set; }
        public double Distance { get; internal set; }
    }

    public abstract partial class Face : GeometryObject
    {
        public Reference Reference { get; internal set; }
        public abstract EdgeArrayArray EdgeLoops { get; }
        public abstract IntersectionResult Project(XYZ point);
    }

    /// <summary>A flat face: an outer loop and holes, all in the face's plane.</summary>
    public partial class PlanarFace : Face
    {
        private readonly List<List<XYZ>> lacos;   // [0] outer, the rest holes

        internal PlanarFace(XYZ normal, List<List<XYZ>> lacosDaFace)
        {
            lacos = lacosDaFace;
            FaceNormal = normal.Normalize();
            Origin = lacos[0][0];
            XVector = (lacos[0][1] - lacos[0][0]).Normalize();
            YVector = FaceNormal.CrossProduct(XVector);
        }

        public XYZ FaceNormal { get; }
        public XYZ Origin { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }

        public override EdgeArrayArray EdgeLoops =>
            new EdgeArrayArray(lacos.Select(l => new EdgeArray(l.Select((p, i) => new Edge(p, l[(i + 1) % l.Count])))));

        /// <summary>The nearest point of the face: the foot on the plane, if it lies inside the outer loop and in no hole.</summary>
        public override IntersectionResult Project(XYZ point)
        {
            double h = FaceNormal.DotProduct(point - Origin);
            XYZ pe = point - FaceNormal * h;
            if (!Dentro(lacos[0], pe, true)) return null;
            if (lacos.Skip(1).Any(buraco => Dentro(buraco, pe, false))) return null;
            return new IntersectionResult { XYZPoint = pe, Distance = Math.Abs(h) };
        }

        /// <summary>Even-odd test in the face's own 2D frame; the border counts as inside when borda is set.</summary>
        private bool Dentro(List<XYZ> laco, XYZ p, bool borda)
        {
            const double tol = 1e-7;
            double u = XVector.DotProduct(p - Origin), v = YVector.DotProduct(p - Origin);
            var pts = laco.Select(q => (U: XVector.DotProduct(q - Origin), V: YVector.DotProduct(q - Origin))).ToList();
            bool dentro = false;
            for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
            {
                var (ui, vi) = pts[i];
                var (uj, vj) = pts[j];
                double du = uj - ui, dv = vj - vi, len2 = du * du + dv * dv;
                double t = len2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((u - ui) * du + (v - vi) * dv) / len2));
                double eu = ui + t * du - u, ev = vi + t * dv - v;
                if (eu * eu + ev * ev < tol * tol) return borda;
                if ((vi > v) != (vj > v) && u < ui + (v - vi) * du / dv) dentro = !dentro;
            }
            return dentro;
        }
    }

    /// <summary>
    /// What a dimension can attach to: a face or a plane of an element. The stand-in keeps the
    /// plane (a point and its normal) in the coordinates of the document that holds the reference.
    /// </summary>
    public partial class Reference
    {
        internal Reference(Element elemento, XYZ origem, XYZ normal) : this(elemento)
        {
            Origem = origem;
            Normal = normal.Normalize();
        }

        public ElementId LinkedElementId { get; private set; } = ElementId.InvalidElementId;
        public XYZ GlobalPoint { get; internal set; }

        internal Document Documento { get; private set; }
        internal XYZ Origem { get; private set; }
        internal XYZ Normal { get; private set; }
        private Reference interna;

        /// <summary>This reference, of an element in a linked document, as seen from the host through the link.</summary>
        public Reference CreateLinkReference(RevitLinkInstance revitLinkInstance)
        {
            if (interna != null || revitLinkInstance?.GetLinkDocument() != Documento)
                throw new Autodesk.Revit.Exceptions.ArgumentException("A referência não é de um elemento desse vínculo.");
            Transform t = revitLinkInstance.GetTotalTransform();
            return new Reference(revitLinkInstance)
            {
                LinkedElementId = ElementId, Documento = revitLinkInstance.Document,
                Origem = Origem == null ? null : t.OfPoint(Origem), Normal = Normal == null ? null : t.OfVector(Normal).Normalize(), interna = this,
                GlobalPoint = GlobalPoint,
            };
        }

        public Reference CreateReferenceInLink()
        {
            if (interna == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A referência não é de um vínculo.");
            return interna;
        }

        /// <summary>Stand-in only: the element it names still exists.</summary>
        internal bool Valida => Documento?.GetElement(ElementId) != null && (interna == null || interna.Valida);

        internal bool MesmoPlano(Reference r) => r != null && r.ElementId == ElementId && r.LinkedElementId == LinkedElementId
            && Math.Abs(r.Normal.DotProduct(Normal) - 1) < 1e-9 && Math.Abs(Normal.DotProduct(r.Origem - Origem)) < 1e-9;
    }

    public partial class ReferenceArray : IEnumerable
    {
        private readonly List<Reference> lista = new List<Reference>();
        public ReferenceArray() { }
        public void Append(Reference reference) => lista.Add(reference);
        public int Size => lista.Count;
        public bool IsEmpty => lista.Count == 0;
        public Reference get_Item(int index) => lista[index];
        public IEnumerator GetEnumerator() => lista.GetEnumerator();
    }

    public partial class Element
    {
        /// <summary>The element's geometry, or null when it has none.</summary>
        public GeometryElement get_Geometry(Options options) => Geometria(options ?? new Options());

        /// <summary>Stand-in only: the geometry an element class builds from its model data.</summary>
        internal virtual GeometryElement Geometria(Options opcoes) => null;

        public GeometryObject GetGeometryObjectFromReference(Reference reference)
        {
            var geo = Geometria(new Options { ComputeReferences = true });
            return geo?.OfType<Solid>().SelectMany(s => s.Faces.Cast<Face>()).FirstOrDefault(f => reference.MesmoPlano(f.Reference));
        }
    }
}
