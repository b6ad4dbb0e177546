// Part of the stand-in for Revit's API (added for 001_DalreTor, on 008's connectors): which way a
// connector points and where an instance's connector sits, nested instances, and lengths in metres.
// A curve's connectors 0 and 1 sit at its curve ends and point out of it; a family instance's
// connector sits at the end of the curve it is linked to and points into that curve (or, unlinked,
// at the instance's point, pointing up).
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Connector
    {
        /// <summary>The end connector of a curve that this one is linked to.</summary>
        private Connector CurvaLigada => AllRefs.Cast<Connector>().FirstOrDefault(c => c.EhPontaDeCurva);
        private bool EhPontaDeCurva => Owner.Location is LocationCurve lc && lc.Curve != null && Id < 2 && origem == null;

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
            if (direcaoDada != null) return direcaoDada;
            if (EhPontaDeCurva)
            {
                var curva = ((LocationCurve)Owner.Location).Curve;
                return Id == 0 ? curva.GetEndPoint(0) - curva.GetEndPoint(1) : curva.GetEndPoint(1) - curva.GetEndPoint(0);
            }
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
        public ICollection<ElementId> GetSubComponentIds()
        {
            SincronizarAninhadas();
            return Document.Elementos.OfType<FamilyInstance>().Where(f => f.SuperComponentId == Id).Select(f => f.Id).ToList();
        }
    }

    public static partial class UnitUtils
    {
        /// <summary>Revit keeps lengths in feet: a value in feet becomes feet × 0.3048 metres (see PesPara).</summary>
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) => value * PesPara(unitTypeId);
    }
}
