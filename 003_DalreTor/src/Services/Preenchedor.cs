/*
 * Fills in system and classification parameters on the model's elements in the Catalogo.HIDRO
 * categories, or on a selection of them plus the insulation of each selected element. Automatico
 * works out each element's system abbreviation through a chain of fallbacks: the element's own
 * system, then connected parts, then the family's Yes/No marks, then names, then the nearest pipe
 * end. It turns that abbreviation and the element's floor into a classification. It then writes
 * both through Setar, which tallies every outcome in a Contagem that is later turned into a text
 * report. Values for type parameters are first gathered per type and written once at the end. The
 * pipe-end cache used for the spatial fallback is static state shared across calls, so Automatico
 * clears it at the start of each run. Parameter writes need the caller to have an open Revit
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace DalreTor.Services
{
    public static class Preenchedor
    {
        /// <summary>
        /// Culture used wherever values are turned into text or numbers, so decimals use a comma,
        /// as in "Ø32,5".
        /// </summary>
        private static readonly CultureInfo PT = CultureInfo.GetCultureInfo("pt-BR");
        /// <summary>
        /// Classification values that were entered by hand and are kept as they are; they are
        /// compared with the current value after Catalogo.Norm.
        /// </summary>
        private static readonly string[] SO_MANUAIS = { "CASTELO", "PISCINA" };


        /// <summary>
        /// With a null id set, returns every HIDRO instance in the document and adds no insulation.
        /// With a set, keeps only ids that resolve to HIDRO elements and appends each one's
        /// insulation, so the result can be larger than the selection.
        /// </summary>
        public static List<Element> Elementos(Document doc, ICollection<ElementId> somente = null)
        {
            if (somente == null)
                return new FilteredElementCollector(doc)
                    .WherePasses(new ElementMulticategoryFilter(Catalogo.HIDRO.ToList()))
                    .WhereElementIsNotElementType().ToList();   // exemplares, não tipos

            var lista = new List<Element>();
            // Dedupes by id value, so an insulation that was selected along with its pipe appears
            // only once.
            var vistos = new HashSet<long>();
            foreach (var id in somente)
            {
                var e = doc.GetElement(id);
                if (e == null || !Catalogo.HIDRO.Contains(Catalogo.Cat(e))) continue;
                if (vistos.Add(e.Id.Value)) lista.Add(e);

                foreach (var iid in Isolamentos(doc, e))     // o isolamento dos tubos selecionados
                {
                    var iso = doc.GetElement(iid);
                    if (iso != null && vistos.Add(iid.Value)) lista.Add(iso);
                }
            }
            return lista;
        }


        /// <summary>Quantos dos elementos são hidro.</summary>
        public static int ContarHidro(Document doc, ICollection<ElementId> ids)
        {
            // Counts the given ids as they are, without dedupe and without adding insulation, so
            // the count can differ from Elementos for the same ids.
            return ids.Count(id => { var e = doc.GetElement(id); return e != null && Catalogo.HIDRO.Contains(Catalogo.Cat(e)); });
        }

        /// <summary>
        /// Any exception gives an empty list, so an element that cannot carry insulation does not
        /// break the loop in Elementos.
        /// </summary>
        private static ICollection<ElementId> Isolamentos(Document doc, Element e)
        {
            try { return InsulationLiningBase.GetInsulationIds(doc, e.Id); }
            catch { return new List<ElementId>(); }
        }

        /// <summary>O host de um isolamento (o tubo/conexão que ele envelopa); null se o elemento não é isolamento.</summary>
        private static Element Hospedeiro(Document doc, Element e)
        {
            // Only insulation or lining elements have a host; a failed host lookup also gives
            // null, and callers then fall back to the element itself.
            if (!(e is InsulationLiningBase il)) return null;
            return Try(() => doc.GetElement(il.HostElementId));
        }


        /// <summary>
        /// Overloads that throw away the outputs they do not need.
        /// </summary>
        public static string Abreviatura(Document doc, Element e) => Abreviatura(doc, e, out _, out _);
        public static string Abreviatura(Document doc, Element e, out bool indireta) => Abreviatura(doc, e, out indireta, out _);

        /// <summary>
        /// A sigla de sistema do elemento (ou do host, se for isolamento). A ordem: a abreviatura do sistema gravada no
        /// elemento -&gt; o tipo de sistema do próprio elemento -&gt; o tipo de sistema da vizinhança -&gt; as marcações
        /// da família -&gt; o nome da família. Do tipo de sistema vale a Abreviatura; sem ela, a sigla no começo do nome
        /// do tipo, antes do hífen ('EP', 'IN', 'AF'...).
        /// </summary>
        public static string Abreviatura(Document doc, Element e, out bool indireta, out string origem)
        {
            // Defaults that are returned as they are when no source yields a value.
            indireta = false;
            origem = "nada";

            // For insulation every lookup below uses the host pipe or fitting, so the insulation
            // gets the same abbreviation as what it wraps.
            var fonte = Hospedeiro(doc, e) ?? e;
            var sist = (Try(() => fonte.get_Parameter(BuiltInParameter.RBS_SYSTEM_ABBREVIATION_PARAM)?.AsString()) ?? "").Trim();
            if (sist.Length > 0) { origem = "abreviatura do sistema"; return sist; }

            // TipoDeSistema starts with the same TipoDireto check, so reaching it means the
            // element has no system of its own; any type found there came from neighbors.
            PipingSystemType tipo = TipoDireto(doc, fonte);
            if (tipo != null) origem = $"tipo '{Try(() => tipo.Name, "?")}' do próprio elemento";
            else
            {
                tipo = TipoDeSistema(doc, fonte);
                // The indireta flag tells Automatico not to overwrite a value already on the
                // element with one inferred from neighbors.
                indireta = tipo != null;
                if (tipo != null) origem = $"vizinhança: tipo '{Try(() => tipo.Name, "?")}'";
            }

            if (tipo == null)
            {
                // ÚLTIMO RECURSO: as marcações da própria família (com ESGOTO e GORDURA ligados juntos, o esgoto vence
                // o misto) e, por fim, o nome do tipo/família, pelo que cada palavra significa.
                var doFamilia = PelaFamilia(doc, fonte);
                // Both name-based fallbacks also set indireta, so Automatico treats them like
                // neighbor results.
                if (doFamilia != null) { indireta = true; origem = "marcações da família (Esgoto/Gordura/Drenagem…)"; return doFamilia; }

                var porNome = PeloNome(doc, fonte);
                if (porNome != null) { indireta = true; origem = "nome da família (canaleta, sarjeta, boca de lobo…)"; return porNome; }
                return "";
            }

            // Sem Abreviatura no tipo, a sigla segue o NOME, antes do hífen: 'EP', 'IN', 'AF'...
            var ab = (Try(() => tipo.Abbreviation, "") ?? "").Trim();
            if (ab.Length > 0) return ab;
            // Takes 2 or 3 letters at the start of the name that are followed by a hyphen or en
            // dash. For example "af - Água Fria" gives "AF", while "Água Fria" gives no match and
            // so an empty string.
            var m = System.Text.RegularExpressions.Regex.Match(tipo.Name ?? "", @"^\s*([A-Za-z]{2,3})\s*[-–]");
            return m.Success ? m.Groups[1].Value.ToUpperInvariant() : "";
        }

        /// <summary>Last resort: the family's OWN Yes/No marks. Esgoto wins the mixed Esgoto+Gordura case.</summary>
        private static string PelaFamilia(Document doc, Element e)
        {
            // The order of checks decides mixed marks: GORDURA alone gives EG; ESGOTO, GORDURA
            // with ESGOTO, or ESPUMA give EP; then PLUVIAL gives AP and AGUA gives AF.
            var marcs = Marcacoes(doc, e);
            if (marcs.Contains("GORDURA") && !marcs.Contains("ESGOTO")) return "EG";
            if (marcs.Contains("ESGOTO") || marcs.Contains("GORDURA") || marcs.Contains("ESPUMA")) return "EP";
            if (marcs.Contains("PLUVIAL")) return "AP";
            if (marcs.Contains("AGUA")) return "AF";
            return null;
        }

        /// <summary>Last resort #2: the family and type name (the element's own, then its parent's). Drainage words
        /// (canaleta, sarjeta, boca de lobo…) mean pluvial (AP).</summary>
        private static string PeloNome(Document doc, Element e)
        {
            // For family instances this is family name plus type name; for anything else it is the
            // name of the element's type, or "" when that cannot be read.
            string Partes(Element x)
            {
                if (x is FamilyInstance f)
                    return Try(() => (f.Symbol.FamilyName + " " + f.Symbol.Name)) ?? "";
                return Try(() => doc.GetElement(x.GetTypeId())?.Name) ?? "";
            }
            // For a nested family the parent's names are appended, so words in either one count.
            var t = Catalogo.Norm(Partes(e));
            if (e is FamilyInstance fi)
            {
                var pai = Try(() => fi.SuperComponent);
                if (pai != null) t += " " + Catalogo.Norm(Partes(pai));
            }
            // Turns underscores and hyphens into spaces, so a name such as BOCA_DE_LOBO still
            // contains the phrase "BOCA DE LOBO".
            t = t.Replace('_', ' ').Replace('-', ' ');

            // Drainage words are checked first, so a name with both CANALETA and ESGOTO gives AP.
            if (new[] { "PLUVIAL", "DRENAGEM", "CANALETA", "SARJETA", "BOCA DE LOBO", "CAIXA COLETORA" }.Any(t.Contains)) return "AP";
            if (t.Contains("GORDURA")) return "EG";
            if (t.Contains("ESGOTO")) return "EP";
            return null;
        }

        /// <summary>As marcações de uso/sistema (parâmetros SIM/NÃO ligados) do elemento, do tipo dele e, em família
        /// aninhada, da família mãe e do tipo dela.</summary>
        public static HashSet<string> Marcacoes(Document doc, Element e)
        {
            // Collects marker words from Yes/No parameters that are switched on, read from the
            // element, its type and, for nested families, the parent and the parent's type.
            var r = new HashSet<string>();
            void Marcado(Element x)
            {
                if (x == null) return;
                foreach (Parameter p in x.Parameters)
                {
                    try
                    {
                        // Only integer parameters set to 1 whose data type id starts with the
                        // boolean spec count; other integer parameters set to 1 are ignored.
                        if (p.StorageType != StorageType.Integer || p.AsInteger() != 1) continue;
                        if (!(p.Definition?.GetDataType()?.TypeId ?? "").StartsWith("autodesk.spec:spec.bool")) continue;
                        var nome = Catalogo.Norm(p.Definition.Name);
                        // The else-if chain gives each parameter at most one marker, so a name
                        // holding both ESGOTO and GORDURA adds only ESGOTO. AGUA must be the whole
                        // name or its first word.
                        if (nome.Contains("ESGOTO")) r.Add("ESGOTO");
                        else if (nome.Contains("GORDURA")) r.Add("GORDURA");
                        else if (nome.Contains("ESPUMA")) r.Add("ESPUMA");
                        else if (nome.Contains("DRENAGEM") || nome.Contains("PLUVI")) r.Add("PLUVIAL");
                        else if (nome == "AGUA" || nome.StartsWith("AGUA ")) r.Add("AGUA");
                    }
                    catch { }
                }
            }
            Marcado(e);
            Marcado(Try(() => doc.GetElement(e.GetTypeId())));
            if (e is FamilyInstance fi)
            {
                var pai = Try(() => fi.SuperComponent);
                if (pai != null)
                {
                    Marcado(pai);
                    Marcado(Try(() => doc.GetElement(pai.GetTypeId())));
                }
            }
            return r;
        }

        /// <summary>O tipo de sistema do elemento. Fontes, nesta ordem: o próprio elemento; em instância de família,
        /// as ligações (conectores); a família mãe e as ligações dela; e, por último, a vizinhança espacial — o tubo
        /// mais próximo.</summary>
        public static PipingSystemType TipoDeSistema(Document doc, Element e)
        {
            var direto = TipoDireto(doc, e);
            if (direto != null) return direto;
            // Elements that are not family instances, such as pipes without a system, stop here
            // with null and never reach the connector or spatial search.
            if (!(e is FamilyInstance fi)) return direto;

            // Searches connected parts before the parent family, so the parent is used only when
            // no connected part has a system.
            var pelasLigacoes = PelasLigacoes(doc, e);
            if (pelasLigacoes != null) return pelasLigacoes;

            var pai = Try(() => fi.SuperComponent);
            if (pai != null)
            {
                var doPai = TipoDireto(doc, pai) ?? PelasLigacoes(doc, pai);
                if (doPai != null) return doPai;
            }
            // Reached only when nothing above found a type; this may still return null.
            return TipoPorProximidade(doc, e);          // último recurso
        }

        /// <summary>Os vizinhos pela ligação (conector) da peça, não pela geometria.</summary>
        private static List<Element> Vizinhos(Element e)
        {
            // Lists the owners of everything linked to the element's connected connectors,
            // skipping the element itself. The same owner can appear more than once; PelasLigacoes
            // filters repeats.
            var lista = new List<Element>();
            var conns = e is MEPCurve mc ? Try(() => mc.ConnectorManager?.Connectors)
                    : Try(() => (e as FamilyInstance)?.MEPModel?.ConnectorManager?.Connectors);
            // Elements without connectors, or whose connectors cannot be read, have no neighbors.
            if (conns == null) return lista;
            foreach (Connector c in conns)
            {
                if (!Try(() => c.IsConnected)) continue;
                var refs = Try(() => c.AllRefs);
                if (refs == null) continue;
                foreach (Connector r in refs)
                {
                    var dono = Try(() => r.Owner);
                    if (dono != null && dono.Id != e.Id) lista.Add(dono);
                }
            }
            return lista;
        }

        /// <summary>As ligações corridas (BFS de até 12 níveis, só atravessando instâncias) até achar um tipo de sistema.</summary>
        private static PipingSystemType PelasLigacoes(Document doc, Element e)
        {
            // Breadth-first search, so the type of the closest connected element wins. The start
            // element is marked seen first, so links back to it are ignored.
            var visto = new HashSet<long> { e.Id.Value };
            var fila = new Queue<(Element est, int prof)>();
            fila.Enqueue((e, 0));
            while (fila.Count > 0)
            {
                var (est, prof) = fila.Dequeue();
                foreach (var v in Vizinhos(est))
                {
                    // Each element is checked at most once, which also stops the search from
                    // looping through cycles in the network.
                    if (!visto.Add(v.Id.Value)) continue;
                    var doV = TipoDireto(doc, v);
                    if (doV != null) return doV;
                    // Only family instances are expanded further, so a pipe without a system type
                    // ends that branch. Elements are queued up to depth 12 from the start.
                    if (prof < 12 && v is FamilyInstance)                // só atravessa até outra instância
                        fila.Enqueue((v, prof + 1));
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the system type parameter first; for family instances it then uses the type of the
        /// first connector that has an MEP system.
        /// </summary>
        private static PipingSystemType TipoDireto(Document doc, Element e)
        {
            var systemTypeId = Try(() => e.get_Parameter(BuiltInParameter.RBS_SYSTEM_TYPE_PARAM)?.AsElementId());
            // An unassigned parameter holds InvalidElementId, and an id that does not resolve to a
            // PipingSystemType is skipped.
            if (systemTypeId != null && systemTypeId != ElementId.InvalidElementId)
                if (doc.GetElement(systemTypeId) is PipingSystemType t) return t;

            if (e is FamilyInstance fi)
            {
                var conns = Try(() => fi.MEPModel?.ConnectorManager?.Connectors);
                if (conns != null)
                    foreach (Connector c in conns)
                    {
                        var sys = Try(() => c.MEPSystem);
                        if (sys != null)
                            if (doc.GetElement(sys.GetTypeId()) is PipingSystemType pt) return pt;
                    }
            }
            return null;
        }

        // ---------------------------------------------- vizinhança espacial

        public static void LimparCache() { _pontas = null; _pontasDoc = null; }


        /// <summary>
        /// Both ends of each pipe that has a direct system type, paired with that type. The list is
        /// built on first use and rebuilt only when a different document is passed in.
        /// </summary>
        private static List<(XYZ p, PipingSystemType t)> _pontas;
        private static Document _pontasDoc;

        /// <summary>Último recurso: as pontas dos tubos de tipo explícito que caem no bounding box da peça (com folga);
        /// a ponta mais perto do centro manda.</summary>
        private static PipingSystemType TipoPorProximidade(Document doc, Element e)
        {
            var bb = Try(() => e.get_BoundingBox(null));
            // Elements with no bounding box, such as those without geometry, get no spatial
            // result.
            if (bb == null) return null;

            if (_pontas == null || _pontasDoc != doc)
            {
                // As pontas de todos os tubos, cacheadas por documento (limpas por LimparCache).
                _pontasDoc = doc;
                _pontas = new List<(XYZ, PipingSystemType)>();
                // Only pipes with both a system type and a curve location add points, two per
                // pipe.
                foreach (Pipe p in new FilteredElementCollector(doc).OfClass(typeof(Pipe)).Cast<Pipe>())
                {
                    var t = TipoDireto(doc, p);
                    var c = (p.Location as LocationCurve)?.Curve;
                    if (t == null || c == null) continue;
                    _pontas.Add((c.GetEndPoint(0), t));
                    _pontas.Add((c.GetEndPoint(1), t));
                }
            }

            // 300 mm is about 0.984 ft. The box is grown by this amount on every side before
            // points are tested.
            const double TOL = 300.0 / 304.8;                 // 300 mm em pés
            var centro = (bb.Min + bb.Max) / 2;
            PipingSystemType melhor = null; double melhorD = double.MaxValue;
            foreach (var (p, t) in _pontas)
            {
                // A point outside the grown box on any axis is skipped.
                if (p.X < bb.Min.X - TOL || p.X > bb.Max.X + TOL ||
                    p.Y < bb.Min.Y - TOL || p.Y > bb.Max.Y + TOL ||
                    p.Z < bb.Min.Z - TOL || p.Z > bb.Max.Z + TOL) continue;
                // Of the points inside, the one closest to the box centre decides. On equal
                // distances the first point found stays.
                var d = p.DistanceTo(centro);
                if (d < melhorD) { melhorD = d; melhor = t; }
            }
            return melhor;
        }

        /// <summary>O pavimento do elemento (de um isolamento, o do host).</summary>
        public static string PavimentoDe(Document doc, Element e)
        {
            // Insulation takes the floor from its host; a missing parameter gives "".
            return Texto(Achar(Hospedeiro(doc, e) ?? e, Catalogo.Pavimento));
        }

        /// <summary>A Classificação recomendada a partir da abreviatura e do pavimento; null quando não há regra.</summary>
        public static string Classificar(string abrev, string pavimento)
        {
            // Matches by prefix on the normalized abbreviation. For example "EG" gives CINTAMENTO
            // when the normalized floor contains TERREO and ESGOTO GERAL otherwise, "AQ" gives
            // INDIVIDUAL, and "IN" or an empty value gives null.
            var s = Catalogo.Norm(abrev);
            if (s.Length == 0) return null;
            bool Eh(params string[] ps) => ps.Any(p => s.StartsWith(p, StringComparison.Ordinal));

            if (Eh("AP", "DR")) return "PLUVIAL";
            if (Eh("EP", "ES", "VE", "EG")) return Catalogo.Norm(pavimento).Contains("TERREO") ? "CINTAMENTO" : "ESGOTO GERAL";
            if (Eh("AL")) return "COMUM";
            if (Eh("AF", "AQ")) return "INDIVIDUAL";
            return null;
        }

        // ------------------------------------------------ leitura de elemento

        /// <summary>'Ø' + bitola da curva em mm (de um isolamento, a do host).</summary>
        public static string BitolaDe(Document doc, Element e)
        {
            // Insulation reports the host's diameter.
            var curva = Hospedeiro(doc, e) ?? e;
            var mep = curva as MEPCurve;
            // Anything that is not an MEPCurve, or whose diameter cannot be read, counts as 0 and
            // returns "".
            var mm = mep != null ? Try(() => mep.Diameter) : 0;
            if (mm <= 0) return "";
            // Diameter is in feet. For example 32.5/304.8 ft gives d = 32.5 and prints "Ø32,5"; a
            // value within 0.05 of a whole number, such as 100.0, prints "Ø100".
            var d = Math.Round(mm * 304.8, 1);
            return "Ø" + (Math.Abs(d - Math.Round(d)) < 0.05 ? Math.Round(d).ToString("0", PT) : d.ToString("0.#", PT));
        }

        /// <summary>Metros de um elemento pelo comprimento; sem comprimento próprio, herda do host do isolamento.</summary>
        public static double MetrosDe(Document doc, Element e)
        {
            // The length is in feet; a missing parameter counts as 0.
            var metros = Try(() => e.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH)?.AsDouble()) ?? 0;
            if (metros <= 0)                                    // sem comprimento próprio: herda do hospedeiro (isolamento solto)
            {
                var host = Hospedeiro(doc, e);
                if (host != null)
                    metros = Try(() => host.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH)?.AsDouble()) ?? 0;
            }
            // For example 10 ft × 0.3048 = 3.048, rounded to 3.05 m.
            return Math.Round(metros * 0.3048, 2);   // pés do Revit → metros
        }

        /// <summary>O material do elemento: do tubo, o material do tubo; do isolamento, o Material do tipo.</summary>
        public static string MaterialDe(Document doc, Element e)
        {
            // Only pipes and pipe insulation give a material; every other element returns "".
            string valor = "";
            if (e is Pipe)
                valor = Try(() => e.get_Parameter(BuiltInParameter.RBS_PIPE_MATERIAL_PARAM)?.AsValueString()) ?? "";
            else if (e is PipeInsulation)
            {
                var t = doc.GetElement(e.GetTypeId());
                // Tries the type's built-in material parameter first, then a parameter named
                // "Material".
                var p = Try(() => t?.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)) ?? Try(() => t?.LookupParameter("Material"));
                valor = Try(() => p?.AsValueString()) ?? "";
            }
            valor = valor.Trim();
            return valor.StartsWith("<") ? "" : valor;       // '<em branco>' não é material
        }

        // ---------------------------------------------------------- ações

        public static string Automatico(Document doc, ICollection<ElementId> somente, OpcoesAuto op)
        {
            var sb = new System.Text.StringBuilder();
            // Cleared first so the spatial fallback sees this run's pipes and not a cache from an
            // earlier run.
            LimparCache();

            // Runs before elements are read, so parameters created here can already be found by
            // Achar below.
            if (op.CriarParametros) sb.Append(GarantirParametros(doc));

            var elementos = Elementos(doc, somente);
            var cont = new Dictionary<ParamZenmevex, Contagem>();
            // Returns the counter for a parameter, creating it on first use.
            Contagem C(ParamZenmevex p) => cont.TryGetValue(p, out var c) ? c : cont[p] = new Contagem();

            // Prints nothing for a parameter that was never touched. It lists at most 8 problems
            // and then the number left over.
            void Resumir(ParamZenmevex par, string semValor)
            {
                if (!cont.TryGetValue(par, out var c)) return;
                sb.AppendLine("• " + c.Resumo(par.Nome, semValor));
                foreach (var pr in c.Problemas.Take(8)) sb.AppendLine("     ⚠ " + pr);
                if (c.Problemas.Count > 8) sb.AppendLine($"     ... +{c.Problemas.Count - 8}");
            }

            // Os parâmetros de tipo não podem ser gravados um a um: o valor é do tipo, vale para todos os elementos
            // dele. Os valores são juntados por tipo; se os elementos pedem valores divergentes, nada é gravado e
            // fica como pendência.
            var gravarPorTipo = new Dictionary<(long tipo, ParamZenmevex p), List<(Element e, object valor)>>();

            // Label for the Manteve count of the system parameter, used in its summary line.
            C(Catalogo.Sistema).RotuloManteve = "mantido(s): já tinham valor e o sistema só saiu pela vizinhança";
            foreach (var e in elementos)
            {
                var atual = Texto(Achar(e, Catalogo.Sistema)).Trim();
                var abrev = Abreviatura(doc, e, out var vizinha);
                // The derived abbreviation wins when there is one; otherwise the current value is
                // used for the classification.
                var valSist = abrev.Length > 0 ? abrev : atual;

                if (op.Sistema)
                {
                    // A neighbor-derived abbreviation never overwrites an existing value. An empty
                    // abbreviation passed to Gravar counts as SemValor.
                    if (vizinha && atual.Length > 0) { C(Catalogo.Sistema).Manteve++; valSist = atual; }
                    else Gravar(doc, e, Catalogo.Sistema, abrev, C(Catalogo.Sistema), gravarPorTipo);
                }
                else if (atual.Length > 0) valSist = atual;

                if (op.Classificacao)
                {
                    var atualClass = Texto(Achar(e, Catalogo.Classificacao));
                    // Manual classifications such as CASTELO are kept; everything else is
                    // recalculated, and a null result counts as SemValor in Gravar.
                    if (SO_MANUAIS.Contains(Catalogo.Norm(atualClass))) C(Catalogo.Classificacao).Manteve++;
                    else Gravar(doc, e, Catalogo.Classificacao, Classificar(valSist, PavimentoDe(doc, e)), C(Catalogo.Classificacao), gravarPorTipo);
                }
            }

            // Writes deferred type parameters once per type. If the elements of a type asked for
            // different values (compared as pt-BR strings), nothing is written and every one of
            // those elements counts as an error.
            foreach (var kv in gravarPorTipo)
            {
                var c = C(kv.Key.p);
                var valores = kv.Value.Select(t => Convert.ToString(t.valor, PT)).Distinct().ToList();
                var tipo = doc.GetElement(new ElementId(kv.Key.tipo));
                if (valores.Count > 1)
                {
                    c.Erro += kv.Value.Count;
                    Problema(c, $"tipo '{Try(() => tipo.Name, "?")}' ({kv.Key.tipo}): '{kv.Key.p.Nome}' é parâmetro de TIPO e os elementos pedem {string.Join(" / ", valores)} — não gravei");
                    continue;
                }
                var par = Achar(tipo, kv.Key.p);
                // peso = number of elements, so one write on the type is counted once per element
                // sharing it.
                if (par != null) Setar(par, kv.Value[0].valor, c, tipo, kv.Value.Count);
            }

            sb.AppendLine($"{elementos.Count} elemento(s) hidro {(somente == null ? "no modelo" : "na seleção (com o isolamento dos tubos)")}.");
            Resumir(Catalogo.Sistema, "sem sistema nem tipo de sistema");
            Resumir(Catalogo.Classificacao, "sem regra para o sistema (IN, GS, RE ou sem sistema)");
            return sb.ToString();
        }

        /// <summary>
        /// Sets one parameter to one value on the selection plus insulation, after converting the
        /// text to the parameter's kind of value.
        /// </summary>
        public static string Aplicar(Document doc, ICollection<ElementId> ids, ParamZenmevex p, string valor)
        {
            var elementos = Elementos(doc, ids);
            var c = new Contagem();
            object v;
            switch (p.Tipo)
            {
                case TipoValor.Numero:
                    // Dots become commas before parsing in pt-BR, so "1.5" and "1,5" both give
                    // 1.5.
                    if (!double.TryParse((valor ?? "").Replace('.', ','), NumberStyles.Float, PT, out var d)) return $"'{valor}' não é número.";
                    v = d; break;
                case TipoValor.SimNao:
                    // Any normalized text that starts with S, such as "Sim", gives 1; anything
                    // else gives 0.
                    v = Catalogo.Norm(valor).StartsWith("S") ? 1 : 0; break;
                default:
                    v = (valor ?? "").Trim(); break;
            }

            var pulados = 0;
            foreach (var e in elementos)
            {
                var par = Achar(e, p);
                // With no instance parameter, an element whose type has the parameter is counted
                // as skipped and left alone. Otherwise it is counted as missing the parameter, by
                // category label.
                if (par == null)
                {
                    // O parâmetro é de TIPO: gravar mudaria todos os elementos do tipo, então fica de fora.
                    var tipo = doc.GetElement(e.GetTypeId());
                    if (tipo != null && Achar(tipo, p) != null) { pulados++; continue; }
                    Conta(c.SemParametro, Rotulo(Catalogo.Cat(e)));
                    continue;
                }
                Setar(par, v, c, e);
            }
            // Summary text: Sim/Não for Yes/No, "(vazio)" for an empty string, otherwise the value
            // as pt-BR text.
            var txt = p.Tipo == TipoValor.SimNao ? ((int)v == 1 ? "Sim" : "Não")
                    : (Convert.ToString(v, PT).Length == 0 ? "(vazio)" : Convert.ToString(v, PT));
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"{p.Nome} = {txt} em {elementos.Count} elemento(s) (a seleção + o isolamento dos tubos selecionados):");
            sb.AppendLine("• " + c.Resumo(p.Nome, "sem valor calculado"));
            if (pulados > 0) sb.AppendLine($"     ⚠ {pulados} elemento(s) têm '{p.Nome}' como parâmetro de TIPO — não mexi (mudaria todos do tipo)");
            foreach (var pr in c.Problemas.Take(8)) sb.AppendLine("     ⚠ " + pr);
            return sb.ToString();
        }

        /// <summary>O parâmetro do elemento pelo GUID (compartilhado) ou, se não achar, pelo nome.</summary>
        public static Parameter Achar(Element e, ParamZenmevex p)
        {
            // Looks up by shared GUID when the catalog has one, then falls back to the name;
            // failures give null rather than an exception.
            if (e == null) return null;
            Parameter par = null;
            if (p.Guid.HasValue) par = Try(() => e.get_Parameter(p.Guid.Value));
            return par ?? Try(() => e.LookupParameter(p.Nome));
        }

        public static string Texto(Parameter p)
        {
            // Strings are returned raw and other kinds as Revit's display text; any failure gives
            // "".
            if (p == null) return "";
            try { return (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()) ?? ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Routes one value: empty values count as SemValor, instance parameters are written now,
        /// type parameters are queued in porTipo, and anything else counts as SemParametro only
        /// when the parameter's catalog categories include the element's category.
        /// </summary>
        private static void Gravar(Document doc, Element e, ParamZenmevex p, object valor, Contagem c,
            Dictionary<(long tipo, ParamZenmevex p), List<(Element e, object valor)>> porTipo)
        {
            if (valor == null || (valor is string s0 && s0.Length == 0)) { c.SemValor++; return; }

            var par = Achar(e, p);
            if (par != null) { Setar(par, valor, c, e); return; }

            var tipo = doc.GetElement(e.GetTypeId());
            if (tipo != null && Achar(tipo, p) != null)
            {
                // The key is type id plus parameter, so two parameters on the same type are
                // resolved apart.
                var chave = (tipo.Id.Value, p);
                if (!porTipo.TryGetValue(chave, out var l)) porTipo[chave] = l = new List<(Element, object)>();
                l.Add((e, valor));
                return;
            }
            if (p.Categorias.Contains(Catalogo.Cat(e))) Conta(c.SemParametro, Rotulo(Catalogo.Cat(e)));
        }

        /// <summary>
        /// Compares before writing, so unchanged values count as Igual and are not set again. peso
        /// weights every count, for writes on types.
        /// </summary>
        private static void Setar(Parameter par, object valor, Contagem c, Element e, int peso = 1)
        {
            if (par.IsReadOnly) { c.Erro += peso; Problema(c, $"{e.Id.Value}: '{par.Definition?.Name}' é só leitura"); return; }
            try
            {
                bool ok;
                switch (par.StorageType)
                {
                    case StorageType.String:
                        var ts = Convert.ToString(valor, PT);
                        if ((par.AsString() ?? "") == ts) { c.Igual += peso; return; }
                        ok = par.Set(ts);
                        break;
                    case StorageType.Double:
                        var td = Convert.ToDouble(valor, PT);
                        // Length parameters take the value as meters and convert it to internal
                        // feet, e.g. 2.5 gives about 8.202.
                        if (Try(() => par.Definition.GetDataType() == SpecTypeId.Length))
                            td = UnitUtils.ConvertToInternalUnits(td, UnitTypeId.Meters);
                        // A tolerance of 1e-6 avoids rewriting values that differ only by
                        // floating-point noise.
                        if (Math.Abs(par.AsDouble() - td) < 1e-6) { c.Igual += peso; return; }
                        ok = par.Set(td);
                        break;
                    case StorageType.Integer:
                        var ti = Convert.ToInt32(valor, PT);
                        if (par.AsInteger() == ti) { c.Igual += peso; return; }
                        ok = par.Set(ti);
                        break;
                    default:
                        c.Erro += peso; Problema(c, $"{e.Id.Value}: '{par.Definition?.Name}' tem tipo de dado inesperado ({par.StorageType})");
                        return;
                }
                // Set returning false and any exception both count as errors with a problem line,
                // so one failure does not stop the run.
                if (ok) c.Mudou += peso; else { c.Erro += peso; Problema(c, $"{e.Id.Value}: o Revit recusou gravar '{par.Definition?.Name}'"); }
            }
            catch (Exception ex) { c.Erro += peso; Problema(c, $"{e.Id.Value}: {ex.Message}"); }
        }

        /// <summary>Cria no projeto os parâmetros de projeto do catálogo que faltam, ou acrescenta as categorias que
        /// faltam ao binding dos que já existem.</summary>
        public static string GarantirParametros(Document doc)
        {
            // Returns "" when nothing was missing; otherwise it returns one line per parameter
            // handled.
            var msg = new System.Text.StringBuilder();
            var app = doc.Application;

            // Existing project parameter bindings, keyed by definition id, so each catalog
            // parameter's current categories can be compared.
            var existentes = new Dictionary<long, (InternalDefinition def, ElementBinding bind)>();
            var it = doc.ParameterBindings.ForwardIterator();
            it.Reset();
            while (it.MoveNext())
                if (it.Key is InternalDefinition d && it.Current is ElementBinding b)
                    existentes[d.Id.Value] = (d, b);

            var faltando = new List<(ParamZenmevex p, ElementBinding atual, List<Category> cats)>();
            foreach (var p in Catalogo.Usados)
            {
                // Only catalog parameters with a GUID and at least one category can be created or
                // extended.
                if (!p.Guid.HasValue || p.Categorias.Length == 0) continue;
                // Keeps categories that exist in this document and allow bound parameters; others
                // are dropped quietly.
                var cats = p.Categorias.Select(c => Try(() => Category.GetCategory(doc, c))).Where(c => c != null && Try(() => c.AllowsBoundParameters)).ToList();
                var sp = Try(() => SharedParameterElement.Lookup(doc, p.Guid.Value));
                var atual = sp != null && existentes.TryGetValue(sp.Id.Value, out var ex) ? ex.bind : null;
                // For a parameter not yet in the project every category is missing; for an
                // existing one only those not yet bound.
                var sob = cats.Where(c => atual == null || !atual.Categories.Contains(c)).ToList();
                if (sob.Count > 0) faltando.Add((p, atual, sob));
            }
            if (faltando.Count == 0) return "";

            // As definições nascem num arquivo de compartilhados temporário, vazio, registrado como o da sessão só
            // durante a criação; o arquivo anterior é devolvido depois.
            var antigo = Try(() => app.SharedParametersFilename) ?? "";
            var arqTemp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ParametrosZenmevex_compartilhados.txt");
            try
            {
                // Writing an empty file first means the group and definitions are created from
                // scratch each time.
                System.IO.File.WriteAllText(arqTemp, "");      // arquivo novo, vazio
                app.SharedParametersFilename = arqTemp;
                var df = app.OpenSharedParameterFile();
                var grupo = df.Groups.Cast<DefinitionGroup>().FirstOrDefault(g => g.Name == "ZENMEVEX") ?? df.Groups.Create("ZENMEVEX");

                foreach (var (p, atual, novas) in faltando)
                {
                    try
                    {
                        var tipoDef = p.Tipo == TipoValor.Numero ? SpecTypeId.Number
                            : p.Tipo == TipoValor.SimNao ? SpecTypeId.Boolean.YesNo
                            : SpecTypeId.String.Text;
                        // The definition takes the catalog GUID, so it matches an existing shared
                        // parameter in the project when ReInsert updates the binding.
                        var definicao = grupo.Definitions.Create(new ExternalDefinitionCreationOptions(p.Nome, tipoDef) { GUID = p.Guid.Value, Visible = true });

                        var set = app.Create.NewCategorySet();
                        // The new set is the old categories plus the new ones, since ReInsert
                        // replaces the binding and would otherwise drop the old categories.
                        if (atual != null) foreach (Category ca in atual.Categories) set.Insert(ca);
                        foreach (var ca in novas) set.Insert(ca);
                        // An existing type binding stays a type binding; new parameters and
                        // existing instance bindings get an instance binding.
                        ElementBinding bind = atual is TypeBinding ? (ElementBinding)app.Create.NewTypeBinding(set) : app.Create.NewInstanceBinding(set);
                        var grupoProp = p.Grupo ?? GroupTypeId.IdentityData;
                        // Insert is used only for new parameters; ReInsert handles existing ones
                        // and a failed Insert.
                        var ok = atual == null && doc.ParameterBindings.Insert(definicao, bind, grupoProp);
                        if (!ok) ok = doc.ParameterBindings.ReInsert(definicao, bind, grupoProp);
                        // 'Varia entre grupos': só o parâmetro recém-criado já nasce com a permissão; o que já existia
                        // no projeto não muda.
                        if (ok && atual == null && p.VariaEntreGrupos)
                        {
                            try
                            {
                                var emProj = SharedParameterElement.Lookup(doc, p.Guid.Value)?.GetDefinition() as InternalDefinition;
                                emProj?.SetAllowVaryBetweenGroups(doc, true);
                            }
                            catch { }
                        }
                        msg.AppendLine(ok
                            ? $"➕ '{p.Nome}': {(atual == null ? "CRIADO no projeto" : "categorias acrescentadas")} — {string.Join(", ", novas.Select(c => c.Name))}"
                            : $"⚠ '{p.Nome}': o Revit recusou criar no projeto");
                    }
                    catch (Exception ex) { msg.AppendLine($"⚠ '{p.Nome}': não consegui criar ({ex.Message})"); }
                }
            }
            catch (Exception ex) { msg.AppendLine($"⚠ não consegui abrir o arquivo de compartilhados temporário: {ex.Message}"); }
            finally
            {
                // Runs even after errors, so the session gets its previous shared parameter file
                // back and the temporary file is deleted.
                try { app.SharedParametersFilename = antigo; } catch { /* devolve o que havia */ }
                try { System.IO.File.Delete(arqTemp); } catch { }
            }

            return msg.ToString();
        }

        /// <summary>
        /// Adds one to the count for a key, starting it at 1.
        /// </summary>
        private static void Conta(Dictionary<string, int> d, string k) => d[k] = d.TryGetValue(k, out var n) ? n + 1 : 1;
        /// <summary>
        /// Keeps at most 200 problem lines per counter; the numeric counts still cover every case.
        /// </summary>
        private static void Problema(Contagem c, string s) { if (c.Problemas.Count < 200) c.Problemas.Add(s); }

        /// <summary>
        /// Falls back to the enum name when Revit gives no label for the category.
        /// </summary>
        public static string Rotulo(BuiltInCategory c) => Try(() => LabelUtils.GetLabelFor(c)) ?? c.ToString();

        /// <summary>
        /// Swallows any exception and returns padrao, which is null or zero unless given.
        /// </summary>
        private static T Try<T>(Func<T> f, T padrao = default) { try { return f(); } catch { return padrao; } }
    }
}
