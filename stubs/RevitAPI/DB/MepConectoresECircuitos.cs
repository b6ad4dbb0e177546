// Stand-in for Revit's API (MEP connectors and electrical circuits): MEPCurve/Conduit with their end
// connectors, family instances with MEPModel connectors, the connector graph (a link given on either
// side is seen from both) and ElectricalSystem. Read from the JSON model form:
//   "connectors": [ { "origin": [x,y,z], "type": "End", "to": [[ownerId, connectorIndex], ...], "system": id }, ... ]
// (a MEPCurve's connectors 0 and 1 sit at its curve ends; "origin" is then left out; a bare ownerId in
// "to" means the connector of that element that links back, else its first), and
//   { "class": "ElectricalSystem", "systemType": "PowerCircuit", "baseEquipment": id, "elements": [ids],
//     "circuitNumber": "1", "poles": 1, "parameters": { "RBS_ELEC_CIRCUIT_WIRE_SIZE_PARAM": "1-#2.5, ..." } }.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB.Electrical;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Reads MEP connectors and electrical circuits from the JSON model and writes them back.
    /// Connector.Ler makes one connector per array entry, padding up to a minimum count (two for a
    /// MEPCurve, none for a family instance), and Gravar writes a key only when its value differs
    /// from what Ler would assume when the key is absent. Links are stored on one side only, as an
    /// owner id and an index, with -1 for a bare id. AllRefs makes links two-way: it adds the
    /// connectors this one names, then scans every element of the document for connectors whose
    /// links resolve back to it. Alvo resolves a bare id to the target's connector that links back
    /// to this owner, else to its first connector. ElectricalSystem keeps its member and panel ids
    /// and looks them up in the document on each read.
    /// </summary>
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Physical = 19, Reference = 128, AnyEnd = 129 }

    public partial class Connector
    {
        private readonly XYZ origem;
        internal readonly List<(long Dono, int Indice)> ligacoes = new List<(long, int)>();
        internal long sistema = -1;

        internal Connector(Element dono, int indice, XYZ origem, ConnectorType tipo)
        {
            Owner = dono; Id = indice; this.origem = origem; ConnectorType = tipo;
        }

        public Element Owner { get; }
        public int Id { get; }
        public ConnectorType ConnectorType { get; }
        public MEPSystem MEPSystem => Owner.Document?.GetElement(new ElementId(sistema)) as MEPSystem;

        /// <summary>A curve's end connector follows the curve end; others sit where the model puts them, else at
        /// the end of the curve they are linked to, else at the instance's point.</summary>
        public XYZ Origin => EhPontaDeCurva ? ((LocationCurve)Owner.Location).Curve.GetEndPoint(Id)
            : origem ?? CurvaLigada?.Origin ?? (Owner.Location as LocationPoint)?.Point ?? XYZ.Zero;

        /// <summary>The connectors joined to this one: those it names and those that name it.</summary>
        public ConnectorSet AllRefs
        {
            get
            {
                var s = new ConnectorSet();
                var doc = Owner.Document;
                foreach (var l in ligacoes)
                {
                    var c = Alvo(l);
                    if (c != null) s.Insert(c);
                }
                foreach (var e in doc.Elementos)
                    foreach (var c in De(e))
                        if (c.ligacoes.Any(l => l.Dono == Owner.Id.Value && c.Alvo(l) == this)) s.Insert(c);
                return s;
            }
        }

        /// <summary>The connector a link names: by index, or (a bare element id) the one there that links back, else its first.</summary>
        private Connector Alvo((long Dono, int Indice) l)
        {
            var outros = De(Owner.Document.GetElement(new ElementId(l.Dono))).ToList();
            if (l.Indice >= 0) return outros.FirstOrDefault(x => x.Id == l.Indice);
            return outros.FirstOrDefault(x => x.ligacoes.Any(m => m.Dono == Owner.Id.Value)) ?? outros.FirstOrDefault();
        }

        public bool IsConnected => !AllRefs.IsEmpty;

        internal static IEnumerable<Connector> De(Element e) =>
            e is MEPCurve mc ? mc.conectores : e is FamilyInstance fi ? fi.conectores : Enumerable.Empty<Connector>();

        internal static List<Connector> Ler(Element dono, JsonNode n, int minimo)
        {
            var lista = new List<Connector>();
            var a = n?.AsArray() ?? new JsonArray();
            for (int i = 0; i < Math.Max(minimo, a.Count); i++)
            {
                var o = i < a.Count ? a[i] as JsonObject : null;
                var c = new Connector(dono, i, o?["origin"] != null ? Json.Xyz(o["origin"]) : null,
                    o?["type"] != null ? Enum.Parse<ConnectorType>((string)o["type"]) : ConnectorType.End);
                foreach (var par in o?["to"]?.AsArray() ?? new JsonArray())
                    c.ligacoes.Add(par is JsonArray a2 ? ((long)a2[0], (int)a2[1]) : ((long)par, -1));
                c.sistema = (long?)o?["system"] ?? -1;
                if (o?["dir"] != null) c.direcaoDada = Json.Xyz(o["dir"]);
                c.raioDado = (double?)o?["radius"] ?? 0;
                if (o?["domain"] != null) c.dominioDado = Enum.Parse<Domain>((string)o["domain"]);
                lista.Add(c);
            }
            return lista;
        }

        internal static JsonArray Gravar(List<Connector> lista) => new JsonArray(lista.Select(c =>
        {
            var o = new JsonObject();
            if (c.origem != null) o["origin"] = Json.De(c.origem);
            if (c.ConnectorType != ConnectorType.End) o["type"] = c.ConnectorType.ToString();
            if (c.ligacoes.Count > 0) o["to"] = new JsonArray(c.ligacoes.Select(l => l.Indice < 0 ? JsonValue.Create(l.Dono) : (JsonNode)new JsonArray(l.Dono, l.Indice)).ToArray());
            if (c.sistema != -1) o["system"] = c.sistema;
            if (c.direcaoDada != null) o["dir"] = Json.De(c.direcaoDada);
            if (c.raioDado != 0) o["radius"] = c.raioDado;
            if (c.dominioDado != null) o["domain"] = c.dominioDado.ToString();
            return (JsonNode)o;
        }).ToArray());
    }

    public partial class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> lista = new List<Connector>();
        public ConnectorSet() { }
        public bool Insert(Connector c) { if (lista.Contains(c)) return false; lista.Add(c); return true; }
        public int Size => lista.Count;
        public bool IsEmpty => lista.Count == 0;
        public IEnumerator GetEnumerator() => lista.GetEnumerator();
    }

    public partial class ConnectorManager
    {
        private readonly List<Connector> lista;
        internal ConnectorManager(Element dono, List<Connector> l) { Owner = dono; lista = l; }
        public Element Owner { get; }
        public ConnectorSet Connectors
        {
            get { var s = new ConnectorSet(); foreach (var c in lista) s.Insert(c); return s; }
        }
    }

    public partial class MEPCurve
    {
        internal List<Connector> conectores = new List<Connector>();
        public ConnectorManager ConnectorManager => new ConnectorManager(this, conectores);

        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            conectores = Connector.Ler(this, o["connectors"], 2);
        }
        internal override void Gravar(JsonObject o)
        {
            base.Gravar(o);
            o["connectors"] = Connector.Gravar(conectores);
        }
    }

    /// <summary>The MEP side of a family instance: its connectors and the circuits it belongs to.</summary>
    public partial class MEPModel
    {
        private readonly FamilyInstance dono;
        internal MEPModel(FamilyInstance fi) { dono = fi; }

        public ConnectorManager ConnectorManager => dono.conectores.Count > 0 ? new ConnectorManager(dono, dono.conectores) : null;

        public ISet<ElectricalSystem> GetElectricalSystems() => new HashSet<ElectricalSystem>(
            dono.Document.Elementos.OfType<ElectricalSystem>().Where(s => s.membros.Contains(dono.Id.Value)));
    }

    public partial class FamilyInstance
    {
        internal List<Connector> conectores = new List<Connector>();
        internal ElementId SuperComponentId { get; set; } = ElementId.InvalidElementId;

        public MEPModel MEPModel => new MEPModel(this);
        public Element SuperComponent => Document?.GetElement(SuperComponentId);

        /// <summary>Read from FamilyInstance.Ler: connectors and the parent component ("superComponent").</summary>
        internal void LerMep(JsonObject o)
        {
            conectores = Connector.Ler(this, o["connectors"], 0);
            SuperComponentId = Json.Id(o["superComponent"]);
        }
        internal void GravarMep(JsonObject o)
        {
            if (conectores.Count > 0) o["connectors"] = Connector.Gravar(conectores);
            if (SuperComponentId != ElementId.InvalidElementId) o["superComponent"] = SuperComponentId.Value;
        }
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public enum ElectricalSystemType
    {
        UndefinedSystemType = 0, Data = 1, PowerCircuit = 2, Telephone = 3, Security = 4, FireAlarm = 5,
        NurseCall = 6, Controls = 7, Communication = 8, PowerBalanced = 9, PowerUnBalanced = 10,
    }

    public partial class Conduit : MEPCurve
    {
        internal Conduit() { Category = Category.De(BuiltInCategory.OST_Conduit); }
    }

    public partial class ElectricalSystem : Element
    {
        internal List<long> membros = new List<long>();
        internal ElementId PainelId { get; set; } = ElementId.InvalidElementId;

        internal ElectricalSystem() { Category = Category.De(BuiltInCategory.OST_ElectricalCircuit); }

        public ElectricalSystemType SystemType { get; internal set; } = ElectricalSystemType.PowerCircuit;
        public string CircuitNumber { get; internal set; } = "";
        public int PolesNumber { get; internal set; } = 1;
        public FamilyInstance BaseEquipment => Document?.GetElement(PainelId) as FamilyInstance;
        /// <summary>The name of the panel that feeds the circuit ("" without one).</summary>
        public string PanelName => BaseEquipment?.Name ?? "";
        public override string Name { get => CircuitNumber; set => base.Name = value; }

        public Autodesk.Revit.UI.ElementSet Elements
        {
            get
            {
                var s = new Autodesk.Revit.UI.ElementSet();
                foreach (var id in membros) if (Document.GetElement(new ElementId(id)) is Element e) s.Insert(e);
                return s;
            }
        }

        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            if (o["systemType"] != null) SystemType = Enum.Parse<ElectricalSystemType>((string)o["systemType"]);
            PainelId = Json.Id(o["baseEquipment"]);
            membros = (o["elements"]?.AsArray() ?? new JsonArray()).Select(n => (long)n).ToList();
            CircuitNumber = (string)o["circuitNumber"] ?? "";
            PolesNumber = (int?)o["poles"] ?? 1;
        }

        internal override void Gravar(JsonObject o)
        {
            base.Gravar(o);
            o["systemType"] = SystemType.ToString();
            if (PainelId != ElementId.InvalidElementId) o["baseEquipment"] = PainelId.Value;
            o["elements"] = new JsonArray(membros.Select(m => (JsonNode)m).ToArray());
            o["circuitNumber"] = CircuitNumber;
            o["poles"] = PolesNumber;
        }
    }
}
