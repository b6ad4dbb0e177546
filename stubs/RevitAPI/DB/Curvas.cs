// Stand-in for Revit's API (Autodesk.Revit.DB curves): bound lines and curve loops, real maths.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public abstract partial class Curve
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract double Length { get; }
        /// <summary>
        /// Fixed at true, since only bound lines exist here; Revit curves such as unbound lines
        /// return false.
        /// </summary>
        public bool IsBound => true;
        public abstract XYZ Evaluate(double parameter, bool normalized);
        public abstract Curve CreateReversed();
        public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };
    }

    public partial class Line : Curve
    {
        private readonly XYZ p0, p1;
        private Line(XYZ a, XYZ b) { p0 = a; p1 = b; }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            // Revit rejects any line shorter than the application's short-curve tolerance, far
            // above this 1e-9 foot limit.
            if (endpoint1.DistanceTo(endpoint2) < 1e-9)
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("Os pontos da linha são muito próximos.");
            return new Line(endpoint1, endpoint2);
        }

        public XYZ Origin => p0;
        public XYZ Direction => (p1 - p0).Normalize();
        public override double Length => p0.DistanceTo(p1);
        public override XYZ GetEndPoint(int index) => index == 0 ? p0 : p1;
        public override XYZ Evaluate(double t, bool normalized) => p0 + (p1 - p0) * (normalized ? t : t / Length);
        public override Curve CreateReversed() => new Line(p1, p0);
    }

    public partial class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> curvas = new List<Curve>();
        public CurveLoop() { }
        public void Append(Curve c)
        {
            if (curvas.Count > 0 && !curvas[curvas.Count - 1].GetEndPoint(1).IsAlmostEqualTo(c.GetEndPoint(0), 1e-6))
                throw new Autodesk.Revit.Exceptions.ArgumentException("A curva não continua o laço.");
            curvas.Add(c);
        }
        public int NumberOfCurves() => curvas.Count;
        public bool IsOpen() => curvas.Count == 0 || !curvas[curvas.Count - 1].GetEndPoint(1).IsAlmostEqualTo(curvas[0].GetEndPoint(0), 1e-6);
        public double GetExactLength() { double s = 0; foreach (var c in curvas) s += c.Length; return s; }
        public IEnumerator<Curve> GetEnumerator() => curvas.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
