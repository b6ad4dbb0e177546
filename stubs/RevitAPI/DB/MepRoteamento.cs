// Part of the stand-in for Revit's API (added for part 007, on 008's connectors, 002's radius and
// 003's pipes): a connector's domain and joining (ConnectTo, undone by rollback), Pipe.Create, routing
// preferences of a pipe type (JSON "routing": {"Elbows": [fitting type ids]}), NewElbowFitting, and
// a box whose bottom follows its depth parameter (JSON "depthParameter"). A family instance's
// connector may give "dir", "radius" and "domain" in its JSON (read with 008's connectors).
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    public enum Domain { DomainUndefined = 0, DomainHvac = 1, DomainElectrical = 2, DomainPiping = 3, DomainCableTrayConduit = 4 }
    public enum RoutingPreferenceRuleGroupType { Undefined = -1, Segments = 0, Elbows = 1, Junctions = 2, Crosses = 3, Transitions = 4, Unions = 5, MechanicalJoints = 6, Caps = 7 }

    public partial class Connector
    {
        /// <summary>Stand-in: what the model gives of a family's connector (JSON "dir", "radius", "domain").</summary>
        internal XYZ direcaoDada;
        internal double raioDado;
        internal Domain? dominioDado;

        public Domain Domain => dominioDado ?? (Owner is Pipe ? Domain.DomainPiping
            : Owner is Autodesk.Revit.DB.Electrical.Conduit ? Domain.DomainCableTrayConduit : Domain.DomainUndefined);

        public void ConnectTo(Connector connector)
        {
            var doc = Owner.Document;
            doc.ExigirTransacao();
            if (connector == null || connector.Owner == Owner)
                throw new Autodesk.Revit.Exceptions.ArgumentException("O conector não pode ser ligado a ele mesmo.");
            if (AllRefs.Cast<Connector>().Contains(connector)) return;
            var l = (connector.Owner.Id.Value, connector.Id);
            ligacoes.Add(l);
            doc.RegistrarDesfazer(() => ligacoes.Remove(l));
        }
    }

    public partial class Element
    {
        public ElementId GroupId => ElementId.InvalidElementId;
    }

    public partial class MEPCurve
    {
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

    public partial class FamilyInstance
    {
        /// <summary>Stand-in: JSON "depthParameter": the parameter whose growth lowers the bottom of the box.</summary>
        internal string parametroProfundidade;
        internal double profundidadeBase;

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
            var bb = CaixaDosSolidos() ?? base.get_BoundingBox(view);
            if (bb == null || parametroProfundidade == null) return bb;
            double d = ValorProfundidade() - profundidadeBase;
            return new BoundingBoxXYZ { Min = new XYZ(bb.Min.X, bb.Min.Y, bb.Min.Z - d), Max = bb.Max };
        }
    }

    public partial class RoutingPreferenceRule
    {
        public RoutingPreferenceRule(ElementId MEPPartId, string description) { this.MEPPartId = MEPPartId; }
        public ElementId MEPPartId { get; }
    }

    public partial class RoutingPreferenceManager
    {
        internal readonly System.Collections.Generic.Dictionary<RoutingPreferenceRuleGroupType, System.Collections.Generic.List<RoutingPreferenceRule>> regras
            = new System.Collections.Generic.Dictionary<RoutingPreferenceRuleGroupType, System.Collections.Generic.List<RoutingPreferenceRule>>();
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
    public partial class PipeType
    {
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

    public partial class Pipe
    {
        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            if (!(document.GetElement(systemTypeId) is PipingSystemType s)) throw new Autodesk.Revit.Exceptions.ArgumentException($"{systemTypeId} não é um tipo de sistema de tubulação.");
            if (!(document.GetElement(pipeTypeId) is PipeType)) throw new Autodesk.Revit.Exceptions.ArgumentException($"{pipeTypeId} não é um tipo de tubo.");
            if (!(document.GetElement(levelId) is Level)) throw new Autodesk.Revit.Exceptions.ArgumentException($"{levelId} não é um nível.");
            var p = new Pipe { Location = new LocationCurve(Line.CreateBound(startPoint, endPoint)), LevelId = levelId, tipoId = pipeTypeId };
            p.Category = Category.De(BuiltInCategory.OST_PipeCurves);
            p.conectores = Connector.Ler(p, null, 2);
            // A new pipe takes the first size of its type's segment; here a plain 100 mm until the caller sets it.
            p.AdicionarParametro("Diâmetro", StorageType.Double, 100 / 304.8, false, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Definition.TipoDeDado = SpecTypeId.Length;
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
            if (connector1?.Owner is Autodesk.Revit.DB.Electrical.Conduit) return CurvaDeConduite(connector1, connector2);
            var (t1, t2, canto, u1, u2, angulo) = Canto(connector1, connector2);
            var rpm = (t1 as Autodesk.Revit.DB.Plumbing.Pipe)?.PipeType?.RoutingPreferenceManager;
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
            XYZ p1 = canto + u1 * takeoff, p2 = canto + u2 * takeoff;
            foreach (var (i, p, u) in new[] { (0, p1, u1), (1, p2, u2) })
                j.conectores.Add(new Connector(j, i, p, ConnectorType.End) { direcaoDada = u, raioDado = raio, dominioDado = Domain.DomainPiping });
            var xs = new[] { canto, p1, p2 };
            j.Caixa = new BoundingBoxXYZ
            {
                Min = new XYZ(xs.Min(q => q.X) - raio, xs.Min(q => q.Y) - raio, xs.Min(q => q.Z) - raio),
                Max = new XYZ(xs.Max(q => q.X) + raio, xs.Max(q => q.Y) + raio, xs.Max(q => q.Z) + raio),
            };
            doc.Adicionar(j);
            simbolo.Family?.DarParametros(j);
            t1.MoverPonta(connector1, p1);
            t2.MoverPonta(connector2, p2);
            connector1.ConnectTo(j.conectores[0]);
            connector2.ConnectTo(j.conectores[1]);
            return j;
        }
    }
}
