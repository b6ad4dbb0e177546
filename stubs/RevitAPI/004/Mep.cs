// Part of the stand-in for Revit's API (added for part 004): MEP curves and conduits with their end
// connectors, family connectors, the connector graph (ConnectTo links both sides; a deleted element
// drops out), conduit types with their elbow, conduit sizes, electrical circuits, and elbows made by
// NewElbowFitting: the elbow trims both conduits by its take-off (bend radius × tan(angle/2) plus a
// quarter of the diameter), and Regenerate trims them again after the diameter or the elbow's
// "Raio de curvatura" changes. Model form:
//   Conduit: "curve", "typeId", "links": [[myConnector, otherElementId, otherConnector], ...]
//   ConduitType: "elbow": symbol id;  FamilyInstance "connectors": [{ "origin": [..], "direction": [..], "domain": "DomainCableTrayConduit" }]
//   ConduitType "sizes": [mm, ...] (the conduit sizes of the project);  ElectricalSystem: "baseEquipment", "circuitNumber", "loadName", "poles"
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB.Electrical;

namespace Autodesk.Revit.DB
{
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Physical = 19, Logical = 128, MasterSurface = 64 }
    public enum Domain { DomainUndefined = 0, DomainHvac = 1, DomainElectrical = 2, DomainPiping = 3, DomainCableTrayConduit = 4 }

    public partial class Connector
    {
        internal readonly List<Connector> parceiros = new List<Connector>();
        internal Func<XYZ> origem;
        internal Func<XYZ> direcao;

        internal Connector(Element dono, int id) { Owner = dono; Id = id; }

        public Element Owner { get; }
        public int Id { get; }
        public ConnectorType ConnectorType { get; internal set; } = ConnectorType.End;
        public Domain Domain { get; internal set; } = Domain.DomainCableTrayConduit;
        public XYZ Origin => origem();
        /// <summary>Stand-in only: the direction pointing out of the owner.</summary>
        internal XYZ Direcao => direcao();

        private IEnumerable<Connector> Ligados
        {
            get
            {
                Owner.Document?.ResolverLigacoes();
                return parceiros.Where(c => c.Owner.IsValidObject && Owner.IsValidObject).ToList();
            }
        }

        public bool IsConnected => Ligados.Any();
        public ConnectorSet AllRefs => new ConnectorSet(Ligados);
        public bool IsConnectedTo(Connector other) => Ligados.Contains(other);

        public void ConnectTo(Connector connector)
        {
            var doc = Owner.Document;
            doc.ExigirTransacao();
            if (connector == null || connector.Owner == Owner)
                throw new Autodesk.Revit.Exceptions.ArgumentException("O conector não pode ser ligado a ele mesmo.");
            if (connector.Domain != Domain)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Os conectores são de domínios diferentes.");
            if (IsConnectedTo(connector)) return;
            Ligar(this, connector);
            doc.RegistrarDesfazer(() => { parceiros.Remove(connector); connector.parceiros.Remove(this); });
        }

        internal static void Ligar(Connector a, Connector b)
        {
            if (!a.parceiros.Contains(b)) a.parceiros.Add(b);
            if (!b.parceiros.Contains(a)) b.parceiros.Add(a);
        }

        internal static IList<Connector> De(Element e) =>
            e is MEPCurve mc ? mc.Pontas : e is FamilyInstance fi ? fi.ConectoresDaFamilia : new List<Connector>();
    }

    public partial class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> lista;
        public ConnectorSet() { lista = new List<Connector>(); }
        internal ConnectorSet(IEnumerable<Connector> cs) { lista = cs.ToList(); }
        public void Insert(Connector c) { if (!lista.Contains(c)) lista.Add(c); }
        public int Size => lista.Count;
        public bool IsEmpty => lista.Count == 0;
        public bool Contains(Connector c) => lista.Contains(c);
        public IEnumerator GetEnumerator() => lista.GetEnumerator();
    }

    public partial class ConnectorManager
    {
        private readonly IList<Connector> lista;
        internal ConnectorManager(Element dono, IList<Connector> cs) { Owner = dono; lista = cs; }
        public Element Owner { get; }
        public ConnectorSet Connectors => new ConnectorSet(lista);
        public ConnectorSet UnusedConnectors => new ConnectorSet(lista.Where(c => !c.IsConnected));
    }

    public partial class MEPModel
    {
        private readonly FamilyInstance dono;
        internal MEPModel(FamilyInstance fi) { dono = fi; }
        public ConnectorManager ConnectorManager =>
            dono.ConectoresDaFamilia.Count == 0 ? null : new ConnectorManager(dono, dono.ConectoresDaFamilia);

        public ISet<ElectricalSystem> GetElectricalSystems() => new HashSet<ElectricalSystem>(
            dono.Document.Elementos.OfType<ElectricalSystem>().Where(s => s.PainelId == dono.Id));
    }

    public partial class FamilyInstance
    {
        private List<Connector> conectoresFamilia;

        public MEPModel MEPModel => new MEPModel(this);

        internal List<Connector> ConectoresDaFamilia
        {
            get
            {
                if (conectoresFamilia != null) return conectoresFamilia;
                conectoresFamilia = new List<Connector>();
                int i = 0;
                foreach (JsonObject c in Dados?["connectors"]?.AsArray() ?? new JsonArray())
                {
                    XYZ o = Json.Xyz(c["origin"]), d = c["direction"] != null ? Json.Xyz(c["direction"]) : XYZ.BasisZ;
                    conectoresFamilia.Add(new Connector(this, i++)
                    {
                        origem = () => o, direcao = () => d,
                        Domain = c["domain"] != null ? Enum.Parse<Domain>((string)c["domain"]) : Domain.DomainCableTrayConduit,
                    });
                }
                return conectoresFamilia;
            }
        }

        /// <summary>Stand-in only: a new connector of a fitting, placed where the getters say.</summary>
        internal Connector NovoConector(Func<XYZ> origem, Func<XYZ> dir)
        {
            var c = new Connector(this, ConectoresDaFamilia.Count) { origem = origem, direcao = dir };
            ConectoresDaFamilia.Add(c);
            return c;
        }

        /// <summary>Stand-in only: what an elbow made by NewElbowFitting keeps to trim its conduits again.</summary>
        internal (XYZ Canto, XYZ U1, XYZ U2, Connector C1, Connector C2)? curva;
    }

    public partial class MEPCurve : Element
    {
        private List<Connector> pontas;

        internal List<Connector> Pontas
        {
            get
            {
                if (pontas != null) return pontas;
                Curve Curva() => (Location as LocationCurve)?.Curve;
                XYZ Dir() { var c = Curva(); return (c.GetEndPoint(1) - c.GetEndPoint(0)).Normalize(); }
                pontas = new List<Connector>
                {
                    new Connector(this, 0) { origem = () => Curva().GetEndPoint(0), direcao = () => -Dir() },
                    new Connector(this, 1) { origem = () => Curva().GetEndPoint(1), direcao = () => Dir() },
                };
                return pontas;
            }
        }

        public ConnectorManager ConnectorManager => new ConnectorManager(this, Pontas);
        public MEPCurveType MEPCurveType => Document?.GetElement(GetTypeId()) as MEPCurveType;
        public virtual double Diameter => get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM)?.AsDouble() ?? 0;

        /// <summary>Moves one end of the curve (undone by rollback) and keeps its length parameter.</summary>
        internal void MoverPonta(int ponta, XYZ novo)
        {
            Document.ExigirTransacao();
            var antes = Location;
            var cv = ((LocationCurve)Location).Curve;
            Location = new LocationCurve(ponta == 0 ? Line.CreateBound(novo, cv.GetEndPoint(1)) : Line.CreateBound(cv.GetEndPoint(0), novo));
            Document.RegistrarDesfazer(() => Location = antes);
            get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH)?.DefinirSemTransacao(((LocationCurve)Location).Curve.Length);
        }
    }

    public partial class MEPCurveType : ElementType
    {
        private FamilySymbol Simbolo(string chave) => Dados?[chave] is JsonNode n ? Document?.GetElement(Json.Id(n)) as FamilySymbol : null;
        public FamilySymbol Elbow => Simbolo("elbow");
        public FamilySymbol Tee => Simbolo("tee");
        public FamilySymbol Transition => Simbolo("transition");
        public FamilySymbol Union => Simbolo("union");
        public override string FamilyName => (string)Dados?["familyName"] ?? "Conduíte";
    }

    public partial class Document
    {
        private bool ligacoesLidas;

        /// <summary>Joins the "links" the model form gives, once every element is in place.</summary>
        internal void ResolverLigacoes()
        {
            if (ligacoesLidas) return;
            ligacoesLidas = true;
            foreach (var e in Elementos.ToList())
                foreach (var l in e.Dados?["links"]?.AsArray() ?? new JsonArray())
                {
                    var a = Connector.De(e).FirstOrDefault(c => c.Id == (int)l[0]);
                    var o = GetElement(new ElementId((long)l[1]));
                    var b = o == null ? null : Connector.De(o).FirstOrDefault(c => c.Id == (int)l[2]);
                    if (a != null && b != null) Connector.Ligar(a, b);
                }
        }

        /// <summary>Elbows trim their conduits again (the diameter or the bend radius may have changed).</summary>
        partial void Regenerar()
        {
            foreach (var fi in Elementos.OfType<FamilyInstance>().Where(f => f.curva != null).ToList())
                try { Autodesk.Revit.Creation.Document.Aparar(fi); }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException) { }   // too short for the new radius: stays as it was
        }
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    public partial class ConduitType : MEPCurveType { }

    public partial class Conduit : MEPCurve
    {
        internal Conduit() { }

        public static Conduit Create(Document document, ElementId conduitType, XYZ startPoint, XYZ endPoint, ElementId levelId)
        {
            if (!(document.GetElement(conduitType) is ConduitType)) throw new Autodesk.Revit.Exceptions.ArgumentException($"{conduitType} não é um tipo de conduíte.");
            if (startPoint.DistanceTo(endPoint) < 1.0 / 304.8) throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("O conduíte é curto demais.");
            var c = new Conduit { Location = new LocationCurve(Line.CreateBound(startPoint, endPoint)), LevelId = levelId ?? ElementId.InvalidElementId, tipoId = conduitType };
            c.Category = Category.De(BuiltInCategory.OST_Conduit);
            document.Adicionar(c);
            // A new conduit takes the smallest size of the project (or 16 mm) until the caller sets it.
            double menor = ConduitSizeSettings.Medidas(document).DefaultIfEmpty(16).Min();
            c.AdicionarParametro("Diâmetro (tamanho comercial)", StorageType.Double, menor / 304.8, false, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
            c.AdicionarParametro("Comprimento", StorageType.Double, startPoint.DistanceTo(endPoint), true, BuiltInParameter.CURVE_ELEM_LENGTH);
            c.AdicionarParametro("Comentários", StorageType.String, "", false, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            return c;
        }

        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            if (o["category"] == null) Category = Category.De(BuiltInCategory.OST_Conduit);
        }
    }

    public partial class ConduitSize
    {
        internal ConduitSize(double nominal) { NominalDiameter = nominal; }
        public double NominalDiameter { get; }
    }

    public partial class ConduitSizes : IEnumerable
    {
        private readonly List<ConduitSize> lista;
        internal ConduitSizes(IEnumerable<ConduitSize> l) { lista = l.ToList(); }
        public int Count => lista.Count;
        public IEnumerator GetEnumerator() => lista.GetEnumerator();
    }

    /// <summary>The project's conduit sizes (the document's "conduitSizes", in mm), under one standard.</summary>
    public partial class ConduitSizeSettings : IEnumerable<KeyValuePair<ElementId, ConduitSizes>>
    {
        private readonly Dictionary<ElementId, ConduitSizes> normas;
        private ConduitSizeSettings(Dictionary<ElementId, ConduitSizes> n) { normas = n; }

        internal static List<double> Medidas(Document doc) =>
            doc.Elementos.OfType<ConduitType>().Select(t => t.Dados?["sizes"]).Where(n => n != null)
               .SelectMany(n => n.AsArray().Select(x => (double)x)).Distinct().ToList();

        public static ConduitSizeSettings GetConduitSizeSettings(Document document)
        {
            var d = new Dictionary<ElementId, ConduitSizes>();
            foreach (var t in document.Elementos.OfType<ConduitType>().Where(t => t.Dados?["sizes"] != null))
                d[t.Id] = new ConduitSizes(t.Dados["sizes"].AsArray().Select(x => new ConduitSize((double)x / 304.8)));
            return new ConduitSizeSettings(d);
        }

        public IEnumerator<KeyValuePair<ElementId, ConduitSizes>> GetEnumerator() => normas.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class ElectricalSystem : Element
    {
        internal ElementId PainelId => Json.Id(Dados?["baseEquipment"]);
        public FamilyInstance BaseEquipment => Document?.GetElement(PainelId) as FamilyInstance;
        public string CircuitNumber => (string)Dados?["circuitNumber"] ?? "";
        public string LoadName => (string)Dados?["loadName"] ?? "";
        public int PolesNumber => (int?)Dados?["poles"] ?? 1;
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        /// <summary>
        /// An elbow where two conduit ends meet, of the type's elbow family. Its take-off (bend radius ×
        /// tan(angle/2) + ¼ Ø; the radius is the elbow's "Raio de curvatura"/"Bend Radius", else Ø)
        /// trims both conduits, and the ends are connected to the elbow.
        /// </summary>
        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2)
        {
            doc.ExigirTransacao();
            if (!(connector1?.Owner is MEPCurve t1) || !(connector2?.Owner is MEPCurve t2) || t1 == t2)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Os conectores têm de ser de dois trechos.");
            if (connector1.IsConnected || connector2.IsConnected)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Um dos conectores já está ligado.");
            XYZ canto = connector1.Origin;
            if (canto.DistanceTo(connector2.Origin) > 0.001 / 0.3048)
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("As pontas dos trechos não se encontram.");
            XYZ u1 = -connector1.Direcao, u2 = -connector2.Direcao;
            double angulo = Math.PI - u1.AngleTo(u2);
            if (angulo < Math.PI / 180 || angulo > Math.PI * 179 / 180)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Os trechos não formam uma curva.");
            var simbolo = t1.MEPCurveType?.Elbow
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("O tipo do trecho não tem curva.");
            if (!simbolo.IsActive) simbolo.Activate();

            var j = new FamilyInstance { Location = new LocationPoint(canto, 0), LevelId = t1.LevelId, tipoId = simbolo.Id };
            j.Category = Category.De(BuiltInCategory.OST_ConduitFitting);
            foreach (var kv in simbolo.Family?.ParametrosInstancia ?? new System.Text.Json.Nodes.JsonObject())
                Json.LerParametro(j, kv.Key, kv.Value?.DeepClone());
            double takeoff = Takeoff(j, t1, t2, u1, u2);
            foreach (var (t, c) in new[] { (t1, connector1), (t2, connector2) })
                if (((LocationCurve)t.Location).Curve.GetEndPoint(1 - c.Id).DistanceTo(canto) <= takeoff + 0.001 / 0.3048)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("O trecho é curto demais para a curva.");
            doc.Adicionar(j);
            XYZ p1 = canto, p2 = canto;
            var a = j.NovoConector(() => p1, () => u1);
            var b = j.NovoConector(() => p2, () => u2);
            j.curva = (canto, u1, u2, connector1, connector2);
            Aparar(j);
            if (!connector1.IsConnected) connector1.ConnectTo(a);
            if (!connector2.IsConnected) connector2.ConnectTo(b);
            return j;
        }

        private static double Takeoff(FamilyInstance j, MEPCurve t1, MEPCurve t2, XYZ u1, XYZ u2)
        {
            double diam = Math.Max(t1.Diameter, t2.Diameter);
            var pr = j.LookupParameter("Raio de curvatura") ?? j.LookupParameter("Bend Radius");
            double raio = pr != null && pr.StorageType == StorageType.Double && pr.AsDouble() > 0 ? pr.AsDouble() : diam;
            return raio * Math.Tan((Math.PI - u1.AngleTo(u2)) / 2) + diam / 4;
        }

        /// <summary>Puts both conduit ends of an elbow at its take-off from the corner.</summary>
        internal static void Aparar(FamilyInstance j)
        {
            var (canto, u1, u2, c1, c2) = j.curva.Value;
            if (!(c1.Owner is MEPCurve t1) || !(c2.Owner is MEPCurve t2) || !t1.IsValidObject || !t2.IsValidObject) return;
            double diam = Math.Max(t1.Diameter, t2.Diameter);
            double takeoff = Takeoff(j, t1, t2, u1, u2);
            foreach (var (t, c, u) in new[] { (t1, c1, u1), (t2, c2, u2) })
            {
                var cv = ((LocationCurve)t.Location).Curve;
                XYZ outra = cv.GetEndPoint(1 - c.Id);
                if (outra.DistanceTo(canto) <= takeoff + 0.001 / 0.3048)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("O trecho é curto demais para a curva.");
                XYZ novo = canto + u * takeoff;
                if (!c.Origin.IsAlmostEqualTo(novo, 1e-9)) t.MoverPonta(c.Id, novo);
            }
            var cs = j.ConectoresDaFamilia;
            XYZ q1 = canto + u1 * takeoff, q2 = canto + u2 * takeoff;
            cs[0].origem = () => q1;
            cs[1].origem = () => q2;
            j.Caixa = new BoundingBoxXYZ
            {
                Min = new XYZ(Math.Min(q1.X, q2.X) - diam, Math.Min(q1.Y, q2.Y) - diam, Math.Min(q1.Z, q2.Z) - diam),
                Max = new XYZ(Math.Max(q1.X, q2.X) + diam, Math.Max(q1.Y, q2.Y) + diam, Math.Max(q1.Z, q2.Z) + diam),
            };
        }
    }
}
