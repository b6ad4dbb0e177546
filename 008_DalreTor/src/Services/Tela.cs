using System; using System.Linq; using Autodesk.Revit.DB;
namespace DalreTor.Services {
    /// Transforma pontos 3D (planta/corte/elevação — qualquer vista) para o plano da tela (X, Y, Z=0) e de volta.
    public class Tela {
        public readonly bool Planta;
        private readonly XYZ _o, _r, _u; // origem, direita, cima da vista (ignoradas na planta)
        public Tela(View v) {
            Planta = v is ViewPlan;
            // A plan uses model X and Y directly and drops Z, so the view origin and directions
            // are not needed.
            if (Planta) { _o = XYZ.Zero; _r = XYZ.BasisX; _u = XYZ.BasisY; return; }
            // Directions are normalized so the dot products in P2 give true lengths along the
            // screen axes.
            _o = v.Origin; _r = v.RightDirection.Normalize(); _u = v.UpDirection.Normalize();
        }
        public XYZ P2(XYZ p) => Planta
            ? new XYZ(p.X, p.Y, 0)
            : new XYZ((p - _o).DotProduct(_r), (p - _o).DotProduct(_u), 0);
        /// <summary>
        /// In a plan, Z cannot be recovered from the screen, so the caller supplies it; in other
        /// views the point lies on the plane through the view origin.
        /// </summary>
        public XYZ P3(XYZ q, double zPlanta = 0) => Planta
            ? new XYZ(q.X, q.Y, zPlanta)
            : _o + _r * q.X + _u * q.Y;
        /// Caixa de um pedaço do modelo já na tela (X0,Y0,X1,Y1): os oito cantos projetados no plano da vista.
        public (double x0, double y0, double x1, double y1) Caixa(BoundingBoxXYZ bb) {
            // planta: a caixa do pedaço já fica no plano da tela
            if (Planta) return (bb.Min.X, bb.Min.Y, bb.Max.X, bb.Max.Y);
            double x0 = double.MaxValue, y0 = double.MaxValue, x1 = double.MinValue, y1 = double.MinValue;
            // A null Transform counts as identity; otherwise the corners are moved into model
            // space before projecting.
            var tr = bb.Transform ?? Transform.Identity;
            // All eight corners are projected because a rotated or tilted view can put any of them
            // at the screen extremes.
            foreach (double a in new[] { bb.Min.X, bb.Max.X }) foreach (double c in new[] { bb.Min.Y, bb.Max.Y }) foreach (double z in new[] { bb.Min.Z, bb.Max.Z }) {
                    XYZ p = P2(tr.OfPoint(new XYZ(a, c, z)));
                    x0 = Math.Min(x0, p.X); y0 = Math.Min(y0, p.Y); x1 = Math.Max(x1, p.X); y1 = Math.Max(y1, p.Y);
                }
            return (x0, y0, x1, y1);
        }
    }
}
