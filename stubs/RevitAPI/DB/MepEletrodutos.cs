// Part of the stand-in for Revit's API (added for part 004, on 008's connectors and 007's joining):
// conduits made by Conduit.Create, conduit types with their elbow, conduit sizes, the
// circuit's load name, and elbows made by
// NewElbowFitting: the elbow trims both conduits by its take-off (bend radius × tan(angle/2) plus a
// quarter of the diameter), and Regenerate trims them again after the diameter or the elbow's
// "Raio de curvatura" changes. Model form:
//   ConduitType: "elbow": symbol id;
//   ConduitType "sizes": [mm, ...] (the conduit sizes of the project);  ElectricalSystem: "baseEquipment", "circuitNumber", "loadName", "poles"
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Autodesk.Revit.DB.Electrical;

namespace Autodesk.Revit.DB
{
    public partial class MEPCurve
    {
        /// <summary>Stand-in only: the conduit's diameter (feet).</summary>
        internal double DiametroDoConduite => get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM)?.AsDouble() ?? 0;
        public MEPCurveType MEPCurveType => Document?.GetElement(GetTypeId()) as MEPCurveType;
    }

    public partial class FamilyInstance
    {
        /// <summary>Stand-in only: what an elbow made by NewElbowFitting keeps to trim its conduits again.</summary>
        internal (XYZ Canto, XYZ U1, XYZ U2, Connector C1, Connector C2)? curva;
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

    public partial class Conduit
    {
        public static Conduit Create(Document document, ElementId conduitType, XYZ startPoint, XYZ endPoint, ElementId levelId)
        {
            if (!(document.GetElement(conduitType) is ConduitType)) throw new Autodesk.Revit.Exceptions.ArgumentException($"{conduitType} não é um tipo de conduíte.");
            if (startPoint.DistanceTo(endPoint) < 1.0 / 304.8) throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("O conduíte é curto demais.");
            var c = new Conduit { Location = new LocationCurve(Line.CreateBound(startPoint, endPoint)), LevelId = levelId ?? ElementId.InvalidElementId, tipoId = conduitType };
            c.conectores = Connector.Ler(c, null, 2);
            document.Adicionar(c);
            // A new conduit takes the smallest size of the project (or 16 mm) until the caller sets it.
            double menor = ConduitSizeSettings.Medidas(document).DefaultIfEmpty(16).Min();
            c.AdicionarParametro("Diâmetro (tamanho comercial)", StorageType.Double, menor / 304.8, false, BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
            c.AdicionarParametro("Comprimento", StorageType.Double, startPoint.DistanceTo(endPoint), true, BuiltInParameter.CURVE_ELEM_LENGTH);
            c.AdicionarParametro("Comentários", StorageType.String, "", false, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            return c;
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

    public partial class ElectricalSystem
    {
        public string LoadName => (string)Dados?["loadName"] ?? "";
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        /// <summary>
        /// NewElbowFitting for conduits: an elbow where two conduit ends meet, of the type's elbow family. Its take-off (bend radius ×
        /// tan(angle/2) + ¼ Ø; the radius is the elbow's "Raio de curvatura"/"Bend Radius", else Ø)
        /// trims both conduits, and the ends are connected to the elbow.
        /// </summary>
        private FamilyInstance CurvaDeConduite(Connector connector1, Connector connector2)
        {
            var (t1, t2, canto, u1, u2, _) = Canto(connector1, connector2);
            var simbolo = t1.MEPCurveType?.Elbow
                ?? throw new Autodesk.Revit.Exceptions.InvalidOperationException("O tipo do trecho não tem curva.");
            if (!simbolo.IsActive) simbolo.Activate();

            var j = new FamilyInstance { Location = new LocationPoint(canto, 0), LevelId = t1.LevelId, tipoId = simbolo.Id };
            j.Category = Category.De(BuiltInCategory.OST_ConduitFitting);
            simbolo.Family?.DarParametros(j);
            double takeoff = Takeoff(j, t1, t2, u1, u2);
            foreach (var (t, c) in new[] { (t1, connector1), (t2, connector2) })
                if (((LocationCurve)t.Location).Curve.GetEndPoint(1 - c.Id).DistanceTo(canto) <= takeoff + 0.001 / 0.3048)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("O trecho é curto demais para a curva.");
            doc.Adicionar(j);
            j.conectores = Pontas(j, canto, canto, u1, u2);
            j.curva = (canto, u1, u2, connector1, connector2);
            Aparar(j);
            if (!connector1.IsConnected) connector1.ConnectTo(j.conectores[0]);
            if (!connector2.IsConnected) connector2.ConnectTo(j.conectores[1]);
            return j;
        }

        /// <summary>
        /// The corner where two free curve ends meet (an open transaction is needed): the two curves, the
        /// corner, each curve's direction away from it and the bend angle; refused unless they make a bend.
        /// </summary>
        private (MEPCurve T1, MEPCurve T2, XYZ Canto, XYZ U1, XYZ U2, double Angulo) Canto(Connector connector1, Connector connector2)
        {
            doc.ExigirTransacao();
            if (!(connector1?.Owner is MEPCurve t1) || !(connector2?.Owner is MEPCurve t2) || t1 == t2)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Os conectores têm de ser de dois trechos.");
            if (connector1.IsConnected || connector2.IsConnected)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Um dos conectores já está ligado.");
            XYZ canto = connector1.Origin;
            if (canto.DistanceTo(connector2.Origin) > 0.001 / 0.3048)
                throw new Autodesk.Revit.Exceptions.ArgumentsInconsistentException("As pontas dos trechos não se encontram.");
            XYZ u1 = -connector1.CoordinateSystem.BasisZ, u2 = -connector2.CoordinateSystem.BasisZ;
            double angulo = Math.PI - u1.AngleTo(u2);
            if (angulo < Math.PI / 180 || angulo > Math.PI * 179 / 180)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Os trechos não formam uma curva.");
            return (t1, t2, canto, u1, u2, angulo);
        }

        private static List<Connector> Pontas(FamilyInstance j, XYZ q1, XYZ q2, XYZ u1, XYZ u2) => new List<Connector>
        {
            new Connector(j, 0, q1, ConnectorType.End) { direcaoDada = u1, dominioDado = Domain.DomainCableTrayConduit },
            new Connector(j, 1, q2, ConnectorType.End) { direcaoDada = u2, dominioDado = Domain.DomainCableTrayConduit },
        };

        private static double Takeoff(FamilyInstance j, MEPCurve t1, MEPCurve t2, XYZ u1, XYZ u2)
        {
            double diam = Math.Max(t1.DiametroDoConduite, t2.DiametroDoConduite);
            var pr = j.LookupParameter("Raio de curvatura") ?? j.LookupParameter("Bend Radius");
            double raio = pr != null && pr.StorageType == StorageType.Double && pr.AsDouble() > 0 ? pr.AsDouble() : diam;
            return raio * Math.Tan((Math.PI - u1.AngleTo(u2)) / 2) + diam / 4;
        }

        /// <summary>Puts both conduit ends of an elbow at its take-off from the corner.</summary>
        internal static void Aparar(FamilyInstance j)
        {
            var (canto, u1, u2, c1, c2) = j.curva.Value;
            if (!(c1.Owner is MEPCurve t1) || !(c2.Owner is MEPCurve t2) || !t1.IsValidObject || !t2.IsValidObject) return;
            double diam = Math.Max(t1.DiametroDoConduite, t2.DiametroDoConduite);
            double takeoff = Takeoff(j, t1, t2, u1, u2);
            foreach (var (t, c, u) in new[] { (t1, c1, u1), (t2, c2, u2) })
            {
                var cv = ((LocationCurve)t.Location).Curve;
                XYZ outra = cv.GetEndPoint(1 - c.Id);
                if (outra.DistanceTo(canto) <= takeoff + 0.001 / 0.3048)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("O trecho é curto demais para a curva.");
                XYZ novo = canto + u * takeoff;
                if (c.Origin.IsAlmostEqualTo(novo, 1e-9)) continue;
                t.MoverPonta(c, novo);
                t.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH)?.DefinirSemTransacao(((LocationCurve)t.Location).Curve.Length);
            }
            // the elbow's ends sit at the trimmed conduit ends (the links stay: they name owner and index)
            XYZ q1 = canto + u1 * takeoff, q2 = canto + u2 * takeoff;
            j.conectores = Pontas(j, q1, q2, u1, u2);
            j.Caixa = new BoundingBoxXYZ
            {
                Min = new XYZ(Math.Min(q1.X, q2.X) - diam, Math.Min(q1.Y, q2.Y) - diam, Math.Min(q1.Z, q2.Z) - diam),
                Max = new XYZ(Math.Max(q1.X, q2.X) + diam, Math.Max(q1.Y, q2.Y) + diam, Math.Max(q1.Z, q2.Z) + diam),
            };
        }
    }
}
