// FiacaoDiagnostico — leitura pura do modelo, sem alterar nada.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Electrical;

namespace DalreTor.Services
{
    /// <summary>
    /// Gerar builds a plain-text report and a short bullet summary from a Revit document and an
    /// optional view, without starting any transaction. The report moves through four sections: the
    /// view's scale and annotation fitness, every electrical circuit with its panel and elements,
    /// the conduit network assembled by Rede with each unconnected connector end, and the wiring
    /// families, each opened with EditFamily and described by RaioX. Each section appends its
    /// detail to the shared StringBuilder and adds one line to the summary list. Almost every model
    /// read goes through Try or a local try/catch, so a failing read prints a default such as "?"
    /// or 0 and the report continues. RaioX also fills a GUID-keyed dictionary of shared
    /// parameters, which Gerar prints once after all families have been processed.
    /// </summary>
    public static class FiacaoDiagnostico
    {
        /// <summary>
        /// Every number printed with an explicit format or parsed in Ordem uses the invariant
        /// culture, so decimals use "." whatever the Revit session's locale is.
        /// </summary>
        private static readonly CultureInfo INV = CultureInfo.InvariantCulture;

        /// <summary>
        /// Revit stores lengths in feet, so multiplying by this factor gives metres; 3.2808 ft ×
        /// 0.3048 ≈ 1.0 m.
        /// </summary>
        private const double FT = 0.3048;

