// Part of the stand-in for Revit's API: MEP curves and pipes, piping systems and their types,
// connectors and their links, MEP models of family instances, nested families (SuperComponent),
// insulation and link instances. Connectors come from the JSON model form:
// "connectors": [ { "to": [id of the linked element, ...], "system": id of its MEPSystem }, ... ].
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        /// <summary>Stand-in only: the element's connectors, when the model gives it some.</summary>
        internal ConnectorManager Conectores { get; set; }
    }

    public partial class HostObject : Element { }

    public partial class MEPCurve : HostObject
    {
        public ConnectorManager ConnectorManager => Conectores ??= new ConnectorManager(this, new JsonArray());
        public double Diameter => get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)?.AsDouble()
            ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("A curva não é redonda.");

        /// <summary>The length of the curve and, in a system, its system parameters (type, name, abbreviation), read-only as in Revit.</summary>
        internal override void Resolver()
        {
            if (get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH) == null && Location is LocationCurve lc && lc.Curve != null)
                AdicionarParametro("Comprimento", StorageType.Double, lc.Curve.Length, true, BuiltInParameter.CURVE_ELEM_LENGTH);
            var sistema = Conectores?.Lista.Select(c => c.MEPSystem).FirstOrDefault(s => s != null);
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

    public partial class Connector
    {
        private readonly List<long> ligados;
        private readonly long sistema;
        internal Connector(Element dono, JsonObject o)
        {
            Owner = dono;
            ligados = (o["to"]?.AsArray() ?? new JsonArray()).Select(n => (long)n).ToList();
            sistema = (long?)o["system"] ?? -1;
        }

        public Element Owner { get; }
        public MEPSystem MEPSystem => Owner.Document?.GetElement(new ElementId(sistema)) as MEPSystem;
        public bool IsConnected => AllRefs.Size > 0;

        /// <summary>The connectors this one is linked to: on each linked element, the one that links back (else its first).</summary>
        public ConnectorSet AllRefs
        {
            get
            {
                var set = new ConnectorSet();
                foreach (var id in ligados)
                {
                    var outros = Owner.Document?.GetElement(new ElementId(id))?.Conectores?.Lista;
                    var c = outros?.FirstOrDefault(x => x.ligados.Contains(Owner.Id.Value)) ?? outros?.FirstOrDefault();
                    if (c != null) set.Insert(c);
                }
                return set;
            }
        }

        internal JsonObject Gravar()
        {
            var o = new JsonObject { ["to"] = new JsonArray(ligados.Select(i => (JsonNode)i).ToArray()) };
            if (sistema != -1) o["system"] = sistema;
            return o;
        }
    }

    public partial class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> lista = new List<Connector>();
        public ConnectorSet() { }
        public bool Insert(Connector item) { if (lista.Contains(item)) return false; lista.Add(item); return true; }
        public int Size => lista.Count;
        public bool IsEmpty => lista.Count == 0;
        public IEnumerator GetEnumerator() => lista.GetEnumerator();
    }

    public partial class ConnectorManager
    {
        internal ConnectorManager(Element dono, JsonArray conectores)
        {
            Owner = dono;
            Lista = conectores.Select(n => new Connector(dono, n.AsObject())).ToList();
        }
        internal List<Connector> Lista { get; }
        public Element Owner { get; }
        public ConnectorSet Connectors { get { var s = new ConnectorSet(); foreach (var c in Lista) s.Insert(c); return s; } }

        internal static ConnectorManager Ler(Element dono, JsonNode n) => n is JsonArray a ? new ConnectorManager(dono, a) : null;
        internal JsonArray Gravar() => new JsonArray(Lista.Select(c => (JsonNode)c.Gravar()).ToArray());
    }

    public partial class MEPModel
    {
        private readonly FamilyInstance dono;
        internal MEPModel(FamilyInstance fi) { dono = fi; }
        public ConnectorManager ConnectorManager => dono.Conectores;
    }

    public partial class FamilyInstance
    {
        /// <summary>Stand-in only: the family instance this one is nested in.</summary>
        internal ElementId SuperComponentId { get; set; } = ElementId.InvalidElementId;
        public Element SuperComponent => Document?.GetElement(SuperComponentId);
        /// <summary>Family instances with connectors are MEP families.</summary>
        public MEPModel MEPModel => Conectores == null ? null : new MEPModel(this);
    }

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
