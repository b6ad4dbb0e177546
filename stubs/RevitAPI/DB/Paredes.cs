// Part of the stand-in for Revit's API (added for part 012): walls and their types. A wall is a
// box around its location line (type width, base level + offset, height), with the openings of
// the doors and windows hosted in it cut through; its geometry is a solid of planar faces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public partial class HostObject : Element { }

    public partial class WallType : HostObjAttributes
    {
        public double Width { get; internal set; }
        internal override void Ler(JsonObject o) { base.Ler(o); Width = (double?)o["width"] ?? 0; }
        internal override void Gravar(JsonObject o) { base.Gravar(o); o["width"] = Width; }
    }

    public partial class HostObjAttributes : ElementType { }

    /// <summary>JSON: "typeId" (a WallType), "levelId", "curve" (the location line), "height", "baseOffset" (feet).</summary>
    public partial class Wall : HostObject
    {
        internal double Altura { get; set; } = 10;
        internal double DeslocamentoBase { get; set; }

        public WallType WallType => Document?.GetElement(tipoId) as WallType;
        public double Width => WallType?.Width ?? 0;
        public override string Name { get => NomeProprio ?? WallType?.Name ?? ""; set => base.Name = value; }

        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            if (o["category"] == null) Category = Category.De(BuiltInCategory.OST_Walls);
            Altura = (double?)o["height"] ?? Altura;
            DeslocamentoBase = (double?)o["baseOffset"] ?? 0;
        }

        internal override void Gravar(JsonObject o)
        {
            base.Gravar(o);
            o["height"] = Altura;
            if (DeslocamentoBase != 0) o["baseOffset"] = DeslocamentoBase;
        }

        internal override GeometryElement Geometria(Options opcoes)
        {
            if (!(Location is LocationCurve lc) || lc.Curve == null || Width <= 0) return null;
            double z0 = ((Document?.GetElement(LevelId) as Level)?.Elevation ?? 0) + DeslocamentoBase, z1 = z0 + Altura;
            XYZ a = lc.Curve.GetEndPoint(0), b = lc.Curve.GetEndPoint(1);
            a = new XYZ(a.X, a.Y, 0);
            XYZ u = new XYZ(b.X - a.X, b.Y - a.Y, 0);
            double L = u.GetLength();
            u = u.Normalize();
            XYZ l = XYZ.BasisZ.CrossProduct(u);
            double w = Width / 2;
            XYZ P(double s, double t, double z) => a + u * s + l * t + XYZ.BasisZ * z;

            // Openings of the hosted doors and windows: along the wall, width about the insertion
            // point; in height, the instance's box (or the whole wall).
            var vaos = new List<(double S0, double S1, double H0, double H1)>();
            foreach (var fi in Document.Elementos.OfType<FamilyInstance>().Where(f => f.HostId == Id && f.Location is LocationPoint))
            {
                double larg = fi.LarguraDaFamilia();
                if (larg <= 0) continue;
                double c = u.DotProduct(((LocationPoint)fi.Location).Point - a);
                var bb = fi.get_BoundingBox(null);
                double s0 = Math.Max(0, c - larg / 2), s1 = Math.Min(L, c + larg / 2);
                double h0 = Math.Max(z0, bb?.Min.Z ?? z0), h1 = Math.Min(z1, bb?.Max.Z ?? z1);
                if (s1 > s0 && h1 > h0) vaos.Add((s0, s1, h0, h1));
            }

            var faces = new List<Face>();
            void Face(XYZ normal, List<XYZ> externo, IEnumerable<List<XYZ>> buracos)
            {
                var f = new PlanarFace(normal, new[] { externo }.Concat(buracos).ToList());
                if (opcoes.ComputeReferences) f.Reference = new Reference(this, f.Origin, f.FaceNormal);
                faces.Add(f);
            }
            List<XYZ> Ret(Func<double, double, XYZ> p, double x0, double x1, double y0, double y1) =>
                new List<XYZ> { p(x0, y0), p(x1, y0), p(x1, y1), p(x0, y1) };

            foreach (int lado in new[] { 1, -1 })
                Face(l * lado, Ret((s, z) => P(s, lado * w, z), 0, L, z0, z1),
                    vaos.Select(v => Ret((s, z) => P(s, lado * w, z), v.S0, v.S1, v.H0, v.H1)));
            Face(-u, Ret((t, z) => P(0, t, z), -w, w, z0, z1), new List<XYZ>[0]);
            Face(u, Ret((t, z) => P(L, t, z), -w, w, z0, z1), new List<XYZ>[0]);
            Face(XYZ.BasisZ, Ret((s, t) => P(s, t, z1), 0, L, -w, w),
                vaos.Where(v => v.H1 >= z1).Select(v => Ret((s, t) => P(s, t, z1), v.S0, v.S1, -w, w)));
            Face(-XYZ.BasisZ, Ret((s, t) => P(s, t, z0), 0, L, -w, w),
                vaos.Where(v => v.H0 <= z0).Select(v => Ret((s, t) => P(s, t, z0), v.S0, v.S1, -w, w)));
            // The faces inside each opening: its jambs, head and sill.
            foreach (var v in vaos)
            {
                if (v.S0 > 0) Face(u, Ret((t, z) => P(v.S0, t, z), -w, w, v.H0, v.H1), new List<XYZ>[0]);
                if (v.S1 < L) Face(-u, Ret((t, z) => P(v.S1, t, z), -w, w, v.H0, v.H1), new List<XYZ>[0]);
                if (v.H1 < z1) Face(-XYZ.BasisZ, Ret((s, t) => P(s, t, v.H1), v.S0, v.S1, -w, w), new List<XYZ>[0]);
                if (v.H0 > z0) Face(XYZ.BasisZ, Ret((s, t) => P(s, t, v.H0), v.S0, v.S1, -w, w), new List<XYZ>[0]);
            }
            return new GeometryElement(new GeometryObject[] { new Solid(faces) });
        }
    }
}
