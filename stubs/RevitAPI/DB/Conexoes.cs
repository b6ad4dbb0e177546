// Part of the stand-in for Revit's API (added for 002_DalreTor, on 008's connectors and 001's
// directions): the shape and radius of a pipe connector, and a pipe's reference level. A pipe end
// has the pipe's diameter; a fitting's or fixture's connector, that of the pipe end it is joined to.
using System;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ConnectorProfileType { Invalid = -1, Round = 0, Rectangular = 1, Oval = 2 }

    public partial class Connector
    {
        /// <summary>The model's MEP connectors (pipes, conduits and what joins them) are round.</summary>
        public ConnectorProfileType Shape => ConnectorProfileType.Round;

        /// <summary>A pipe end has half the pipe's diameter; a family's connector, that of the pipe end it is joined to.</summary>
        public double Radius
        {
            get
            {
                var p = Owner.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                if (Owner is MEPCurve && p != null) return p.AsDouble() / 2;
                if (raioDado > 0) return raioDado;
                var ponta = AllRefs.Cast<Connector>().FirstOrDefault(c => c.Owner is MEPCurve);
                if (ponta != null) return ponta.Radius;
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("O conector não tem diâmetro.");
            }
        }

    }

}

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class Pipe
    {
        public Level ReferenceLevel => Document?.GetElement(LevelId) as Level;
    }
}
