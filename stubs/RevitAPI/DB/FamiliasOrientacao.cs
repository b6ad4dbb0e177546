// Part of the stand-in for Revit's API (added for part 012): what a family instance tells about
// its placement — hand and facing from its rotation, its transform, and the references of its
// centre planes and of its left/right planes (at ± half its width along the hand).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum FamilyInstanceReferenceType
    {
        Left = 0, CenterLeftRight = 1, Right = 2, Front = 3, CenterFrontBack = 4, Back = 5,
        Bottom = 6, CenterElevation = 7, Top = 8, NotAReference = 9, StrongReference = 10, WeakReference = 11,
    }

    public partial class FamilyInstance
    {
        private static readonly BuiltInParameter[] ParametrosDeLargura =
            { BuiltInParameter.DOOR_WIDTH, BuiltInParameter.WINDOW_WIDTH, BuiltInParameter.FAMILY_WIDTH_PARAM };

        private XYZ Ponto => (Location as LocationPoint)?.Point ?? XYZ.Zero;
        private double Rotacao => (Location as LocationPoint)?.Rotation ?? 0;

        public XYZ HandOrientation => new XYZ(Math.Cos(Rotacao), Math.Sin(Rotacao), 0);
        public XYZ FacingOrientation => new XYZ(-Math.Sin(Rotacao), Math.Cos(Rotacao), 0);


        /// <summary>Stand-in only: the width that drives the family's left/right planes (instance, then type).</summary>
        internal double LarguraDaFamilia()
        {
            foreach (Element e in new Element[] { this, Symbol })
                foreach (var bip in ParametrosDeLargura)
                {
                    var p = e?.get_Parameter(bip);
                    if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 0) return p.AsDouble();
                }
            return 0;
        }

        public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType)
        {
            XYZ hand = HandOrientation, facing = FacingOrientation;
            double meia = LarguraDaFamilia() / 2;
            switch (referenceType)
            {
                case FamilyInstanceReferenceType.CenterLeftRight: return new List<Reference> { new Reference(this, Ponto, hand) };
                case FamilyInstanceReferenceType.CenterFrontBack: return new List<Reference> { new Reference(this, Ponto, facing) };
                case FamilyInstanceReferenceType.CenterElevation: return new List<Reference> { new Reference(this, Ponto, XYZ.BasisZ) };
                case FamilyInstanceReferenceType.Left when meia > 0: return new List<Reference> { new Reference(this, Ponto - hand * meia, hand) };
                case FamilyInstanceReferenceType.Right when meia > 0: return new List<Reference> { new Reference(this, Ponto + hand * meia, hand) };
                default: return new List<Reference>();
            }
        }
    }
}
