// Part of the stand-in for Revit's API (added for 001_DalreTor, on 003's connectors): conduits, where a
// connector sits and which way it points, nested instances, transforms, and lengths in metres.
// A curve's connectors 0 and 1 sit at its curve ends and point out of it; a family instance's
// connector sits at the end of the curve it is linked to and points into that curve (or, unlinked,
// at the instance's point, pointing up).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Physical = 19, Reference = 128, AnyEnd = 129 }

    public partial class Connector
    {
        /// <summary>The model form only holds end connectors.</summary>
        public ConnectorType ConnectorType => ConnectorType.End;

        private int Indice => Owner.Conectores?.Lista.IndexOf(this) ?? -1;
        private Curve CurvaDoDono => (Owner as MEPCurve)?.Location is LocationCurve lc ? lc.Curve : null;
        private Connector CurvaLigada => AllRefs.Cast<Connector>().FirstOrDefault(c => c.CurvaDoDono != null);

        public XYZ Origin
        {
            get
            {
                var curva = CurvaDoDono;
                if (curva != null && Indice < 2) return curva.GetEndPoint(Indice);
                var ligada = CurvaLigada;
                if (ligada != null) return ligada.Origin;
                return (Owner.Location as LocationPoint)?.Point ?? XYZ.Zero;
            }
        }

        /// <summary>Origin at the connector, BasisZ pointing out of its owner.</summary>
        public Transform CoordinateSystem
        {
            get
            {
                XYZ z = Direcao().Normalize();
                XYZ x = System.Math.Abs(z.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(z).Normalize() : XYZ.BasisX.CrossProduct(z).Normalize();
                return new Transform(Origin, x, z.CrossProduct(x), z);
            }
        }

        private XYZ Direcao()
        {
            var curva = CurvaDoDono;
            if (curva != null && Indice < 2)
                return Indice == 0 ? curva.GetEndPoint(0) - curva.GetEndPoint(1) : curva.GetEndPoint(1) - curva.GetEndPoint(0);
            var ligada = CurvaLigada;
            return ligada != null ? -ligada.Direcao() : XYZ.BasisZ;
        }
    }

    public partial class MEPCurve
    {
        /// <summary>As in Revit, a curve element is named by its type.</summary>
        public override string Name { get => NomeProprio ?? Document?.GetElement(tipoId)?.Name ?? ""; set => base.Name = value; }
    }

    public partial class FamilyInstance
    {
        /// <summary>The instances nested in this one (those whose SuperComponent it is).</summary>
        public ICollection<ElementId> GetSubComponentIds() =>
            Document.Elementos.OfType<FamilyInstance>().Where(f => f.SuperComponentId == Id).Select(f => f.Id).ToList();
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

    public static partial class UnitUtils
    {
        /// <summary>Revit keeps lengths in feet: a value in feet becomes feet × 0.3048 metres.</summary>
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId)
        {
            if (unitTypeId == UnitTypeId.Meters) return value * 0.3048;
            throw new Autodesk.Revit.Exceptions.ArgumentException($"Unidade não suportada: {unitTypeId}");
        }
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public partial class Conduit : MEPCurve
    {
        internal Conduit() { Category = Category.De(BuiltInCategory.OST_Conduit); }
    }
}
