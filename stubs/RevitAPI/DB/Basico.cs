// Stand-in for Revit's API (Autodesk.Revit.DB value types): ElementId, XYZ, BoundingBoxXYZ, Color,
// Category. Real maths and equality, no Revit behind them.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1L);
        public ElementId(long id) { Value = id; }
        public ElementId(int id) { Value = id; }
        public ElementId(BuiltInCategory c) { Value = (long)c; }
        public ElementId(BuiltInParameter p) { Value = (long)p; }
        public long Value { get; }
        public int IntegerValue => (int)Value;
        public bool Equals(ElementId o) => !(o is null) && o.Value == Value;
        public override bool Equals(object o) => Equals(o as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public int CompareTo(ElementId o) => Value.CompareTo(o?.Value ?? long.MinValue);
        public override string ToString() => Value.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public partial class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);
        public static readonly XYZ BasisX = new XYZ(1, 0, 0);
        public static readonly XYZ BasisY = new XYZ(0, 1, 0);
        public static readonly XYZ BasisZ = new XYZ(0, 0, 1);
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        /// <summary>
        /// Any index other than 0 or 1 gives Z here, so an index of 5 returns Z; Revit accepts only
        /// 0, 1 and 2 and throws for any other index.
        /// </summary>
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public XYZ Normalize() { double l = GetLength(); return l < 1e-12 ? Zero : new XYZ(X / l, Y / l, Z / l); }
        public double DistanceTo(XYZ p) => (this - p).GetLength();
        public double DotProduct(XYZ p) => X * p.X + Y * p.Y + Z * p.Z;
        public XYZ CrossProduct(XYZ p) => new XYZ(Y * p.Z - Z * p.Y, Z * p.X - X * p.Z, X * p.Y - Y * p.X);
        public XYZ Add(XYZ p) => this + p;
        public XYZ Subtract(XYZ p) => this - p;
        public XYZ Multiply(double f) => this * f;
        public XYZ Divide(double f) => this / f;
        public XYZ Negate() => -this;
        public bool IsZeroLength() => GetLength() < 1e-9;
        public bool IsUnitLength() => Math.Abs(GetLength() - 1) < 1e-9;
        public bool IsAlmostEqualTo(XYZ p) => IsAlmostEqualTo(p, 1e-9);
        public bool IsAlmostEqualTo(XYZ p, double tol) => DistanceTo(p) <= tol;
        public double AngleTo(XYZ p)
        {
            double d = GetLength() * p.GetLength();
            return d < 1e-12 ? 0 : Math.Acos(Math.Max(-1, Math.Min(1, DotProduct(p) / d)));
        }
        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator -(XYZ a) => new XYZ(-a.X, -a.Y, -a.Z);
        public static XYZ operator *(XYZ a, double f) => new XYZ(a.X * f, a.Y * f, a.Z * f);
        public static XYZ operator *(double f, XYZ a) => a * f;
        public static XYZ operator /(XYZ a, double f) => new XYZ(a.X / f, a.Y / f, a.Z / f);
        public override string ToString() => $"({X:0.000000000}, {Y:0.000000000}, {Z:0.000000000})";
    }

    public partial class BoundingBoxXYZ
    {
        public BoundingBoxXYZ() { }
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public bool Enabled { get; set; } = true;
    }

    /// <summary>A colour; one that was never set is not valid (IsValid false), as in Revit.</summary>
    public partial class Color
    {
        private readonly byte r, g, b;
        public Color(byte red, byte green, byte blue) { r = red; g = green; b = blue; IsValid = true; }
        private Color() { }
        public static Color InvalidColorValue => new Color();
        public bool IsValid { get; }
        public byte Red => IsValid ? r : throw new Autodesk.Revit.Exceptions.InvalidOperationException("A cor não é válida.");
        public byte Green => IsValid ? g : throw new Autodesk.Revit.Exceptions.InvalidOperationException("A cor não é válida.");
        public byte Blue => IsValid ? b : throw new Autodesk.Revit.Exceptions.InvalidOperationException("A cor não é válida.");
        public override string ToString() => IsValid ? $"RGB {r}-{g}-{b}" : "(inválida)";
    }

    public partial class Category
    {
        private static readonly Dictionary<BuiltInCategory, string> Nomes = new Dictionary<BuiltInCategory, string>
        {
            [BuiltInCategory.OST_PipeCurves] = "Tubulações",
            [BuiltInCategory.OST_PipeFitting] = "Conexões de tubo",
            [BuiltInCategory.OST_PipeAccessory] = "Acessórios de tubulação",
            [BuiltInCategory.OST_FlexPipeCurves] = "Tubos flexíveis",
            [BuiltInCategory.OST_PipeInsulations] = "Isolamentos de tubulação",
            [BuiltInCategory.OST_PlumbingFixtures] = "Peças hidrossanitárias",
            [BuiltInCategory.OST_MechanicalEquipment] = "Equipamento mecânico",
            [BuiltInCategory.OST_PipingSystem] = "Sistemas de tubulação",
            [BuiltInCategory.OST_Walls] = "Paredes",
            [BuiltInCategory.OST_Doors] = "Portas",
            [BuiltInCategory.OST_Windows] = "Janelas",
            [BuiltInCategory.OST_Rooms] = "Ambientes",
            [BuiltInCategory.OST_Conduit] = "Conduítes",
            [BuiltInCategory.OST_ConduitFitting] = "Conexões do conduíte",
            [BuiltInCategory.OST_ElectricalEquipment] = "Equipamento elétrico",
            [BuiltInCategory.OST_ElectricalFixtures] = "Luminárias elétricas",
            [BuiltInCategory.OST_LightingDevices] = "Dispositivos de iluminação",
            [BuiltInCategory.OST_LightingFixtures] = "Luminárias",
            [BuiltInCategory.OST_TitleBlocks] = "Folhas de título",
            [BuiltInCategory.OST_Views] = "Vistas",
            [BuiltInCategory.OST_Sheets] = "Folhas",
            [BuiltInCategory.OST_TextNotes] = "Notas de texto",
            [BuiltInCategory.OST_Levels] = "Níveis",
            [BuiltInCategory.OST_GenericModel] = "Modelos genéricos",
        };
        private static readonly Dictionary<BuiltInCategory, Category> Todas = new Dictionary<BuiltInCategory, Category>();

        private Category(BuiltInCategory bic)
        {
            BuiltInCategory = bic;
            Id = new ElementId(bic);
            // Names come from this fixed Portuguese table, and a category missing from it gets its
            // enum name with "OST_" removed, so they never change with the Revit language as
            // Revit's category names do.
            Name = Nomes.TryGetValue(bic, out var n) ? n : bic.ToString().Replace("OST_", "");
        }

        public ElementId Id { get; }
        public string Name { get; }
        public BuiltInCategory BuiltInCategory { get; }

        /// <summary>
        /// The document argument is ignored; every call gets the one shared Category per
        /// BuiltInCategory that De keeps.
        /// </summary>
        public static Category GetCategory(Document doc, BuiltInCategory bic) => De(bic);
        /// <summary>
        /// Any id is cast to a BuiltInCategory and given a Category, even an id that names no
        /// category, where Revit returns null; only a null id gives null here.
        /// </summary>
        public static Category GetCategory(Document doc, ElementId id) => id == null ? null : De((BuiltInCategory)id.Value);

        internal static Category De(BuiltInCategory bic)
        {
            lock (Todas)
            {
                if (!Todas.TryGetValue(bic, out var c)) Todas[bic] = c = new Category(bic);
                return c;
            }
        }
    }
}
