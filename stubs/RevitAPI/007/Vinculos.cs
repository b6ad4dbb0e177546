// Part of the stand-in for Revit's API (Autodesk.Revit.DB.Transform and RevitLinkInstance): a linked
// model is another JSON model file ("linkPath", relative to the host's folder or absolute), placed by
// the instance's "transform" {"origin": [x,y,z], "rotation": radians about Z}. A link whose file is
// missing is an unloaded link (GetLinkDocument gives null).
using System;
using System.IO;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public partial class Transform
    {
        public Transform() { }
        public Transform(Transform source)
        {
            Origin = source.Origin; BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ;
        }

        public static Transform Identity => new Transform();

        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;

        public XYZ OfPoint(XYZ point) => Origin + OfVector(point);
        public XYZ OfVector(XYZ vec) => BasisX * vec.X + BasisY * vec.Y + BasisZ * vec.Z;
    }

    public partial class RevitLinkInstance : Element
    {
        private string caminho;
        private Document ligado;
        private Transform transformada = new Transform();

        public Document GetLinkDocument()
        {
            if (ligado != null) return ligado;
            if (string.IsNullOrEmpty(caminho)) return null;
            string p = Path.IsPathRooted(caminho) ? caminho
                : Path.Combine(Path.GetDirectoryName(Document?.PathName ?? "") ?? "", caminho);
            if (!File.Exists(p)) return null;
            ligado = Document.Ler(Document.Application, p);
            ligado.IsLinked = true;
            return ligado;
        }

        public Transform GetTotalTransform() => new Transform(transformada);

        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            caminho = (string)o["linkPath"];
            if (o["transform"] is JsonObject t)
            {
                double r = (double?)t["rotation"] ?? 0;
                transformada = new Transform
                {
                    Origin = t["origin"] != null ? Json.Xyz(t["origin"]) : XYZ.Zero,
                    BasisX = new XYZ(Math.Cos(r), Math.Sin(r), 0),
                    BasisY = new XYZ(-Math.Sin(r), Math.Cos(r), 0),
                };
            }
        }

        internal override void Gravar(JsonObject o)
        {
            base.Gravar(o);
            if (caminho != null) o["linkPath"] = caminho;
            o["transform"] = new JsonObject
            {
                ["origin"] = Json.De(transformada.Origin),
                ["rotation"] = Math.Atan2(transformada.BasisX.Y, transformada.BasisX.X),
            };
        }
    }
}
