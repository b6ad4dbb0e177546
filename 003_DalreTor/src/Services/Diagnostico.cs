/*
 * Builds a plain-text diagnostic report on the hydraulic elements of a Revit document, and returns
 * a short summary through an out parameter. Gerar clears Preenchedor's cache and collects the
 * element list once. Eight sections then run in order on that same list, using Preenchedor and
 * Catalogo helpers: categories, spreadsheet parameters and their project bindings, system
 * abbreviations, floors, use classification, pipes and insulation, type descriptions, and rooms
 * with links. Revit reads that may throw go through Try, which puts a default in place so that one
 * bad element does not stop the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;

namespace DalreTor.Services
{
    /// <summary>
    /// Levanta o que está de fato no modelo e dá um relatório para ficar com a equipe.
    /// </summary>
    public static class Diagnostico
    {
        /// <summary>
        /// Returns the full report text. resumo gets only two lines: the element count and how many
        /// catalogue parameters exist on the elements.
        /// </summary>
        public static string Gerar(Document doc, out string resumo)
        {
            var sb = new System.Text.StringBuilder();
            var linhasResumo = new List<string>();

            sb.AppendLine($"ORIONTEC — PARÂMETROS ZENMEVEX — DIAGNÓSTICO ({DateTime.Now:yyyy-MM-dd HH:mm:ss}) · arquivo '{doc.Title}'");
            sb.AppendLine();

            // Clears the cache before the element list is built, so this run starts without cached
            // lookups from earlier calls.
            Preenchedor.LimparCache();
            var elementos = Preenchedor.Elementos(doc);
            linhasResumo.Add($"{elementos.Count} elemento(s) hidro");

            // 1. Elementos por categoria
            sb.AppendLine("=== 1. ELEMENTOS HIDRO POR CATEGORIA ===");
            // Groups are listed by size, largest first.
            foreach (var g in elementos.GroupBy(Catalogo.Cat).OrderByDescending(g => g.Count()))
                sb.AppendLine($"  {Preenchedor.Rotulo(g.Key)}: {g.Count()}");
            sb.AppendLine();

            // 2. Parâmetros da planilha — existem? de que tipo? em quantos elementos?
            sb.AppendLine("=== 2. PARÂMETROS DA PLANILHA NO PROJETO ===");
            // Maps a parameter definition's element id to a description of its project binding:
            // instance or TYPE, group, whether it varies across groups, and bound categories. The
            // loop below uses it to tell a bound project parameter from a shared parameter that
            // only exists in families.
            var pp = new Dictionary<long, string>();
            try
            {
                var it = doc.ParameterBindings.ForwardIterator();
                it.Reset();
                while (it.MoveNext())
                {
                    // Bindings without an InternalDefinition key or an ElementBinding value are
                    // skipped. If the iteration throws, a note is written and pp keeps whatever
                    // was read before the error.
                    if (it.Key is not InternalDefinition id) continue;
                    if (it.Current is not ElementBinding b) continue;
                    var cats = new List<string>();
                    foreach (Category c in b.Categories) cats.Add(c.Name);
                    pp[id.Id.Value] = (b is InstanceBinding ? "instância" : "TIPO") + " · grupo " +
                        Try(() => LabelUtils.GetLabelForGroup(id.GetGroupTypeId()), "?") +
                        " · varia entre grupos: " + (Try(() => id.VariesAcrossGroups, false) ? "sim" : "não") +
                        " · " + string.Join(", ", cats);
                }
            }
            catch (Exception e) { sb.AppendLine("  (não li os parâmetros de projeto: " + e.Message + ")"); }

            // Counts catalogue parameters found on no element, either as an instance or as a type
            // parameter.
            int ausentes = 0;
            foreach (var p in Catalogo.Todos)
            {
                // The lookup by GUID only runs when the catalogue entry has one. A failed lookup
                // gives null and is reported as not existing.
                var ex = p.Guid.HasValue ? Try(() => SharedParameterElement.Lookup(doc, p.Guid.Value), null) : null;
                sb.AppendLine($"  '{p.Nome}'" + (p.Guid.HasValue ? $" · GUID {p.Guid}" : " · (sem GUID na planilha)"));
                if (p.Guid.HasValue)
                    sb.AppendLine(ex == null
                        ? "      NÃO EXISTE no projeto (com esse GUID)"
                        : "      " + (pp.TryGetValue(ex.Id.Value, out var desc) ? "parâmetro de projeto: " + desc : "existe, mas NÃO é parâmetro de projeto (só em famílias)"));

                // tem counts elements that have the parameter on the instance. preenchido counts
                // those with a non-blank value. porTipo counts elements where only the element's
                // type has it.
                int tem = 0, preenchido = 0, porTipo = 0;
                var valores = new Dictionary<string, int>();
                foreach (var e in elementos)
                {
                    var par = Preenchedor.Achar(e, p);
                    if (par == null)
                    {
                        // The type is checked only when the instance lacks the parameter, so an
                        // element is counted in tem or in porTipo, never in both.
                        if (Preenchedor.Achar(doc.GetElement(e.GetTypeId()), p) != null) porTipo++;
                        continue;
                    }
                    tem++;
                    var v = Preenchedor.Texto(par);
                    if (string.IsNullOrWhiteSpace(v)) continue;
                    preenchido++;
                    // Tallies each distinct value. For example, three elements with 'AF' and one
                    // with 'AQ' print as 'AF' (3) · 'AQ' (1).
                    valores[v] = valores.TryGetValue(v, out var n) ? n + 1 : 1;
                }
                if (tem == 0 && porTipo == 0) ausentes++;
                sb.AppendLine($"      nos elementos: {tem} têm (instância), {preenchido} preenchido(s)" +
                              (porTipo > 0 ? $", {porTipo} têm como parâmetro de TIPO" : ""));
                // Shows the 12 most frequent values. With 15 distinct values the line ends in "+3
                // outros".
                if (valores.Count > 0)
                    sb.AppendLine("      valores: " + string.Join(" · ", valores.OrderByDescending(k => k.Value).Take(12).Select(k => $"'{k.Key}' ({k.Value})")) +
                                  (valores.Count > 12 ? $" · +{valores.Count - 12} outros" : ""));
            }
            // For example, 20 catalogue parameters with 3 absent gives "17 de 20".
            linhasResumo.Add($"{Catalogo.Todos.Count - ausentes} de {Catalogo.Todos.Count} parâmetros da planilha existem nos elementos");
            sb.AppendLine();

            // 3. Sistemas — a abreviatura e de onde veio
            sb.AppendLine("=== 3. SISTEMAS (abreviatura que vai para o ZENMEVEX_Sistema · de onde veio) ===");
            // The group key joins the abbreviation, or "(nada)" when it is empty, with the origin
            // reported by Abreviatura. Each group is then broken down by category.
            foreach (var g in elementos.GroupBy(e =>
                     {
                         var abrev = Preenchedor.Abreviatura(doc, e, out _, out var origem);
                         return "'" + (abrev.Length == 0 ? "(nada)" : abrev) + "' · " + origem;
                     }).OrderByDescending(g => g.Count()))
            {
                var partes = g.GroupBy(Catalogo.Cat).Select(c => $"{Preenchedor.Rotulo(c.Key)} {c.Count()}");
                sb.AppendLine($"  {g.Key}: {g.Count()} · " + string.Join(", ", partes));
            }
            // Os sem sistema: família, conectores e parâmetros sim/não
            foreach (var e in elementos.Where(x => Preenchedor.Abreviatura(doc, x) == "").Take(15))
            {
                // For up to 15 elements with an empty abbreviation, this prints family and type,
                // the parent family when the element is nested, connector counts, and the yes/no
                // parameters of the instance and its type.
                var fam = e is FamilyInstance fi0 ? Try(() => fi0.Symbol.FamilyName + " : " + fi0.Symbol.Name, "?") : Try(() => e.Name, "?");
                var host = e is FamilyInstance fi ? Try(() => (fi.SuperComponent as FamilyInstance)?.Symbol.FamilyName, null) : null;
                var total = 0; int ligados = 0;
                // Connectors are read only from a FamilyInstance with an MEPModel; other elements
                // show 0. An exception stops the count at whatever was reached.
                try { foreach (Connector c in (e is FamilyInstance fi2 ? fi2.MEPModel?.ConnectorManager?.Connectors : null) ?? new ConnectorSet()) { total++; if (c.IsConnected) ligados++; } } catch { }
                var siNao = new List<string>();
                foreach (Element cand in new[] { e, Try(() => doc.GetElement(e.GetTypeId()), null) })
                    if (cand != null)
                        foreach (Parameter p in cand.Parameters)
                        {
                            // Yes/no parameters are recognised by the data type id prefix, and
                            // AsInteger 1 is read as "sim". A parameter that throws is skipped.
                            try { if ((p.Definition?.GetDataType()?.TypeId ?? "").StartsWith("autodesk.spec:spec.bool")) siNao.Add(p.Definition.Name + "=" + (p.AsInteger() == 1 ? "sim" : "não")); }
                            catch { }
                        }
                sb.AppendLine($"  SEM SISTEMA: {Preenchedor.Rotulo(Catalogo.Cat(e))} {e.Id.Value} '{fam}'" + (host != null ? $" (dentro de '{host}')" : "") + $" · {total} conector(es), {ligados} ligado(s) · sim/não: {string.Join(", ", siNao.Distinct().Take(25))}");
            }
            // ZENMEVEX_Sistema que já vem pronto no modelo — e se está diferente do calculado
            var existente = new Dictionary<string, int>();
            // existente counts mismatches by where the abbreviation came from. exemplos keeps the
            // first 10 cases.
            var exemplos = new List<string>();
            foreach (var e in elementos)
            {
                var ex = Preenchedor.Texto(Preenchedor.Achar(e, Catalogo.Sistema)).Trim();
                var calc = Preenchedor.Abreviatura(doc, e, out var porVizinhanca);
                // Elements with an empty stored or calculated value are skipped. The comparison
                // ignores case, so a stored 'af' matches a calculated 'AF'.
                if (ex.Length == 0 || calc.Length == 0) continue;
                if (!string.Equals(ex, calc, StringComparison.OrdinalIgnoreCase))
                {
                    var rotulo = porVizinhanca ? "pela vizinhança (o plugin NÃO sobrescreve)" : "do próprio elemento (o plugin corrige)";
                    existente[rotulo] = existente.TryGetValue(rotulo, out var k) ? k + 1 : 1;
                    if (exemplos.Count < 10) exemplos.Add($"{Preenchedor.Rotulo(Catalogo.Cat(e))} {e.Id.Value}: está '{ex}', calculado '{calc}' ({(porVizinhanca ? "vizinhança" : "próprio")})");
                }
            }
            sb.AppendLine(existente.Count == 0
                ? "  ZENMEVEX_Sistema existente bate com o calculado em todos os elementos."
                : "  ZENMEVEX_Sistema existente DIFERENTE do calculado: " + string.Join(" · ", existente.Select(k => $"{k.Value} {k.Key}")));
            foreach (var l in exemplos) sb.AppendLine("     " + l);
            sb.AppendLine("  Tipos de sistema de tubulação (a planilha pede nomes como 'AF - AGUA FRIA'):");
            // Lists every piping system type in the document, whether or not any element uses it.
            foreach (var pst in new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>())
                sb.AppendLine($"    '{pst.Name}' · abreviatura '{Try(() => pst.Abbreviation, "")}' · classificação Revit {Try(() => pst.SystemClassification.ToString(), "?")}");
            sb.AppendLine();

            // 4. Níveis — a origem do pavimento / cintamento
            sb.AppendLine("=== 4. PAVIMENTO (Construção) — usado para o CINTAMENTO ===");
            // Groups by the floor value. Keys whose normalised text contains TERREO are flagged as
            // ground floor.
            foreach (var g in elementos.GroupBy(e => Preenchedor.PavimentoDe(doc, e)).OrderByDescending(g => g.Count()))
                sb.AppendLine($"  '{(g.Key == "" ? "(vazio ou sem o parâmetro)" : g.Key)}': {g.Count()}" +
                              (Catalogo.Norm(g.Key).Contains("TERREO") ? "  ← conta como TÉRREO" : ""));
            sb.AppendLine();

            // 5. A classificação hoje vs. a calculável
            sb.AppendLine("=== 5. CLASSIFICAÇÃO DE USO — atual → o que o automático gravaria ===");
            // Tallies each "current → computed" pair across elements.
            var estado = new Dictionary<string, int>();
            foreach (var e in elementos)
            {
                var atual = Preenchedor.Texto(Preenchedor.Achar(e, Catalogo.Classificacao));
                var sistema = Preenchedor.Texto(Preenchedor.Achar(e, Catalogo.Sistema)).Trim();
                var abrev = Preenchedor.Abreviatura(doc, e, out var porVizinhanca);
                // The existing ZENMEVEX_Sistema is used when the abbreviation came from neighbours
                // and a value is already set, or when no abbreviation could be calculated;
                // otherwise the calculated abbreviation is used.
                var calc = Preenchedor.Classificar(porVizinhanca && sistema.Length > 0 || abrev.Length == 0 ? sistema : abrev,
                                                  Preenchedor.PavimentoDe(doc, e)) ?? "(sem regra)";
                // A current value that normalises to CASTELO or PISCINA overrides the computed
                // one. When Classificar returns null, the entry reads "(sem regra)".
                if (Catalogo.Norm(atual) == "CASTELO" || Catalogo.Norm(atual) == "PISCINA") calc = atual + " (mantém)";
                var linha = $"'{(atual.Length == 0 ? "(vazio)" : atual)}' → '{calc}'";
                estado[linha] = estado.TryGetValue(linha, out var c) ? c + 1 : 1;
            }
            foreach (var l in estado.OrderByDescending(k => k.Value)) sb.AppendLine($"  {l.Key}: {l.Value}");
            sb.AppendLine();

            // 6. Tubos + isolamentos — bitola e material
            sb.AppendLine("=== 6. TUBOS — tipo, material e bitola (base de Material e Bitola Nominal) ===");
            // Pipes are grouped by pipe type name plus material. Sizes are sorted by string length
            // and then by text, so "25", "32", "100" keep numeric order. The length column is the
            // sum of MetrosDe with two decimals.
            foreach (var g in elementos.OfType<Pipe>()
                .GroupBy(p => Try(() => p.PipeType.Name, "?") + " · material '" + Preenchedor.MaterialDe(doc, p) + "'")
                .OrderBy(g => g.Key))
                sb.AppendLine($"  {g.Key}: {g.Count()} · bitolas " +
                              string.Join(" ", g.Select(p => Preenchedor.BitolaDe(doc, p)).Distinct().OrderBy(b => b.Length).ThenBy(b => b)) +
                              $" · {g.Sum(p => Preenchedor.MetrosDe(doc, p)):0.00} m");
            // Insulation is grouped by type name plus material and, unlike pipes, is not ordered.
            var isols = elementos.OfType<PipeInsulation>().ToList();
            if (isols.Count > 0)
                foreach (var g in isols.GroupBy(i => Try(() => doc.GetElement(i.GetTypeId()).Name, "?") + " · material '" + Preenchedor.MaterialDe(doc, i) + "'"))
                    sb.AppendLine($"  ISOLAMENTO {g.Key}: {g.Count()}");
            sb.AppendLine();

            // 7. Famílias — descrição, fabricante e valor atual
            sb.AppendLine("=== 7. DESCRIÇÃO COMPLETA — base para a regra (família : tipo · descrição do tipo · fabricante · valor atual) ===");
            // Skips insulation and linings, groups by category and type id, and sorts by category
            // name. It shows at most 120 groups, each described by its first element.
            foreach (var g in elementos.Where(e => e is not InsulationLiningBase).GroupBy(e => new { Cat = Catalogo.Cat(e), TipoId = e.GetTypeId().Value }).OrderBy(g => g.Key.Cat.ToString()).Take(120))
            {
                var e = g.First();
                var t = doc.GetElement(e.GetTypeId());
                var fi = e as FamilyInstance;
                // The family name comes from the symbol for family instances, and otherwise from
                // the ElementType.
                var fam = fi != null ? Try(() => fi.Symbol.FamilyName, "") : Try(() => (t as ElementType)?.FamilyName, "");
                // The ?? "" covers AsString returning null, which Try passes through unchanged.
                var desc = Try(() => t?.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION)?.AsString(), "") ?? "";
                var marca = Try(() => t?.get_Parameter(BuiltInParameter.ALL_MODEL_MANUFACTURER)?.AsString(), "") ?? "";
                var atual = Preenchedor.Texto(Preenchedor.Achar(e, Catalogo.Descricao));
                sb.AppendLine($"  [{Preenchedor.Rotulo(g.Key.Cat)}] '{fam} : {Try(() => t.Name, "?")}' ×{g.Count()} · descrição '{desc}' · fabricante '{marca}' · atual '{atual}'");
            }
            sb.AppendLine();

            // 8. Ambientes
            sb.AppendLine("=== 8. AMBIENTES (Rooms) ===");
            // Counts room instances, not types, and Revit link instances. A failing collector
            // gives 0.
            var rooms = Try(() => new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().GetElementCount(), 0);
            var links = Try(() => new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).GetElementCount(), 0);
            sb.AppendLine($"  {rooms} ambiente(s) no modelo · {links} vínculo(s) Revit");

            resumo = string.Join(Environment.NewLine, linhasResumo);
            return sb.ToString();
        }

        /// <summary>
        /// Runs f and returns padrao on any exception. A null result from f is returned as is.
        /// </summary>
        private static T Try<T>(Func<T> f, T padrao) { try { return f(); } catch { return padrao; } }
    }
}