        /// <summary>
        /// Relatório do modelo para entender a fiação: a vista, os circuitos e seus elementos, a rede de
        /// eletrodutos e as famílias de fiação. Não altera nada (nenhuma transação). resumo = linhas "• ".
        /// </summary>
        public static string Gerar(Document doc, View vista, out string resumo)
        {
            var sb = new StringBuilder();
            var res = new List<string>();
            // When there is no view, or reading Scale throws, this is 0, and Papel then falls back
            // to a 1:100 scale.
            int escala = SafeScale(vista);
            sb.AppendLine($"RALNETIX — FIAÇÃO AUTOMÁTICA — DIAGNÓSTICO ({System.DateTime.Now:yyyy-MM-dd HH:mm:ss}) · arquivo '{doc.Title}'");

            // ---- vista ----
            sb.AppendLine();
            sb.AppendLine("=== VISTA ===");
            if (vista == null) { sb.AppendLine("  nenhuma vista ativa"); res.Add("nenhuma vista ativa"); }
            else
            {
                // The view is treated as accepting annotation only when it is not a template and
                // is either a plan or a section.
                bool papel = !vista.IsTemplate && (vista is ViewPlan || vista is ViewSection);
                sb.AppendLine($"  '{vista.Name}' ({vista.GetType().Name}) · escala 1:{escala} · "
                              + (papel ? "aceita a anotação" : "não é planta nem corte: a anotação não roda nela"));
                // 1/FT ≈ 3.2808 ft; at 1:50, Papel gives 3.2808 × 304.8 / 50 = 20.0 mm.
                sb.AppendLine($"  1 m do modelo = {Papel(1 / FT, escala).ToString("0.0", INV)} mm no papel");
                // Counts the view's instances whose type is a FamilySymbol from the
                // Anotador.FAMILIA family; if the collector throws, 0 is reported.
                int simbolos = Try(() => new FilteredElementCollector(doc, vista.Id).WhereElementIsNotElementType()
                    .Count(x => FamiliaDe(doc, x) == Anotador.FAMILIA), 0);
                sb.AppendLine($"  símbolos '{Anotador.FAMILIA}' na vista: {simbolos}");
                res.Add($"vista '{vista.Name}' (1:{escala}): " + (papel ? "aceita a anotação" : "não é planta nem corte"));
            }

            // ---- circuitos ----
            var eletrodutos = new FilteredElementCollector(doc).OfClass(typeof(Conduit)).ToElements()
                .Select(e => Try(() => (e.Location as LocationCurve)?.Curve, null)).Where(c => c != null).ToList();
            // Circuits are ordered by the numeric value of the first comma-separated part of
            // CircuitNumber. Numbers that cannot be parsed sort after all the others.
            var circuitos = new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>()
                .OrderBy(c => Ordem(Try(() => c.CircuitNumber, ""))).ToList();
            sb.AppendLine();
            sb.AppendLine("=== CIRCUITOS ===");
            int forca = 0, nElementos = 0;
            foreach (var c in circuitos)
            {
                // Only power circuits increase forca, and forca only feeds the summary line; other
                // circuit types are still listed.
                bool ehForca = Try(() => c.SystemType == ElectricalSystemType.PowerCircuit, false);
                if (ehForca) forca++;
                var painel = Try(() => (Element)c.BaseEquipment, null);
                var els = Elementos(c);
                nElementos += els.Count;
                sb.AppendLine($"circuito {Try(() => c.PanelName, "?")}-{Try(() => c.CircuitNumber, "?")} (id {c.Id.Value}) · {Try(() => c.SystemType.ToString(), "?")}"
                              + (ehForca ? "" : " (não é de força: fora do cálculo)")
                              + $" · {Try(() => c.PolesNumber, 0)} polo(s) · fiação '{Try(() => c.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_SIZE_PARAM)?.AsString(), "") ?? ""}'"
                              + $" (seção da fase {Calculo.SecaoFase(c)}) · {els.Count} elemento(s)");
                // The panel, when there is one, is printed first and tagged QUADRO, followed by
                // the circuit's elements.
                foreach (var e in (painel != null ? new[] { painel } : new Element[0]).Concat(els))
                {
                    var centro = Centro(e);
                    var conectores = Conectores(e).Cast<Connector>().ToList();
                    // A value of -1 marks "no centre or no conduits". Otherwise this is the
                    // smallest plan (XY) distance from the element's centre to any conduit curve,
                    // converted from feet to metres; Z is ignored.
                    double perto = centro == null || eletrodutos.Count == 0 ? -1
                        : eletrodutos.Min(cv => DistPlanta(centro, cv.GetEndPoint(0), cv.GetEndPoint(1))) * FT;
                    string idInt = IdInterruptor(e);
                    sb.AppendLine($"  {(e == painel ? "QUADRO" : "·")} [{Cat(e)}] {Fam(e)} id {e.Id.Value} em {Pt(centro)}"
                                  + (idInt.Length > 0 ? $" · interruptor '{idInt}'" : "")
                                  + $" · {conectores.Count} conector(es), {conectores.Count(x => Try(() => x.IsConnected, false))} ligado(s)"
                                  + $" · circuitos {CircuitosDe(e)}"
                                  + (perto < 0 ? " · nenhum eletroduto" : $" · eletroduto mais perto a {perto.ToString("0.00", INV)} m em planta"));
                }
            }
            res.Add($"{forca} circuito(s) de força de {circuitos.Count}, {nElementos} elemento(s) neles");

            // ---- rede de eletrodutos ----
            var rede = Rede.Montar(doc);
            var trechos = rede.Trechos();
            sb.AppendLine();
            sb.AppendLine("=== REDE DE ELETRODUTOS ===");
            // Nodes that are neither conduits nor fittings are reported as "points", so the three
            // counts add up to Nos.Count.
            int nEletrodutos = rede.Nos.Values.Count(Rede.EhEletroduto), nConexoes = rede.Nos.Values.Count(Rede.EhConexao);
            sb.AppendLine($"  {rede.Nos.Count} nó(s): {nEletrodutos} eletroduto(s), {nConexoes} conexão(ões), {rede.Nos.Count - nEletrodutos - nConexoes} ponto(s)"
                          + $" · {rede.LigacoesPorProximidade} ligação(ões) por proximidade · {trechos.Values.Distinct().Count()} trecho(s)");
            // Candidate "nearest points" for loose ends are the family instances that are not
            // fittings and whose model bounding box could be read.
            var pontos = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).ToElements()
                .Where(p => !Rede.EhConexao(p)).Select(p => (p, bb: Try(() => p.get_BoundingBox(null), null))).Where(t => t.bb != null).ToList();
            int soltas = 0;
            foreach (var no in rede.Nos.Values.OrderBy(n => n.Id.Value))
            {
                // Only conduits and fittings get their own line; the other nodes appear only in
                // the header counts.
                if (!Rede.EhEletroduto(no) && !Rede.EhConexao(no)) continue;
                var cv = Try(() => (no.Location as LocationCurve)?.Curve, null);
                sb.AppendLine($"  {(Rede.EhEletroduto(no) ? "eletroduto" : "conexão")} {no.Id.Value} · {Fam(no)}"
                              + (trechos.TryGetValue(no.Id.Value, out int t) ? $" · trecho {t}" : "")
                              + (cv == null ? "" : $" · {(cv.Length * FT).ToString("0.00", INV)} m ({Papel(cv.Length, escala).ToString("0", INV)} mm no papel) de {Pt(cv.GetEndPoint(0))} a {Pt(cv.GetEndPoint(1))}"));
                foreach (Connector c in Conectores(no))
                {
                    // Reference connectors and connected ones are skipped. A connector whose
                    // IsConnected throws counts as loose, because Try returns false.
                    if (c.ConnectorType == ConnectorType.Reference || Try(() => c.IsConnected, false)) continue;
                    soltas++;
                    var o = Try(() => c.Origin, null);
                    // When the origin is unknown, the default tuple has a null element, so the
                    // "nearest point" text is left out.
                    var maisPerto = o == null ? default : pontos.OrderBy(x => Dist(o, x.bb)).FirstOrDefault();
                    sb.AppendLine($"      ponta solta em {Pt(o)}"
                                  + (maisPerto.p == null ? "" : $" · ponto mais perto: {Fam(maisPerto.p)} ({maisPerto.p.Id.Value}) a {(Dist(o, maisPerto.bb) * FT * 1000).ToString("0", INV)} mm"));
                }
            }
            res.Add($"rede: {rede.Nos.Count} nó(s), {nEletrodutos} eletroduto(s), {soltas} ponta(s) solta(s), {rede.LigacoesPorProximidade} ligação(ões) por proximidade");

