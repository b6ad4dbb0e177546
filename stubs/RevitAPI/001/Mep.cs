// Part of the stand-in for Revit's API (added for 001_DalreTor; same shape as 008's): MEPCurve/Conduit
// with their end connectors, family instances with MEPModel connectors, the connector graph (a link
// given on either side is seen from both), nested families (SuperComponent) and transforms. JSON form:
//   "connectors": [ { "origin": [x,y,z], "direction": [x,y,z], "type": "End", "to": [[ownerId, connectorIndex], ...] }, ... ]
// (a MEPCurve's connectors 0 and 1 sit at its curve ends and point out of it; a family instance's
// connector without "direction" points away from the curve it is linked to), "superComponent": id.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Physical = 19, Reference = 128, AnyEnd = 129 }

    public partial class Connector
    {
        private readonly XYZ origem;
        internal XYZ direcao;
        internal readonly List<(long Dono, int Indice)> ligacoes = new List<(long, int)>();

        internal Connector(Element dono, int indice, XYZ origem, ConnectorType tipo)
        {
            Owner = dono; Id = indice; this.origem = origem; ConnectorType = tipo;
        }

        public Element Owner { get; }
        public int Id { get; }
        public ConnectorType ConnectorType { get; }

        /// <summary>A curve's end connector follows the curve end; others sit where the model puts them.</summary>
        public XYZ Origin => Owner.Location is LocationCurve lc && lc.Curve != null && Id < 2 && origem == null
            ? lc.Curve.GetEndPoint(Id) : origem ?? XYZ.Zero;

        /// <summary>Origin at the connector, BasisZ pointing out of its owner.</summary>
        public Transform CoordinateSystem
        {
            get
            {
                XYZ z = Direcao().Normalize();
                if (z.IsZeroLength()) z = XYZ.BasisZ;
                XYZ x = Math.Abs(z.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(z).Normalize() : XYZ.BasisX.CrossProduct(z).Normalize();
                return new Transform(Origin, x, z.CrossProduct(x), z);
            }
        }

        private XYZ Direcao()
        {
            if (direcao != null) return direcao;
            if (Owner.Location is LocationCurve lc && lc.Curve != null && Id < 2)
                return Id == 0 ? lc.Curve.GetEndPoint(0) - lc.Curve.GetEndPoint(1) : lc.Curve.GetEndPoint(1) - lc.Curve.GetEndPoint(0);
            // A fitting's or device's connector faces the curve it is joined to.
            foreach (Connector c in AllRefs)
                if (c.Owner is MEPCurve) return -c.Direcao();
            return XYZ.BasisZ;
        }

        /// <summary>The connectors joined to this one: those it names and those that name it.</summary>
        public ConnectorSet AllRefs
        {
            get
            {
                var s = new ConnectorSet();
                var doc = Owner.Document;
                foreach (var (dono, i) in ligacoes)
                {
                    var c = De(doc.GetElement(new ElementId(dono))).FirstOrDefault(x => x.Id == i);
                    if (c != null) s.Insert(c);
                }
                foreach (var e in doc.Elementos)
                    foreach (var c in De(e))
                        if (c.ligacoes.Contains((Owner.Id.Value, Id))) s.Insert(c);
                return s;
            }
        }

        public bool IsConnected => !AllRefs.IsEmpty;

        internal static IEnumerable<Connector> De(Element e) =>
            e is MEPCurve mc ? mc.conectores : e is FamilyInstance fi ? fi.conectores : Enumerable.Empty<Connector>();

        internal static List<Connector> Ler(Element dono, JsonNode n, int minimo)
        {
            var lista = new List<Connector>();
            var a = n?.AsArray() ?? new JsonArray();
            for (int i = 0; i < Math.Max(minimo, a.Count); i++)
            {
                var o = i < a.Count ? a[i] as JsonObject : null;
                var c = new Connector(dono, i, o?["origin"] != null ? Json.Xyz(o["origin"]) : null,
                    o?["type"] != null ? Enum.Parse<ConnectorType>((string)o["type"]) : ConnectorType.End);
                if (o?["direction"] != null) c.direcao = Json.Xyz(o["direction"]);
                foreach (var par in o?["to"]?.AsArray() ?? new JsonArray())
                    c.ligacoes.Add(((long)par[0], (int)par[1]));
                lista.Add(c);
            }
            return lista;
        }

        internal static JsonArray Gravar(List<Connector> lista) => new JsonArray(lista.Select(c =>
        {
            var o = new JsonObject();
            if (c.origem != null) o["origin"] = Json.De(c.origem);
            if (c.direcao != null) o["direction"] = Json.De(c.direcao);
            if (c.ConnectorType != ConnectorType.End) o["type"] = c.ConnectorType.ToString();
            if (c.ligacoes.Count > 0) o["to"] = new JsonArray(c.ligacoes.Select(l => (JsonNode)new JsonArray(l.Dono, l.Indice)).ToArray());
            return (JsonNode)o;
        }).ToArray());
    }

    public partial class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> lista = new List<Connector>();
        public ConnectorSet() { }
        public void Insert(Connector c) { if (!lista.Contains(c)) lista.Add(c); }
        public int Size => lista.Count;
        public bool IsEmpty => lista.Count == 0;
        public IEnumerator GetEnumerator() => lista.GetEnumerator();
    }

    public partial class ConnectorManager
    {
        private readonly List<Connector> lista;
        internal ConnectorManager(Element dono, List<Connector> l) { Owner = dono; lista = l; }
        public Element Owner { get; }
        public ConnectorSet Connectors
        {
            get { var s = new ConnectorSet(); foreach (var c in lista) s.Insert(c); return s; }
        }
    }

    public partial class MEPCurve : Element
    {
        internal List<Connector> conectores = new List<Connector>();
        public ConnectorManager ConnectorManager => new ConnectorManager(this, conectores);
        /// <summary>As in Revit, a curve element is named by its type.</summary>
        public override string Name { get => NomeProprio ?? Document?.GetElement(tipoId)?.Name ?? ""; set => base.Name = value; }

        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            conectores = Connector.Ler(this, o["connectors"], 2);
            // The length a curve element reports is that of its location curve.
            if (get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH) == null && Location is LocationCurve lc && lc.Curve != null)
                AdicionarParametro("Comprimento", StorageType.Double, lc.Curve.Length, true, BuiltInParameter.CURVE_ELEM_LENGTH);
        }
        internal override void Gravar(JsonObject o)
        {
            base.Gravar(o);
            o["connectors"] = Connector.Gravar(conectores);
        }
    }

    /// <summary>A system the connectors of MEP elements belong to (appears among a connector's refs in Revit).</summary>
    public partial class MEPSystem : Element { }

    /// <summary>The MEP side of a family instance: its connectors.</summary>
    public partial class MEPModel
    {
        private readonly FamilyInstance dono;
        internal MEPModel(FamilyInstance fi) { dono = fi; }

        public ConnectorManager ConnectorManager => dono.conectores.Count > 0 ? new ConnectorManager(dono, dono.conectores) : null;
    }

    public partial class FamilyInstance
    {
        internal List<Connector> conectores = new List<Connector>();
        internal ElementId SuperComponentId { get; set; } = ElementId.InvalidElementId;

        public MEPModel MEPModel => new MEPModel(this);
        public Element SuperComponent => Document?.GetElement(SuperComponentId);

        /// <summary>The instances nested in this one (those whose SuperComponent it is).</summary>
        public ICollection<ElementId> GetSubComponentIds() =>
            Document.Elementos.OfType<FamilyInstance>().Where(f => f.SuperComponentId == Id).Select(f => f.Id).ToList();

        /// <summary>Read from FamilyInstance.Ler: connectors and the parent component ("superComponent").</summary>
        internal void LerMep(JsonObject o)
        {
            conectores = Connector.Ler(this, o["connectors"], 0);
            SuperComponentId = Json.Id(o["superComponent"]);
        }
        internal void GravarMep(JsonObject o)
        {
            if (conectores.Count > 0) o["connectors"] = Connector.Gravar(conectores);
            if (SuperComponentId != ElementId.InvalidElementId) o["superComponent"] = SuperComponentId.Value;
        }
    }

    public partial class Transform
    {
        internal Transform(XYZ origem, XYZ x, XYZ y, XYZ z) { Origin = origem; BasisX = x; BasisY = y; BasisZ = z; }
        public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        public XYZ Origin { get; }
        public XYZ BasisX { get; }
        public XYZ BasisY { get; }
        public XYZ BasisZ { get; }
        public XYZ OfPoint(XYZ p) => Origin + BasisX * p.X + BasisY * p.Y + BasisZ * p.Z;
    }

    public partial class BoundingBoxXYZ
    {
        public Transform Transform { get; set; } = Transform.Identity;
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public partial class Conduit : MEPCurve
    {
        internal Conduit() { Category = Category.De(BuiltInCategory.OST_Conduit); }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    /// <summary>A pipe (the project's files import this namespace).</summary>
    public partial class Pipe : MEPCurve { }
}
