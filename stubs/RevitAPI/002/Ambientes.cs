// Part of the stand-in for Revit's API (rooms with boundaries, added for 002_DalreTor; same shape as
// 001's): a room's boundary is the JSON "boundary" polygon ([[x,y], ...] in feet, on its level) and
// "height" (feet, default 10). Area and IsPointInRoom are computed from them; a room without a
// boundary is not enclosed (area 0).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public partial class SpatialElement
    {
        public Level Level => Document?.GetElement(LevelId) as Level;
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room
    {
        internal List<XYZ> contorno = new List<XYZ>();
        private double altura = 10;

        /// <summary>Plan area of the boundary polygon (square feet); 0 when the room is not enclosed.</summary>
        public double Area
        {
            get
            {
                double s = 0;
                for (int i = 0; i < contorno.Count; i++)
                {
                    XYZ a = contorno[i], b = contorno[(i + 1) % contorno.Count];
                    s += a.X * b.Y - b.X * a.Y;
                }
                return Math.Abs(s) / 2;
            }
        }

        /// <summary>Inside the boundary in plan and between the level and the room's height.</summary>
        public bool IsPointInRoom(XYZ point)
        {
            if (contorno.Count < 3) return false;
            double z0 = Level?.Elevation ?? 0;
            if (point.Z < z0 - 1e-9 || point.Z > z0 + altura + 1e-9) return false;
            bool dentro = false;
            for (int i = 0, j = contorno.Count - 1; i < contorno.Count; j = i++)
            {
                XYZ a = contorno[i], b = contorno[j];
                if ((a.Y > point.Y) != (b.Y > point.Y) && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
                    dentro = !dentro;
            }
            return dentro;
        }

        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            contorno = (o["boundary"]?.AsArray() ?? new JsonArray()).Select(Json.Xyz).ToList();
            altura = (double?)o["height"] ?? altura;
        }

        internal override void Gravar(JsonObject o)
        {
            base.Gravar(o);
            if (contorno.Count > 0) o["boundary"] = new JsonArray(contorno.Select(p => (JsonNode)new JsonArray(p.X, p.Y)).ToArray());
            o["height"] = altura;
        }
    }
}