            // ---- famílias de fiação ----
            sb.AppendLine();
            sb.AppendLine("=== FAMÍLIAS DE FIAÇÃO ===");
            // The template family names returned by AnotadorTags.LerMoldes widen the family
            // filter; that call also receives sb.
            var tags = new HashSet<string>(AnotadorTags.LerMoldes(doc, sb).Select(m => m.Familia));
            // A family qualifies if it is the annotation symbol family, a template family, or if
            // its accent-stripped uppercase name contains FIACAO, so "Fiação" matches.
            var familias = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .Where(f => f.Name == Anotador.FAMILIA || tags.Contains(f.Name) || Norm(f.Name).Contains("FIACAO"))
                .OrderBy(f => f.Name).ToList();
            // Keyed by GUID; the name, data type and source family are taken from the first family
            // in which the GUID is found.
            var compartilhados = new Dictionary<System.Guid, (string nome, string tipoDado, string origem)>();
            foreach (var f in familias)
            {
                Document fd = null;
                // EditFamily opens a separate family document. The finally block closes it without
                // saving even when RaioX throws, and any error from Close is swallowed.
                try { fd = doc.EditFamily(f); RaioX(fd, sb, compartilhados); }
                catch (System.Exception ex) { sb.AppendLine($"### FAMÍLIA '{f.Name}': não consegui abrir ({ex.Message})"); }
                finally { try { fd?.Close(false); } catch { } }
            }
            if (compartilhados.Count > 0)
            {
                sb.AppendLine("--- parâmetros compartilhados ---");
                foreach (var kv in compartilhados.OrderBy(kv => kv.Value.nome))
                    sb.AppendLine($"  '{kv.Value.nome}' · GUID {kv.Key} · {kv.Value.tipoDado} · de '{kv.Value.origem}'");
            }
            res.Add(familias.Count == 0 ? $"nenhuma família de fiação carregada (nem o símbolo '{Anotador.FAMILIA}')"
                                        : "famílias de fiação: " + string.Join(", ", familias.Select(f => "'" + f.Name + "'")));

