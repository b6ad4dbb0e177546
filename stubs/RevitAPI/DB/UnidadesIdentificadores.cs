// Part of the stand-in for Revit's API (Autodesk.Revit.DB: ForgeTypeId and its spec, group and
// unit ids, UnitUtils, LabelUtils), as part 003 calls them.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>A Forge type id: a text id compared by value.</summary>
    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() : this("") { }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
        public string TypeId { get; }
        public bool Empty() => TypeId.Length == 0;
        public bool Equals(ForgeTypeId o) => !(o is null) && o.TypeId == TypeId;
        public override bool Equals(object o) => Equals(o as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public override string ToString() => TypeId;
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId Length => new ForgeTypeId("autodesk.spec.aec:length-2.0.0");
        public static ForgeTypeId Number => new ForgeTypeId("autodesk.spec.aec:number-2.0.0");

        public static partial class Boolean
        {
            public static ForgeTypeId YesNo => new ForgeTypeId("autodesk.spec:spec.bool-1.0.0");
        }

        public static partial class String
        {
            public static ForgeTypeId Text => new ForgeTypeId("autodesk.spec:spec.string-2.0.0");
        }
    }

    public static partial class GroupTypeId
    {
        public static ForgeTypeId IdentityData => new ForgeTypeId("autodesk.parameter.group:identityData-1.0.0");
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId Meters => new ForgeTypeId("autodesk.unit.unit:meters-1.0.1");
    }

    public static partial class UnitUtils
    {
        /// <summary>Revit keeps lengths in feet: a value in metres becomes metres / 0.3048 (see PesPara).</summary>
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) => value / PesPara(unitTypeId);
    }

    public static partial class LabelUtils
    {
        public static string GetLabelFor(BuiltInCategory builtInCategory) => Category.De(builtInCategory).Name;

        public static string GetLabelForGroup(ForgeTypeId groupTypeId) =>
            groupTypeId == GroupTypeId.IdentityData ? "Dados de identidade"
            : throw new Autodesk.Revit.Exceptions.ArgumentException($"Grupo desconhecido: {groupTypeId}");
    }
}
