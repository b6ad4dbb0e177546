// Part of the stand-in for Revit's API: MEP curves and pipes, piping systems and their types,
// connectors and their links, MEP models of family instances, nested families (SuperComponent),
// insulation and link instances. Connectors are those of stubs/RevitAPI/DB/MepConectoresECircuitos.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public partial class HostObject : Element { }

    public partial class MEPCurve : HostObject
    {
        public double Diameter => get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)?.AsDouble()
            ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("A curva não é redonda.");

        /// <summary>The length of the curve and, in a system, its system parameters (type, name, abbreviation), read-only as in Revit.</summary>
        internal override void Resolver()
        {
            if (get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH) == null && Location is LocationCurve lc && lc.Curve != null)
                AdicionarParametro("Comprimento", StorageType.Double, lc.Curve.Length, true, BuiltInParameter.CURVE_ELEM_LENGTH);
            var sistema = conectores.Select(c => c.MEPSystem).FirstOrDefault(s => s != null);
            if (sistema == null) return;
            var tipo = Document.GetElement(sistema.GetTypeId()) as MEPSystemType;
            void Calcular(BuiltInParameter bip, string nome, StorageType st, object v)
            {
                if (get_Parameter(bip) == null) AdicionarParametro(nome, st, v, true, bip);
            }
            Calcular(BuiltInParameter.RBS_SYSTEM_TYPE_PARAM, "Tipo de sistema", StorageType.ElementId, sistema.GetTypeId());
            Calcular(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, "Tipo de sistema", StorageType.ElementId, sistema.GetTypeId());
            Calcular(BuiltInParameter.RBS_SYSTEM_NAME_PARAM, "Nome do sistema", StorageType.String, sistema.Name);
            Calcular(BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM, "Abreviatura do sistema", StorageType.String, tipo?.Abbreviation ?? "");
        }
    }

    public partial class MEPCurveType : ElementType { }

    public enum MEPSystemClassification
    {
        UndefinedSystemClassification = 0, DomesticHotWater = 9, DomesticColdWater = 10, Sanitary = 11, Vent = 12, Storm = 13,
    }

    public partial class MEPSystemType : ElementType
    {
        public string Abbreviation { get; internal set; } = "";
        public MEPSystemClassification SystemClassification { get; internal set; }

        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            Abbreviation = (string)o["abbreviation"] ?? "";
            if (o["classification"] != null) SystemClassification = Enum.Parse<MEPSystemClassification>((string)o["classification"]);
        }
        internal override void Gravar(JsonObject o)
        {
            base.Gravar(o);
            o["abbreviation"] = Abbreviation;
            o["classification"] = SystemClassification.ToString();
        }
    }

    public partial class MEPSystem : Element { }

    public partial class InsulationLiningBase : Element
    {
        public ElementId HostElementId { get; internal set; } = ElementId.InvalidElementId;

        public static ICollection<ElementId> GetInsulationIds(Document document, ElementId elementId) =>
            document.Elementos.OfType<InsulationLiningBase>().Where(i => i.HostElementId == elementId).Select(i => i.Id).ToList();

        internal override void Ler(JsonObject o) { base.Ler(o); HostElementId = Json.Id(o["hostId"]); }
        internal override void Gravar(JsonObject o) { base.Gravar(o); o["hostId"] = HostElementId.Value; }
    }

    public partial class Instance : Element { }

    public partial class RevitLinkInstance : Instance { }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class Pipe : MEPCurve
    {
        public PipeType PipeType => Document?.GetElement(GetTypeId()) as PipeType;
    }

    public partial class PipeType : MEPCurveType { }

    public partial class PipingSystemType : MEPSystemType { }

    public partial class PipingSystem : MEPSystem { }

    public partial class PipeInsulation : InsulationLiningBase { }
}
