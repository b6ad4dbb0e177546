// Part of the stand-in for Revit's API (added for 002_DalreTor): millimetres and centimetres, and
// how many of each unit make a foot (used by 001's and 003's conversions).
namespace Autodesk.Revit.DB
{
    public static partial class UnitTypeId
    {
        public static ForgeTypeId Millimeters => new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1");
        public static ForgeTypeId Centimeters => new ForgeTypeId("autodesk.unit.unit:centimeters-1.0.1");
    }

    public static partial class UnitUtils
    {
        /// <summary>What one foot is in the unit: 1 ft = 304.8 mm = 30.48 cm = 0.3048 m.</summary>
        private static double PesPara(ForgeTypeId u) =>
            u == UnitTypeId.Millimeters ? 304.8 : u == UnitTypeId.Centimeters ? 30.48 : u == UnitTypeId.Meters ? 0.3048
            : throw new Autodesk.Revit.Exceptions.ArgumentException($"Unidade não suportada: {u}");
    }
}