            // Each summary line is prefixed with "• " and the lines are joined with the platform
            // newline.
            resumo = string.Join(System.Environment.NewLine, res.Select(r => "• " + r));
            return sb.ToString();
        }
        /// <summary>
        /// RaioX appends to sb a description of one family document: its shared parameters, types,
        /// parameter values per type, text elements, counts of curve and filled-region geometry by
        /// subcategory, and nested instances with their parameters.
        /// </summary>
        private static void RaioX(Document fd, StringBuilder sb,
                                  Dictionary<System.Guid, (string nome, string tipoDado, string origem)> compartilhados)
        {
            var fm = fd.FamilyManager;
            sb.AppendLine($"### FAMÍLIA '{fd.Title}' · categoria {Try(() => fd.OwnerFamily.FamilyCategory.Name, "?")}");
            foreach (SharedParameterElement sp in new FilteredElementCollector(fd).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>())
            {
                var td = Try(() => sp.GetDefinition()?.GetDataType()?.TypeId, "?");
                sb.AppendLine($"  PARÂMETRO COMPARTILHADO '{sp.Name}' · GUID {sp.GuidValue} · {td}");
                // If several families share a GUID, the first one stays in the dictionary; each
                // family still prints its own line above.
                if (!compartilhados.ContainsKey(sp.GuidValue)) compartilhados[sp.GuidValue] = (sp.Name, td, fd.Title);
            }
            var tipos = fm.Types.Cast<FamilyType>().ToList();
            sb.AppendLine($"  tipos ({tipos.Count}): {string.Join(" | ", tipos.Select(t => t.Name))}");
            foreach (FamilyParameter p in fm.GetParameters())
            {
                // For each parameter, values are shown for at most the first 12 types so the line
                // stays bounded.
                var por = string.Join(" | ", tipos.Take(12).Select(t =>
                {
                    // Readers are tried in turn: formatted value, then string, then integer. Null
                    // or an exception moves on to the next reader, and "" is used when all of them
                    // fail.
                    string v = Try(() => t.AsValueString(p), null) ?? Try(() => t.AsString(p), null) ?? Try(() => t.AsInteger(p) is int i ? i.ToString(INV) : null, "");
                    return t.Name + "=" + v;
                }));
                sb.AppendLine($"  parâmetro '{p.Definition.Name}' ({(p.IsInstance ? "inst" : "tipo")}, {p.StorageType}{(p.IsShared ? ", compartilhado" : "")})"
                              + (string.IsNullOrEmpty(p.Formula) ? "" : $" · fórmula {p.Formula}") + " · " + por);
            }
            // texto cru da família
            foreach (var el in new FilteredElementCollector(fd).WhereElementIsNotElementType())
            {
                if (el is TextElement te)
                    sb.AppendLine($"  TEXTO [{el.GetType().Name}] id {el.Id.Value}: '{Try(() => te.Text, "").Replace("\r", " ").Replace("\n", " ")}' em {Pt(Try(() => te.Coord, null))}");
            }
            // geometria por classe × subcategoria
            var geo = new Dictionary<string, int>();
            foreach (var el in new FilteredElementCollector(fd).WhereElementIsNotElementType())
            {
                // Only curve elements and filled regions are counted; other elements are ignored
                // here.
                if (!(el is CurveElement) && !(el is FilledRegion)) continue;
                // This label stays when the subcategory parameter is missing, is not tied to a
                // family parameter, or reading it throws.
                string sub = "(sempre visível)";
                try
                {
                    var vp = el.get_Parameter(BuiltInParameter.FAMILY_ELEM_SUBCATEGORY);
                    var fp = vp == null ? null : fm.GetAssociatedFamilyParameter(vp);
                    if (fp != null) sub = fp.Definition.Name;
                }
                catch { }
                sub = el.GetType().Name + " ← " + sub;
                // The key joins the class name and the label, so three lines driven by the same
                // family parameter become one "3 × ModelLine ← name" row.
                geo[sub] = geo.TryGetValue(sub, out int n) ? n + 1 : 1;
            }
            foreach (var k in geo.OrderBy(k => k.Key)) sb.AppendLine($"  {k.Value} × {k.Key}");
            // aninhadas e os parâmetros das instâncias
            foreach (FamilyInstance fi in new FilteredElementCollector(fd).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                sb.AppendLine($"  ANINHADA '{Try(() => fi.Symbol.Family.Name + " : " + fi.Symbol.Name, "?")}' id {fi.Id.Value} em {Pt(Try(() => (fi.Location as LocationPoint)?.Point, null))}");
                foreach (Parameter p in fi.Parameters)
                {
                    // Parameters without a definition are skipped, and so are built-in parameters,
                    // which have negative ids.
                    if (p.Definition == null || p.Id.Value < 0) continue;
                    string assoc = Try(() => fm.GetAssociatedFamilyParameter(p)?.Definition.Name, "") ?? "";
                    sb.AppendLine($"      '{p.Definition.Name}' = '{Valor(p)}'" + (assoc.Length > 0 ? $" ← '{assoc}'" : ""));
                }
            }
        }


