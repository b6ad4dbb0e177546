// Part of the stand-in for Revit's API (geometry and what the diagnostic reads): Options and the
// geometry classes (the JSON model holds no solids, so get_Geometry gives an empty GeometryElement
// and callers use the bounding box), ForgeTypeId/SpecTypeId with a parameter's data type (JSON
// "spec"), Reference, BasePoint, View3D, and a ReferenceIntersector that casts a ray against the
// bounding boxes of the elements its filter passes, in the host and, when asked, in loaded links.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public enum ViewDetailLevel { Undefined = 0, Coarse = 1, Medium = 2, Fine = 3 }
    public enum FindReferenceTarget { Element = 0, Mesh = 1, Edge = 2, Curve = 3, Face = 4, All = 5 }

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
        internal GeometryElement(IEnumerable<GeometryObject> i) { itens = i.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => itens.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement geometria;
        internal GeometryInstance(GeometryElement g) { geometria = g; }
        public GeometryElement GetInstanceGeometry() => geometria;
    }

    public partial class Edge : GeometryObject
    {
        private readonly XYZ a, b;
        internal Edge(XYZ p, XYZ q) { a = p; b = q; }
        public IList<XYZ> Tessellate() => new List<XYZ> { a, b };
    }

    public partial class EdgeArray : IEnumerable
    {
        private readonly List<Edge> lista;
        internal EdgeArray(IEnumerable<Edge> e) { lista = e.ToList(); }
        public int Size => lista.Count;
        public IEnumerator GetEnumerator() => lista.GetEnumerator();
    }

    public partial class Solid : GeometryObject
    {
        private readonly List<Edge> arestas;
        internal Solid(double volume, IEnumerable<Edge> e) { Volume = volume; arestas = e.ToList(); }
        public double Volume { get; }
        public EdgeArray Edges => new EdgeArray(arestas);
    }

    public partial class Mesh : GeometryObject
    {
        internal Mesh(IList<XYZ> v) { Vertices = v; }
        public IList<XYZ> Vertices { get; }
    }

    public partial class Element
    {
        /// <summary>The JSON model holds no solid geometry: every element's geometry is empty.</summary>
        public GeometryElement get_Geometry(Options options) => new GeometryElement(Array.Empty<GeometryObject>());
    }

    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this("") { }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public bool Equals(ForgeTypeId o) => !(o is null) && o.TypeId == TypeId;
        public override bool Equals(object o) => Equals(o as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
        public override string ToString() => TypeId;
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Length => new ForgeTypeId("autodesk.spec.aec:length-2.0.0");

        /// <summary>The JSON form's short name "Length"; any other spec is given by its full id.</summary>
        internal static string DoNome(string n) => n == "Length" ? Length.TypeId : n;
        internal static string Nome(string id) => id == Length.TypeId ? "Length" : id;
    }

    public abstract partial class Definition
    {
        /// <summary>Stand-in: the parameter's spec (JSON "spec"); none is an empty ForgeTypeId.</summary>
        internal string Especie { get; set; }
        public ForgeTypeId GetDataType() => new ForgeTypeId(Especie);
    }

    public partial class Parameter
    {
        internal Definition Definicao => Definition;
    }

    public partial class Reference
    {
        public Reference(Element element) { ElementId = element.Id; }
        internal Reference(ElementId id, ElementId ligado) { ElementId = id; LinkedElementId = ligado; }
        public ElementId ElementId { get; }
        public ElementId LinkedElementId { get; } = ElementId.InvalidElementId;
    }

    public partial class ReferenceWithContext
    {
        private readonly Reference r;
        internal ReferenceWithContext(Reference r, double d) { this.r = r; Proximity = d; }
        public Reference GetReference() => r;
        public double Proximity { get; }
    }

    public partial class BasePoint : Element
    {
        public bool IsShared { get; internal set; }
        public XYZ Position => (Location as LocationPoint)?.Point ?? XYZ.Zero;
        internal override void Ler(JsonObject o) { base.Ler(o); IsShared = (bool?)o["shared"] ?? false; }
        internal override void Gravar(JsonObject o) { base.Gravar(o); if (IsShared) o["shared"] = true; }
    }

    public partial class View3D : View
    {
        public View3D() { ViewType = ViewType.ThreeD; }
        public bool IsPerspective { get; internal set; }
        internal override void Ler(JsonObject o) { base.Ler(o); IsPerspective = (bool?)o["perspective"] ?? false; }
        internal override void Gravar(JsonObject o) { base.Gravar(o); if (IsPerspective) o["perspective"] = true; }
    }

    public partial class ReferenceIntersector
    {
        private readonly ElementFilter filtro;
        private readonly View3D vista;

        public ReferenceIntersector(ElementFilter filter, FindReferenceTarget targetType, View3D view3d)
        {
            filtro = filter; vista = view3d ?? throw new Autodesk.Revit.Exceptions.ArgumentException("Falta a vista 3D.");
            TargetType = targetType;
        }

        public FindReferenceTarget TargetType { get; set; }
        public bool FindReferencesInRevitLinks { get; set; }

        /// <summary>The nearest bounding box the ray from origin along direction enters.</summary>
        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction)
        {
            var d = direction.Normalize();
            var doc = vista.Document;
            ReferenceWithContext melhor = null;
            void Tentar(Element e, Transform t, Reference r)
            {
                if (filtro != null && !filtro.Passa(e)) return;
                var bb = e.get_BoundingBox(null);
                if (bb == null) return;
                var cantos = new[] { bb.Min, bb.Max, new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Min.Z),
                                     new XYZ(bb.Min.X, bb.Min.Y, bb.Max.Z), new XYZ(bb.Max.X, bb.Max.Y, bb.Min.Z),
                                     new XYZ(bb.Min.X, bb.Max.Y, bb.Max.Z), new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z) }.Select(t.OfPoint).ToList();
                var min = new XYZ(cantos.Min(p => p.X), cantos.Min(p => p.Y), cantos.Min(p => p.Z));
                var max = new XYZ(cantos.Max(p => p.X), cantos.Max(p => p.Y), cantos.Max(p => p.Z));
                double? dist = Raio(origin, d, min, max);
                if (dist != null && (melhor == null || dist < melhor.Proximity)) melhor = new ReferenceWithContext(r, dist.Value);
            }
            foreach (var e in doc.Elementos) Tentar(e, Transform.Identity, new Reference(e));
            if (FindReferencesInRevitLinks)
                foreach (var li in doc.Elementos.OfType<RevitLinkInstance>())
                {
                    var ld = li.GetLinkDocument();
                    if (ld == null) continue;
                    foreach (var e in ld.Elementos) Tentar(e, li.GetTotalTransform(), new Reference(li.Id, e.Id));
                }
            return melhor;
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
