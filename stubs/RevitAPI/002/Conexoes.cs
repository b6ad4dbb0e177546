// Part of the stand-in for Revit's API (added for 002_DalreTor): the geometry of MEP connectors
// (index, origin, outward direction, radius, shape) and the transform that carries it, a pipe's
// reference level and a family's nested instances. Connector JSON, beside 003's "to"/"system":
//   { "origin": [x,y,z], "direction": [x,y,z], "diameter": feet, "shape": "Round" }
// A curve's connectors 0 and 1 sit at its ends and point out along it, with the pipe's diameter;
// a family's connector without "direction" points from the instance's location out to its origin.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public enum ConnectorProfileType { Invalid = -1, Round = 0, Rectangular = 1, Oval = 2 }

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

    public partial class Connector
    {
        /// <summary>Stand-in only: the connector's JSON, as the model gave it.</summary>
        internal readonly JsonObject Dados;

        /// <summary>The connector's index on its owner.</summary>
        public int Id => Owner.Conectores?.Lista.IndexOf(this) ?? 0;

        private Curve Curva => Owner is MEPCurve && Owner.Location is LocationCurve lc ? lc.Curve : null;

        public XYZ Origin
        {
            get
            {
                if (Dados?["origin"] != null) return Json.Xyz(Dados["origin"]);
                if (Curva != null && Id < 2) return Curva.GetEndPoint(Id);
                return (Owner.Location as LocationPoint)?.Point
                    ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("O conector não tem origem.");
            }
        }

        public ConnectorProfileType Shape =>
            Dados?["shape"] != null ? Enum.Parse<ConnectorProfileType>((string)Dados["shape"]) : ConnectorProfileType.Round;

        /// <summary>Half the model's "diameter", or half the pipe's diameter; only a round connector has one.</summary>
        public double Radius
        {
            get
            {
                if (Shape != ConnectorProfileType.Round)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("O conector não é redondo.");
                if (Dados?["diameter"] != null) return (double)Dados["diameter"] / 2;
                var p = Owner.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                if (p != null) return p.AsDouble() / 2;
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("O conector não tem diâmetro.");
            }
        }

        private XYZ Direcao()
        {
            if (Dados?["direction"] != null) return Json.Xyz(Dados["direction"]).Normalize();
            if (Curva != null && Id < 2)
                return (Id == 0 ? Curva.GetEndPoint(0) - Curva.GetEndPoint(1) : Curva.GetEndPoint(1) - Curva.GetEndPoint(0)).Normalize();
            var centro = (Owner.Location as LocationPoint)?.Point;
            var d = centro == null ? XYZ.Zero : (Origin - centro).Normalize();
            return d.IsZeroLength() ? XYZ.BasisZ : d;
        }

        /// <summary>Origin at the connector, BasisZ pointing out of its owner.</summary>
        public Transform CoordinateSystem
        {
            get
            {
                XYZ z = Direcao();
                XYZ x = Math.Abs(z.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(z).Normalize() : XYZ.BasisX.CrossProduct(z).Normalize();
                return new Transform(Origin, x, z.CrossProduct(x), z);
            }
        }

        /// <summary>Writes the connector's geometry back in its JSON form.</summary>
        private void GravarGeometria(JsonObject o)
        {
            foreach (var k in new[] { "origin", "direction", "diameter", "shape" })
                if (Dados?[k] != null) o[k] = Dados[k].DeepClone();
        }
    }

    public partial class FamilyInstance
    {
        /// <summary>The instances nested in this one (those whose SuperComponent it is).</summary>
        public ICollection<ElementId> GetSubComponentIds() =>
            Document.Elementos.OfType<FamilyInstance>().Where(f => f.SuperComponentId == Id).Select(f => f.Id).ToList();
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class Pipe
    {
        public Level ReferenceLevel => Document?.GetElement(LevelId) as Level;
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>The project's files import this namespace; a conduit is a curve like a pipe.</summary>
    public partial class Conduit : MEPCurve { }
}
