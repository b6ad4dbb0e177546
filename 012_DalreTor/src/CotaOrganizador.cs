/*
 * Rearranges newly created straight dimensions in a Revit view so that their lines and texts keep
 * clear of each other, of device symbols and of dimensions already in the view. All geometry is
 * reduced to axis-aligned boxes and segments in model feet. AdicionarCotasExistentes and Organizar
 * fill shared obstacle lists. Each new dimension is then placed greedily: Candidatos lists
 * possible positions, Custo scores them against the lists, the cheapest is applied to the element,
 * and Ocupar adds its pieces so later dimensions avoid it. Existing dimensions therefore have to
 * be added before Organizar runs. CotaRegistro keeps, in a string field on each view, the unique
 * ids of the dimensions this tool created there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace DalreTor
{
    /// <summary>
    /// Organização das cotas recém-criadas numa vista já dimensionada: afasta as linhas de cota e desloca os
    /// textos para lugares desocupados. Custo = soma ponderada dos conflitos entre as peças (caixas de texto,
    /// linhas de cota e chamadas) mais uma pena por afastamento, escolhida de forma gulosa em ordem de urgência.
    /// </summary>
    internal class CotaOrganizador
    {
        /// <summary>
        /// Horiz only checks that Y0 and Y1 match within 1e-9, so a zero-length segment counts as
        /// horizontal whichever way it was meant to run.
        /// </summary>
        private struct Seg  // horizontal (Y0==Y1) ou vertical (X0==X1), em pés
        {
            public double X0, Y0, X1, Y1;
            public bool Horiz => Math.Abs(Y1 - Y0) < 1e-9;
        }
        /// <summary>
        /// Axis-aligned box, normalised in the constructor so that X0&lt;=X1 and Y0&lt;=Y1 whatever
        /// corner order is passed.
        /// </summary>
        private struct Caixa
        {
            public double X0, Y0, X1, Y1;
            public Caixa(double x0, double y0, double x1, double y1)
            { X0 = Math.Min(x0, x1); Y0 = Math.Min(y0, y1); X1 = Math.Max(x0, x1); Y1 = Math.Max(y0, y1); }
            /// <summary>
            /// The comparisons are strict, so boxes that only share an edge do not overlap.
            /// </summary>
            public bool Sobrepoe(Caixa o) => X0 < o.X1 && o.X0 < X1 && Y0 < o.Y1 && o.Y0 < Y1;
            /// <summary>
            /// Tests the box against the segment's own bounding box. The 1e-9 slack lets a
            /// zero-width vertical or zero-height horizontal segment register, since its min and
            /// max coincide.
            /// </summary>
            public bool Corta(Seg s)
            {
                double x0 = Math.Min(s.X0, s.X1), x1 = Math.Max(s.X0, s.X1);
                double y0 = Math.Min(s.Y0, s.Y1), y1 = Math.Max(s.Y0, s.Y1);
                return x0 < X1 && X0 < x1 + 1e-9 && y0 < Y1 && Y0 < y1 + 1e-9;
            }
        }
        /// <summary>
        /// Working state for one new dimension. "Along" values run in the dimension's direction (X
        /// when horizontal) and "perp" values run across it. SDev and SStop are the two ends of the
        /// measured span, PerpLinha is the current line position, PerpBase is where the witness
        /// lines start, and TOffPerp is the text's offset from the line, which is kept when the
        /// line moves.
        /// </summary>
        private class Item
        {
            public CotaMotor.Proposta P; public Dimension Dim;
            public bool Horiz, Parede;
            public double SDev, SStop, PerpLinha, PerpBase, TAlong0, TOffPerp;
            public XYZ T0;
            public double W, H;
        }

        // pesos dos conflitos e distâncias
        private const double C_TEXTO_TEXTO = 100, C_LINHA_COLINEAR = 100, C_TEXTO_LINHA = 40,
            C_TEXTO_SIMBOLO = 30, C_TEXTO_PROPRIO = 15, C_LINHA_SIMBOLO = 3,
            C_LINHA_CRUZA = 25, C_CHAMADA_CRUZA = 6, PENA_POR_MM_TETO = 0.6;
        private const int NIVEIS_PAREDE = 6;     // 5 mm, 9 mm … 25 mm da face
        private const double PASSO_NIVEL_MM = 4, AFAST_PAREDE_MM = 5;

        private readonly Document _doc;
        /// <summary>
        /// Model feet per paper millimetre at the view scale. For example, scale 50 gives 50/304.8
        /// ≈ 0.164 ft.
        /// </summary>
        private readonly double _mm;
        private readonly double _hTxt;   // altura da caixa do texto
        private readonly double _cTxt;   // pés por caractere

        private readonly List<Caixa> _simbolos = new List<Caixa>();  // símbolos dos dispositivos
        private readonly List<Caixa> _textos = new List<Caixa>();
        private readonly List<Seg> _linhas = new List<Seg>();
        private readonly List<Seg> _chamadas = new List<Seg>();

        public CotaOrganizador(Document doc, int escala, DimensionType tipo)
        {
            _doc = doc;
            _mm = escala / 304.8;
            double tamDoTipo = 2.0 / 304.8;
            double larguraFator = 1.0;
            // If the TEXT_SIZE or TEXT_WIDTH_SCALE parameter is missing, not positive or throws,
            // the defaults of 2 mm text and width factor 1 are kept.
            try
            {
                var pT = tipo?.get_Parameter(BuiltInParameter.TEXT_SIZE);
                if (pT != null && pT.AsDouble() > 0) tamDoTipo = pT.AsDouble();
            }
            catch { }
            try
            {
                var pL = tipo?.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE);
                if (pL != null && pL.AsDouble() > 0) larguraFator = pL.AsDouble();
            }
            catch { }
            // Both figures are estimates in model units. For example, 2 mm text at scale 50 gives
            // a box about 0.377 ft high and about 0.203 ft per character.
            _hTxt = tamDoTipo * escala * 1.15;
            _cTxt = 0.62 * tamDoTipo * larguraFator * escala;
        }

        /// <summary>Cotas horizontais/verticais que já existiam na vista antes das novas — entram como
        /// obstáculos (textos e linhas de cota), para as novas não encostarem nelas.</summary>
        public void AdicionarCotasExistentes(IEnumerable<Dimension> dims)
        {
            foreach (var d in dims)
            {
                // Only straight dimensions lying along X or Y are used, and an exception skips
                // just that one dimension.
                try
                {
                    var ln = d.Curve as Line;
                    if (ln == null) continue;
                    bool horiz = Math.Abs(ln.Direction.X) > 0.999, vert = Math.Abs(ln.Direction.Y) > 0.999;
                    if (!horiz && !vert) continue;
                    // segmentos da cota (uma entidade pode ter vários): (origem, valor, texto, textString)
                    var segs = new List<(XYZ o, double? v, XYZ t, string s)>();
                    // A multi-segment dimension contributes one line and one text box per segment.
                    if (d.NumberOfSegments > 1)
                        foreach (DimensionSegment ds in d.Segments)
                            segs.Add((ds.Origin, ds.Value, ds.TextPosition, ds.ValueString));
                    else segs.Add((d.Origin, d.Value, d.TextPosition, d.ValueString));
                    foreach (var (o, v, t, s) in segs)
                    {
                        if (o == null || v == null) continue;
                        double along = Ao(horiz, o), perp = Pe(horiz, o);
                        // The origin is taken as the midpoint of the span. For example, along 10
                        // with value 4 gives a line from 8 to 12.
                        _linhas.Add(Montar(horiz, along - v.Value / 2, perp, along + v.Value / 2, perp));
                        if (t != null)
                        {
                            // The text width is estimated from the character count, counting 4
                            // characters when the string is empty. For vertical dimensions the box
                            // is turned so that its width runs along Y.
                            double tw = (string.IsNullOrEmpty(s) ? 4 : s.Length) * _cTxt + 0.8 * _mm;
                            _textos.Add(horiz
                                ? new Caixa(t.X - tw / 2, t.Y - _hTxt / 2, t.X + tw / 2, t.Y + _hTxt / 2)
                                : new Caixa(t.X - _hTxt / 2, t.Y - tw / 2, t.X + _hTxt / 2, t.Y + tw / 2));
                        }
                    }
                }
                catch { }
            }
        }

        /// <returns>Relatório em texto, já com o custo dos conflitos antes/depois.</returns>
        public string Organizar(List<CotaMotor.Proposta> props, List<CotaMotor.Disp> disps)
        {
            var rel = new System.Text.StringBuilder();

            // símbolos dos dispositivos: caixas de ~4 a ~5,6 mm
            foreach (var disp in disps)
            {
                // A wall device gets a 5.6 mm box shifted 2.5 mm toward the room, and any other
                // device gets a 4 mm box centred on its point.
                if (disp.ParaSala != null)
                {
                    var c = disp.P + disp.ParaSala * (2.5 * _mm);
                    _simbolos.Add(new Caixa(c.X - 2.8 * _mm, c.Y - 2.8 * _mm, c.X + 2.8 * _mm, c.Y + 2.8 * _mm));
                }
                else _simbolos.Add(new Caixa(disp.P.X - 2 * _mm, disp.P.Y - 2 * _mm, disp.P.X + 2 * _mm, disp.P.Y + 2 * _mm));
            }

            int inclinadas = 0;
            var itens = new List<Item>();
            foreach (var p in props)
            {
                // Invalid elements are skipped silently, while inclined ones are counted for the
                // report.
                if (p.Dim == null || !p.Dim.IsValidObject) continue;
                bool horiz = Math.Abs(p.Dir.X) > 0.999, vert = Math.Abs(p.Dir.Y) > 0.999;
                if (!horiz && !vert) { inclinadas++; continue; }   // direção deveria ser ±eixo; se não, não mexer
                XYZ t0;
                try { t0 = p.Dim.TextPosition; } catch { continue; }
                if (t0 == null) continue;
                string tstr = "";
                try { tstr = p.Dim.ValueString ?? ""; } catch { }
                // The fallback string only serves to size the text box.
                if (tstr.Length == 0) tstr = "0,00";
                double val = p.ValorFinal;
                itens.Add(new Item
                {
                    P = p, Dim = p.Dim, Horiz = horiz, Parede = p.D.ParaSala != null,
                    SDev = Ao(horiz, p.D.P), PerpLinha = Pe(horiz, p.PontoLinha),
                    PerpBase = Pe(horiz, p.BaseLinha ?? p.D.P),
                    T0 = t0,
                    W = tstr.Length * _cTxt + 0.8 * _mm,   // + margem
                    H = _hTxt,
                    SStop = Ao(horiz, p.D.P) + Ao(horiz, p.Dir) * val
                });
                // TAlong0 and TOffPerp are taken from the original text position, so candidates
                // keep the text's offset from the line and, by default, its place along it.
                var it = itens[itens.Count - 1];
                it.TAlong0 = Ao(horiz, t0);
                it.TOffPerp = Pe(horiz, t0) - it.PerpLinha;
            }

            int movLinha = 0, movTexto = 0, falhas = 0;
            double custoAntes = 0, custoDepois = 0;
            // gulosa em ordem de urgência: paredes primeiro, depois as demais
            foreach (var it in itens.Where(i => i.Parede).OrderBy(i => Math.Abs(i.SStop - i.SDev))
                                    .Concat(itens.Where(i => !i.Parede).OrderBy(i => Math.Abs(i.SStop - i.SDev))))
            {
                // Because melhor starts at MaxValue, the first candidate always wins at first. A
                // later one must be cheaper by more than 1e-9, so on a tie the earlier candidate
                // is kept.
                double melhor = double.MaxValue, bestP = it.PerpLinha, bestA = it.TAlong0, custoAtual = double.NaN;
                foreach (var (tp, ta, pena) in Candidatos(it))
                {
                    double c = Custo(it, tp, ta) + pena;
                    // The cost of the untouched position, without its penalty, is taken from the
                    // matching candidate when one exists; otherwise it is computed below.
                    if (Math.Abs(tp - it.PerpLinha) < 1e-6 && Math.Abs(ta - it.TAlong0) < 1e-6) custoAtual = c - pena;
                    if (c < melhor - 1e-9) { melhor = c; bestP = tp; bestA = ta; }
                }
                if (double.IsNaN(custoAtual)) custoAtual = Custo(it, it.PerpLinha, it.TAlong0);
                custoAntes += custoAtual;

                double dp = bestP - it.PerpLinha, da = bestA - it.TAlong0;
                try
                {
                    var mv = it.Horiz ? new XYZ(0, dp, 0) : new XYZ(dp, 0, 0);
                    // Only the perpendicular offset moves the element itself. The text is
                    // repositioned only when its along coordinate changes, to T0 plus both
                    // offsets.
                    if (Math.Abs(dp) > 1e-6) { ElementTransformUtils.MoveElement(_doc, it.Dim.Id, mv); movLinha++; }
                    if (Math.Abs(da) > 1e-6)
                    {
                        var shift = it.Horiz ? new XYZ(da, 0, 0) : new XYZ(0, da, 0);
                        it.Dim.TextPosition = it.T0 + mv + shift;
                        movTexto++;
                    }
                }
                catch { falhas++; bestP = it.PerpLinha; bestA = it.TAlong0; }

                // This is computed before Ocupar, so the item's own pieces are not yet in the
                // lists, and the line-over-symbol term is left out of this total.
                custoDepois += Custo(it, bestP, bestA, contarSoOutros: true);
                Ocupar(it, bestP, bestA);
            }

            rel.AppendLine($"organização: {itens.Count} cota(s) · linha afastada em {movLinha} · texto deslocado em {movTexto}" +
                (falhas > 0 ? $" · {falhas} não puderam ser movidas" : "") +
                (inclinadas > 0 ? $" · {inclinadas} inclinada(s) fora da organização" : ""));
            rel.AppendLine($"   conflitos (custo): antes ~{custoAntes:0} · depois ~{custoDepois:0}");
            return rel.ToString();
        }

        /// <summary>Candidatos (posição perpendicular da linha em pés, posição do texto ao longo, pena):
        /// nas paredes, níveis a partir da face; nas demais, afastamentos da linha de base para os dois lados.
        /// Com folga, o texto também é deslocado ao longo da cota.</summary>
        private static readonly double[] AFAST_TETO_MM = { 3, 7, 11, 15, 20, 25, 30 };

        private IEnumerable<(double tp, double ta, double pena)> Candidatos(Item it)
        {
            // Maps a fraction to a point along the span. For example, 0.3 of a span from 2 to 12
            // ft gives 5 ft.
            double Fx(double t) => it.SDev + (it.SStop - it.SDev) * t;
            bool mover = Math.Abs(it.SStop - it.SDev) > 2.2 * it.W;  // texto encaixado: não desloca ao longo
            // A missing normal falls back to BasisY, and a missing base falls back to the device
            // point.
            var n = it.P.NormalLinha ?? XYZ.BasisY;
            var baseL = it.P.BaseLinha ?? it.P.D.P;
            if (it.Parede)
            {
                for (int i = 0; i < NIVEIS_PAREDE; i++)
                {
                    // Wall levels sit 5, 9, … 25 mm from the base along the normal, with a penalty
                    // of 4 per level and 3 more when the text is shifted. For example, level 2 is
                    // at 13 mm with penalty 8, or 11 when shifted.
                    double tp = Pe(it.Horiz, baseL + n * ((AFAST_PAREDE_MM + PASSO_NIVEL_MM * i) * _mm));
                    yield return (tp, it.TAlong0, i * 4);
                    if (mover)
                    {
                        yield return (tp, Fx(0.3), i * 4 + 3);
                        yield return (tp, Fx(0.7), i * 4 + 3);
                    }
                }
            }
            else
            {
                foreach (var sinal in new[] { 1.0, -1.0 })
                    foreach (var afast in AFAST_TETO_MM)
                    {
                        double tp = Pe(it.Horiz, baseL + n * (sinal * afast * _mm));
                        // Other dimensions try both sides of the base from 3 to 30 mm. The penalty
                        // is 0.6 per mm beyond 3, plus 2 on the negative side. For example, −11 mm
                        // gives 2 + 8×0.6 = 6.8.
                        double pena = (sinal < 0 ? 2 : 0) + (afast - AFAST_TETO_MM[0]) * PENA_POR_MM_TETO;
                        yield return (tp, it.TAlong0, pena);
                        if (mover)
                        {
                            yield return (tp, Fx(0.3), pena + 3);
                            yield return (tp, Fx(0.7), pena + 3);
                        }
                    }
            }
        }

        /// <summary>
        /// Builds the candidate's text box, dimension line and both witness lines, then adds a
        /// weight for each conflict with the shared lists. Those lists hold the existing dimensions
        /// and the new ones already placed. Every obstacle that matches adds its weight, so a
        /// single candidate can collect several.
        /// </summary>
        private double Custo(Item it, double perp, double along, bool contarSoOutros = false)
        {
            var a = Texto(it, perp, along);
            var L = Linha(it, perp);
            var c1 = Chamada(it, it.SDev, perp);
            var c2 = Chamada(it, it.SStop, perp);
            double k = 0;
            // peças já decididas desta organização
            foreach (var o in _textos)
            {
                if (a.Sobrepoe(o)) k += C_TEXTO_TEXTO;
            }
            foreach (var o in _linhas)
            {
                if (a.Corta(o)) k += C_TEXTO_LINHA;
                if (Colinear(o, L)) k += C_LINHA_COLINEAR;
                if (Cruza(o, L)) k += C_LINHA_CRUZA;   // linha de cota cruzando outra
                if (Cruza(o, c1) || Cruza(o, c2)) k += C_CHAMADA_CRUZA;
            }
            foreach (var o in _chamadas)
            {
                if (a.Corta(o)) k += C_TEXTO_LINHA;
                if (Cruza(o, L)) k += C_CHAMADA_CRUZA;
            }
            // textos já ocupados sobre a linha e as chamadas; símbolos sob o texto e a linha
            foreach (var o in _textos)
            {
                if (o.Corta(L)) k += C_TEXTO_LINHA;
                if (o.Corta(c1) || o.Corta(c2)) k += C_TEXTO_SIMBOLO;
            }
            foreach (var o in _simbolos)
            {
                if (a.Sobrepoe(o)) k += C_TEXTO_SIMBOLO;
                if (!contarSoOutros && o.Corta(L)) k += C_LINHA_SIMBOLO;
            }
            // o próprio texto dentro de uma cota curta demais para ele
            double x0 = Math.Min(it.SDev, it.SStop), x1 = Math.Max(it.SDev, it.SStop);
            // This applies when the text centre lies strictly inside the span and the span is
            // shorter than the text width plus 1.5 mm. For example, at scale 50 with W = 1.0 ft, a
            // 1.1 ft span is less than 1.246 ft, which adds 15.
            if (along > x0 && along < x1 && (x1 - x0) < it.W + 1.5 * _mm) k += C_TEXTO_PROPRIO;
            return k;
        }

        /// <summary>
        /// Records the chosen pieces in the shared lists; Organizar calls this after each decision,
        /// so later items are scored against it.
        /// </summary>
        private void Ocupar(Item it, double perp, double along)
        {
            _textos.Add(Texto(it, perp, along));
            _linhas.Add(Linha(it, perp));
            _chamadas.Add(Chamada(it, it.SDev, perp));
            _chamadas.Add(Chamada(it, it.SStop, perp));
        }

        /// <summary>
        /// Returns a box centred at the along position and at the line plus TOffPerp, turned for
        /// vertical dimensions.
        /// </summary>
        private Caixa Texto(Item it, double perp, double along)
        {
            double p = perp + it.TOffPerp;
            return it.Horiz
                ? new Caixa(along - it.W / 2, p - it.H / 2, along + it.W / 2, p + it.H / 2)
                : new Caixa(p - it.H / 2, along - it.W / 2, p + it.H / 2, along + it.W / 2);
        }

        private Seg Linha(Item it, double perp) => Montar(it.Horiz, it.SDev, perp, it.SStop, perp);
        private Seg Chamada(Item it, double along, double perp)
        {
            // The witness line runs from PerpBase to 1 mm beyond the line, on the side away from
            // the base. When the line sits on the base, Math.Sign gives 0 and the segment has zero
            // length.
            double d = perp + Math.Sign(perp - it.PerpBase) * 1.0 * _mm;
            return Montar(it.Horiz, along, it.PerpBase, along, d);
        }
        private static Seg Montar(bool horiz, double a0, double p0, double a1, double p1)
            => horiz ? new Seg { X0 = a0, Y0 = p0, X1 = a1, Y1 = p1 } : new Seg { X0 = p0, Y0 = a0, X1 = p1, Y1 = a1 };

        /// <summary>
        /// Only perpendicular pairs can cross, and the crossing must lie more than 0.5 mm inside
        /// both segments. So a witness line meeting its own dimension line at the end does not
        /// count.
        /// </summary>
        private bool Cruza(Seg a, Seg b)
        {
            if (a.Horiz == b.Horiz) return false;
            var h = a.Horiz ? a : b; var v = a.Horiz ? b : a;
            double m = 0.5 * _mm;
            double hx0 = Math.Min(h.X0, h.X1), hx1 = Math.Max(h.X0, h.X1);
            double vy0 = Math.Min(v.Y0, v.Y1), vy1 = Math.Max(v.Y0, v.Y1);
            return v.X0 > hx0 + m && v.X0 < hx1 - m && h.Y0 > vy0 + m && h.Y0 < vy1 - m;
        }

        /// <summary>
        /// Two segments are colinear when they have the same orientation, lie less than 1 mm apart
        /// across, and overlap by more than 1 mm along.
        /// </summary>
        private bool Colinear(Seg a, Seg b)
        {
            if (a.Horiz != b.Horiz) return false;
            if (a.Horiz)
                return Math.Abs(a.Y0 - b.Y0) < 1 * _mm
                    && Math.Min(Math.Max(a.X0, a.X1), Math.Max(b.X0, b.X1)) - Math.Max(Math.Min(a.X0, a.X1), Math.Min(b.X0, b.X1)) > 1 * _mm;
            return Math.Abs(a.X0 - b.X0) < 1 * _mm
                    && Math.Min(Math.Max(a.Y0, a.Y1), Math.Max(b.Y0, b.Y1)) - Math.Max(Math.Min(a.Y0, a.Y1), Math.Min(b.Y0, b.Y1)) > 1 * _mm;
        }

        /// <summary>
        /// Returns the along coordinate or the perp coordinate of a point for the given
        /// orientation.
        /// </summary>
        private static double Ao(bool horiz, XYZ p) => horiz ? p.X : p.Y;
        private static double Pe(bool horiz, XYZ p) => horiz ? p.Y : p.X;
    }

    /// <summary>Registro, por vista, das cotas criadas por esta ferramenta (via Extensible Storage). É por
    /// esse registro que se sabe o que o plugin criou nesta vista.</summary>
    internal static class CotaRegistro
    {
        private static readonly Guid SCHEMA = new Guid("82fa8bce-0743-494c-982b-e079c05e585f");
        private const string CAMPO = "Cotas";

        /// <summary>
        /// Returns the registered schema, or builds one with a single public string field.
        /// </summary>
        private static Autodesk.Revit.DB.ExtensibleStorage.Schema ObterSchema()
        {
            var s = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SCHEMA);
            if (s != null) return s;
            var b = new Autodesk.Revit.DB.ExtensibleStorage.SchemaBuilder(SCHEMA);
            b.SetSchemaName("RalnetixCotaEle");
            b.SetReadAccessLevel(Autodesk.Revit.DB.ExtensibleStorage.AccessLevel.Public);
            b.SetWriteAccessLevel(Autodesk.Revit.DB.ExtensibleStorage.AccessLevel.Public);
            b.SetVendorId("WOLV");
            b.SetDocumentation("Cotas criadas pelo plugin Cota ELE (Ralnetix Hub) nesta vista.");
            b.AddSimpleField(CAMPO, typeof(string));
            return b.Finish();
        }

        /// <summary>Ids das cotas registradas nesta vista que ainda existem lá.</summary>
        public static List<ElementId> Ler(Document doc, View v)
        {
            var ids = new List<ElementId>();
            try
            {
                // Only Lookup is used here, so reading never creates the schema, and a view
                // without a registration yields an empty list.
                var schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SCHEMA);
                if (schema == null) return ids;
                var ent = v.GetEntity(schema);
                if (ent == null || !ent.IsValid()) return ids;
                // The field holds unique ids separated by ';'. Only those that still resolve to a
                // Dimension owned by this view are returned, and an exception returns whatever was
                // collected so far.
                string txt = ent.Get<string>(CAMPO) ?? "";
                foreach (string u in txt.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var el = doc.GetElement(u);
                    if (el is Dimension && el.OwnerViewId == v.Id) ids.Add(el.Id);
                }
            }
            catch { }
            return ids;
        }

        public static int Contar(Document doc, View v) => Ler(doc, v).Count;

        /// <summary>
        /// Replaces the whole field, dropping ids that no longer resolve and removing duplicates.
        /// SetEntity changes the document, so a transaction must be open.
        /// </summary>
        public static void Gravar(Document doc, View v, IEnumerable<ElementId> ids)
        {
            var schema = ObterSchema();
            var uniques = ids.Select(id => doc.GetElement(id)).Where(e => e != null)
                             .Select(e => e.UniqueId).Distinct();
            var ent = new Autodesk.Revit.DB.ExtensibleStorage.Entity(schema);
            ent.Set(CAMPO, string.Join(";", uniques));
            v.SetEntity(ent);
        }
    }
}
