// Part of the stand-in for Revit's API (added for part 007, on 012's geometry and 014's views): a
// solid's volume and edges (from its planar faces), the mesh and instance geometry classes (the JSON
// model makes none), BasePoint, View3D.IsPerspective, and a ReferenceIntersector built with an
// element filter whose FindNearest also meets the bounding boxes of the elements the filter passes
// (floors, topography), in the host and, when asked, in loaded links.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public partial class Solid
    {
        public EdgeArray Edges => new EdgeArray(Faces.Cast<Face>().SelectMany(f => f.EdgeLoops.Cast<EdgeArray>().SelectMany(l => l.Cast<Edge>())));

        /// <summary>By the divergence theorem over the planar faces: Σ (origin · normal) × area / 3.</summary>
        public double Volume
        {
            get
            {
                double v = 0;
                foreach (var f in Faces.Cast<Face>().OfType<PlanarFace>())
                {
                    var lacos = f.EdgeLoops.Cast<EdgeArray>().Select(l => l.Cast<Edge>().Select(e => e.Tessellate()[0]).ToList()).ToList();
                    double Area(List<XYZ> p)
                    {
                        var s = XYZ.Zero;
                        for (int i = 0; i < p.Count; i++) s += p[i].CrossProduct(p[(i + 1) % p.Count]);
                        return Math.Abs(s.DotProduct(f.FaceNormal)) / 2;
                    }
                    double area = Area(lacos[0]) - lacos.Skip(1).Sum(Area);
                    v += f.Origin.DotProduct(f.FaceNormal) * area / 3;
                }
                return Math.Abs(v);
            }
        }
    }

    public partial class Mesh : GeometryObject
    {
        internal Mesh(IList<XYZ> v) { Vertices = v; }
        public IList<XYZ> Vertices { get; }
    }

    public partial class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement geometria;
        internal GeometryInstance(GeometryElement g) { geometria = g; }
        public GeometryElement GetInstanceGeometry() => geometria;
    }

    public partial class BasePoint : Element
    {
        public bool IsShared { get; internal set; }
        public XYZ Position => (Location as LocationPoint)?.Point ?? XYZ.Zero;
        internal override void Ler(JsonObject o) { base.Ler(o); IsShared = (bool?)o["shared"] ?? false; }
        internal override void Gravar(JsonObject o) { base.Gravar(o); if (IsShared) o["shared"] = true; }
    }

    public partial class View3D
    {
        /// <summary>The stand-in makes no perspective views.</summary>
        public bool IsPerspective => false;
    }

    public partial class ReferenceIntersector
    {
        private readonly ElementFilter filtro;

        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view3d)
        {
            vista = view3d ?? throw new Autodesk.Revit.Exceptions.ArgumentException("Falta a vista 3D.");
            filtro = filter;
            TargetType = targetType;
        }

        /// <summary>The nearest face the ray meets (Find) or bounding box of an element the filter passes.</summary>
        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction)
        {
            var d = direction.Normalize();
            var achados = Find(origin, direction).Where(r => Passa(r)).ToList();
            void Caixas(IEnumerable<Element> elementos, Transform t, RevitLinkInstance li)
            {
                foreach (var e in elementos.Where(x => filtro == null || filtro.Passa(x)))
                {
                    var bb = e.get_BoundingBox(null);
                    if (bb == null) continue;
                    var cantos = new[] { 0, 1 }.SelectMany(i => new[] { 0, 1 }.SelectMany(j => new[] { 0, 1 }.Select(k =>
                        t.OfPoint(new XYZ(i == 0 ? bb.Min.X : bb.Max.X, j == 0 ? bb.Min.Y : bb.Max.Y, k == 0 ? bb.Min.Z : bb.Max.Z))))).ToList();
                    double? dist = Raio(origin, d, new XYZ(cantos.Min(p => p.X), cantos.Min(p => p.Y), cantos.Min(p => p.Z)),
                                                  new XYZ(cantos.Max(p => p.X), cantos.Max(p => p.Y), cantos.Max(p => p.Z)));
                    if (dist != null) achados.Add(new ReferenceWithContext(li == null ? new Reference(e) : new Reference(e).CreateLinkReference(li), dist.Value));
                }
            }
            if (filtro != null)
            {
                Caixas(vista.Document.Elementos, Transform.Identity, null);
                if (FindReferencesInRevitLinks)
                    foreach (var li in vista.Document.Elementos.OfType<RevitLinkInstance>().Where(x => x.GetLinkDocument() != null))
                        Caixas(li.GetLinkDocument().Elementos, li.GetTotalTransform(), li);
            }
            return achados.OrderBy(r => r.Proximity).FirstOrDefault();
        }

        private bool Passa(ReferenceWithContext r)
        {
            if (filtro == null) return true;
            var e = vista.Document.GetElement(r.GetReference().ElementId);
            if (e is RevitLinkInstance li) e = li.GetLinkDocument()?.GetElement(r.GetReference().LinkedElementId);
            return e != null && filtro.Passa(e);
        }

        /// <summary>Slab test: distance along the ray to where it enters the box, or null.</summary>
        private static double? Raio(XYZ o, XYZ d, XYZ min, XYZ max)
        {
            double t0 = 0, t1 = double.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12) { if (o[i] < min[i] || o[i] > max[i]) return null; continue; }
                double a = (min[i] - o[i]) / d[i], b = (max[i] - o[i]) / d[i];
                if (a > b) (a, b) = (b, a);
                t0 = Math.Max(t0, a); t1 = Math.Min(t1, b);
                if (t0 > t1) return null;
            }
            return t0;
        }
    }
}
