// Part of the stand-in for Revit's API (added for part 012): linear dimensions between parallel
// references (value = distance between the planes along the line), dimension types, moving
// elements, sub-transactions, and the failure-handling hooks of a transaction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public enum DimensionStyleType { Linear = 0, Angular = 1, Radial = 2, ArcLength = 3, SpotElevation = 4, SpotCoordinate = 5, SpotSlope = 6, Diameter = 7 }

    /// <summary>JSON: "styleType" (default Linear) and the type's parameters (TEXT_SIZE, ...).</summary>
    public partial class DimensionType : ElementType
    {
        public DimensionStyleType StyleType { get; internal set; } = DimensionStyleType.Linear;
        internal override void Ler(JsonObject o)
        {
            base.Ler(o);
            if (o["styleType"] != null) StyleType = Enum.Parse<DimensionStyleType>((string)o["styleType"]);
        }
        internal override void Gravar(JsonObject o) { base.Gravar(o); o["styleType"] = StyleType.ToString(); }
    }

    /// <summary>
    /// A linear dimension: its line, its references, and where each reference's plane meets the
    /// line. One segment between each two consecutive references, each with its text position.
    /// </summary>
    public partial class Dimension : Element
    {
        internal ReferenceArray referencias = new ReferenceArray();
        internal Line linha;
        internal List<XYZ> pontos = new List<XYZ>();
        internal List<XYZ> textos = new List<XYZ>();

        public ReferenceArray References
        {
            get { var r = new ReferenceArray(); foreach (Reference x in referencias) r.Append(x); return r; }
        }
        public Curve Curve => linha;
        public DimensionType DimensionType => Document?.GetElement(tipoId) as DimensionType;
        public int NumberOfSegments => pontos.Count > 2 ? pontos.Count - 1 : 0;
        public double? Value => pontos.Count == 2 ? ValorDo(0) : (double?)null;
        public XYZ Origin => pontos.Count == 2 ? MeioDo(0) : null;
        /// <summary>
        /// The text always uses Texto's fixed format, metres with two decimals and a comma,
        /// ignoring the dimension type and project units that Revit formats with: 10 feet is 3.048
        /// m, shown as "3,05".
        /// </summary>
        public string ValueString => pontos.Count == 2 ? Texto(ValorDo(0)) : null;

        public XYZ TextPosition
        {
            get => pontos.Count == 2 ? textos[0] : null;
            set
            {
                if (pontos.Count != 2) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A cota tem vários segmentos.");
                Document.ExigirTransacao();
                var antes = textos[0];
                textos[0] = value;
                Document.RegistrarDesfazer(() => textos[0] = antes);
            }
        }

        public DimensionSegmentArray Segments =>
            new DimensionSegmentArray(pontos.Count > 2 ? Enumerable.Range(0, pontos.Count - 1).Select(i => new DimensionSegment(this, i)) : Enumerable.Empty<DimensionSegment>());

        internal double ValorDo(int i) => Math.Abs(linha.Direction.DotProduct(pontos[i + 1] - pontos[i]));
        internal XYZ MeioDo(int i) => (pontos[i] + pontos[i + 1]) / 2;
        /// <summary>Metres with two decimals and a comma, as a Brazilian metric project shows it.</summary>
        internal static string Texto(double pes) => (pes * 0.3048).ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');

        internal void Mover(XYZ v)
        {
            var antes = (linha, pontos.ToList(), textos.ToList());
            linha = Line.CreateBound(linha.GetEndPoint(0) + v, linha.GetEndPoint(1) + v);
            pontos = pontos.Select(p => p + v).ToList();
            textos = textos.Select(p => p + v).ToList();
            Document.RegistrarDesfazer(() => { linha = antes.Item1; pontos = antes.Item2; textos = antes.Item3; });
        }
    }

    public partial class SpotDimension : Dimension { }

    public partial class DimensionSegment
    {
        private readonly Dimension cota;
        private readonly int i;
        internal DimensionSegment(Dimension d, int indice) { cota = d; i = indice; }
        public double? Value => cota.ValorDo(i);
        public XYZ Origin => cota.MeioDo(i);
        public string ValueString => Dimension.Texto(cota.ValorDo(i));
        public XYZ TextPosition
        {
            get => cota.textos[i];
            set
            {
                cota.Document.ExigirTransacao();
                var antes = cota.textos[i];
                cota.textos[i] = value;
                cota.Document.RegistrarDesfazer(() => cota.textos[i] = antes);
            }
        }
    }

    public partial class DimensionSegmentArray : IEnumerable
    {
        private readonly List<DimensionSegment> lista;
        internal DimensionSegmentArray(IEnumerable<DimensionSegment> s) { lista = s.ToList(); }
        public int Size => lista.Count;
        public IEnumerator GetEnumerator() => lista.GetEnumerator();
    }

    public static partial class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            var e = document.GetElement(elementToMove) ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"O elemento {elementToMove} não existe.");
            document.ExigirTransacao();
            if (e is Dimension d) { d.Mover(translation); return; }
            if (e is Instance ins && ins.transformacao != null) { Aplicar(document, elementToMove, Transform.CreateTranslation(translation)); return; }
            var antes = e.Location;
            if (e.Location is LocationPoint lp) e.Location = new LocationPoint(lp.Point + translation, lp.Rotation);
            else if (e.Location is LocationCurve lc) e.Location = new LocationCurve(Line.CreateBound(lc.Curve.GetEndPoint(0) + translation, lc.Curve.GetEndPoint(1) + translation));
            else throw new Autodesk.Revit.Exceptions.ArgumentException($"O elemento {elementToMove} não pode ser movido.");
            document.RegistrarDesfazer(() => e.Location = antes);
        }
    }

    public partial class SubTransaction : IDisposable
    {
        private readonly Document doc;
        private TransactionStatus status = TransactionStatus.Uninitialized;
        public SubTransaction(Document document) { doc = document; }

        public TransactionStatus Start()
        {
            if (doc.transacaoAberta == null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Uma subtransação precisa de uma transação aberta.");
            if (status != TransactionStatus.Uninitialized) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A subtransação já foi iniciada.");
            doc.AbrirNivel();
            return status = TransactionStatus.Started;
        }
        public TransactionStatus Commit() => Fechar(true);
        public TransactionStatus RollBack() => Fechar(false);
        private TransactionStatus Fechar(bool confirmar)
        {
            if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A subtransação não foi iniciada.");
            doc.FecharNivel(confirmar);
            return status = confirmar ? TransactionStatus.Committed : TransactionStatus.RolledBack;
        }
        public TransactionStatus GetStatus() => status;
        public bool HasStarted() => status != TransactionStatus.Uninitialized;
        public bool HasEnded() => status == TransactionStatus.Committed || status == TransactionStatus.RolledBack;
        public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    public partial class Document
    {
        public Dimension NewDimension(View view, Line line, ReferenceArray references) => NewDimension(view, line, references, null);

        /// <summary>
        /// Each reference's plane must be perpendicular to the line; the dimension keeps where
        /// each plane meets the line. Without a type, the document's first linear type is used.
        /// </summary>
        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            doc.ExigirTransacao();
            if (view == null || view.Document != doc || view.IsTemplate) throw new Autodesk.Revit.Exceptions.ArgumentException("A vista não serve para cotas.");
            if (references == null || references.Size < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("Uma cota precisa de pelo menos duas referências.");
            XYZ dir = line.Direction, L0 = line.GetEndPoint(0);
            var pontos = new List<XYZ>();
            foreach (Reference r in references)
            {
                if (r == null || r.Documento != doc || !r.Valida) throw new Autodesk.Revit.Exceptions.ArgumentException("Referência inválida para este documento.");
                double cos = r.Normal.DotProduct(dir);
                if (Math.Abs(cos) < 0.9999) throw new Autodesk.Revit.Exceptions.ArgumentException("A referência não é perpendicular à linha de cota.");
                pontos.Add(L0 + dir * (r.Normal.DotProduct(r.Origem - L0) / cos));
            }
            // With no type given, the first DimensionType in element order whose StyleType is
            // Linear is used, and with none the type id stays invalid; Revit uses the document's
            // default dimension type instead.
            var tipo = dimensionType ?? doc.Elementos.OfType<DimensionType>().FirstOrDefault(t => t.StyleType == DimensionStyleType.Linear);
            var d = new Dimension
            {
                linha = line, referencias = references, pontos = pontos, OwnerViewId = view.Id,
                tipoId = tipo?.Id ?? ElementId.InvalidElementId, Category = Category.De(BuiltInCategory.OST_Dimensions),
            };
            d.textos = Enumerable.Range(0, pontos.Count - 1).Select(i => (pontos[i] + pontos[i + 1]) / 2).ToList();
            return doc.Adicionar(d);
        }
    }
}
