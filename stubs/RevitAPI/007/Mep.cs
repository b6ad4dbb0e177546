// Part of the stand-in for Revit's API (Autodesk.Revit.DB MEP: connectors and their graph, pipes,
// pipe and piping system types, routing preferences, elbows made by NewElbowFitting). The graph is
// real: ConnectTo links both sides, a deleted element drops out of its partners' AllRefs, and every
// change is undone by a rollback.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Physical = 19, Logical = 128, MasterSurface = 64 }
    public enum Domain { DomainUndefined = 0, DomainHvac = 1, DomainElectrical = 2, DomainPiping = 3, DomainCableTrayConduit = 4 }
    public enum ConnectorProfileType { Invalid = -1, Round = 0, Rectangular = 1, Oval = 2 }
    public enum MEPSystemClassification
    {
        UndefinedSystemClassification = 0, SupplyHydronic = 7, ReturnHydronic = 8, FireProtectWet = 19, FireProtectDry = 20,
        FireProtectPreaction = 21, FireProtectOther = 22, Sanitary = 23, Vent = 24, Storm = 25, DomesticHotWater = 26,
        DomesticColdWater = 27, Recirculation = 28, OtherPipe = 29,
    }
    public enum RoutingPreferenceRuleGroupType { Undefined = -1, Segments = 0, Elbows = 1, Junctions = 2, Crosses = 3, Transitions = 4, Unions = 5, MechanicalJoints = 6, Caps = 7, TransitionsRectangularToRound = 8, TransitionsRectangularToOval = 9, TransitionsOvalToRound = 10 }

    public partial class Connector
    {
        internal readonly List<Connector> parceiros = new List<Connector>();
        internal Func<XYZ> origem;
        internal Func<XYZ> direcao;
        internal Func<double> raio;

        internal Connector(Element dono, int id) { Owner = dono; Id = id; }

        public Element Owner { get; }
        public int Id { get; }
        public ConnectorType ConnectorType { get; internal set; } = ConnectorType.End;
        public Domain Domain { get; internal set; } = Domain.DomainPiping;
        public ConnectorProfileType Shape { get; internal set; } = ConnectorProfileType.Round;
        public XYZ Origin => origem();
        public double Radius => raio();

        /// <summary>Origin at the connector, BasisZ pointing out of its owner.</summary>
        public Transform CoordinateSystem
        {
            get
            {
                var z = direcao().Normalize();
                var x = Math.Abs(z.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(z).Normalize() : XYZ.BasisX.CrossProduct(z).Normalize();
                return new Transform { Origin = Origin, BasisX = x, BasisY = z.CrossProduct(x), BasisZ = z };
            }
        }

        private IEnumerable<Connector> Ligados
        {
            get
            {
                Owner.Document?.ResolverConexoes();
                return parceiros.Where(c => c.Owner.IsValidObject && Owner.IsValidObject).ToList();
            }
        }

        public bool IsConnected => Ligados.Any();
        public ConnectorSet AllRefs => new ConnectorSet(Ligados);

        public void ConnectTo(Connector connector)
        {
            var doc = Owner.Document;
            doc.ExigirTransacao();
            if (connector == null || connector.Owner == Owner)
                throw new Autodesk.Revit.Exceptions.ArgumentException("O conector não pode ser ligado a ele mesmo.");
            if (connector.Domain != Domain)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Os conectores são de domínios diferentes.");
            if (Ligados.Contains(connector)) return;
            Ligar(this, connector);
            doc.RegistrarDesfazer(() => { parceiros.Remove(connector); connector.parceiros.Remove(this); });
        }

        internal static void Ligar(Connector a, Connector b)
        {
            if (!a.parceiros.Contains(b)) a.parceiros.Add(b);
            if (!b.parceiros.Contains(a)) b.parceiros.Add(a);
        }

        /// <summary>The connectors of an element (pipe ends, or a family's connectors).</summary>
        internal static IList<Connector> De(Element e) =>
            e is MEPCurve mc ? mc.ConectoresTubo : e is FamilyInstance fi ? fi.conectoresFamilia ?? new List<Connector>() : new List<Connector>();
    }

    public partial class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> lista;
        internal ConnectorSet(IEnumerable<Connector> cs) { lista = cs.ToList(); }
        public IEnumerator GetEnumerator() => lista.GetEnumerator();
    }

    public partial class ConnectorManager
    {
        private readonly IList<Connector> lista;
        internal ConnectorManager(Element dono, IList<Connector> cs) { Owner = dono; lista = cs; }
        public Element Owner { get; }
        public ConnectorSet Connectors => new ConnectorSet(lista);
    }

    public partial class MEPModel
    {
        private readonly FamilyInstance dono;
        internal MEPModel(FamilyInstance fi) { dono = fi; }
        public ConnectorManager ConnectorManager =>
            dono.conectoresFamilia == null || dono.conectoresFamilia.Count == 0 ? null : new ConnectorManager(dono, dono.conectoresFamilia);
    }

    public partial class FamilyInstance
    {
        /// <summary>Stand-in: the family's connectors, in model coordinates (JSON "connectors").</summary>
        internal List<Connector> conectoresFamilia;
        /// <summary>Stand-in: JSON "hand"; without it the hand follows the rotation of the location.</summary>
        internal XYZ mao;
        /// <summary>Stand-in: JSON "depthParameter": the parameter whose growth lowers the bottom of the box.</summary>
        internal string parametroProfundidade;
        internal double profundidadeBase;

        public MEPModel MEPModel => new MEPModel(this);
        public XYZ HandOrientation => mao ?? (Location is LocationPoint lp ? new XYZ(Math.Cos(lp.Rotation), Math.Sin(lp.Rotation), 0) : XYZ.BasisX);
        public Element SuperComponent => null;

        internal double ValorProfundidade()
        {
            var p = parametroProfundidade == null ? null : LookupParameter(parametroProfundidade);
            if (p == null) return 0;
            // A length is in feet; a whole number is taken as centimetres.
            return p.StorageType == StorageType.Integer ? p.AsInteger() / 30.48 : p.AsDouble();
        }

        /// <summary>A box whose depth is a parameter: its bottom follows the parameter's growth.</summary>
        public override BoundingBoxXYZ get_BoundingBox(View view)
        {
            var bb = base.get_BoundingBox(view);
            if (bb == null || parametroProfundidade == null) return bb;
            double d = ValorProfundidade() - profundidadeBase;
            return new BoundingBoxXYZ { Min = new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z - d), Max = bb.Max };
        }

        internal Connector NovoConector(int id, XYZ origem, XYZ dir, double raio, Domain dominio, ConnectorProfileType forma)
        {
            var c = new Connector(this, id) { Domain = dominio, Shape = forma };
            c.origem = () => origem; c.direcao = () => dir; c.raio = () => raio;
            (conectoresFamilia ??= new List<Connector>()).Add(c);
            return c;
        }
    }

    public partial class FamilySymbol
    {
        /// <summary>Stand-in: JSON "instanceParameters": the parameters each new instance of the type gets.</summary>
        internal JsonObject parametrosInstancia;
    }

    public partial class Element
    {
        /// <summary>Stand-in: connections read from JSON, joined once every element of the model is in place.</summary>
        internal List<(int Meu, long Outro, int DoOutro)> conexoesPendentes;
        public ElementId GroupId => ElementId.InvalidElementId;
    }

    public partial class Document
    {
        internal bool temConexoesPendentes;

        internal void ResolverConexoes()
        {
            if (!temConexoesPendentes) return;
            temConexoesPendentes = false;
            foreach (var e in elementos.Values.Where(x => x.conexoesPendentes != null).ToList())
            {
                foreach (var (meu, outro, doOutro) in e.conexoesPendentes)
                {
                    var a = Connector.De(e).FirstOrDefault(c => c.Id == meu);
                    var o = elementos.TryGetValue(outro, out var x) ? x : null;
                    var b = o == null ? null : Connector.De(o).FirstOrDefault(c => c.Id == doOutro);
                    if (a != null && b != null) Connector.Ligar(a, b);
                }
                e.conexoesPendentes = null;
            }
        }
    }

    public partial class MEPCurve : Element
    {
        private List<Connector> conectores;

        /// <summary>The two End connectors at the curve's ends, BasisZ pointing out along the curve.</summary>
        internal IList<Connector> ConectoresTubo
        {
            get
            {
                if (conectores != null) return conectores;
                Curve Curva() => (Location as LocationCurve)?.Curve;
                XYZ Dir() { var c = Curva(); return (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize(); }
                var c0 = new Connector(this, 0) { origem = () => Curva().GetEndPoint(0), direcao = () => Dir().Negate(), raio = () => Diameter / 2 };
                var c1 = new Connector(this, 1) { origem = () => Curva().GetEndPoint(1), direcao = () => Dir(), raio = () => Diameter / 2 };
                return conectores = new List<Connector> { c0, c1 };
            }
        }

        public ConnectorManager ConnectorManager => new ConnectorManager(this, ConectoresTubo);
        public virtual double Diameter => get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM)?.AsDouble() ?? 0;

        /// <summary>Moves the end of the curve at a connector (undone by rollback).</summary>
        internal void MoverPonta(Connector c, XYZ novo)
        {
            Document.ExigirTransacao();
            var antes = Location;
            var cv = ((LocationCurve)Location).Curve;
            Location = new LocationCurve(c.Id == 0 ? Line.CreateBound(novo, cv.GetEndPoint(1)) : Line.CreateBound(cv.GetEndPoint(0), novo));
            Document.RegistrarDesfazer(() => Location = antes);
        }
    }

    public abstract partial class MEPSystemType : ElementType
    {
        public MEPSystemClassification SystemClassification { get; internal set; }
        public string Abbreviation { get; set; } = "";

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

    public partial class RoutingPreferenceRule
    {
        public RoutingPreferenceRule(ElementId MEPPartId, string description) { this.MEPPartId = MEPPartId; }
        public ElementId MEPPartId { get; }
    }

    public partial class RoutingPreferenceManager
    {
        internal readonly Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>> regras = new Dictionary<RoutingPreferenceRuleGroupType, List<RoutingPreferenceRule>>();
        internal RoutingPreferenceManager() { }
        public int GetNumberOfRules(RoutingPreferenceRuleGroupType groupType) => regras.TryGetValue(groupType, out var l) ? l.Count : 0;
        public RoutingPreferenceRule GetRule(RoutingPreferenceRuleGroupType groupType, int index)
        {
            if (index < 0 || index >= GetNumberOfRules(groupType)) throw new Autodesk.Revit.Exceptions.ArgumentOutOfRangeException("Regra fora do intervalo.");
            return regras[groupType][index];
        }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class PipeType : ElementType
    {
        /// <summary>JSON "routing": {"Elbows": [fitting type ids], ...}.</summary>
        public RoutingPreferenceManager RoutingPreferenceManager { get; } = new RoutingPreferenceManager();

        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            if (o["routing"] is JsonObject r)
                foreach (var kv in r)
                    RoutingPreferenceManager.regras[Enum.Parse<RoutingPreferenceRuleGroupType>(kv.Key)] =
                        kv.Value.AsArray().Select(id => new RoutingPreferenceRule(Json.Id(id), "")).ToList();
        }
        internal override void Gravar(JsonObject o)
        {
            base.Gravar(o);
            if (RoutingPreferenceManager.regras.Count == 0) return;
            var r = new JsonObject();
            foreach (var kv in RoutingPreferenceManager.regras)
                r[kv.Key.ToString()] = new JsonArray(kv.Value.Select(x => (JsonNode)x.MEPPartId.Value).ToArray());
            o["routing"] = r;
        }
    }

    public partial class PipingSystemType : MEPSystemType { }

    public partial class Pipe : MEPCurve
    {
        public PipeType PipeType => Document?.GetElement(GetTypeId()) as PipeType;

        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            if (o["category"] == null) Category = Category.De(BuiltInCategory.OST_PipeCurves);
        }

        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            if (!(document.GetElement(systemTypeId) is PipingSystemType s)) throw new Autodesk.Revit.Exceptions.ArgumentException($"{systemTypeId} não é um tipo de sistema de tubulação.");
            if (!(document.GetElement(pipeTypeId) is PipeType)) throw new Autodesk.Revit.Exceptions.ArgumentException($"{pipeTypeId} não é um tipo de tubo.");
            if (!(document.GetElement(levelId) is Level)) throw new Autodesk.Revit.Exceptions.ArgumentException($"{levelId} não é um nível.");
            var p = new Pipe { Location = new LocationCurve(Line.CreateBound(startPoint, endPoint)), LevelId = levelId, tipoId = pipeTypeId };
            p.Category = Category.De(BuiltInCategory.OST_PipeCurves);
            // A new pipe takes the first size of its type's segment; here a plain 100 mm until the caller sets it.
            p.AdicionarParametro("Diâmetro", StorageType.Double, 100 / 304.8, false, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Definicao.Especie = SpecTypeId.Length.TypeId;
            p.AdicionarParametro("Tipo de sistema", StorageType.ElementId, systemTypeId, false, BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
            p.AdicionarParametro("Classificação do sistema", StorageType.String, s.SystemClassification.ToString(), true, BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
            return document.Adicionar(p);
        }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        /// <summary>
        /// An elbow where two pipe ends meet: a fitting of the type the first pipe's routing
        /// preferences name, whose ends sit a takeoff away from the corner along each pipe. The
        /// pipes are trimmed to those ends and connected to the elbow.
        /// </summary>
        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2)
        {
            doc.ExigirTransacao();
            if (!(connector1?.Owner is MEPCurve t1) || !(connector2?.Owner is MEPCurve t2) || t1 == t2)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Os conectores têm de ser de dois tubos.");
            if (connector1.IsConnected || connector2.IsConnected)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Um dos conectores já está ligado.");
            XYZ canto = connector1.Origin;
            if (canto.DistanceTo(connector2.Origin) > 0.001 / 0.3048)
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("As pontas dos tubos não se encontram.");
            XYZ u1 = connector1.CoordinateSystem.BasisZ.Negate(), u2 = connector2.CoordinateSystem.BasisZ.Negate();
            double angulo = Math.PI - u1.AngleTo(u2);
            if (angulo < Math.PI / 180 || angulo > Math.PI * 179 / 180)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Os tubos não formam uma curva para um joelho.");
            var rpm = (t1 as Pipe)?.PipeType?.RoutingPreferenceManager;
            var simbolo = rpm != null && rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Elbows) > 0
                ? doc.GetElement(rpm.GetRule(RoutingPreferenceRuleGroupType.Elbows, 0).MEPPartId) as FamilySymbol : null;
            if (simbolo == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Não há joelho nas preferências de roteamento do tipo de tubo.");

            double raio = Math.Max(connector1.Radius, connector2.Radius);
            // Takeoff of a short-radius elbow (bend radius = Ø) plus a quarter Ø of socket.
            double takeoff = 2 * raio * (0.25 + Math.Tan(angulo / 2));
            foreach (var t in new[] { t1, t2 })
                if (((LocationCurve)t.Location).Curve.Length <= takeoff + 0.001 / 0.3048)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("O tubo é curto demais para o joelho.");

            var j = new FamilyInstance { Location = new LocationPoint(canto, 0), LevelId = t1.LevelId, tipoId = simbolo.Id };
            if (simbolo.parametrosInstancia != null)
                foreach (var kv in simbolo.parametrosInstancia) Json.LerParametro(j, kv.Key, kv.Value?.DeepClone());
            XYZ p1 = canto + u1 * takeoff, p2 = canto + u2 * takeoff;
            var a = j.NovoConector(1, p1, u1, raio, Domain.DomainPiping, ConnectorProfileType.Round);
            var b = j.NovoConector(2, p2, u2, raio, Domain.DomainPiping, ConnectorProfileType.Round);
            j.Caixa = new BoundingBoxXYZ
            {
                Min = new XYZ(new[] { canto.X, p1.X, p2.X }.Min() - raio, new[] { canto.Y, p1.Y, p2.Y }.Min() - raio, new[] { canto.Z, p1.Z, p2.Z }.Min() - raio),
                Max = new XYZ(new[] { canto.X, p1.X, p2.X }.Max() + raio, new[] { canto.Y, p1.Y, p2.Y }.Max() + raio, new[] { canto.Z, p1.Z, p2.Z }.Max() + raio),
            };
            doc.Adicionar(j);
            t1.MoverPonta(connector1, p1);
            t2.MoverPonta(connector2, p2);
            connector1.ConnectTo(a);
            connector2.ConnectTo(b);
            return j;
        }
    }
}