        /// <summary>
        /// Any exception from f gives padrao instead, which is how one failing read leaves the rest
        /// of the report intact.
        /// </summary>
        private static T Try<T>(System.Func<T> f, T padrao) { try { return f(); } catch { return padrao; } }
        private static string FamiliaDe(Document doc, Element x)
            => Try(() => doc.GetElement(x.GetTypeId()) is FamilySymbol s ? s.FamilyName : null, "") ?? "";

        // distância em planta entre um ponto e o segmento
        private static double DistPlanta(XYZ p, XYZ a, XYZ b)
        {
            // The point is projected onto segment ab in XY, with t clamped to [0,1]; a zero-length
            // segment uses t = 0, i.e. point a. Example: p=(1,1), a=(0,0), b=(2,0) gives t=0.5,
            // nearest (1,0), distance 1.
            double dx = b.X - a.X, dy = b.Y - a.Y, l2 = dx * dx + dy * dy;
            double t = l2 < 1e-12 ? 0 : System.Math.Max(0, System.Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / l2));
            double ex = a.X + t * dx - p.X, ey = a.Y + t * dy - p.Y;
            return System.Math.Sqrt(ex * ex + ey * ey);
        }
        // escala real do desenho: tamanho no papel = tamanho real ÷ escala (pés → mm no papel)
        private static double Papel(double pes, int escala) => pes * 304.8 / (escala > 0 ? escala : 100);
        private static int SafeScale(View v) { try { return v?.Scale ?? 0; } catch { return 0; } }
        /// <summary>
        /// If enumerating the circuit's elements throws, the elements gathered up to that point are
        /// returned, possibly none.
        /// </summary>
        private static List<Element> Elementos(ElectricalSystem c)
        {
            var list = new List<Element>();
            try { foreach (Element el in c.Elements) list.Add(el); } catch { }
            return list;
        }
        /// <summary>
        /// Conduits and other MEP curves use their own connector manager, and family instances use
        /// their MEPModel's manager. Anything else, or a failure, yields an empty set.
        /// </summary>
        private static ConnectorSet Conectores(Element e)
        {
            try
            {
                if (e is MEPCurve mc) return mc.ConnectorManager.Connectors;
                if (e is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null) return fi.MEPModel.ConnectorManager.Connectors;
            }
            catch { }
            return new ConnectorSet();
        }
        /// <summary>
        /// Returns the trimmed switch id, or "" when the parameter is absent, empty or fails to
        /// read; the caller prints it only when it is not empty.
        /// </summary>
        private static string IdInterruptor(Element e)
        {
            try { return e.get_Parameter(BuiltInParameter.RBS_ELEC_SWITCH_ID_PARAM)?.AsString()?.Trim() ?? ""; }
            catch { return ""; }
        }
        /// <summary>
        /// Lists every circuit of the instance as panel-number pairs separated by commas; "" for
        /// non-instances or on error.
        /// </summary>
        private static string CircuitosDe(Element e)
        {
            try
            {
                if (e is FamilyInstance fi && fi.MEPModel != null)
                    return string.Join(",", fi.MEPModel.GetElectricalSystems().Select(s => s.PanelName + "-" + s.CircuitNumber));
            }
            catch { }
            return "";
        }
        private static string Cat(Element e) => Try(() => e.Category?.Name, "?") ?? "?";
        private static string Fam(Element e)
        {
            if (!(e is FamilyInstance fi)) return Try(() => e.Name, "?");
            return Try(() => fi.Symbol.Family.Name + " : " + fi.Symbol.Name, "?");
        }
        /// <summary>
        /// Uses the midpoint of the model bounding box. Without a box it uses the location point,
        /// and otherwise returns null, which Pt prints as "?".
        /// </summary>
        private static XYZ Centro(Element e)
        {
            var bb = Try(() => e.get_BoundingBox(null), null);
            return bb != null ? (bb.Min + bb.Max) / 2 : Try(() => (e.Location as LocationPoint)?.Point, null);
        }
        /// <summary>
        /// Coordinates are converted to metres and shown with two decimals.
        /// </summary>
        private static string Pt(XYZ p) => p == null ? "?" : $"({p.X * FT:0.00}; {p.Y * FT:0.00}; {p.Z * FT:0.00})";
        /// <summary>
        /// Each axis contributes only its gap outside the box, so a point inside the box is at
        /// distance 0.
        /// </summary>
        private static double Dist(XYZ p, BoundingBoxXYZ b)
        {
            double dx = System.Math.Max(0, System.Math.Max(b.Min.X - p.X, p.X - b.Max.X));
            double dy = System.Math.Max(0, System.Math.Max(b.Min.Y - p.Y, p.Y - b.Max.Y));
            double dz = System.Math.Max(0, System.Math.Max(b.Min.Z - p.Z, p.Z - b.Max.Z));
            return System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        /// <summary>
        /// "3,5" sorts as 3; "A1" or an empty string sorts as 1e9, after every numbered circuit.
        /// </summary>
        private static double Ordem(string s)
        {
            var n = (s ?? "").Split(',')[0].Trim();
            return double.TryParse(n, NumberStyles.Float, INV, out var v) ? v : 1e9;
        }
        private static string Valor(Parameter p)
        {
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String: return p.AsString() ?? "";
                    // When there is no display text, the raw element id number is shown instead.
                    case StorageType.ElementId: return p.AsValueString() ?? p.AsElementId()?.Value.ToString(INV);
                    default: return p.AsValueString() ?? "";
                }
            }
            catch { return "?"; }
        }
        private static string Norm(string s)
        {   // "Seçao" vira "SECAO"
            if (string.IsNullOrEmpty(s)) return "";
            // FormD splits accented letters into a base letter and combining marks; the marks are
            // dropped and the remaining characters are uppercased.
            var f = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (var c in f)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(char.ToUpperInvariant(c));
            return sb.ToString();
        }
    }
}
