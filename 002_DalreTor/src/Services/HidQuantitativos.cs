/*
 * Reads the plumbing kit elements of a Revit document and turns them into material lists. It then
 * draws those lists as tables in drafting views. Elements are grouped by the "RALNETIX_Peça HID"
 * or "RALNETIX_Sub Peça HID" code. An element with no code of its own takes the nearest one found
 * on its SuperComponent chain. QuantitativoDeElementos is the single core every list goes through:
 * pipes are summed in metres, and every other item is counted per description, with its DN and
 * fitting angle added. GerarListas and GerarGeral delete older list views and then create views,
 * detail lines, text notes and, if needed, a text type, so they must run inside an open Revit
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using DalreTor.Models;

namespace DalreTor.Services {
    /// <summary>
    /// Keeps no cache. Each public query calls ColetarElementos again, so results always reflect
    /// the model at the moment of the call.
    /// </summary>
    public class HidQuantitativos {
        readonly Document _doc;
        /// <summary>
        /// GerarListas deletes every drafting view whose name starts with this prefix, ignoring
        /// case, before it regenerates the lists. Any other view that happens to use the prefix is
        /// deleted as well.
        /// </summary>
        public const string PREF_LISTA = "KIT HID - LISTA ";
        /// <summary>
        /// Followed by the apartment name. GerarGeral only deletes views named exactly that, or
        /// that name followed by " (n)", so the general lists of other apartments survive.
        /// </summary>
        public const string PREF_GERAL = "KIT HID - QUANTITATIVO GERAL - ";

        public HidQuantitativos(Document doc) { _doc = doc; }

        // ------------------------------------------------------------------
        // CÁLCULO -------------------------------------------------------------

        public List<Linha> Calcular(string codigo, bool porSubpeca) {
            // A blank code returns an empty list without scanning the model.
            if (string.IsNullOrWhiteSpace(codigo)) return new List<Linha>();
            string param = porSubpeca ? "RALNETIX_Sub Peça HID" : "RALNETIX_Peça HID";
            string alvo = codigo.Trim();
            // PertenceAoKit stops at the first non-empty code it meets going up. An item with no
            // code of its own therefore joins its parent's kit, while an item with its own
            // different code never does.
            var elems = ColetarElementos().Where(e =>
                PertenceAoKit(e, param, alvo)).ToList();
            return QuantitativoDeElementos(elems);
        }

        // LISTA de MATERIAIS GERAL do apartamento: TODOS os itens que têm peça-pai.
        public List<Linha> CalcularGeral() {
            // Only the element's own "RALNETIX_Peça HID" counts here; a child that inherits the code
            // from its SuperComponent is not included unless it carries the value itself.
            var elems = ColetarElementos()
                .Where(e => ((LerValor(LookupFlex(e, "RALNETIX_Peça HID")) ?? "").Trim().Length > 0))
                .ToList();
            // Runs the same quantification as Calcular. The only difference is the filter: an
            // element is kept only if its own code is non-empty, with no inheritance.
            return QuantitativoDeElementos(elems);
        }

        // Tudo de uma vez: NÃO chama PertenceAoKit por item/peça; cada item é lido
        // UMA vez, com herança inline.
        public Agrupado CalcularTudo() {
            // Produces in a single pass what Calcular gives per code plus what CalcularGeral
            // gives. PorPeca[k] holds the same lines as Calcular(k, false), because both use the
            // same nearest-ancestor rule and compare codes ignoring case.
            var r = new Agrupado();
            var elems = ColetarElementos();

            // chave rápida = código direto do item OU de qualquer superComponent
            string Efetivo(Element p, string param) {
                Element cur = p;
                for (int n = 0; n < 6 && cur != null; n++) {
                    string v = (LerValor(LookupFlex(cur, param)) ?? "").Trim();
                    if (v.Length > 0) return v;
                    cur = (cur as FamilyInstance)?.SuperComponent;
                }
                return "";
            }
            // Creates the list the first time a key is seen, then appends to it.
            void Acumular(Dictionary<string, List<Element>> d, string k, Element e) {
                if (!d.TryGetValue(k, out var l)) d[k] = l = new List<Element>();
                l.Add(e);
            }

            // Case-insensitive, so "K1" and "k1" fall into one group, matching PertenceAoKit. The
            // key that is stored keeps the spelling of the first element seen.
            var grpPeca = new Dictionary<string, List<Element>>(StringComparer.OrdinalIgnoreCase);
            var grpSub = new Dictionary<string, List<Element>>(StringComparer.OrdinalIgnoreCase);
            var geral = new List<Element>();

            foreach (var e in elems) {
                // p and s are the element's own values, without inheritance. They drive both the
                // general list and the environment maps.
                string p = (LerValor(LookupFlex(e, "RALNETIX_Peça HID")) ?? "").Trim();
                string s = (LerValor(LookupFlex(e, "RALNETIX_Sub Peça HID")) ?? "").Trim();
                // Same filter as CalcularGeral, so r.Geral equals CalcularGeral().
                if (p.Length > 0) geral.Add(e);

                string kp = Efetivo(e, "RALNETIX_Peça HID");
                if (kp.Length > 0) Acumular(grpPeca, kp, e);
                string ks = Efetivo(e, "RALNETIX_Sub Peça HID");
                if (ks.Length > 0) Acumular(grpSub, ks, e);

                string amb = (LerValor(LookupFlex(e, "RALNETIX_Ambiente HID")) ?? "").Trim();
                if (amb.Length > 0) {
                    // The first element with a non-empty environment wins for each own code. Later
                    // elements never overwrite it.
                    if (p.Length > 0 && !r.AmbientePeca.ContainsKey(p)) r.AmbientePeca[p] = amb;
                    if (s.Length > 0 && !r.AmbienteSubpeca.ContainsKey(s)) r.AmbienteSubpeca[s] = amb;
                }
            }

            // Each group is quantified separately, so the same element can appear in Geral, in one
            // PorPeca list and in one PorSubpeca list.
            r.Geral = QuantitativoDeElementos(geral);
            foreach (var kv in grpPeca)
                r.PorPeca[kv.Key] = QuantitativoDeElementos(kv.Value);
            foreach (var kv in grpSub)
                r.PorSubpeca[kv.Key] = QuantitativoDeElementos(kv.Value);
            return r;
        }

        /// <summary>
        /// Only values written on the element itself are returned. The list is de-duplicated
        /// ignoring case, keeping the first spelling met, and sorted ignoring case.
        /// </summary>
        public List<string> CodigosNoModelo(bool porSubpeca) {
            string param = porSubpeca ? "RALNETIX_Sub Peça HID" : "RALNETIX_Peça HID";
            return ColetarElementos()
                .Select(e => (LerValor(LookupFlex(e, param)) ?? "").Trim())
                .Where(v => v.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(v => v, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Returns the environment of the first element, in collection order, whose own trimmed
        /// code matches. Returns "" when no matching element has one. A null code is treated as "".
        /// </summary>
        public string AmbienteDe(string codigo, bool porSubpeca) {
            string param = porSubpeca ? "RALNETIX_Sub Peça HID" : "RALNETIX_Peça HID";
            string alvo = (codigo ?? "").Trim();
            foreach (var e in ColetarElementos()) {
                if (!string.Equals((LerValor(LookupFlex(e, param)) ?? "").Trim(), alvo,
                    StringComparison.OrdinalIgnoreCase)) continue;
                string amb = (LerValor(LookupFlex(e, "RALNETIX_Ambiente HID")) ?? "").Trim();
                if (amb.Length > 0) return amb;
            }
            return "";
        }

        // Núcleo único: acha família/tipo + DN de cada elemento, soma e agrupa.
        List<Linha> QuantitativoDeElementos(List<Element> elems) {
            // Categories are compared through the long value of their ElementId. An element with
            // no category gets 0 and ends up in the ordem 5 branch.
            var acum = new List<Linha>();
            long idTubo = (long)BuiltInCategory.OST_PipeCurves;
            long idTuboFlex = (long)BuiltInCategory.OST_FlexPipeCurves;
            long idConexao = (long)BuiltInCategory.OST_PipeFitting;
            long idAcessorio = (long)BuiltInCategory.OST_PipeAccessory;
            long idAparelho = (long)BuiltInCategory.OST_PlumbingFixtures;

            // agregadores auxiliares por descrição
            var metros = new Dictionary<string, double[]>();   // desc -> {totalMetros, diametroMm}
            // Both dictionaries are keyed by the final description text. The diameter, and for
            // counted items the order, come from the first element that creates the entry. Order
            // is kept as a double only so it fits in the same array.
            var qtds = new Dictionary<string, double[]>();     // desc -> {quantidade, ordem, diametroMm}

            foreach (var e in elems) {
                // Excluded items are dropped before any counting, including items that are usage
                // points.
                if (EhNaoListar(e)) continue;   // material marcado "Não Listar" não entra

                long cat = e.Category?.Id.Value ?? 0;
                // 1) TUBO: soma o comprimento em metros
                if (cat == idTubo || cat == idTuboFlex) {
                    // CURVE_ELEM_LENGTH is read in internal feet and converted to metres. If the
                    // length is zero or cannot be read, the segment is skipped entirely and is
                    // never counted as a unit.
                    double len = 0;
                    try {
                        var p = e.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                        if (p != null) len = UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Meters);
                    } catch {}
                    if (len <= 0) continue;
                    double dia = DiametroMm(e);
                    // "TUBO " plus the type name is only the fallback. It is used when the segment
                    // has neither a material nor a manufacturer description.
                    string nome = DescricaoLinha(e, ("TUBO " + LimparNomeTecnico(NomeTipo(e))).Trim(), dia);
                    // Segments with identical descriptions merge. For example, 2.5 m and 1.25 m of
                    // "Tubo PVC DN 25mm" become one line of 3.75.
                    if (!metros.TryGetValue(nome, out var v)) metros[nome] = v = new[] { 0.0, dia };
                    v[0] += len;
                    continue;
                }

                // Sort rank of each line: 1 pipes, 2 fittings, 3 accessories, 4 plumbing fixtures,
                // 5 anything else.
                int ordem;
                string nomeQtd;
                if (cat == idConexao) {
                    ordem = 2;
                    nomeQtd = NomeDeCompra(NomeFamilia(e), NomeTipo(e));
                }
                else if (cat == idAcessorio) {
                    ordem = 3;
                    nomeQtd = NomeDeCompra(NomeFamilia(e), NomeTipo(e));
                }
                else if (cat == idAparelho) { ordem = 4; nomeQtd = LimparNomeTecnico(NomeTipo(e)); }
                else { ordem = 5; nomeQtd = LimparNomeTecnico(NomeTipo(e)); }
                // A type-based name that is blank or just "-" is replaced by the cleaned family
                // name.
                if (string.IsNullOrWhiteSpace(nomeQtd) || nomeQtd.Trim() == "-")
                    nomeQtd = LimparNomeTecnico(NomeFamilia(e));
                double d = DiametroMm(e);
                // Used when there is no round connector and no pipe diameter parameter. The
                // neighbour search only looks at the same elems list, so only items of the same
                // kit count.
                if (d <= 0) d = DiametroInferido(e, elems);
                string desc = DescricaoLinha(e, nomeQtd, d);
                // The angle is applied only to fittings, and after the DN has been normalised.
                if (cat == idConexao) desc = AplicarAngulo(desc, AnguloDaConexao(e));
                // Each element adds 1 to its description. For example, three elbows that resolve
                // to "Joelho 90º DN 25mm" give one line with Quant 3.
                if (!qtds.TryGetValue(desc, out var q)) qtds[desc] = q = new[] { 0.0, ordem, d };
                q[0] += 1;
            }

            // Metre totals are rounded to two decimals, for example 3.756 becomes 3.76.
            foreach (var kv in metros)
                acum.Add(new Linha { Quant = Math.Round(kv.Value[0], 2), EhMetro = true, Ordem = 1,
                    Sub = kv.Value[1], Descricao = kv.Key });
            foreach (var kv in qtds)
                acum.Add(new Linha { Quant = kv.Value[0], EhMetro = false, Ordem = (int)kv.Value[1],
                    Sub = kv.Value[2], Descricao = kv.Key });

            // Drops lines whose total rounds to zero. Lines are sorted by rank, then by diameter
            // in mm, then by description ignoring case.
            return acum.Where(l => l.Quant > 0.0001)
                       .OrderBy(l => l.Ordem)
                       .ThenBy(l => l.Sub)
                       .ThenBy(l => l.Descricao, StringComparer.OrdinalIgnoreCase)
                       .ToList();
        }

        // Descrição da linha = descrição do material (ou do fabricante) até a 1ª vírgula,
        // com o DN padronizado ou acrescentado.
        string DescricaoLinha(Element e, string fallback, double dMm) {
            // The description is chosen in this order: material description, then manufacturer
            // description, then the fallback. Only the text before the first comma is kept. For
            // example, "Joelho 90 PVC, soldável" with 25 mm becomes "Joelho 90 PVC DN 25mm".
            string raw = DescricaoMaterial(e);
            if (string.IsNullOrWhiteSpace(raw)) raw = DescricaoFabricante(e);
            string nome = string.IsNullOrWhiteSpace(raw) ? (fallback ?? "").Trim()
                         : raw.Split(',')[0].Trim();   // sem detalhamento técnico
            if (EhSemDN(e)) return LimparDN(nome);               // JBox/Abraçadeira: sem DN
            return NormalizarDN(nome, dMm);
        }

        // Famílias que não têm bitola (JBox, Abraçadeira): não lista DN.
        static bool EhSemDN(Element e) {
            // Matches when the family name, after HidConfig.Norm, contains any normalised entry of
            // HidConfig.FAMILIAS_SEM_DN. Elements that are not family instances never match.
            if (e == null) return false;
            string fam = "";
            try { fam = (e as FamilyInstance)?.Symbol?.Family?.Name ?? ""; } catch { }
            if (fam.Length == 0) return false;
            return HidConfig.FAMILIAS_SEM_DN.Any(p => HidConfig.Norm(fam).Contains(HidConfig.Norm(p)));
        }

        static string LimparDN(string nome)
        {
            nome = Regex.Replace(nome ?? "", @"\s*\bDN\s*\d+(?:[.,]\d+)?\s*(?:mm)?", "", RegexOptions.IgnoreCase);
            return Regex.Replace(nome, @"\s{2,}", " ").Trim();
        }

        // Nome de COMPRA = FAMÍLIA + TIPO, sem duplicar.
        static string NomeDeCompra(string familia, string tipo) {
            // Núcleo de categoria = sem o código numérico final ("SPLIT 120A" -> "SPLIT",
            // "BOMBA DOSADORA 120A" -> "BOMBA DOSADORA"): então família "SPLIT 120A" + tipo
            // "SPLIT" não vira "SPLIT 120A - SPLIT".
            string Nucleo(string s) => Regex.Replace(s, @"\s*\d+$", "").Trim();

            // Both names are cleaned first, and an empty one simply yields the other. When one
            // name contains the other, only the longer one is kept. For example, family "Joelho"
            // and type "Joelho 90" give "Joelho 90", while "Registro" and "Base" give "Registro -
            // Base".
            string f = LimparNomeTecnico(familia);
            string t = LimparNomeTecnico(tipo);
            if (f.Length == 0) return t;
            if (t.Length == 0) return f;

            // mesmo grupo de categoria: usa UM só
            if (Regex.IsMatch(f, @"\d$") && Regex.IsMatch(t, @"\d$")) {
                // Reached only when both names end in a digit. For example, "Bomba 120" and "Bomba
                // 60" both reduce to "Bomba", and that single name is returned.
                string nf = Nucleo(f), nt = Nucleo(t);
                if (nf.Length > 0 && nf.Equals(nt, StringComparison.OrdinalIgnoreCase)) return nf;
            }
            if (t.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0) return t;   // tipo engloba a família
            if (f.IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0) return f;   // família engloba o tipo
            return f + " - " + t;                                                  // grupos distintos
        }

        // Não se lista o NOME TÉCNICO do modelo (famílias/tipos "padrão").
        // Retira os prefixos técnicos (família) e passa a caixa alta para caixa baixa —
        // MAS preserva siglas reais (PVC, SPLIT, E-27, VB AR...), que ficam maiúsculas.
        static string LimparNomeTecnico(string s)
        {
            // Strips at most one technical prefix, the first in HidConfig.PREFIXOS_TECNICOS that
            // matches. Underscores become spaces, runs of spaces collapse, and CasoPalavra is
            // applied to each hyphen-separated part of each word.
            s = (s ?? "").Trim();
            if (s.Length == 0) return "";

            foreach (var pre in HidConfig.PREFIXOS_TECNICOS)
                if (s.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) { s = s.Substring(pre.Length); break; }

            s = s.Replace('_', ' ');
            s = Regex.Replace(s, @"\s{2,}", " ").Trim();

            // caixa por palavra, mantendo siglas
            var palavras = s.Split(' ');
            for (int i = 0; i < palavras.Length; i++)
            {
                // mantém hífen dentro da palavra ("CAIXA-D'ÁGUA") e capitaliza cada parte
                var partes = palavras[i].Split('-');
                for (int j = 0; j < partes.Length; j++) partes[j] = CasoPalavra(partes[j]);
                palavras[i] = string.Join("-", partes);
            }
            return Regex.Replace(string.Join(" ", palavras), @"\s{2,}", " ").Trim();
        }

        static string CasoPalavra(string w)
        {
            // Rules, in order: a word with any lowercase letter is unchanged; a word not starting
            // with a letter, such as "3/4" or "25mm", is unchanged; a word whose leading letters
            // are a configured acronym or at most two letters is unchanged. Anything else is
            // title-cased on its letters only, so "CAIXA" becomes "Caixa" and "ÁGUA" becomes
            // "Água".
            if (string.IsNullOrEmpty(w)) return w;
            // já tem minúsculas: mantém como veio
            if (w.Any(char.IsLower)) return w;
            var m = Regex.Match(w, @"^(\p{L}+)(.*)$");
            if (!m.Success) return w;
            string letras = m.Groups[1].Value, resto = m.Groups[2].Value;
            // sigla configurável (lista técnica do kit)? mantém
            if (HidConfig.SIGLAS.Any(s => s.Equals(letras, StringComparison.OrdinalIgnoreCase))) return w;
            if (letras.Length <= 2) return w;             // E-27, VB-12, 3/4 (porca/tamanho): mantém maiúsculo
            return letras.Substring(0, 1).ToUpperInvariant()
                 + letras.Substring(1).ToLowerInvariant() + resto;
        }

        // Descrição do fabricante: do tipo e, se vazia, da instância.
        string DescricaoFabricante(Element e) {
            // Parameter names are tried in their configured order, type value first and then
            // instance value, for each name. A value on an earlier name therefore beats a later
            // name even when it comes from the instance.
            if (e == null) return "";
            Element tipo = null;
            try { tipo = _doc.GetElement(e.GetTypeId()); } catch { }
            foreach (var pn in HidConfig.PARAMS_DESCRICAO_FABRICANTE) {
                string v = tipo != null ? LerValor(LookupFlex(tipo, pn)) : "";
                if (string.IsNullOrWhiteSpace(v)) v = LerValor(LookupFlex(e, pn));
                if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            }
            return "";
        }

    // Padroniza o DN na descrição: "DN10mm"/"Ø10mm"/"10mm" -> "DN 10mm".
    // Só acrescenta o DN do item se não estiver já na descrição.
    static string NormalizarDN(string nome, double dMm) {
        // Three cases. First, an existing "DN" followed by a number only gets a single space, so
        // "DN25" becomes "DN 25". Second, the first "<number>mm", optionally after "Ø", is
        // rewritten, so "Tubo Ø20 mm PVC" becomes "Tubo DN 20mm PVC". Third, otherwise the item
        // diameter is appended rounded to a whole number, unless it is 0 or less.
        nome = (nome ?? "").Trim();
        if (nome.Length == 0) return nome;
        if (Regex.IsMatch(nome, @"\bDN\s*\d", RegexOptions.IgnoreCase))
            return Regex.Replace(nome, @"\bDN\s*(\d)", "DN $1", RegexOptions.IgnoreCase);
        var m = Regex.Match(nome, @"(?:Ø\s*)?(\d+(?:[.,]\d+)?)\s*mm", RegexOptions.IgnoreCase); // um número + mm já
        if (m.Success)
            return (nome.Substring(0, m.Index) + "DN " + m.Groups[1].Value + "mm"
                    + nome.Substring(m.Index + m.Length)).Trim();
        if (dMm <= 0) return nome;
        return string.Format("{0} DN {1:0}mm", nome, dMm);
    }

        // Nome curto para etiqueta: mesma descrição da lista de compras, com DN junto
        // ("DN20"), sem "mm" e com abreviações.
        public string NomeCurto(Element e, List<Element> contexto) {
            // Builds the name like the purchase list, except that pipes get "Tubo " and
            // accessories and other categories use the family-plus-type name. It then compacts the
            // DN. For example, "Registro de gaveta DN 25mm" becomes "Registro de gaveta DN25" and
            // then "Reg. Gaveta DN25".
            long cat = e?.Category?.Id.Value ?? 0;
            long idConexao = (long)BuiltInCategory.OST_PipeFitting;
            long idTubo = (long)BuiltInCategory.OST_PipeCurves;
            long idTuboFlex = (long)BuiltInCategory.OST_FlexPipeCurves;
            long idAparelho = (long)BuiltInCategory.OST_PlumbingFixtures;
            string nome = cat == idTubo || cat == idTuboFlex ? "Tubo " + LimparNomeTecnico(NomeTipo(e))
                        : cat == idAparelho ? LimparNomeTecnico(NomeTipo(e))
                        : NomeDeCompra(NomeFamilia(e), NomeTipo(e));
            double d = DiametroMm(e);
            if (d <= 0) d = DiametroInferido(e, contexto);
            string desc = DescricaoLinha(e, nome, d);
            if (cat == idConexao) desc = AplicarAngulo(desc, AnguloDaConexao(e));
            desc = Regex.Replace(desc, @"\bDN\s+(\d)", "DN$1");
            desc = Regex.Replace(desc, @"(?<=\d)\s*mm\b", "");
            desc = AbreviarParaTag(desc);
            return desc.Trim();
        }

        /// <summary>
        /// The DN token is captured first, case-sensitively, because cutting at the first " - " can
        /// drop it. It is appended again only if it is no longer present. Order matters: "com
        /// acabamento" and "e com" must be replaced before the bare "com", and "para Registro"
        /// before the bare "para".
        /// </summary>
        static string AbreviarParaTag(string nome) {
            if (string.IsNullOrWhiteSpace(nome)) return nome;
            string dn = null;
            var m = Regex.Match(nome, @"\bDN\s?\d+\S*");
            if (m.Success) dn = m.Value;
            int corte = nome.IndexOf(" - ", StringComparison.Ordinal);
            if (corte > 0) nome = nome.Substring(0, corte);
            nome = Trocar(nome, "^ZENMEVEX_HID_", "").Replace('_', ' ');
            nome = Trocar(nome, @"\bRegistro de gaveta\b", "Reg. Gaveta");
            nome = Trocar(nome, @"\bRegistro de press[ãa]o\b", "Reg. Pressão");
            nome = Trocar(nome, @"\bpara Registro\b", "p/ Reg.");
            nome = Trocar(nome, @"\bSold[áa]vel\b", "Sold.");
            nome = Trocar(nome, @"\bAdaptador\b", "Adapt.");
            nome = Trocar(nome, @"\bcom acabamento\b", "c/ acab.");
            nome = Trocar(nome, @"\be com\b", "c/");
            nome = Trocar(nome, @"\bcom\b", "c/");
            nome = Trocar(nome, @"\bpara\b", "p/");
            if (dn != null && nome.IndexOf(dn, StringComparison.OrdinalIgnoreCase) < 0)
                nome = nome.TrimEnd() + " " + dn;
            return Trocar(nome, @"\s{2,}", " ").Trim();
        }

    // Diâmetro do item em mm: maior conector redondo; senão, o diâmetro do tubo.
    internal static double DiametroMm(Element e)
    {
        // Takes twice the largest round connector radius, and falls back to
        // RBS_PIPE_DIAMETER_PARAM. The value is converted from internal feet to mm, so a radius of
        // 0.041 ft gives about 25 mm. Returns 0 when nothing can be read.
        double d = 0;
        try {
            ConnectorSet cs = null;
            var mep = e as MEPCurve;
            if (mep != null) cs = mep.ConnectorManager?.Connectors;
            else { var fi = e as FamilyInstance; if (fi != null) cs = fi.MEPModel?.ConnectorManager?.Connectors; }
            if (cs != null) foreach (Connector c in cs)
                { try { if (c.Shape == ConnectorProfileType.Round && c.Radius * 2 > d) d = c.Radius * 2; } catch { } }
        } catch { }
        if (d <= 0) { try { var p = e?.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
            if (p != null && p.HasValue) d = p.AsDouble(); } catch { } }
        return UnitUtils.ConvertFromInternalUnits(d, UnitTypeId.Millimeters);
    }

        // ==================================================================
        // GERAÇÃO DAS LISTAS (criação das vistas de desenho) -------------------

        // Cria as listas de TODOS os kits. Retorna a PRIMEIRA vista criada (pra abrir).
        public ViewDrafting GerarListas(out int criadas, out int vazias, out string erro) {
            // Needs a drafting view family type and a 1.5 mm text type; without them it returns
            // null with erro set. Piece codes are processed before sub-piece codes. A code with no
            // lines counts as vazia. The view returned is the first one created, because ultima is
            // assigned only while it is still null.
            criadas = 0; vazias = 0; erro = null;
            var vft = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType))
                          .Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting);
            var textType = TextType(1.5);
            if (vft == null || textType == null) { erro = "Falta um tipo de Vista de Desenho (Drafting) ou de Texto no projeto."; return null; }

            ApagarPorPrefixo(PREF_LISTA);
            ViewDrafting ultima = null;
            foreach (var codigo in CodigosNoModelo(false)) {   // peças
                var v = GerarUmaLista(codigo, false, vft, textType);
                if (v != null) { criadas++; ultima = ultima ?? v; } else vazias++;
            }
            foreach (var codigo in CodigosNoModelo(true)) {    // subpeças
                var v = GerarUmaLista(codigo, true, vft, textType);
                if (v != null) { criadas++; ultima = ultima ?? v; } else vazias++;
            }
            return ultima;
        }

        ViewDrafting GerarUmaLista(string codigo, bool porSubpeca, ViewFamilyType vft, TextNoteType textType)
        {
            var linhas = Calcular(codigo, porSubpeca);
            // No view is created for an empty kit, so the caller counts it as vazia.
            if (linhas.Count == 0) return null;

            var view = ViewDrafting.Create(_doc, vft.Id);
            // If setting the name fails, the view keeps its default name. A piece and a sub-piece
            // that share a code get "(2)" appended by NomeUnicoVista.
            try { view.Name = NomeUnicoVista(NomeSeguro(PREF_LISTA + codigo)); } catch { }
            try { view.Scale = 1; } catch { }
            string ambiente = AmbienteDe(codigo, porSubpeca);
            string titulo = "LISTA DE MATERIAIS - " + codigo
                          + (string.IsNullOrWhiteSpace(ambiente) ? "" : "  (" + ambiente + ")");

            // 4 colunas: QUANT. | UN.MED. | CÓD.SAP | DESCRIÇÃO (larguras em metros)
            double[] cx = new[] { 0.0, 0.036, 0.076, 0.116, 0.301 };

            var rows = new List<string[]>();
            rows.Add(new[] { "QUANT.", "UN.MED.", "CÓD.SAP", "DESCRIÇÃO" });
            foreach (var l in linhas)
                rows.Add(new[] { FormatarNum(l.Quant), l.Unidade, l.CodSap, l.Descricao });

            DesenharGrade(view, textType, titulo, rows, cx);
            return view;
        }

        // ------------------------------------------------------------------
        // LISTA de MATERIAIS GERAL do apartamento (todos os itens num quadro único)

        public ViewDrafting GerarGeral(string nomeApto, int mult,
                                       out int itens, out string erro)
        {
            // The materials are computed before the view types are checked, so an empty model
            // reports the "no material" error first.
            itens = 0; erro = null;
            var linhas = CalcularGeral();   // TODOS os itens com peça-pai
            if (linhas.Count == 0) { erro = "Nenhum material encontrado — rode 'Calcular' primeiro."; return null; }
            itens = linhas.Count;

            var vft = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType))
                          .Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting);
            var textType = TextType(1.5);
            if (vft == null || textType == null) { erro = "Falta um tipo de Vista de Desenho (Drafting) ou de Texto no projeto."; return null; }

            string baseNome = NomeSeguro(PREF_GERAL + nomeApto);
            foreach (var id in new FilteredElementCollector(_doc).OfClass(typeof(ViewDrafting))
                                .Cast<ViewDrafting>().Where(v =>
                                    v.Name.Equals(baseNome, StringComparison.OrdinalIgnoreCase)
                                    || v.Name.StartsWith(baseNome + " (", StringComparison.OrdinalIgnoreCase))
                                .Select(v => v.Id).ToList())
                { try { _doc.Delete(id); } catch { } }

            var view = ViewDrafting.Create(_doc, vft.Id);
            try { view.Name = NomeUnicoVista(baseNome); } catch { }
            try { view.Scale = 1; } catch { }
            // For example, 3.75 per apartment with mult 4 shows "3,75" in QT/APTO and "15" in
            // QT.TOTAL.
            string titulo = string.Format("LISTA DE MATERIAIS - {0}  (x{1} apto)", nomeApto.ToUpperInvariant(), mult);

            // QT/APTO | QT.TOTAL | UN.MED. | CÓD.SAP | DESCRIÇÃO
            double[] cx = new[] { 0.0, 0.040, 0.084, 0.124, 0.164, 0.378 };

            var rows = new List<string[]>();
            rows.Add(new[] { "QT/APTO", "QT.TOTAL", "UN.MED.", "CÓD.SAP", "DESCRIÇÃO" });
            foreach (var l in linhas)
                rows.Add(new[] { FormatarNum(l.Quant), FormatarNum(Math.Round(l.Quant * mult, 2)),
                                 l.Unidade, l.CodSap, l.Descricao });

            DesenharGrade(view, textType, titulo, rows, cx);
            return view;
        }

        // Grade reutilizável: caixa + título + cabeçalho + linhas (quebra de texto na coluna da descrição).
        void DesenharGrade(ViewDrafting view, TextNoteType textType, string titulo,
                           List<string[]> rows, double[] cx)
        {
            // cx holds the column boundaries; the last column is always the description, and it is
            // the only one that wraps. For the kit lists, colW = 0.301 − 0.116 − 0.006 = 0.179,
            // which gives 44 characters per line. For the general list, 0.208 gives 52.
            double left = cx[0];
            double right = cx[cx.Length - 1];
            int lastIdx = cx.Length - 1;
            int descIdx = lastIdx - 1;            // coluna da descrição (quebra de linha)
            double h = 0.011;
            double colW = cx[descIdx + 1] - cx[descIdx] - 0.006;
            int maxChars = Math.Max(8, (int)(colW / 0.004));

            // quebra a descrição em várias linhas (de dentro da caixa)
            var texts = new List<List<string>>();
            foreach (var r in rows)
                texts.Add(QuebrarTexto(descIdx < r.Length ? r[descIdx] : "", maxChars));

            // Y runs downward from 0. The title row has a fixed height h. The title is centred
            // using an estimated 0.0026 per character, and is never placed left of the left
            // padding.
            double top = 0.0, yTitle = top - h;
            LinhaDet(view, new XYZ(left, top, 0), new XYZ(right, top, 0));
            LinhaDet(view, new XYZ(left, yTitle, 0), new XYZ(right, yTitle, 0));
            double tw = (titulo?.Length ?? 0) * 0.0026;
            double tx = Math.Max(left + 0.003, (left + right) / 2 - tw / 2);
            ColocarTexto(view, textType, new XYZ(tx, top - 0.002, 0), titulo);

            double yTop = yTitle;
            for (int r = 0; r < rows.Count; r++)
            {
                var row = rows[r];
                int nLinhas = Math.Max(1, texts[r].Count);
                // The row height follows the number of wrapped description lines. For example, two
                // lines give 2 × 0.007 + 0.004 = 0.018.
                double altura = nLinhas * 0.007 + 0.004;
                double yBot = yTop - altura;
                for (int i = 0; i < lastIdx; i++)
                    if (i != descIdx) ColocarTexto(view, textType, new XYZ(cx[i] + 0.003, yTop - 0.002, 0),
                                                   i < row.Length ? row[i] : "");
                for (int k = 0; k < texts[r].Count; k++)
                    ColocarTexto(view, textType, new XYZ(cx[descIdx] + 0.003, yTop - 0.002 - k * 0.007, 0), texts[r][k]);
                LinhaDet(view, new XYZ(left, yBot, 0), new XYZ(right, yBot, 0));
                yTop = yBot;
            }
            // Column dividers are drawn only after every row, because the table bottom is known
            // only then. They start at yTitle, so the title row gets just the two outer sides
            // drawn below.
            foreach (var x in cx) LinhaDet(view, new XYZ(x, yTitle, 0), new XYZ(x, yTop, 0));
            LinhaDet(view, new XYZ(left, top, 0), new XYZ(left, yTitle, 0));
            LinhaDet(view, new XYZ(right, top, 0), new XYZ(right, yTitle, 0));
        }

        // Quebra um texto em várias linhas com até maxChars caracteres (não corta palavra).
        static List<string> QuebrarTexto(string texto, int maxChars) {
            // Greedy wrap on single spaces, and there is always at least one entry so every row
            // has height. For example, with maxChars 10, "Registro de gaveta bruto" becomes
            // "Registro", "de gaveta", "bruto". A word longer than maxChars is cut into maxChars
            // pieces, and empty pieces from double spaces are skipped.
            var linhas = new List<string>();
            if (string.IsNullOrEmpty(texto)) { linhas.Add(""); return linhas; }
            string atual = "";
            foreach (var w in texto.Split(' ')) {
                var part = w;
                while (part.Length > maxChars) {                 // palavra enorme: parte a quebra
                    if (atual.Length > 0) { linhas.Add(atual); atual = ""; }
                    linhas.Add(part.Substring(0, maxChars));
                    part = part.Substring(maxChars);
                }
                if (part.Length == 0) continue;
                if (atual.Length == 0) atual = part;
                else if (atual.Length + 1 + part.Length <= maxChars) atual += " " + part;
                else { linhas.Add(atual); atual = part; }
            }
            if (atual.Length > 0) linhas.Add(atual);
            if (linhas.Count == 0) linhas.Add("");
            return linhas;
        }

        /// <summary>
        /// Segments shorter than 1e-6 are not sent to Line.CreateBound. Any failure is swallowed,
        /// so one bad segment does not stop the rest of the table.
        /// </summary>
        void LinhaDet(ViewDrafting view, XYZ a, XYZ b) {
            try {
                if (a.DistanceTo(b) > 1e-6)
                    _doc.Create.NewDetailCurve(view, Line.CreateBound(a, b));
            } catch { }
        }

        /// <summary>
        /// Blank cells create no note. Creation errors are swallowed.
        /// </summary>
        void ColocarTexto(ViewDrafting view, TextNoteType type, XYZ p, string txt) {
            if (string.IsNullOrWhiteSpace(txt)) return;
            try { TextNote.Create(_doc, view.Id, p, txt, type.Id); } catch { }
        }

    // Pública para as vistas GEOMÉTRICAS dos kits usarem o MESMO tipo de texto
    // das listas/etiquetas (não criam vista de desenho — editam vistas existentes).
    internal TextNoteType TipoDeTexto(double mmAlvo)
        => TextType(mmAlvo);
    // Tipo de texto do tamanho pedido; se não houver, duplica um existente.
    TextNoteType TextType(double mmAlvo) {
        // TipoDeTexto exposes this same lookup to other classes in the assembly. First it takes
        // any type within 0.2 mm of the target, so a 1.6 mm type satisfies 1.5. Next it takes a
        // type already named "RALNETIX_KITHID_TXT_1.5mm". Otherwise it duplicates the smallest
        // positive-size type and sets TEXT_SIZE. If duplication fails, the base type is returned
        // at its own size. Null comes back only when the document has no text types at all.
        var tipos = new FilteredElementCollector(_doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
        var achado = tipos.FirstOrDefault(t => Math.Abs(TamanhoMm(t) - mmAlvo) < 0.2);   // já existe do tamanho certo?
        if (achado != null) return achado;
        string nome = "RALNETIX_KITHID_TXT_" + mmAlvo.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "mm";
        var existente = tipos.FirstOrDefault(t => t.Name == nome);             // já criei este tamanho antes?
        if (existente != null) return existente;
        TextNoteType baseTipo = tipos.OrderBy(t => TamanhoMm(t)).FirstOrDefault(t => TamanhoMm(t) > 0) ?? tipos.FirstOrDefault();
        if (baseTipo == null) return null;
        try
        {
            var dup = baseTipo.Duplicate(nome) as TextNoteType;
            var pt = dup?.get_Parameter(BuiltInParameter.TEXT_SIZE);
            if (pt != null && !pt.IsReadOnly)
                pt.Set(UnitUtils.ConvertToInternalUnits(mmAlvo, UnitTypeId.Millimeters));
            return dup ?? baseTipo;
        }
        catch { return baseTipo; }
    }

        /// <summary>
        /// Ids are gathered into a list before any deletion, so the collector is not enumerated
        /// while the document changes. Deletion errors are ignored.
        /// </summary>
        void ApagarPorPrefixo(string prefixo) {
            foreach (var id in new FilteredElementCollector(_doc).OfClass(typeof(ViewDrafting))
                                .Cast<ViewDrafting>().Where(v =>
                                    v.Name.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
                                .Select(v => v.Id).ToList())
                { try { _doc.Delete(id); } catch { } }
        }

        /// <summary>
        /// Compares against every non-template view name, ignoring case. It tries "base (2)", "base
        /// (3)" and so on until a name is free, running a new collector on each try.
        /// </summary>
        string NomeUnicoVista(string baseNome) {
            string nome = baseNome;
            int n = 2;
            while (new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                       .Any(v => !v.IsTemplate && v.Name.Equals(nome, StringComparison.OrdinalIgnoreCase)))
                nome = string.Format("{0} ({1})", baseNome, n++);
            return nome;
        }

        /// <summary>
        /// Each listed character becomes '-', so "KIT HID - LISTA A:1" becomes "KIT HID - LISTA
        /// A-1". Null or empty input becomes "SEM NOME".
        /// </summary>
        static string NomeSeguro(string s) {
            if (string.IsNullOrEmpty(s)) return "SEM NOME";
            foreach (var c in new[] { '\\', ':', '{', '}', '[', ']', '|', ';', '<', '>', '?', '`', '~' })
                s = s.Replace(c, '-');
            return s.Trim();
        }

        /// <summary>
        /// A value within 0.001 of a whole number prints as an integer, so 3.0004 gives "3".
        /// Anything else gets two decimals with the pt-BR comma, so 3.756 gives "3,76".
        /// </summary>
        public static string FormatarNum(double v) {
            if (Math.Abs(v - Math.Round(v)) < 0.001) return ((int)Math.Round(v)).ToString();
            return v.ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("pt-BR"));
        }

        // Pertence ao kit: código do próprio item ou do primeiro superComponent que o tenha.
        bool PertenceAoKit(Element e, string paramNome, string alvo) {
            // Checks the element itself and up to five SuperComponents. The answer is decided by
            // the first non-empty code found; the walk never continues past it.
            Element cur = e;
            for (int n = 0; n < 6 && cur != null; n++) {
                string v = (LerValor(LookupFlex(cur, paramNome)) ?? "").Trim();
                if (v.Length > 0) return string.Equals(v, alvo, StringComparison.OrdinalIgnoreCase);
                cur = (cur as FamilyInstance)?.SuperComponent;
            }
            return false;
        }

        /// <summary>
        /// Only instances are collected, in the order of HidConfig.CATEGORIAS_KIT. A category whose
        /// collection throws is skipped and the others are still returned.
        /// </summary>
        List<Element> ColetarElementos() {
            var lista = new List<Element>();
            foreach (BuiltInCategory cat in HidConfig.CATEGORIAS_KIT) {
                try {
                    lista.AddRange(new FilteredElementCollector(_doc).OfCategory(cat)
                                       .WhereElementIsNotElementType().ToElements());
                } catch { }
            }
            return lista;
        }

        static string NomeFamilia(Element e) {
            try { return (e as FamilyInstance)?.Symbol?.Family?.Name ?? ""; } catch { return ""; }
        }

        string NomeTipo(Element e) {
            try { return _doc.GetElement(e.GetTypeId())?.Name ?? ""; } catch { return ""; }
        }

        // Procura o parâmetro pelo nome exato e, se não achar, pelo nome normalizado.
        static Parameter LookupFlex(Element e, string nomeAlvo) {
            // Tries the exact name first. If that fails, it compares HidConfig.Norm of every
            // parameter name with the normalised target and returns the first match. Any exception
            // yields null.
            if (e == null) return null;
            try {
                var p = e.LookupParameter(nomeAlvo);
                if (p != null) return p;
                string alvo = HidConfig.Norm(nomeAlvo);
                foreach (Parameter q in e.Parameters) {
                    string n = q?.Definition?.Name;
                    if (!string.IsNullOrEmpty(n) && HidConfig.Norm(n) == alvo) return q;
                }
            } catch { }
            return null;
        }

        /// <summary>
        /// Text parameters return AsString. If that is empty, AsValueString gives the formatted
        /// display value, such as a number with its unit. Null or errors give "".
        /// </summary>
        static string LerValor(Parameter p) {
            if (p == null) return "";
            try {
                string v = p.AsString();
                if (string.IsNullOrEmpty(v)) v = p.AsValueString();
                return v ?? "";
            } catch { return ""; }
        }

        /// <summary>
        /// Matching ignores case unless other options are passed.
        /// </summary>
        internal static string Trocar(string s, string padrao, string troca, RegexOptions op = RegexOptions.IgnoreCase)
            => Regex.Replace(s, padrao, troca, op);

        // Diâmetro do conector redondo do dono mais próximo do ponto (até maxFt).
        internal static double DiametroConectorProximo(Element dono, XYZ ponto, double maxFt) { double d = 0, best = maxFt; try {
            // Returns the diameter of the round connector of dono nearest to ponto, counting only
            // those strictly closer than maxFt. The result stays in internal feet. Returns 0 when
            // there is none.
            ConnectorSet cs = null;
            var mep = dono as MEPCurve;
            if (mep != null) cs = mep.ConnectorManager?.Connectors;
            else { var fi = dono as FamilyInstance; if (fi != null) cs = fi.MEPModel?.ConnectorManager?.Connectors; }
            if (cs == null) return 0;
            foreach (Connector c in cs) { try { if (c.Shape != ConnectorProfileType.Round) continue;
                double dist = c.Origin.DistanceTo(ponto); if (dist < best) { best = dist; d = c.Radius * 2; } } catch { } }
        } catch { } return d; }

        /// <summary>
        /// Returns -1 when TEXT_SIZE is missing or unreadable. Such types never match a positive
        /// target and are never picked as the duplication base.
        /// </summary>
        internal static double TamanhoMm(TextNoteType t) {
            try {
                var p = t.get_Parameter(BuiltInParameter.TEXT_SIZE);
                return p == null ? -1 : UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Millimeters);
            } catch { return -1; }
        }

        // Ângulo da conexão: do parâmetro de ângulo (quando existe) ou pela direção dos conectores.
        double AnguloDaConexao(Element e) {
            // Angle parameters hold radians and are converted to degrees. A value is accepted only
            // strictly between 1 and 179, then rounded to the nearest 5, so 0.785 rad gives 44.98
            // and then 45.
            foreach (var pn in new[] { "Ângulo", "Angulo", "Angle" }) {
                try {
                    var p = LookupFlex(e, pn);
                    if (p != null && p.StorageType == StorageType.Double && p.HasValue) {
                        double g = p.AsDouble() * 180.0 / Math.PI;
                        if (g > 1 && g < 179) return Math.Round(g / 5.0) * 5.0;
                    }
                } catch { }
            }
            try {
                var cs = (e as FamilyInstance)?.MEPModel?.ConnectorManager?.Connectors;
                if (cs == null) return 0;
                var zs = new List<XYZ>();
                foreach (Connector c in cs) { try { zs.Add(c.CoordinateSystem.BasisZ.Normalize()); } catch { } }
                // Two connectors: the angle between their Z axes is turned into the bend. Axes
                // 135° apart give ext 45, axes 90° apart give 90, and a straight run of 180° gives
                // 0, meaning no angle.
                if (zs.Count == 2) {
                    double intern = zs[0].AngleTo(zs[1]) * 180.0 / Math.PI;
                    double ext = 180.0 - intern;
                    return ext > 1 ? Math.Round(ext / 5.0) * 5.0 : 0;
                }
                if (zs.Count >= 3) {   // Tê/Junção: par de maior abertura + um lateral
                    // Three or more connectors: the most opposite pair, the one with the lowest
                    // dot product, is taken as the run. The first remaining connector's angle to
                    // that run is folded to 90° or less, so a tee gives 90 and a 45° branch gives
                    // 45 whether measured as 45 or 135. If every pair is parallel, the run
                    // defaults to connectors 0 and 1.
                    int i0 = 0, i1 = 1; double best = 1;
                    for (int i = 0; i < zs.Count; i++) for (int j = i + 1; j < zs.Count; j++) {
                        double dot = zs[i].DotProduct(zs[j]);
                        if (dot < best) { best = dot; i0 = i; i1 = j; } }
                    for (int k = 0; k < zs.Count; k++) {
                        if (k == i0 || k == i1) continue;
                        double ang = zs[k].AngleTo(zs[i0]) * 180.0 / Math.PI;
                        return Math.Round(Math.Min(ang, 180 - ang) / 5.0) * 5.0;
                    }
                }
            } catch { }
            return 0;
        }

        static string AplicarAngulo(string nome, double ang) {
            // An angle of 0 or less leaves the name unchanged. Only the first match of each
            // pattern is replaced.
            if (ang <= 0 || string.IsNullOrEmpty(nome)) return nome;
            // par de ângulos da família (90.0 / 45.0) → um só
            var par = new Regex(@"\d+\s*[º°]?\s*[/_]\s*\d+\s*[º°]?");
            // For example, "Joelho 90/45 PVC" with 45 becomes "Joelho 45º PVC".
            if (par.IsMatch(nome)) return par.Replace(nome, string.Format("{0:0}º", ang), 1).Trim();
            // "Tê/Junção": vira "Tê" (≥70°) ou "Junção" (abaixo de 70°)
            var tj = new Regex(@"T[êe]\s*[/_]\s*Jun[çc][ãa]o", RegexOptions.IgnoreCase);
            // For example, "Tê/Junção DN 50mm" with 45 becomes "Junção DN 50mm", and with 90
            // becomes "Tê DN 50mm".
            if (tj.IsMatch(nome)) return tj.Replace(nome, ang >= 70 ? "Tê" : "Junção", 1).Trim();
            return nome;
        }

        // Fallback de diâmetro por PROXIMIDADE: acha o elemento vizinho (tubo,
        // conduíte ou ~fitting) mais próximo do item e herda o diâmetro dele.
        double DiametroInferido(Element e, List<Element> elems) {
            // The reference point is the LocationPoint, or else the bounding-box centre; with
            // neither, it returns 0. The owner's nearest round connector within 2 ft is tried
            // first. After that comes the nearest round connector of any other element in elems
            // within 1 ft. ptol shrinks as closer connectors are found, so the overall nearest
            // wins.
            double MelhorConector(Element dono, XYZ ponto, double maxFt) {
                double d = 0, melhor = maxFt;
                try {
                    ConnectorSet cs = null;
                    var mep = dono as MEPCurve;
                    if (mep != null) cs = mep.ConnectorManager?.Connectors;
                    else { var fi = dono as FamilyInstance; if (fi != null) cs = fi.MEPModel?.ConnectorManager?.Connectors; }
                    if (cs == null) return 0;
                    foreach (Connector c in cs) {
                        try {
                            if (c.Shape != ConnectorProfileType.Round) continue;
                            double dist = c.Origin.DistanceTo(ponto);
                            if (dist < melhor) { melhor = dist; d = c.Radius * 2.0; }
                        } catch { }
                    }
                } catch { }
                return d;
            }

            XYZ pt = null;
            try {
                var lp = e.Location as LocationPoint;
                if (lp != null) pt = lp.Point;
                else { var bb = e.get_BoundingBox(null); pt = bb != null ? (bb.Min + bb.Max) / 2 : null; }
            } catch { }
            if (pt == null) return 0;

            // 1) o dono do item (superComponent) traz o diâmetro do conector mais próximo
            try {
                var dono = (e as FamilyInstance)?.SuperComponent;
                if (dono != null) {
                    double dz = MelhorConector(dono, pt, 2.0);
                    if (dz > 0) return UnitUtils.ConvertFromInternalUnits(dz, UnitTypeId.Millimeters);
                }
            } catch { }

            // 2) fallback: vizinho mais próximo (tubo/conduíte/caixa)
            double best = 0, ptol = 1.0; // pés
            foreach (var h in elems) {
                if (h.Id == e.Id) continue;
                try {
                    ConnectorSet cs = null;
                    var mep = h as MEPCurve;
                    if (mep != null) cs = mep.ConnectorManager?.Connectors;
                    else { var fi = h as FamilyInstance; if (fi != null) cs = fi.MEPModel?.ConnectorManager?.Connectors; }
                    if (cs == null) continue;
                    foreach (Connector c in cs) {
                        try {
                            if (c.Shape != ConnectorProfileType.Round) continue;
                            double dist = c.Origin.DistanceTo(pt);
                            if (dist < ptol) { ptol = dist; best = c.Radius * 2.0; }
                        } catch { }
                    }
                } catch { }
            }
            // For example, a connector 0.3 ft away with radius 0.0656 ft gives 0.1312 ft, which is
            // about 40 mm.
            return best > 0 ? UnitUtils.ConvertFromInternalUnits(best, UnitTypeId.Millimeters) : 0;
        }

        // ------------------------------------------------------------------
        // Descrição do material/kit

        // Descrição do Material: 1) do tipo 2) da instância 3) descrição do modelo
        string DescricaoMaterial(Element e)
        {
            // The type's "Descrição do Material" is tried first, then the instance's. For family
            // instances only, the type's model description (ALL_MODEL_DESCRIPTION) is the last
            // resort.
            if (e == null) return "";
            Element tipo = _doc.GetElement(e.GetTypeId());
            string s = tipo != null ? LerValor(LookupFlex(tipo, "Descrição do Material")) : "";
            if (string.IsNullOrWhiteSpace(s)) s = LerValor(LookupFlex(e, "Descrição do Material"));
            if (string.IsNullOrWhiteSpace(s) && e is FamilyInstance && tipo != null)
                try { s = LerValor(tipo.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION)); } catch { }
            return (s ?? "").Trim();
        }

        bool EhNaoListar(Element e)
        {
            // The whole normalised description must equal "Não Listar" or "Não Incluir". By
            // contrast, "Não Usar" only needs to appear somewhere in the family or type name.
            string desc = HidConfig.Norm(DescricaoMaterial(e));
            if (desc == HidConfig.Norm("Não Listar")
                || desc == HidConfig.Norm("Não Incluir")) return true;
            // "Não Usar" no nome da família ou do tipo.
            string nu = HidConfig.Norm("Não Usar");
            try {
                var fi = e as FamilyInstance;
                if (fi?.Symbol?.Family != null && HidConfig.Norm(fi.Symbol.Family.Name).Contains(nu))
                    return true;
                var ty = _doc.GetElement(e.GetTypeId());
                if (ty != null && HidConfig.Norm(ty.Name).Contains(nu)) return true;
            } catch { }
            // PONTO DE UTILIZAÇÃO acompanha a peça no item, mas NÃO é material:
            // não entra na lista de compras.
            if (EhPontoUtilizacao(e)) return true;
            return false;
        }

        // Ponto de utilização (aparelho/metal/registro/ralo/válvula) — a família do
        // conjunto identifica; NÃO é material de compra.
        public static bool EhPontoUtilizacao(Element e)
        {
            // Matches when the normalised family name contains any normalised entry of
            // HidConfig.FAMILIAS_PONTO_UTILIZACAO.
            if (e == null) return false;
            string fam = "";
            try { fam = (e as FamilyInstance)?.Symbol?.Family?.Name ?? ""; } catch { }
            if (fam.Length == 0) return false;   // sem família de instância: não arrisca
            string n = HidConfig.Norm(fam);
            return HidConfig.FAMILIAS_PONTO_UTILIZACAO.Any(p => n.Contains(HidConfig.Norm(p)));
        }

        /// <summary>
        /// One output row. Quant is metres when EhMetro is true and units otherwise. Ordem is the
        /// 1–5 rank used for sorting.
        /// </summary>
        public class Linha {
            public double Quant;
            public bool EhMetro;
            public int Ordem;
            /// <summary>
            /// Diameter in mm of the first element of the line. It is only used as the second sort
            /// key.
            /// </summary>
            public double Sub;
            public string Unidade => EhMetro ? "m" : "un.";
            public string CodSap = "";
            public string Descricao = "";
        }

        /// <summary>
        /// Results of CalcularTudo. Every dictionary is case-insensitive, so code lookups match the
        /// grouping rule.
        /// </summary>
        public class Agrupado {
            public List<Linha> Geral = new List<Linha>();
            public Dictionary<string, List<Linha>> PorPeca = new Dictionary<string, List<Linha>>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, List<Linha>> PorSubpeca = new Dictionary<string, List<Linha>>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> AmbientePeca = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> AmbienteSubpeca = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

    }
}
