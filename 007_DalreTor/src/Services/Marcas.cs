/*
 * Stores riser connection points in the Revit document as short model lines, each carrying the
 * point's data as one string in an extensible-storage field. Criar serializes points onto new
 * lines drawn in a pending line style. Ler scans the model curves and parses that field back.
 * MarcarLigado switches a mark to the connected style, and Remover deletes the marks. The
 * connected flag is never written into the string; it comes from the line style name each time a
 * mark is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI.Selection;

namespace DalreTor.Services
{
    /// <summary>
    /// One connection point. Marca and JaLigado are filled only when the point is read from an
    /// existing mark.
    /// </summary>
    public class PontoLigacao
    {
        public XYZ Pos;
        public XYZ Dir;
        public string Sistema = "";
        public double DiamFt;
        public string TipoTubo = "";
        public string Torre = "";
        public int Prumada;
        public bool JaLigado;
        public ElementId Marca = ElementId.InvalidElementId;

        /// <summary>
        /// Text before the first " - ", e.g. "EG - Esgoto" gives "EG"; without the separator the
        /// whole name is returned.
        /// </summary>
        public string Sigla => Sistema.Contains(" - ") ? Sistema.Substring(0, Sistema.IndexOf(" - ", StringComparison.Ordinal)) : Sistema;
        public string Rotulo => $"{Torre} · P{Prumada}";
        /// <summary>
        /// Feet to whole millimetres, e.g. 0.0833 ft × 304.8 = 25.39, rounded to 25.
        /// </summary>
        public int DiamMm => (int)Math.Round(DiamFt * 304.8);

        static readonly System.Globalization.CultureInfo INV = System.Globalization.CultureInfo.InvariantCulture;
        const double FT = 0.3048;

        /// <summary>
        /// Vectors are written as "x;y;z" with the round-trip format and invariant culture, so LerV
        /// parses them back to the same doubles.
        /// </summary>
        static string V(XYZ v) => string.Join(";", new[] { v.X.ToString("R", INV), v.Y.ToString("R", INV), v.Z.ToString("R", INV) });
        static XYZ LerV(string s)
        {
            var q = s.Split(';');
            return new XYZ(double.Parse(q[0], INV), double.Parse(q[1], INV), double.Parse(q[2], INV));
        }

        /// <summary>
        /// Field order is "v1|Sistema|DiamFt|Dir|TipoTubo|Torre|Prumada|Pos"; Ler depends on these
        /// positions.
        /// </summary>
        public string Serializar() => string.Join("|", new[]
        {
            "v1", Sistema, DiamFt.ToString("R", INV), V(Dir), TipoTubo, Torre, Prumada.ToString(INV), V(Pos)
        });

        public static PontoLigacao? Ler(string? s)
        {
            var p = (s ?? "").Split('|');
            // Returns null for text without the "v1" tag or with fewer than eight fields. A
            // malformed number throws instead.
            if (p.Length < 8 || p[0] != "v1") return null;
            return new PontoLigacao
            {
                Sistema = p[1], DiamFt = double.Parse(p[2], INV), Dir = LerV(p[3]), TipoTubo = p[4],
                Torre = p[5], Prumada = int.Parse(p[6], INV), Pos = LerV(p[7]),
            };
        }

        internal static double Metros(double ft) => ft * FT;
    }

    public static class Marcas
    {
        public const string ESTILO_PENDENTE = "RALNETIX - Ponto de ligação";
        public const string ESTILO_LIGADO = "RALNETIX - Ponto ligado";
        static readonly Guid SCHEMA = new Guid("5f10b715-df01-4f99-99c6-e1e4757ee99e");
        const string CAMPO = "Dados";
        /// <summary>
        /// Metres per foot; dividing a metre value by it gives feet.
        /// </summary>
        const double FT = 0.3048;

        /// <summary>
        /// Reuses the registered schema if there is one; otherwise it builds and registers a schema
        /// with a single string field.
        /// </summary>
        static Schema ObterSchema()
        {
            var s = Schema.Lookup(SCHEMA);
            if (s != null) return s;
            var b = new SchemaBuilder(SCHEMA);
            b.SetSchemaName("RalnetixPontoLigacao");
            b.SetReadAccessLevel(AccessLevel.Public);
            b.SetWriteAccessLevel(AccessLevel.Public);
            b.SetVendorId("WOLV");
            b.SetDocumentation("Ponto de ligação de prumada marcado pelo plugin Ligação de Prumadas (WelvoNix).");
            b.AddSimpleField(CAMPO, typeof(string));
            return b.Finish();
        }

        static PontoLigacao? DaMarca(ModelCurve mc, Schema s)
        {
            if (mc == null) return null;
            try
            {
                // A curve without this entity is not a mark. Any parse exception is caught below
                // and also yields null.
                var ent = mc.GetEntity(s);
                if (ent == null || !ent.IsValid()) return null;
                var p = PontoLigacao.Ler(ent.Get<string>(CAMPO));
                if (p != null)
                {
                    p.Marca = mc.Id;
                    // The connected state is a case-insensitive match against the connected style
                    // name.
                    try { p.JaLigado = string.Equals(mc.LineStyle?.Name, ESTILO_LIGADO, StringComparison.OrdinalIgnoreCase); } catch { }
                }
                return p;
            }
            catch { return null; }
        }

        public static List<PontoLigacao> Ler(Document doc)
        {
            var lista = new List<PontoLigacao>();
            var s = Schema.Lookup(SCHEMA);
            // If the schema was never registered, no mark can exist, and the scan is skipped.
            if (s == null) return lista;
            foreach (var mc in new FilteredElementCollector(doc).OfClass(typeof(CurveElement)).OfType<ModelCurve>())
            {
                var p = DaMarca(mc, s);
                if (p != null) lista.Add(p);
            }
            return lista;
        }

        public static PontoLigacao? DaMarca(Element e)
        {
            var s = Schema.Lookup(SCHEMA);
            return s == null ? null : DaMarca(e as ModelCurve, s);
        }

        public class Filtro : ISelectionFilter
        {
            /// <summary>
            /// Only elements that read as valid marks can be picked; reference picks are always
            /// refused.
            /// </summary>
            public bool AllowElement(Element e) => Marcas.DaMarca(e) != null;
            public bool AllowReference(Reference r, XYZ p) => false;
        }

        /// <summary>
        /// Calls the document-modifying API, so it must run inside an open transaction.
        /// </summary>
        public static int Criar(Document doc, List<PontoLigacao> pontos, out int jaExistiam)
        {
            jaExistiam = 0;
            var existentes = Ler(doc);
            var estilo = EstiloLinha(doc, ESTILO_PENDENTE, new Color(230, 0, 160));
            var schema = ObterSchema();
            var planos = new Dictionary<long, SketchPlane>();
            int criadas = 0;
            foreach (var p in pontos)
            {
                // Skips a point lying within 1 cm (0.01 / 0.3048 ft) of a mark that existed before
                // this call. Marks created in this same loop are not compared.
                if (existentes.Any(e => e.Pos.DistanceTo(p.Pos) < 0.01 / FT)) { jaExistiam++; continue; }
                // Groups planes by Z in thousandths of a foot, e.g. 3.0001 and 3.0004 both give
                // key 3000 and share the first plane created.
                var k = (long)Math.Round(p.Pos.Z * 1000);
                if (!planos.TryGetValue(k, out var plano))
                {
                    plano = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, p.Pos.Z)));
                    planos[k] = plano;
                }
                // The mark is a 0.4 m segment starting at Pos and pointing along Dir.
                var mc = doc.Create.NewModelCurve(Line.CreateBound(p.Pos, p.Pos + p.Dir * (0.4 / FT)), plano);
                if (estilo != null) mc.LineStyle = estilo;
                var ent = new Entity(schema);
                ent.Set(CAMPO, p.Serializar());
                mc.SetEntity(ent);
                criadas++;
            }
            return criadas;
        }

        public static int Remover(Document doc)
        {
            var ids = Ler(doc).Select(p => p.Marca).Where(id => id != ElementId.InvalidElementId).ToList();
            if (ids.Count > 0) doc.Delete(ids);
            return ids.Count;
        }

        public static void MarcarLigado(Document doc, PontoLigacao p)
        {
            try
            {
                if (doc.GetElement(p.Marca) is ModelCurve mc)
                {
                    var e = EstiloLinha(doc, ESTILO_LIGADO, new Color(0, 170, 80));
                    if (e != null) mc.LineStyle = e;
                }
            }
            catch { }
        }

        /// <summary>
        /// Finds or creates a subcategory of Lines with this name. It resets the color and weight 8
        /// on every call and returns null if any step fails.
        /// </summary>
        public static GraphicsStyle? EstiloLinha(Document doc, string nome, Color cor)
        {
            try
            {
                var raiz = doc.Settings.Categories[BuiltInCategory.OST_Lines];
                Category c = raiz.SubCategories.Contains(nome) ? raiz.SubCategories[nome] : doc.Settings.Categories.NewSubcategory(raiz, nome);
                c.LineColor = cor;
                c.SetLineWeight(8, GraphicsStyleType.Projection);
                return c.GetGraphicsStyle(GraphicsStyleType.Projection);
            }
            catch { return null; }
        }
    }
}
