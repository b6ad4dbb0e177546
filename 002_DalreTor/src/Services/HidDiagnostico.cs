/*
 * Builds a read-only text report on the piping and plumbing elements of a Revit document, showing
 * which categories, systems, families, parameters, diameters and connections really exist before
 * any grouping rule is written. Gerar collects the elements once through ColetarElementos and
 * passes that list to each section in turn, and every section appends to one StringBuilder.
 * Sections that need connectivity build an undirected graph with MontarAdjacencia from each
 * element's connector references, limited to the collected elements. They then walk it
 * breadth-first to find networks, straight segments between cut nodes, and the supply and
 * apartment sides of each meter. Static helpers read names, lengths, diameters and parameters,
 * normalizing names so lookups ignore accents, case and unit suffixes, and SalvarRelatorio writes
 * the finished text to the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace DalreTor.Services
{
    /// <summary>
    /// DIAGNÓSTICO READ-ONLY do modelo hidrossanitário. Nao escreve NADA.
    ///
    /// Para que serve: o Revit nao entrega "quais tubos formam uma reta" pronto. Antes de desenhar
    /// uma regra de agrupamento, é preciso saber o que de fato existe num modelo real: categorias,
    /// sistemas, familias, parametros, diametros e -- o que mais importa -- COMO os elementos estao
    /// conectados. Essa topologia é o que vai dizer o que é ponta, o que é passagem e o que é
    /// derivacao (te, cruzeta).
    /// </summary>
    public class HidDiagnostico
    {
        /// <summary>
        /// Document that every collector, GetElement call and level lookup reads; nothing in this
        /// class writes to it.
        /// </summary>
        private readonly Document _doc;

        /// <summary>
        /// Only stores the document; no element is read until Gerar runs.
        /// </summary>
        public HidDiagnostico(Document doc)
        {
            _doc = doc;
        }

        // Categorias que contam como "peca" hidro de verdade.
        private static readonly BuiltInCategory[] CATEGORIAS_HID = {
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_PipeFitting,              // Conexoes (cotovelo, te, luva)
            BuiltInCategory.OST_PipeAccessory,            // Acessorios (registro, valvula)
            BuiltInCategory.OST_PlumbingFixtures,         // Aparelhos (caixa d'agua, louca)
            BuiltInCategory.OST_FabricationHangers,       // Ferragens de fabricacao
            BuiltInCategory.OST_Hanger,                   // Suportes
            BuiltInCategory.OST_MechanicalEquipment,      // Equipamentos (aquecedor, bomba)
            BuiltInCategory.OST_Sprinklers,               // Aspersores
            BuiltInCategory.OST_GenericModel,             // Familias genericas — testado adiante
        };

        // Pistas de que uma "generica" é peca hidro mesmo sem ter categoria nativa de hidro.
        private static readonly string[] PISTAS_GENERICO = {
            "hidro", "pluvial", "esgo", "agua fria", "agua quente", "sanit", "registro",
            "joelho", "curva", "tubo", "valvula", "ralo", "caixa", "abrigo", "entrada de agua",
            "torneira", "ducha", "chuveiro", "limpeza",
        };

        // Parametros testados na secao de parametros de interesse.
        private static readonly string[] PARAMS_DE_INTERESSE = {
            "Encaminhamento", "Encaminhamento (Construção)",
            "Etapa (Construção)", "Local (Construção)", "Ambiente (Construção)",
            "Tipo de sistema", "Nome do sistema", "Abreviatura do sistema",
            "Diâmetro", "RALNETIX_Diametro", "Comprimento", "Comentários",
            "Numeração do troço", "Nº Troço",
        };

        /// <summary>Relatorio completo como texto.</summary>
        public string Gerar()
        {
            var sb = new StringBuilder();
            sb.AppendLine("=== DIAGNÓSTICO DO MODELO — Kit Hidrossanitário ===");
            sb.AppendLine("Arquivo: " + _doc.Title);
            sb.AppendLine();

            // Collection runs once, and every section below receives this same list, so an element
            // left out here is absent from all counts, graphs and networks.
            var elems = ColetarElementos();
            sb.AppendLine($"Total de elementos hidrossanitários encontrados: {elems.Count}");

            // With nothing collected, all sections are skipped and the report ends after the hint
            // about linked models.
            if (elems.Count == 0)
            {
                sb.AppendLine();
                sb.AppendLine("NENHUM elemento hidro encontrado. Ou o modelo não tem tubulação, ou ela");
                sb.AppendLine("está num modelo VINCULADO (link) — neste caso, rode dentro do arquivo do link.");
                return sb.ToString();
            }

            // Sections run in this fixed order and each appends its own blank line and heading;
            // topology, segments and meters each build their own adjacency graph from the same
            // list, so they share no state besides the StringBuilder.
            SecaoCategorias(sb, elems);
            SecaoSistemas(sb, elems);
            SecaoFamilias(sb, elems);
            SecaoTopologia(sb, elems);
            SecaoTrechos(sb, elems);
            SecaoDiametrosComprimentos(sb, elems);
            SecaoPontosEAcessorios(sb, elems);
            SecaoParametros(sb, elems);
            SecaoEntreforro(sb, elems);
            SecaoAmbientes(sb);
            SecaoHidrometros(sb, elems);

            sb.AppendLine();
            sb.AppendLine("=== FIM ===");
            return sb.ToString();
        }

        // ---------------------------------------------------------------
        // Coleta
        // ---------------------------------------------------------------

        private List<Element> ColetarElementos()
        {
            var lista = new List<Element>();
            foreach (var cat in CATEGORIAS_HID)
            {
                List<Element> doCat;
                // A category whose collector throws is skipped with continue, so the report still
                // covers the other categories.
                try
                {
                    doCat = new FilteredElementCollector(_doc)
                        .OfCategory(cat)
                        .WhereElementIsNotElementType()
                        .ToElements().ToList();
                }
                catch { continue; }

                // Generic models are kept only when they have at least one MEP connector or when
                // the normalized family plus type name contains a normalized hint; family
                // 'Registro Gaveta' becomes 'registrogaveta' and matches 'registro'. Because Norm
                // cuts at a '(' past position 0, a family named 'Caixa (PVC)' loses its type name
                // before matching.
                if (cat == BuiltInCategory.OST_GenericModel)
                {
                    // generica só entra se parecer hidro
                    doCat = doCat.Where(e =>
                        TemConector(e) ||
                        PISTAS_GENERICO.Any(p => Norm(NomeFamilia(e) + " " + NomeTipo(e)).Contains(Norm(p)))
                    ).ToList();
                }

                lista.AddRange(doCat);
            }
            return lista;
        }

        // ---------------------------------------------------------------
        // Seções
        // ---------------------------------------------------------------

        private void SecaoCategorias(StringBuilder sb, List<Element> elems)
        {
            sb.AppendLine();
            sb.AppendLine("--- POR CATEGORIA ---");
            // Elements with a null category fall into one '(sem categoria)' bucket; groups are
            // printed largest first.
            var grupos = elems.GroupBy(e => e.Category?.Name ?? "(sem categoria)")
                              .OrderByDescending(g => g.Count());
            foreach (var g in grupos)
                sb.AppendLine($"   {g.Count(),6}  {g.Key}");
        }

        /// <summary>
        /// SISTEMAS — o eixo da peça (peça = sistema + ambiente). Lista o que o parametro
        /// "Abreviatura do sistema" de fato entrega e, para cada valor, quais categorias o carregam.
        /// Depois, como plano B, o tipo de sistema.
        /// </summary>
        private void SecaoSistemas(StringBuilder sb, List<Element> elems)
        {
            sb.AppendLine();
            sb.AppendLine("=== SISTEMAS (é o eixo da PEÇA: peça = sistema + ambiente) ===");
            sb.AppendLine("   Valor do parâmetro 'Abreviatura do sistema' de cada elemento.");
            sb.AppendLine();

            // Abreviatura never returns null, because it trims and falls back to '', so every
            // element without a system abbreviation lands in the single group keyed by the empty
            // string.
            var grupos = elems.GroupBy(e => Abreviatura(e))
                              .OrderByDescending(g => g.Count())
                              .ToList();
            // FirstOrDefault gives null when every element has an abbreviation, and the
            // null-conditional plus ?? turns that into 0.
            var vazios = grupos.FirstOrDefault(g => g.Key.Length == 0)?.Count() ?? 0;
            sb.AppendLine($"   Abreviaturas distintas: {grupos.Count(g => g.Key.Length > 0)}" +
                          $"   |   elementos SEM abreviatura: {vazios} de {elems.Count}");
            sb.AppendLine();

            foreach (var g in grupos)
            {
                string rotulo = g.Key.Length == 0 ? "(vazio)" : "'" + g.Key + "'";
                // Quais categorias carregam esta abreviatura
                var porCat = g.GroupBy(e => CatCurta(e))
                              .OrderByDescending(x => x.Count())
                              .Select(x => $"{x.Key} {x.Count()}");
                sb.AppendLine($"   {rotulo,-12} → {g.Count(),5} elem.   [{string.Join(" · ", porCat)}]");
            }

            // Plano B, caso a abreviatura seja vazia na maioria: o tipo de sistema.
            sb.AppendLine();
            sb.AppendLine("   TIPO DE SISTEMA (classificação nativa do Revit — plano B se a abreviatura falhar):");
            // Only the 15 largest system-type groups are printed; TipoSistema falls back to 'Nome
            // do sistema' when 'Tipo de sistema' is blank.
            var porTipo = elems.GroupBy(e => TipoSistema(e))
                               .OrderByDescending(g => g.Count())
                               .Take(15);
            foreach (var g in porTipo)
                sb.AppendLine($"      {(g.Key.Length == 0 ? "(vazio)" : g.Key),-40} → {g.Count()} elem.");
        }

        /// <summary>
        /// Lists every family/type pair inside each category, with categories in alphabetical order
        /// and pairs by count.
        /// </summary>
        private void SecaoFamilias(StringBuilder sb, List<Element> elems)
        {
            sb.AppendLine();
            sb.AppendLine("=== FAMÍLIAS / TIPOS PRESENTES ===");
            sb.AppendLine("   [conectores] = nº de conectores MEP do elemento representativo");
            var porCat = elems.GroupBy(e => e.Category?.Name ?? "(sem categoria)").OrderBy(g => g.Key);
            foreach (var catGrupo in porCat)
            {
                sb.AppendLine();
                sb.AppendLine($"▸ {catGrupo.Key}  ({catGrupo.Count()} un.)");
                // Grouping key joins family and type name; elements that are not family instances,
                // such as pipes, have an empty family part, so their key starts with ' | '.
                var porTipo = catGrupo.GroupBy(e => NomeFamilia(e) + " | " + NomeTipo(e))
                                       .OrderByDescending(g => g.Count());
                foreach (var t in porTipo)
                {
                    // Only the first instance of each group is inspected, so a group whose
                    // instances differ in connector count shows just that one value.
                    var rep = t.First();
                    string fam = NomeFamilia(rep); if (fam.Length == 0) fam = "(—)";
                    string tip = NomeTipo(rep);    if (tip.Length == 0) tip = "(—)";
                    int cds = ContarConectores(rep);
                    sb.AppendLine($"   Família '{fam}'  |  Tipo '{tip}'   — {t.Count()} un."
                                  + $"   [conectores: {cds}]");
                }
            }
        }

        /// <summary>
        /// Reports each element's neighbour count, which families branch, and how the elements
        /// split into physically connected networks.
        /// </summary>
        private void SecaoTopologia(StringBuilder sb, List<Element> elems)
        {
            sb.AppendLine();
            sb.AppendLine("=== TOPOLOGIA DA REDE (quem liga em quem) ===");
            sb.AppendLine("   Grau = nº de vizinhos conectados. Grau 1 = ponta; 2 = passagem;");
            sb.AppendLine("   3+ = DERIVAÇÃO (tê/cruzeta) — candidato natural a dividir kit.");
            sb.AppendLine();

            // Built fresh here; its vertices are exactly the collected elements, so degrees below
            // count only neighbours that were themselves collected.
            var adj = MontarAdjacencia(elems);

            // Distribuicao de graus
            var grau = elems.Select(e => { adj.TryGetValue(e.Id, out var viz); return viz?.Count ?? 0; })
                            .GroupBy(x => x).OrderBy(g => g.Key);
            foreach (var g in grau)
            {
                string rotulo = g.Key == 0 ? "0 (ISOLADO — fora da rede)"
                              : g.Key == 1 ? "1 (ponta)"
                              : g.Key == 2 ? "2 (passagem)"
                              : $"{g.Key} (DERIVAÇÃO)";
                sb.AppendLine($"   grau {rotulo,-28} → {g.Count()} elem.");
            }

            // Derivacoes com detalhe
            var derivacoes = elems.Where(e => { adj.TryGetValue(e.Id, out var v); return (v?.Count ?? 0) >= 3; }).ToList();
            sb.AppendLine();
            sb.AppendLine($"   NÓS DE DERIVAÇÃO (grau 3+): {derivacoes.Count}");
            foreach (var g in derivacoes
                               .GroupBy(e => NomeFamilia(e) + " | " + NomeTipo(e))
                               .OrderByDescending(x => x.Count())
                               .Take(15))
            {
                sb.AppendLine($"      {g.Count(),4} un.  {g.Key}");
            }

            // Componentes conexos = as REDES independentes. Uma rede = o teto de uma peça:
            // tudo que esta fisicamente ligado vira uma unica peça.
            var componentes = ComponentesConexos(elems, adj);
            sb.AppendLine();
            sb.AppendLine($"   REDES INDEPENDENTES (componentes conexos): {componentes.Count}");
            sb.AppendLine("   [uma rede = tudo que está fisicamente ligado; é o teto de uma peça]");
            // Only the 12 largest networks are detailed; their members' abbreviations are
            // deduplicated, sorted and joined with '+'.
            foreach (var c in componentes.OrderByDescending(c => c.Count).Take(12))
            {
                var sistemas = c.Select(id => Abreviatura(_doc.GetElement(id)))
                                .Where(a => a.Length > 0).Distinct().OrderBy(a => a).ToList();
                sb.AppendLine($"      {c.Count,5} elem.  sistemas: {(sistemas.Count == 0 ? "(nenhum)" : string.Join("+", sistemas))}");
            }
            if (componentes.Count > 12)
                sb.AppendLine($"      ... (+{componentes.Count - 12} redes menores)");
        }

        /// <summary>
        /// TESTE DA REGRA "o kit é quebrado nos trechos".
        ///
        /// Trecho = caminho contínuo de tubo+conexão simples, cortado em:
        ///   - derivação (grau 3+: te, cruzeta)
        ///   - ACESSÓRIO (registro, válvula)
        ///   - LOUÇA/aparelho, equipamento mecânico e aspersor
        /// Imprime o COMPRIMENTO dos trechos.
        /// </summary>
        private void SecaoTrechos(StringBuilder sb, List<Element> elems)
        {
            sb.AppendLine();
            sb.AppendLine("=== TRECHOS (teste da regra 'o kit divide por trechos') ===");
            sb.AppendLine("   Trecho = caminho contínuo de tubo+conexão simples, cortado em:");
            sb.AppendLine("   derivação (grau 3+), ACESSÓRIO (registro/válvula) e LOUÇA/aparelho.");
            sb.AppendLine();

            // Separate adjacency graph for this section; porId maps ids back to elements, and
            // ToDictionary requires the ids in the list to be unique.
            var adj = MontarAdjacencia(elems);
            var porId = elems.ToDictionary(e => e.Id, e => e);

            // A cut node ends a segment and belongs to none: accessories, fixtures, mechanical
            // equipment, sprinklers, and any element with three or more neighbours. A null
            // element, which stands for an id not found in porId, is also treated as a cut.
            bool EhCorte(Element e)
            {
                if (e == null) return true;
                long cat = e.Category?.Id.Value ?? 0;
                if (cat == (long)BuiltInCategory.OST_PipeAccessory) return true;       // registro, válvula
                if (cat == (long)BuiltInCategory.OST_PlumbingFixtures) return true;    // louça
                if (cat == (long)BuiltInCategory.OST_MechanicalEquipment) return true; // bomba, aquec.
                if (cat == (long)BuiltInCategory.OST_Sprinklers) return true;          // aspersor
                if (adj.TryGetValue(e.Id, out var viz) && viz.Count >= 3) return true; // derivação
                return false;
            }

            var visitados = new HashSet<ElementId>();
            var trechos = new List<List<ElementId>>();

            foreach (var e in elems)
            {
                // Cut nodes are tested before visitados.Add, so they are never marked visited and
                // can bound several segments; an element already absorbed by an earlier walk is
                // skipped.
                if (EhCorte(e) || !visitados.Add(e.Id)) continue;

                // BFS atravessando somente elementos simples
                var trecho = new List<ElementId> { e.Id };
                var fila = new Queue<ElementId>();
                fila.Enqueue(e.Id);
                while (fila.Count > 0)
                {
                    var atual = fila.Dequeue();
                    if (!adj.TryGetValue(atual, out var viz)) continue;
                    foreach (var v in viz)
                    {
                        if (EhCorte(porId.ContainsKey(v) ? porId[v] : null)) continue;
                        if (!visitados.Add(v)) continue;
                        trecho.Add(v);
                        fila.Enqueue(v);
                    }
                }
                trechos.Add(trecho);
            }

            // Segment length sums CURVE_ELEM_LENGTH in meters; fittings without that parameter add
            // 0, so a segment made only of fittings has length 0.
            double ComprimentoTrecho(List<ElementId> t)
            {
                double soma = 0;
                foreach (var id in t)
                    if (porId.TryGetValue(id, out var el)) soma += ComprimentoM(el);
                return soma;
            }

            sb.AppendLine($"   TOTAL DE TRECHOS: {trechos.Count}   (nós de corte não entram em trecho nenhum)");
            if (trechos.Count > 0)
            {
                // Lengths are sorted ascending so First and Last give min and max; the median
                // takes index Count/2, which for 4 segments is index 2, the third smallest.
                var comprimentos = trechos.Select(ComprimentoTrecho).OrderBy(x => x).ToList();
                sb.AppendLine($"   Comprimento por trecho (m): mín {comprimentos.First():0.00}"
                              + $" | mediana {comprimentos[comprimentos.Count / 2]:0.00}"
                              + $" | máx {comprimentos.Last():0.00}"
                              + $" | total {comprimentos.Sum():0.00}");
                // Compared in meters, since ComprimentoTrecho already converted from feet.
                int longos = comprimentos.Count(c => c > 6.0); // 6 m = barra comercial tipica
                sb.AppendLine($"   Trechos com mais de 6,00 m (barra comercial): {longos}"
                              + (longos > 0 ? "  << precisariam de emenda/divisão extra" : ""));

                sb.AppendLine();
                sb.AppendLine("   MAIORES TRECHOS (amostra — é o candidato a 'um kit'):");
                // ComprimentoTrecho is computed again for sorting and for printing; only the ten
                // longest segments are listed.
                foreach (var t in trechos.OrderByDescending(ComprimentoTrecho).Take(10))
                {
                    // porId[id] finds every id here, because each segment id is a collected
                    // element or an adjacency neighbour, and the adjacency only holds collected
                    // ids.
                    var siss = t.Select(id => Abreviatura(porId[id])).Where(a => a.Length > 0).Distinct().OrderBy(a => a);
                    sb.AppendLine($"      {ComprimentoTrecho(t),7:0.00} m  |  {t.Count,3} elem.  |  sistema: "
                                  + (siss.Any() ? string.Join("+", siss) : "(vazio)"));
                }
            }
        }

        private void SecaoDiametrosComprimentos(StringBuilder sb, List<Element> elems)
        {
            sb.AppendLine();
            sb.AppendLine("=== DIÂMETROS E COMPRIMENTOS DOS TUBOS ===");

            // EhTubo keeps pipes and flex pipes; the total uses the same meter conversion as the
            // segments.
            var tubos = elems.Where(EhTubo).ToList();
            sb.AppendLine($"   Tubos: {tubos.Count}   |   comprimento total: {tubos.Sum(ComprimentoM):0.00} m");
            sb.AppendLine();

            // The key is the formatted diameter text, so groups sort as strings: '100 mm' comes
            // before '25 mm', and pipes with no readable diameter share the '(?)' group.
            var porDiam = tubos.GroupBy(DiametroTexto).OrderBy(g => g.Key);
            foreach (var g in porDiam)
                sb.AppendLine($"      Ø {g.Key,-12} → {g.Count(),4} tubos   |   {g.Sum(ComprimentoM),8:0.00} m");

            // Tubos muito curtos = fragmentos.
            var fragmentos = tubos.Count(t => ComprimentoM(t) < 0.05);
            // The 0.05 threshold is in meters, i.e. pipes shorter than 5 cm; the line is left out
            // when there are none.
            if (fragmentos > 0)
                sb.AppendLine($"   >> {fragmentos} tubo(s) com menos de 5 cm (fragmentos — vão virar ruído no quantitativo).");
        }

        private void SecaoPontosEAcessorios(StringBuilder sb, List<Element> elems)
        {
            sb.AppendLine();
            sb.AppendLine("=== PONTOS DE CONSUMO E ACESSÓRIOS (candidatos a fechar kit) ===");

            // Local helper that filters the shared list by one category id and lists its
            // family/type groups, taking connector count and abbreviation from the first instance
            // of each group.
            void Bloco(string titulo, BuiltInCategory cat)
            {
                var lista = elems.Where(e => (e.Category?.Id.Value ?? 0) == (long)cat).ToList();
                sb.AppendLine();
                sb.AppendLine($"▸ {titulo}: {lista.Count} un.");
                var porTipo = lista.GroupBy(e => NomeFamilia(e) + " | " + NomeTipo(e))
                                    .OrderByDescending(g => g.Count());
                foreach (var g in porTipo)
                {
                    var rep = g.First();
                    sb.AppendLine($"     {g.Count(),4} un.  {g.Key}"
                                  + $"   [conectores: {ContarConectores(rep)} | sistema: {(Abreviatura(rep).Length == 0 ? "(vazio)" : Abreviatura(rep))}]");
                }
            }

            // Three fixed blocks; a category with no elements still prints its title with 0 un.
            Bloco("APARELHOS / LOUÇAS / METAIS (OST_PlumbingFixtures)", BuiltInCategory.OST_PlumbingFixtures);
            Bloco("ACESSÓRIOS — registro, válvula (OST_PipeAccessory)", BuiltInCategory.OST_PipeAccessory);
            Bloco("EQUIPAMENTO MECÂNICO — aquecedor, bomba", BuiltInCategory.OST_MechanicalEquipment);
        }

        /// <summary>
        /// ENTREFORRO — a regra é "entreforro = kit separado do da casa". Esta seção lista os
        /// parametros candidatos com seus valores reais e, em seguida, a geometria (orientação dos
        /// tubos e altura acima do nível), para que o humano aponte o criterio.
        /// </summary>
        private void SecaoEntreforro(StringBuilder sb, List<Element> elems)
        {
            sb.AppendLine();
            sb.AppendLine("=== ENTREFORRO: COMO DETECTAR (regra 'entreforro = kit separado') ===");

            // (a) candidatos que os NOMES sugerem — apenas os que existem.
            var nomesCandidatos = new[]
            {
                "Encaminhamento (Construção)", "Encaminhamento",
                "Etapa (Construção)", "Local (Construção)", "Ambiente (Construção)", "Comentários",
            };
            sb.AppendLine();
            sb.AppendLine("-- (a) PARÂMETROS que poderiam dizer onde a peça corre --");
            // Becomes true as soon as one candidate has a non-blank value on any element; only
            // when all six are blank is the note pointing to the geometric check printed.
            bool algumExiste = false;
            foreach (var nome in nomesCandidatos)
            {
                // Distinct values are counted case-insensitively, so 'Forro' and 'forro' share one
                // count under whichever spelling was seen first.
                var valores = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                int preenchidos = 0;
                foreach (var e in elems)
                {
                    // LookupFlex gives null for a missing parameter and LerValor turns that into
                    // '', so absent and empty values are both skipped.
                    string v = LerValor(LookupFlex(e, nome))?.Trim() ?? "";
                    if (v.Length == 0) continue;
                    preenchidos++;
                    valores[v] = valores.TryGetValue(v, out int c) ? c + 1 : 1;
                }
                if (preenchidos == 0)
                {
                    sb.AppendLine($"   '{nome}': ausente ou 100% vazio.");
                    continue;
                }
                algumExiste = true;
                sb.AppendLine($"   '{nome}': {preenchidos}/{elems.Count} preenchidos · {valores.Count} valor(es) distinto(s):");
                foreach (var s in valores.OrderByDescending(k => k.Value).Take(12))
                    sb.AppendLine($"        {s.Value,5}x  '{s.Key}'");
            }
            if (!algumExiste)
                sb.AppendLine("   >> NENHUM parâmetro utilizável — a detecção terá de ser GEOMÉTRICA (b).");

            // (b) GEOMETRIA: orientação dos tubos e ALTURA em relação ao nível mais próximo abaixo.
            sb.AppendLine();
            sb.AppendLine("-- (b) GEOMETRIA: orientação × altura em relação ao nível --");
            int horiz = 0, vert = 0, incl = 0;
            // Sorted by bucket start, so the histogram prints from the lowest height upward,
            // negative buckets first.
            var baldes = new SortedDictionary<int, int>();
            // Levels sorted by elevation in internal feet; the nearest-level-below lookup relies
            // on this ascending order.
            var niveis = new FilteredElementCollector(_doc).OfClass(typeof(Level)).Cast<Level>()
                            .OrderBy(l => l.Elevation).ToList();

            foreach (var e in elems)
            {
                // orientação
                XYZ dir = null;
                // Only elements whose location curve is a straight Line get an orientation; this
                // includes any collected element placed by a line, and point-placed elements are
                // not counted.
                try
                {
                    if (e.Location is LocationCurve lc && lc.Curve is Line ln)
                        dir = ln.Direction;
                }
                catch { }
                if (dir != null)
                {
                    // Direction is a unit vector, so |Z| is the sine of its slope: above 0.85
                    // counts as vertical, below 0.15 as horizontal, and the band between as
                    // inclined.
                    double dz = Math.Abs(dir.Z);
                    if (dz > 0.85) vert++;
                    else if (dz < 0.15) horiz++;
                    else incl++;
                }

                // altura acima do nivel mais proximo abaixo
                XYZ ponto = null;
                // Height uses the insertion point of point-based elements and the curve midpoint
                // (normalized parameter 0.5) of curve-based ones.
                try
                {
                    if (e.Location is LocationPoint lp) ponto = lp.Point;
                    else if (e.Location is LocationCurve lc && lc.Curve != null) ponto = lc.Curve.Evaluate(0.5, true);
                }
                catch { }
                if (ponto != null && niveis.Count > 0)
                {
                    // Picks the highest level at or below the point with a 0.1 ft tolerance, or
                    // the lowest level when the point is under all of them, so heights can be
                    // negative. With levels at 0 and 10 ft, a point at 9.95 ft takes the 10 ft
                    // level and gets -0.05 ft.
                    var nivelAbaixo = niveis.LastOrDefault(l => l.Elevation <= ponto.Z + 0.1) ?? niveis.First();
                    double altura = UnitUtils.ConvertFromInternalUnits(ponto.Z - nivelAbaixo.Elevation, UnitTypeId.Centimeters);
                    // Heights are floored to 25 cm buckets: 137 cm gives floor(5.48)*25 = 125, and
                    // -1.5 cm gives -25.
                    int bucket = (int)(Math.Floor(altura / 25.0) * 25);       // baldes de 25 em 25 cm
                    baldes[bucket] = baldes.TryGetValue(bucket, out int c) ? c + 1 : 1;
                }
            }

            sb.AppendLine($"   Tubos por orientação:  horizontais {horiz} · verticais {vert} · inclinados {incl}");
            // Only the first six levels are named, each with its elevation converted from feet to
            // meters.
            sb.AppendLine($"   Níveis no modelo: {niveis.Count}" +
                          (niveis.Count > 0 ? " — " + string.Join(", ", niveis.Take(6).Select(l => $"{l.Name} @ {UnitUtils.ConvertFromInternalUnits(l.Elevation, UnitTypeId.Meters):0.00}m")) : ""));
            sb.AppendLine("   Distribuição de altura ACIMA do nível mais próximo abaixo (baldes de 25 cm):");
            // Each bar is capped at 50 '#' characters; the exact count follows the bar.
            foreach (var b in baldes)
                sb.AppendLine($"        {b.Key,5} a {b.Key + 25,4} cm : {new string('#', Math.Min(50, b.Value))} {b.Value}");
            sb.AppendLine();
            sb.AppendLine("   COMO LER: se houver um VALE claro na distribuição, ele é a fronteira entre o");
            sb.AppendLine("   que corre no entreforro (faixa baixa) e o que sobe (faixa alta). Se a nuvem for");
            sb.AppendLine("   contínua, altura sozinha não separa e a regra terá de usar orientação + conexão.");
        }

        /// <summary>
        /// Parametros de interesse: existem? estao preenchidos? com que valor?
        /// Sem isso, a regra pode nascer lendo um campo vazio ou inexistente.
        /// </summary>
        private void SecaoParametros(StringBuilder sb, List<Element> elems)
        {
            sb.AppendLine();
            sb.AppendLine("=== PARÂMETROS DE INTERESSE (existem? estão preenchidos?) ===");
            sb.AppendLine("   Testado nos elementos do kit. 'preenchidos' = valor não vazio.");
            sb.AppendLine();

            // For each name, existe counts elements where LookupFlex found the parameter at all
            // and preenchido counts non-blank values; the first non-blank value found becomes the
            // example, cut to 60 characters.
            foreach (var nome in PARAMS_DE_INTERESSE)
            {
                int existe = 0, preenchido = 0;
                string exemplo = "";
                foreach (var e in elems)
                {
                    var p = LookupFlex(e, nome);
                    if (p == null) continue;
                    existe++;
                    string v = LerValor(p);
                    if (!string.IsNullOrWhiteSpace(v))
                    {
                        preenchido++;
                        if (exemplo.Length == 0) exemplo = v;
                    }
                }

                // A name absent from every element is reported as not existing, which is kept
                // apart from a parameter that exists but is empty.
                string linha = existe == 0
                    ? "NÃO EXISTE no modelo"
                    : $"existe em {existe} elem., preenchido em {preenchido}" +
                      (exemplo.Length > 0 ? "   ex.: '" + Curto(exemplo, 60) + "'" : "");

                sb.AppendLine($"   '{nome}'");
                sb.AppendLine("       " + linha);
            }

            // Todos os parametros RALNETIX* que aparecem
            sb.AppendLine();
            sb.AppendLine("   PARÂMETROS 'RALNETIX_' JÁ PRESENTES (o Kit ELE injeta os dele — o HID precisa");
            sb.AppendLine("   de nomes/GUIDs PRÓPRIOS para os dois não se sobrescreverem no mesmo arquivo):");
            var ralnetix = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            // Only the first 400 elements are scanned for RALNETIX-prefixed names, to bound the cost
            // on large models; a name that appears only later is not listed.
            foreach (var e in elems.Take(400))
            {
                // An exception while enumerating one element's parameters is swallowed, so that
                // element contributes no names.
                try
                {
                    foreach (Parameter p in e.Parameters)
                    {
                        string n = p?.Definition?.Name ?? "";
                        if (n.StartsWith("RALNETIX", StringComparison.OrdinalIgnoreCase)) ralnetix.Add(n);
                    }
                }
                catch { }
            }
            if (ralnetix.Count == 0)
                sb.AppendLine("      (nenhum)");
            else
                foreach (var w in ralnetix) sb.AppendLine("      '" + w + "'");

            // Amostra crua de um tubo: todos os parametros nao vazios.
            var amostra = elems.FirstOrDefault(e => EhTubo(e) && ComprimentoM(e) > 0.3) ?? elems.FirstOrDefault();
            // amostra is the first pipe longer than 0.3 m, or else the first collected element; it
            // is null only for an empty list, which Gerar already returns on.
            if (amostra != null)
            {
                sb.AppendLine();
                sb.AppendLine($"▸ AMOSTRA — todos os parâmetros COM VALOR de um tubo (id {amostra.Id}):");
                try
                {
                    var linhas = new List<string>();
                    // Only parameters with a name and a non-blank value are kept, each value cut
                    // to 80 characters, then sorted by name case-insensitively.
                    foreach (Parameter p in amostra.Parameters)
                    {
                        string n = p?.Definition?.Name ?? "";
                        if (n.Length == 0) continue;
                        string v = LerValor(p);
                        if (string.IsNullOrWhiteSpace(v)) continue;
                        linhas.Add($"     '{n}' = '{Curto(v, 80)}'");
                    }
                    foreach (var l in linhas.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                        sb.AppendLine(l);
                }
                catch { }
            }
        }

        private void SecaoAmbientes(StringBuilder sb)
        {
            sb.AppendLine();
            sb.AppendLine("=== AMBIENTES (Rooms) — a peça é 'sistema + ambiente' ===");
            try
            {
                // Only Room instances with area above 1e-6 square feet are counted, which leaves
                // out rooms with zero area such as unplaced or unenclosed ones.
                var rooms = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .Cast<SpatialElement>()
                    .Where(r => r is Room rm && rm.Area > 1e-6)
                    .Cast<Room>()
                    .ToList();

                sb.AppendLine($"   Cômodos com área > 0: {rooms.Count}");
                if (rooms.Count == 0)
                {
                    sb.AppendLine("   >> SEM Rooms: não dá para amarrar a peça ao ambiente. Ou o modelo não tem");
                    sb.AppendLine("      cômodos, ou eles estão no modelo de ARQUITETURA vinculado.");
                    return;
                }

                // Grouped by trimmed name, so rooms sharing a name show as one line with their
                // count.
                var porNome = rooms.GroupBy(r => (r.Name ?? "").Trim()).OrderBy(g => g.Key);
                foreach (var g in porNome)
                    sb.AppendLine($"      {g.Count(),3}x  {g.Key}");
            }
            catch (Exception ex) { sb.AppendLine("   (falha ao ler os ambientes: " + ex.Message + ")"); }
        }

        /// <summary>
        /// HIDRÔMETROS + a rede da alimentação. Para cada medidor: a caixa mais proxima e o caminho
        /// de cada lado; depois a rede a montante (alimentação) e a jusante (apartamento) de cada
        /// medidor, por TOPOLOGIA pura, sem atravessar medidor.
        /// </summary>
        private void SecaoHidrometros(StringBuilder sb, List<Element> elems)
        {
            const long catAcess = -2008055L;  // OST_PipeAccessory
            // Meters are pipe accessories whose normalized family name contains 'hidrometro', so
            // the accented spelling matches too; elements of any other category with that word are
            // treated as meter boxes.
            var hidrometros = elems.Where(e => (e.Category?.Id.Value ?? 0) == catAcess
                                               && Norm(NomeFamilia(e)).Contains("hidrometro")).ToList();
            // as caixas de hidrômetros nao contam como medidor
            var caixasHidro = elems.Where(e => (e.Category?.Id.Value ?? 0) != catAcess
                                               && Norm(NomeFamilia(e)).Contains("hidrometro")).ToList();
            // With neither meters nor boxes, the whole section is left out of the report.
            if (hidrometros.Count == 0 && caixasHidro.Count == 0) return;

            sb.AppendLine();
            sb.AppendLine("=== HIDRÔMETROS (hall) — o caminho em volta de cada medidor ===");
            sb.AppendLine($"   {hidrometros.Count} hidrômetro(s) · {caixasHidro.Count} caixa(s) de hidrômetros");
            sb.AppendLine("   Cada lado anda pela rede até um NÓ (grau 3+, ex.: tê), uma PONTA (grau 1) ou outro hidrômetro.");
            sb.AppendLine("   Formato: passo · [categoria] família : tipo · Ø · comprimento/orientação · altura · grau · id");

            // This section's own graph; porId lets the path walks turn neighbour ids back into
            // elements, and the indexer keeps the last element for a repeated id.
            var adj = MontarAdjacencia(elems);
            var porId = new Dictionary<ElementId, Element>();
            foreach (var el in elems) porId[el.Id] = el;

            // Cada HIDRÔMETRO, ordenado de baixo para cima (z) e da esquerda para direita (x).
            foreach (var h in hidrometros.OrderBy(e => Ponto(e)?.Z ?? 0).ThenBy(e => Ponto(e)?.X ?? 0).ThenBy(e => Ponto(e)?.Y ?? 0))
            {
                // The loop orders meters bottom to top, then by X and Y; an element with no
                // location sorts as if at 0.
                var ph = Ponto(h);
                sb.AppendLine();
                sb.AppendLine($"   HIDRÔMETRO id {h.Id.Value} · {NomeFamilia(h)} : {NomeTipo(h)} · em {Pm(ph)} · nível {NomeNivel(h)}");

                // CAIXA DE HIDROMETROS MAIS PROXIMA
                var caixaProxima = caixasHidro.Where(c => Ponto(c) != null && ph != null)
                                              .OrderBy(c => Ponto(c).DistanceTo(ph)).FirstOrDefault();
                // Nearest box by straight-line distance in feet, printed in meters; nothing is
                // printed when there are no boxes or the meter has no location.
                if (caixaProxima != null)
                    sb.AppendLine($"      caixa mais perto: id {caixaProxima.Id.Value} a {M(Ponto(caixaProxima).DistanceTo(ph))} m");

                // caminho de cada lado
                var vizinhos = adj.TryGetValue(h.Id, out var viz) ? viz.ToList() : new List<ElementId>();
                // A meter with no collected neighbours gets no side walks.
                if (vizinhos.Count == 0)
                {
                    sb.AppendLine("      (sem ligação na rede)");
                    continue;
                }

                // Each neighbour of the meter starts one side, so a meter joined to three elements
                // gets three sides.
                int lado = 0;
                foreach (var viz0 in vizinhos)
                {
                    lado++;
                    sb.AppendLine($"      lado {lado}:");
                    var anterior = h.Id; var atual = viz0;
                    // The walk follows a chain of degree-2 elements, stepping each time to the
                    // neighbour it did not come from. It stops at an id outside porId, at an
                    // element whose degree is not 2, at another meter, or after 40 steps.
                    for (int passo = 1; passo <= 40; passo++)
                    {
                        if (!porId.TryGetValue(atual, out var el)) break;
                        int grau = adj.TryGetValue(atual, out var viz2) ? viz2.Count : 0;
                        sb.AppendLine($"         {passo,2}. {ResumoPeca(el)} · grau {grau} · id {el.Id.Value}");

                        // fim natural: ponta, derivação ou outro hidrômetro
                        if (grau != 2 || hidrometros.Contains(el)) break;
                        // In a degree-2 element one neighbour is the previous step, so the other
                        // is the next; null only when no such neighbour exists.
                        var proximo = viz2.FirstOrDefault(v => v != anterior);
                        if (proximo == null) break;
                        anterior = atual; atual = proximo;
                    }
                }
            }

            // As redes nunca atravessam um hidrômetro.
            var hidroIds = new HashSet<ElementId>(hidrometros.Select(h => h.Id));

            // Ponto de partida = o vizinho do medidor cujo caminho (até 4 passos) chega a um REGISTRO.
            ElementId PontoDePartida(Element h)
            {
                // Returns the first neighbour of the meter from which a walk of at most four
                // elements reaches one whose normalized family name contains 'registro'; that
                // neighbour is taken as the supply side. Each element's name is checked before its
                // degree, so a valve right beside the meter counts even if it branches, but the
                // walk only continues through degree-2 elements.
                if (!adj.TryGetValue(h.Id, out var viz)) return ElementId.InvalidElementId;
                foreach (var via in viz)
                {
                    var anterior = h.Id; var atual = via;
                    for (int i = 0; i < 4; i++)
                    {
                        if (!porId.TryGetValue(atual, out var el)) break;
                        if (Norm(NomeFamilia(el)).Contains("registro")) return via;   // achei o lado de fora
                        if (!adj.TryGetValue(atual, out var w) || w.Count != 2) break;
                        var p = w.FirstOrDefault(v => v != anterior);
                        if (p == null) break;
                        anterior = atual; atual = p;
                    }
                }
                // InvalidElementId means no valve was found on any side; the supply start filters
                // it out.
                return ElementId.InvalidElementId;
            }

            // A montante (alimentação) e a jusante (apartamento): BFS que NÃO atravessa hidrômetro.
            HashSet<ElementId> Rede(IEnumerable<ElementId> inicio)
            {
                // Breadth-first closure from the start ids that never enters a meter, so meters
                // separate the supply network from the apartment networks; a start id that is
                // itself a meter is dropped.
                var seen = new HashSet<ElementId>();
                var fila = new Queue<ElementId>();
                foreach (var i in inicio) if (!hidroIds.Contains(i) && seen.Add(i)) fila.Enqueue(i);
                while (fila.Count > 0)
                {
                    var a = fila.Dequeue();
                    if (!adj.TryGetValue(a, out var w)) continue;
                    foreach (var v in w)
                        if (!hidroIds.Contains(v) && seen.Add(v)) fila.Enqueue(v);
                }
                return seen;
            }

            // Label for grouping network ends: pipes by diameter, other elements by family and
            // type.
            string Qual(Element e) => EhTubo(e) ? "tubo " + DiametroTexto(e) : NomeFamilia(e) + " : " + NomeTipo(e);

            // PONTAS: onde a rede termina (grau 1).
            string Pontas(HashSet<ElementId> rede)
            {
                // Ends are members with exactly one neighbour; each group shows up to four ids and
                // four heights in meters, with ',...' when it has more than four.
                var pontas = rede.Where(id => adj.TryGetValue(id, out var v) && v.Count == 1 && porId.ContainsKey(id))
                                 .Select(id => porId[id]).ToList();
                if (pontas.Count == 0) return "nenhuma";
                return string.Join("; ", pontas.GroupBy(Qual)
                    .Select(g => $"{g.Count()}× {g.Key} (ids {string.Join(",", g.Take(4).Select(e => e.Id.Value))}" + (g.Count() > 4 ? ",..." : "") +
                                 "; z " + string.Join("/", g.Take(4).Select(e => M(Ponto(e)?.Z ?? 0))) + ")"));
            }
            // Piece counts per pipe diameter or per family name, largest first, joined with ' · '.
            string Contar(HashSet<ElementId> rede) =>
                string.Join(" · ", rede.Where(porId.ContainsKey).Select(id => porId[id]).GroupBy(e => EhTubo(e) ? "tubo Ø" + DiametroTexto(e) : NomeFamilia(e))
                    .OrderByDescending(g => g.Count()).Select(g => $"{g.Key}={g.Count()}"));
            // Only pipe lengths count toward a network's length; fittings and accessories add
            // nothing.
            double Comp(HashSet<ElementId> rede) =>
                rede.Where(porId.ContainsKey).Select(id => porId[id]).Where(EhTubo).Sum(ComprimentoM);

            // ALIMENTAÇÃO: a rede a montante dos medidores.
            var inicio = hidrometros.Select(PontoDePartida).Where(id => id != ElementId.InvalidElementId).ToList();
            var alim = Rede(inicio);
            sb.AppendLine();
            sb.AppendLine($"   REDE DA ALIMENTAÇÃO (a montante dos {hidrometros.Count} medidores, sem atravessar medidor): " +
                          $"{alim.Count} elem. · " + Comp(alim).ToString("0.00", CultureInfo.InvariantCulture) + " m de tubo");
            sb.AppendLine($"      peças: {Contar(alim)}");
            sb.AppendLine($"      PONTAS (onde a rede termina — candidatas ao 'joelho azul'): {Pontas(alim)}");
            // nós (grau 3+) — onde a rede se ramifica
            var nosAlim = alim.Where(id => adj.TryGetValue(id, out var v) && v.Count >= 3 && porId.ContainsKey(id))
                              .Select(id => porId[id]).ToList();
            // Branch nodes are grouped by family name plus the calculated size text; a pipe's
            // family name is empty, so only its size appears.
            sb.AppendLine($"      nós (grau 3+): {nosAlim.Count} — " +
                          string.Join(", ", nosAlim.GroupBy(e => NomeFamilia(e) + " " + e.get_Parameter(BuiltInParameter.RBS_CALCULATED_SIZE)?.AsString())
                              .Select(g => $"{g.Count()}× {g.Key}")));

            // Vizinhos da rede da alimentação que ficaram fora dela.
            var tocaApto = alim.SelectMany(id => adj.TryGetValue(id, out var v) ? (IEnumerable<ElementId>)v : new ElementId[0])
                               .Where(v => !alim.Contains(v) && !hidroIds.Contains(v)).Distinct().ToList();
            // Neighbours of the supply network that are neither inside it nor meters; the line is
            // printed only when some exist.
            if (tocaApto.Count > 0)
                sb.AppendLine($"      >> a rede da alimentação ENCOSTA em {tocaApto.Count} elemento(s) fora dela (liga com a jusante?)");

            // JUSANTE de cada hidrometro: o tubo do apartamento saindo do medidor
            sb.AppendLine();
            sb.AppendLine("   TUBO DE CADA APARTAMENTO (a jusante de cada medidor, sem atravessar medidor):");
            // Kept so every pair of downstream networks can be compared after the loop.
            var redesJusante = new List<(Element h, HashSet<ElementId> rede)>();
            foreach (var h in hidrometros.OrderBy(e => Ponto(e)?.Z ?? 0).ThenBy(e => Ponto(e)?.X ?? 0))
            {
                // Downstream starts are the meter's neighbours except its supply-side one; when no
                // valve was found, InvalidElementId matches no neighbour, so all neighbours are
                // used and the result can include the supply side.
                var anterior = PontoDePartida(h);
                var viz0 = adj.TryGetValue(h.Id, out var v) ? v.Where(v2 => v2 != anterior).ToList() : new List<ElementId>();
                var red = Rede(viz0);
                redesJusante.Add((h, red));
                // The node count here is the members with three or more neighbours.
                sb.AppendLine($"      medidor {h.Id.Value} (z {M(Ponto(h)?.Z ?? 0)}): {red.Count} elem. · "
                              + Comp(red).ToString("0.00", CultureInfo.InvariantCulture)
                              + $" m · {red.Count(id => adj.TryGetValue(id, out var vv) && vv.Count>=3)} nó(s)");
                sb.AppendLine($"         peças: {Contar(red)}");
                sb.AppendLine($"         PONTAS: {Pontas(red)}");
                // An overlap means the two closures reached a common element without passing
                // through a meter.
                if (red.Overlaps(alim)) sb.AppendLine("         >> ATENÇÃO: esta rede ENCOSTA na alimentação (anel?)");
            }
            // dois medidores ligados entre si?
            for (int i = 0; i < redesJusante.Count; i++)
                for (int j = i + 1; j < redesJusante.Count; j++)
                    if (redesJusante[i].rede.Overlaps(redesJusante[j].rede))
                        sb.AppendLine($"      >> os tubos dos medidores {redesJusante[i].h.Id.Value} e {redesJusante[j].h.Id.Value} se JUNTAM");

            // posicao das caixas de hidrometros
            if (caixasHidro.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("   CAIXAS DE HIDRÔMETROS (posição e medidores a até 1,5 m):");
                foreach (var c in caixasHidro.OrderBy(e => Ponto(e)?.Z ?? 0).ThenBy(e => Ponto(e)?.X ?? 0))
                {
                    var pc = Ponto(c);
                    // The 1.5 m radius is divided by 0.3048 to compare with DistanceTo, which
                    // works in feet.
                    var perto = hidrometros.Where(h => Ponto(h) != null && pc != null && Ponto(h).DistanceTo(pc) <= 1.5 / 0.3048).ToList();
                    int cds = ContarConectores(c);
                    // ligados is how many collected elements the box is connected to, next to cds,
                    // its total connector count.
                    int ligados; adj.TryGetValue(c.Id, out var vc); ligados = vc?.Count ?? 0;
                    sb.AppendLine($"      caixa id {c.Id.Value} · {NomeFamilia(c)} : {NomeTipo(c)} · em {Pm(pc)} · nível {NomeNivel(c)} · " +
                                  $"conectores {cds}, ligados {ligados} · medidores perto: {(perto.Count == 0 ? "nenhum" : string.Join(", ", perto.Select(h => h.Id.Value + " (" + M(Ponto(h).DistanceTo(pc)) + " m)")))}");
                    // Box size comes from the model bounding box (null view), each axis converted
                    // from feet to meters.
                    var bb = c.get_BoundingBox(null);
                    if (bb != null)
                    {
                        var dims = bb.Max - bb.Min;
                        sb.AppendLine($"         tamanho da caixa: {M(dims.X)} × {M(dims.Y)} × {M(dims.Z)} m");
                    }
                }
            }
        }

        // ---------------------------------------------------------------
        // Utilitarios
        // ---------------------------------------------------------------

        private static XYZ Ponto(Element e)
        {
            try
            {
                // Location point first, then the midpoint of the location curve, then the centre
                // of the model bounding box; null when all fail or throw, and callers then sort
                // the element as 0 or skip distances.
                if (e.Location is LocationPoint lp) return lp.Point;
                if (e.Location is LocationCurve lc && lc.Curve != null) return lc.Curve.Evaluate(0.5, true);
                var bb = e.get_BoundingBox(null); if (bb != null) return (bb.Min + bb.Max) / 2.0;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Converts feet to meters with two decimals and a comma separator: 10 ft gives 3.048,
        /// printed '3,05'.
        /// </summary>
        private static string M(double pes) => ((pes) * 0.3048).ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');

        private static string Pm(XYZ p) => p == null ? "?" : $"({M(p.X)}; {M(p.Y)}; z {M(p.Z)})";

        private string NomeNivel(Element e)
        {
            try
            {
                // Tries the element's own level, then the start-level parameter of MEP curves,
                // then the instance reference level; '?' when none resolves to a Level.
                ElementId lv = e.LevelId;
                if (lv == null || lv == ElementId.InvalidElementId)
                    lv = e.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM)?.AsElementId()
                         ?? ElementId.InvalidElementId;
                if (lv == ElementId.InvalidElementId)
                    lv = e.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM)?.AsElementId()
                         ?? ElementId.InvalidElementId;
                return _doc.GetElement(lv) is Level nv ? nv.Name : "?";
            }
            catch { return "?"; }
        }

        private string ResumoPeca(Element e)
        {
            // Pipes show the pipe type name, other elements family and type; the size is the pipe
            // diameter for pipes and the calculated size text otherwise.
            string cat = EhTubo(e) ? "tubo" : (e.Category?.Name ?? "?");
            string cmp = EhTubo(e) ? NomeTipo(e)                 // nome do TIPO de tubo
                                   : NomeFamilia(e) + " : " + NomeTipo(e);
            string diam = ""; try { diam = EhTubo(e) ? DiametroTexto(e) : (e.get_Parameter(BuiltInParameter.RBS_CALCULATED_SIZE)?.AsString() ?? ""); } catch { }
            string geom = "";
            if (e.Location is LocationCurve lc && lc.Curve != null)
            {
                var p0 = lc.Curve.GetEndPoint(0); var p1 = lc.Curve.GetEndPoint(1);
                var d = p1 - p0; double comp = d.GetLength();
                // Orientation compares the rise with the full length: over 90% is vertical, under
                // 10% horizontal, otherwise inclined, and a zero-length curve gets '?'. A 2 ft run
                // rising 1.9 ft is vertical.
                string orientacao = comp < 1e-6 ? "?" : Math.Abs(d.Z) > 0.9 * comp ? "VERTICAL" : Math.Abs(d.Z) < 0.1 * comp ? "horizontal" : "inclinado";
                // The lower endpoint height is printed first, whatever the curve's direction.
                geom = $" · {M(comp)} m {orientacao} · z {M(Math.Min(p0.Z, p1.Z))}→{M(Math.Max(p0.Z, p1.Z))}";
            }
            else
            {
                var p = Ponto(e); if (p != null) geom = $" · z {M(p.Z)}";
            }
            return $"[{cat}] {cmp}{(diam.Length > 0 ? " · Ø " + diam : "")}{geom}";
        }

        /// <summary>
        /// Agrupa os elementos em COMPONENTES CONEXOS da rede. Cada componente é o teto físico
        /// de uma peça: o que esta ligado entre si é fabricado, embrulhado e numerado JUNTO.
        /// </summary>
        private List<List<ElementId>> ComponentesConexos(List<Element> elems,
            Dictionary<ElementId, HashSet<ElementId>> adj)
        {
            // One visited set is shared by all seeds, so each element ends up in exactly one
            // component, and a seed already reached from an earlier one is skipped.
            var visitados = new HashSet<ElementId>();
            var comps = new List<List<ElementId>>();
            foreach (var e in elems)
            {
                if (!visitados.Add(e.Id)) continue;
                var comp = new List<ElementId> { e.Id };
                var fila = new Queue<ElementId>();
                fila.Enqueue(e.Id);
                while (fila.Count > 0)
                {
                    var atual = fila.Dequeue();
                    if (!adj.TryGetValue(atual, out var viz)) continue;
                    foreach (var v in viz)
                        if (visitados.Add(v)) { comp.Add(v); fila.Enqueue(v); }
                }
                comps.Add(comp);
            }
            return comps;
        }

        /// <summary>
        /// Monta o grafo de conexão UMA VEZ. Reconsultar os conectores a cada pergunta
        /// é o que travaria num modelo de milhares de conexoes.
        /// </summary>
        private Dictionary<ElementId, HashSet<ElementId>> MontarAdjacencia(List<Element> elems)
        {
            // Vertices are the collected elements, and each gets an entry even without connectors,
            // so lookups for collected ids always succeed.
            var conjunto = new HashSet<ElementId>(elems.Select(e => e.Id));
            var adj = new Dictionary<ElementId, HashSet<ElementId>>();
            foreach (var e in elems) adj[e.Id] = new HashSet<ElementId>();

            foreach (var e in elems)
            {
                var conns = Conectores(e);
                if (conns == null) continue;
                foreach (Connector c in conns)
                {
                    ConnectorSet refs;
                    // AllRefs lists the connectors this one is joined to; a connector or owner
                    // that throws is skipped instead of stopping the graph.
                    try { refs = c.AllRefs; } catch { continue; }
                    if (refs == null) continue;
                    foreach (Connector r in refs)
                    {
                        Element dono;
                        try { dono = r.Owner; } catch { continue; }
                        // Self-references are ignored, so an element never counts as its own
                        // neighbour.
                        if (dono == null || dono.Id == e.Id) continue;
                        if (!conjunto.Contains(dono.Id)) continue;   // vizinho fora do kit
                        adj[e.Id].Add(dono.Id);
                        // The reverse edge is added at once, keeping the graph symmetric even when
                        // only one side reports the connection.
                        if (adj.TryGetValue(dono.Id, out var back)) back.Add(e.Id);
                    }
                }
            }
            return adj;
        }

        /// <summary>Conectores de um elemento, conforme o TIPO (tubo, conexao, equipamento...).</summary>
        private static ConnectorSet Conectores(Element e)
        {
            try
            {
                // Pipes and flex pipes are MEPCurve and expose connectors directly; family
                // instances expose them through MEPModel, which can be null for families without
                // MEP data, and any other element gives null.
                if (e is MEPCurve mc) return mc.ConnectorManager?.Connectors;
                if (e is FamilyInstance fi) return fi.MEPModel?.ConnectorManager?.Connectors;
            }
            catch { }
            return null;
        }

        private static bool TemConector(Element e) => ContarConectores(e) > 0;

        private static int ContarConectores(Element e)
        {
            // ConnectorSet.Size, or 0 when the element has no connector set or reading it throws.
            try { return Conectores(e)?.Size ?? 0; } catch { return 0; }
        }

        private static bool EhTubo(Element e)
        {
            long cat = e?.Category?.Id.Value ?? 0;
            return cat == (long)BuiltInCategory.OST_PipeCurves || cat == (long)BuiltInCategory.OST_FlexPipeCurves;
        }

        private static double ComprimentoM(Element e)
        {
            try
            {
                // CURVE_ELEM_LENGTH is stored in feet; elements without it, such as most fittings,
                // give 0.
                var p = e?.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                if (p == null) return 0;
                double feet = p.AsDouble();
                return UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Meters);
            }
            catch { return 0; }
        }

        private static string DiametroTexto(Element e)
        {
            try
            {
                var p = e?.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
                // AsValueString formats the diameter with the project's units, so the text depends
                // on those settings; blank or failing reads give '(?)'.
                string txt = p?.AsValueString();
                if (!string.IsNullOrWhiteSpace(txt)) return txt.Trim();
            }
            catch { }
            return "(?)";
        }

        private string Abreviatura(Element e)
        {
            if (e == null) return "";
            // Instance value first; when blank, the same parameter on the element's type is tried,
            // and an exception there leaves the blank instance value.
            string v = LerValor(LookupFlex(e, "Abreviatura do sistema"));
            if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            try { v = LerValor(LookupFlex(_doc.GetElement(e.GetTypeId()), "Abreviatura do sistema")); } catch { }
            return (v ?? "").Trim();
        }

        private string TipoSistema(Element e)
        {
            // Falls back to 'Nome do sistema' only when 'Tipo de sistema' is blank; the result is
            // trimmed and never null.
            string v = LerValor(LookupFlex(e, "Tipo de sistema"));
            if (string.IsNullOrWhiteSpace(v)) v = LerValor(LookupFlex(e, "Nome do sistema"));
            return (v ?? "").Trim();
        }

        private static string CatCurta(Element e)
        {
            long cat = e?.Category?.Id.Value ?? 0;
            // Short labels for the per-system category breakdown; any other category gives
            // 'outro'.
            if (cat == (long)BuiltInCategory.OST_PipeCurves) return "tubo";
            if (cat == (long)BuiltInCategory.OST_FlexPipeCurves) return "flex";
            if (cat == (long)BuiltInCategory.OST_PipeFitting) return "conexão";
            if (cat == (long)BuiltInCategory.OST_PipeAccessory) return "acessório";
            if (cat == (long)BuiltInCategory.OST_PlumbingFixtures) return "louça";
            if (cat == (long)BuiltInCategory.OST_Sprinklers) return "sprinkler";
            if (cat == (long)BuiltInCategory.OST_MechanicalEquipment) return "equip.";
            return "outro";
        }

        private static string NomeFamilia(Element e)
        {
            try
            {
                // Only family instances have a family; pipes and other system elements give ''.
                if (e is FamilyInstance fi) return fi.Symbol?.Family?.Name ?? "";
            }
            catch { }
            return "";
        }

        private string NomeTipo(Element e)
        {
            try
            {
                // Family instances use their symbol's name; other elements use their type
                // element's name, which for a pipe is its pipe type.
                if (e is FamilyInstance fi) return fi.Symbol?.Name ?? "";
            }
            catch { }
            try { return _doc.GetElement(e.GetTypeId())?.Name ?? ""; } catch { }
            return "";
        }

        private static string LerValor(Parameter p)
        {
            if (p == null) return "";
            try
            {
                // Text parameters give their string; for numeric or id parameters AsString is null
                // or empty, so the display value with units is used instead.
                string s = p.AsString();
                if (string.IsNullOrEmpty(s)) s = p.AsValueString();
                return s ?? "";
            }
            catch { return ""; }
        }

        /// <summary>Busca parametro tolerante a acento/caixa/unidade.</summary>
        private static Parameter LookupFlex(Element e, string nomeAlvo)
        {
            if (e == null) return null;
            try
            {
                // Exact name lookup first; otherwise every parameter is compared by normalized
                // name.
                var p = e.LookupParameter(nomeAlvo);
                if (p != null) return p;
                // When the target has a '(' past position 0, it is replaced by a space before
                // normalizing so the qualifier is kept: 'Encaminhamento (Construção)' becomes
                // 'encaminhamentoconstrucao'. Otherwise Norm cuts at the parenthesis, so
                // 'Diâmetro' also matches a parameter named 'Diâmetro (mm)'.
                bool qualificado = nomeAlvo.IndexOf('(') > 0;
                string alvo = qualificado ? Norm(nomeAlvo.Replace('(', ' ')) : Norm(nomeAlvo);
                foreach (Parameter pp in e.Parameters)
                {
                    string n = pp?.Definition?.Name;
                    if (string.IsNullOrEmpty(n)) continue;
                    if ((qualificado ? Norm(n.Replace('(', ' ')) : Norm(n)) == alvo) return pp;
                }
            }
            catch { }
            return null;
        }

        private static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Only a '(' after position 0 cuts; a string starting with '(' is kept whole.
            int p = s.IndexOf('(');
            if (p > 0) s = s.Substring(0, p);           // corta unidade "(mm)" etc
            // FormD splits accented letters into a base letter plus a combining mark, the marks
            // are dropped, and only letters and digits are kept in lower case: 'Água Fria' becomes
            // 'aguafria'.
            s = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue; // acentos
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        private static string Curto(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Strings longer than max keep their first max characters plus '...'.
            return s.Length > max ? s.Substring(0, max) + "..." : s;
        }


        /// <summary>Salva o relatorio na pasta temporaria e devolve o caminho (null se falhar).</summary>
        public static string SalvarRelatorio(string arquivo, string conteudo)
        {
            try
            {
                // The file goes to the user's temp folder under the given name and replaces any
                // file already there; null content is written as empty, and any I/O failure
                // returns null.
                string caminho = Path.Combine(Path.GetTempPath(), arquivo);
                File.WriteAllText(caminho, conteudo ?? "", Encoding.UTF8);
                return caminho;
            }
            catch { return null; }
        }
    }
}
