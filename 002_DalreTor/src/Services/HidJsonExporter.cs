/*
 * Builds a hand-indented JSON document of material quantities for one apartment and writes it to
 * the desktop. Callers fill DadosExport with project identity, a general item list and pieces,
 * each with its own list and one level of sub-pieces. ExportarQuantitativos derives the file name
 * and hands the data to MontarJson, which writes the keys in a fixed order. Every item list goes
 * through EscreverItens, and key/value pairs go through Prop, PropNum and PropReal at two spaces
 * per nesting level. Text values pass through Str for escaping and numbers through Num for
 * invariant two-decimal formatting, so decimal separators do not follow the machine's culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DalreTor.Services
{
    /// <summary>
    /// Exporta o quantitativo (materiais) de um apartamento hidrossanitário como JSON, para integração com
    /// fabricação. Não contém geometria (vértices/segmentos): só os materiais quantificados — o quantitativo
    /// geral e, para cada peça, o dela mesma e o de cada sub-peça (1 nível), na ordem da peça:
    /// tubo > conexão > acessório > loça > equipamento > outro.
    ///
    /// Schema: ralnetix-kit-hid/quantitativo · versaoSchema: 1. Não renomear chaves existentes sem
    /// incrementar <see cref="SCHEMA_VERSAO"/>.
    /// JSON montado à mão, sem dependência de serializador.
    /// </summary>
    public static class HidJsonExporter
    {
        /// <summary>
        /// Both schema constants are written at the top of every generated document, so readers can
        /// check them before parsing the rest.
        /// </summary>
        public const string SCHEMA_NOME = "ralnetix-kit-hid/quantitativo";
        public const int SCHEMA_VERSAO = 1;

        /// <summary>
        /// Any order outside 1 to 5, including 0 or negative values, falls to "outro"; for example
        /// 4 gives "louca" and 9 gives "outro".
        /// </summary>
        private static string NomeGrupo(int ordem)
        {
            switch (ordem)
            {
                case 1: return "tubo";
                case 2: return "conexao";
                case 3: return "acessorio";
                case 4: return "louca";
                case 5: return "equipamento";
                default: return "outro";
            }
        }

        public class SubPecaExport
        {
            public string Id = string.Empty;
            public string Rotulo = string.Empty;       // "Sub É061 (PVC Tubo Série R)"
            public string Ambiente = string.Empty;
            public string Diametro = string.Empty;     // ex.: "32" (mm)
            public int Elementos;
            public double Metros;
            /// <summary>
            /// Starts empty, so an untouched sub-piece still serialises its quantitativo as "[]".
            /// </summary>
            public List<HidQuantitativos.Linha> Quantitativo = new List<HidQuantitativos.Linha>();
        }

        public class PecaExport
        {
            public string Id = string.Empty;
            public string Rotulo = string.Empty;       // "Peça 1 · Shaft 01"
            public string Sistema = string.Empty;      // ex.: "PLUVIAL VENTILADA"
            public string Ambiente = string.Empty;
            public int Elementos;                       // nº de elementos dentro da peça
            public double Metros;                       // comprimento linear total (m, 2 casas)
            public List<HidQuantitativos.Linha> Quantitativo = new List<HidQuantitativos.Linha>();
            /// <summary>
            /// MontarJson reads Subpecas.Count with no null check, so this list must stay non-null.
            /// </summary>
            public List<SubPecaExport> Subpecas = new List<SubPecaExport>();
        }

        /// <summary>Dados fabricáveis (vão para o JSON). Texto livre: escapado. Sem nada de desenho.</summary>
        public class DadosExport
        {
            public string ProjetoNome = string.Empty;
            public string ProjetoNumero = string.Empty;
            public string ProjetoCliente = string.Empty;
            public string Arquivo = string.Empty;
            public string ApartamentoNome = string.Empty;
            /// <summary>
            /// Only the general list uses this value: each of its items gets quantTotal = Quant ×
            /// Multiplicador, e.g. 2.5 × 4 gives "10". A value of 0 or less drops quantTotal
            /// entirely.
            /// </summary>
            public int Multiplicador = 1;
            public List<HidQuantitativos.Linha> QuantitativoGeral = new List<HidQuantitativos.Linha>();
            /// <summary>
            /// MontarJson iterates Pecas with no null check, so it must stay non-null even when
            /// there are no pieces.
            /// </summary>
            public List<PecaExport> Pecas = new List<PecaExport>();
        }

        /// <summary>Gera o JSON na Área de Trabalho. Devolve o caminho do arquivo.</summary>
        public static string ExportarQuantitativos(DadosExport dados, string projectName)
        {
            // Only dados is checked; projectName may be null because the fallback below covers it.
            if (dados == null) throw new ArgumentNullException(nameof(dados));

            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // The apartment name wins; the project name is used only when the apartment name is
            // null or whitespace.
            string aptName = string.IsNullOrWhiteSpace(dados.ApartamentoNome) ? projectName : dados.ApartamentoNome;
            if (string.IsNullOrWhiteSpace(aptName)) aptName = "Projeto_Sem_Nome";
            // Splitting on invalid file-name characters and joining with "_" turns each such
            // character into one underscore, e.g. "Apto 1/2" becomes "Apto 1_2"; adjacent invalid
            // characters give adjacent underscores.
            string safeName = string.Join("_", aptName.Split(Path.GetInvalidFileNameChars()));

            // The timestamp has second resolution, so the name repeats only for the same apartment
            // within one second, and File.WriteAllText replaces any existing file of that name.
            string fileName = $"Kit_Fabrica_Hidro_{safeName}_{DateTime.Now:yyyyMMdd_HHmmss}.json";
            string filePath = Path.Combine(desktop, fileName);

            string json = MontarJson(dados);
            File.WriteAllText(filePath, json, new UTF8Encoding(false)); // UTF-8 sem BOM

            return filePath;
        }

        public static string MontarJson(DadosExport d)
        {
            var sb = new StringBuilder(64 * 1024);
            // The total is counted up front because "resumo" is written before the "pecas" array
            // that holds the sub-pieces.
            int totalSubpecas = 0;
            foreach (var p in d.Pecas) totalSubpecas += p.Subpecas.Count;

            // Every property ends with ",\n" except the last one in its object, which ends with
            // "\n"; adding or removing a key means moving that comma too, or the JSON becomes
            // invalid.
            sb.Append("{\n");
            Prop(sb, 1, "schema", SCHEMA_NOME); sb.Append(",\n");
            PropNum(sb, 1, "versaoSchema", SCHEMA_VERSAO); sb.Append(",\n");
            Prop(sb, 1, "disciplina", "hidrossanitario"); sb.Append(",\n");
            // The "zzz" specifier appends the local UTC offset in a form such as "-03:00", and the
            // invariant culture keeps the separators fixed.
            Prop(sb, 1, "exportadoEm", DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture)); sb.Append(",\n");

            // projeto / apartamento (identificação pura)
            Ind(sb, 1); sb.Append("\"projeto\": {\n");
            Prop(sb, 2, "nome", d.ProjetoNome); sb.Append(",\n");
            Prop(sb, 2, "numero", d.ProjetoNumero); sb.Append(",\n");
            Prop(sb, 2, "cliente", d.ProjetoCliente); sb.Append(",\n");
            Prop(sb, 2, "arquivo", d.Arquivo); sb.Append("\n");
            Ind(sb, 1); sb.Append("},\n");

            Ind(sb, 1); sb.Append("\"apartamento\": {\n");
            Prop(sb, 2, "nome", d.ApartamentoNome); sb.Append(",\n");
            PropNum(sb, 2, "multiplicador", d.Multiplicador); sb.Append("\n");
            Ind(sb, 1); sb.Append("},\n");

            // resumo
            Ind(sb, 1); sb.Append("\"resumo\": {\n");
            PropNum(sb, 2, "totalPecas", d.Pecas.Count); sb.Append(",\n");
            PropNum(sb, 2, "totalSubpecas", totalSubpecas); sb.Append(",\n");
            PropNum(sb, 2, "totalItensGeral", d.QuantitativoGeral.Count); sb.Append("\n");
            Ind(sb, 1); sb.Append("},\n");

            // quantitativo geral
            Ind(sb, 1); sb.Append("\"quantitativoGeral\": ");
            // Only the general list receives the multiplier, so quantTotal appears only under
            // "quantitativoGeral".
            EscreverItens(sb, 1, d.QuantitativoGeral, d.Multiplicador);
            sb.Append(",\n");

            // peças
            Ind(sb, 1); sb.Append("\"pecas\": [");
            // An empty array is closed on the same line as "[", so the output has no blank line
            // between the brackets.
            if (d.Pecas.Count == 0)
            {
                sb.Append("]\n");
            }
            else
            {
                sb.Append("\n");
                for (int i = 0; i < d.Pecas.Count; i++)
                {
                    var p = d.Pecas[i];
                    Ind(sb, 2); sb.Append("{\n");
                    Prop(sb, 3, "id", p.Id); sb.Append(",\n");
                    Prop(sb, 3, "rotulo", p.Rotulo); sb.Append(",\n");
                    Prop(sb, 3, "sistema", p.Sistema); sb.Append(",\n");
                    Prop(sb, 3, "ambiente", p.Ambiente); sb.Append(",\n");
                    PropNum(sb, 3, "elementos", p.Elementos); sb.Append(",\n");
                    PropReal(sb, 3, "metros", p.Metros); sb.Append(",\n");
                    Ind(sb, 3); sb.Append("\"quantitativo\": ");
                    // Passing 0 suppresses quantTotal, since per-piece quantities are reported for
                    // one apartment only.
                    EscreverItens(sb, 3, p.Quantitativo, 0);
                    sb.Append(",\n");

                    Ind(sb, 3); sb.Append("\"subpecas\": [");
                    // Same empty-array handling as for the pieces, one level deeper.
                    if (p.Subpecas.Count == 0)
                    {
                        sb.Append("]\n");
                    }
                    else
                    {
                        sb.Append("\n");
                        for (int k = 0; k < p.Subpecas.Count; k++)
                        {
                            var s = p.Subpecas[k];
                            Ind(sb, 4); sb.Append("{\n");
                            Prop(sb, 5, "id", s.Id); sb.Append(",\n");
                            Prop(sb, 5, "rotulo", s.Rotulo); sb.Append(",\n");
                            Prop(sb, 5, "ambiente", s.Ambiente); sb.Append(",\n");
                            Prop(sb, 5, "diametro", s.Diametro); sb.Append(",\n");
                            PropNum(sb, 5, "elementos", s.Elementos); sb.Append(",\n");
                            PropReal(sb, 5, "metros", s.Metros); sb.Append(",\n");
                            Ind(sb, 5); sb.Append("\"quantitativo\": ");
                            // The sub-piece list is the last key of its object, so it is followed
                            // only by a newline and no comma.
                            EscreverItens(sb, 5, s.Quantitativo, 0);
                            sb.Append("\n");
                            // The last sub-piece closes without a trailing comma, keeping the
                            // array valid.
                            Ind(sb, 4); sb.Append(k < p.Subpecas.Count - 1 ? "},\n" : "}\n");
                        }
                        Ind(sb, 3); sb.Append("]\n");
                    }

                    // The same last-element rule applies to the pieces.
                    Ind(sb, 2); sb.Append(i < d.Pecas.Count - 1 ? "},\n" : "}\n");
                }
                Ind(sb, 1); sb.Append("]\n");
            }

            sb.Append("}\n");
            return sb.ToString();
        }

        // ---------- helpers ----------

        private static void EscreverItens(StringBuilder sb, int nivel, List<HidQuantitativos.Linha> itens, int multiplicador)
        {
            // A null list and an empty list both become "[]", so callers may leave an item list
            // null.
            if (itens == null || itens.Count == 0) { sb.Append("[]"); return; }
            sb.Append("[\n");
            for (int i = 0; i < itens.Count; i++)
            {
                var it = itens[i];
                Ind(sb, nivel + 1);
                // Each item is written on one line in a fixed key order. Only quantTotal is
                // optional, depending on the multiplier.
                sb.Append("{ ");
                sb.Append("\"quant\": ").Append(Num(it.Quant));
                if (multiplicador > 0) sb.Append(", \"quantTotal\": ").Append(Num(it.Quant * multiplicador));
                sb.Append(", \"unidade\": ").Append(Str(it.Unidade));
                sb.Append(", \"ehMetro\": ").Append(it.EhMetro ? "true" : "false");
                sb.Append(", \"codSap\": ").Append(Str(it.CodSap));
                sb.Append(", \"descricao\": ").Append(Str(it.Descricao));
                // grupo keeps the raw order integer, and grupoNome is derived from it, so unknown
                // orders still show their number next to "outro".
                sb.Append(", \"grupo\": ").Append(it.Ordem.ToString(CultureInfo.InvariantCulture));
                sb.Append(", \"grupoNome\": ").Append(Str(NomeGrupo(it.Ordem)));
                // Sub goes through Num, so the diameter is rounded to two decimals like the
                // quantities.
                sb.Append(", \"dnMm\": ").Append(Num(it.Sub));
                sb.Append(" }");
                sb.Append(i < itens.Count - 1 ? ",\n" : "\n");
            }
            Ind(sb, nivel); sb.Append("]");
        }

        /// <summary>
        /// Indentation is two spaces per level; level 3, used for piece fields, gives six spaces.
        /// </summary>
        private static void Ind(StringBuilder sb, int nivel) { sb.Append(' ', nivel * 2); }
        private static void Prop(StringBuilder sb, int nivel, string nome, string valor)
        { Ind(sb, nivel); sb.Append('"').Append(nome).Append("\": ").Append(Str(valor)); }
        private static void PropNum(StringBuilder sb, int nivel, string nome, int valor)
        { Ind(sb, nivel); sb.Append('"').Append(nome).Append("\": ").Append(valor.ToString(CultureInfo.InvariantCulture)); }
        private static void PropReal(StringBuilder sb, int nivel, string nome, double valor)
        { Ind(sb, nivel); sb.Append('"').Append(nome).Append("\": ").Append(Num(valor)); }

        // número com ponto decimal invariante; até 2 casas, sem decimais desnecessárias (Quant=2.0 -> "2", 0.45 -> "0.45")
        private static string Num(double v)
        {
            // Rounding away from zero sends exact halves outward: 0.125 (exact in binary) becomes
            // 0.13, and 2.0 becomes "2" because the "0.##" format drops trailing zeros.
            double r = Math.Round(v, 2, MidpointRounding.AwayFromZero);
            // NaN and infinities have no JSON form, so they are written as 0 instead of producing
            // an invalid token.
            if (double.IsNaN(r) || double.IsInfinity(r)) return "0";
            return r.ToString("0.##", CultureInfo.InvariantCulture);
        }

        // string JSON com escapagem completa de caracteres de controle (null -> "")
        private static string Str(string s)
        {
            // A null string becomes the empty JSON string, never a JSON null, so readers always
            // get a string value.
            if (s == null) return "\"\"";
            var sb = new StringBuilder(s.Length + 8);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    // The quote and the backslash must be escaped, or they would end the string or
                    // start a stray escape.
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    // The five control characters that have short JSON escapes use them.
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }
    }
}
