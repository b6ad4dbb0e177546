/*
 * Serializes one apartment's already aggregated electrical quantity lists into indented JSON by
 * hand and saves the result to the user's desktop. ExportarQuantitativos picks a safe file name,
 * calls MontarJson for the text and writes it out. MontarJson emits the header, project, apartment
 * and summary objects, then the general list and the nested pieces and sub-pieces. It delegates
 * each quantity array to EscreverItens and each value to Str or Num. Every writer appends only its
 * own text, so the caller adds the comma or newline after it to keep the JSON valid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using DalreTor.Models;

namespace DalreTor.Services
{
    /// <summary>
    /// Exportador de quantitativos (fluxo de fabrica) para JSON.
    /// Escreve um .json na Area de Trabalho e devolve o
    /// caminho para o chamador exibir ao usuario.
    /// 
    /// Sem Newtonsoft: serializacao manual com StringBuilder, garantindo que
    /// nenhum assembly novo precise ser distribuido junto com o plugin.
    /// 
    /// Encoding: UTF-8 sem BOM; caracteres de controle (abaixo de 32) sao
    /// escapados como \uXXXX.
    /// </summary>
    public static class JsonExporter
    {
        /// <summary>
        /// Written as the first two properties of every export, so a reader of the file can
        /// identify the format and its version before parsing the rest.
        /// </summary>
        public const string SCHEMA_NOME = "ralnetix-kit-ele/quantitativo";
        public const int SCHEMA_VERSAO = 1;

        // ==================================================================
        // Formato do export (1 apartamento)
        // ==================================================================

        /// <summary>Dados ja agregados/prontos para escrever em JSON.
        /// Sem dependencia do Revit — isso aqui e pura serializacao.</summary>
        public class SubPecaExport
        {
            /// <summary>
            /// Defaults to empty rather than null; Str would also write a null as "", so either way
            /// the property appears as an empty string.
            /// </summary>
            public string Id = String.Empty;
            public string Rotulo = String.Empty;
            public string Ambiente = String.Empty;
            public List<QuantLinha> Quantitativo = new List<QuantLinha>();
        }

        /// <summary>
        /// A piece with its own quantity list plus a nested list of sub-pieces; MontarJson writes
        /// it with the same id, rotulo and ambiente fields as a sub-piece.
        /// </summary>
        public class PecaExport
        {
            public string Id = String.Empty;
            public string Rotulo = String.Empty;
            public string Ambiente = String.Empty;
            /// <summary>
            /// May be null: EscreverItens writes a null or empty list as [].
            /// </summary>
            public List<QuantLinha> Quantitativo = new List<QuantLinha>();
            /// <summary>
            /// Must not be null, since MontarJson reads its Count to total the sub-pieces.
            /// </summary>
            public List<SubPecaExport> Subpecas = new List<SubPecaExport>();
        }

        /// <summary>
        /// Root of the export. QuantitativoGeral and Pecas must be non-null because MontarJson
        /// reads their Count before writing anything.
        /// </summary>
        public class DadosExport
        {
            public string ProjetoNome   = String.Empty;
            public string ProjetoNumero = String.Empty;
            public string ProjetoCliente = String.Empty;
            public string Arquivo       = String.Empty;

            public string ApartamentoNome = String.Empty;
            /// <summary>
            /// Only the general list uses this: EscreverItens adds quantTotal = quant ×
            /// Multiplicador when it is above zero, so zero or a negative value drops quantTotal
            /// entirely.
            /// </summary>
            public int    Multiplicador   = 1;

            public List<QuantLinha> QuantitativoGeral = new List<QuantLinha>();
            public List<PecaExport> Pecas = new List<PecaExport>();
        }

        // ==================================================================
        // API principal
        // ==================================================================

        /// <summary>Exporta os quantitativos de uma unidade (1 apartamento) em um .json
        /// na Area de Trabalho.
        /// Retorna o caminho completo do arquivo criado.</summary>
        public static string ExportarQuantitativos(DadosExport dados, string projectName)
        {
            if (dados == null) throw new ArgumentNullException("dados");

            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            // sanitiza so o nome do arquivo; deixa o conteudo intacto
            string raw = !String.IsNullOrWhiteSpace(dados.ApartamentoNome)
                ? dados.ApartamentoNome : projectName;
            // The apartment name wins and the project name is the fallback; when both are blank
            // the fixed name keeps the file name from starting with an empty segment.
            if (String.IsNullOrWhiteSpace(raw)) raw = "Projeto_Sem_Nome";
            char[] invalid = Path.GetInvalidFileNameChars();
            // Splitting on every invalid file-name character and joining with "_" replaces each
            // one with an underscore, e.g. "Apto 101/A" becomes "Apto 101_A" on Windows.
            string safe = String.Join("_", raw.Split(invalid));

            // The local timestamp down to the second gives each export its own name. Two exports
            // within the same second for the same name get the same path, and the second one
            // overwrites the first.
            string fileName = String.Format("Kit_Fabrica_Eletrico_{0}_{1:yyyyMMdd_HHmmss}.json",
                safe, DateTime.Now);
            string path = Path.Combine(desktop, fileName);

            string json = MontarJson(dados);
            // The UTF8Encoding(false) encoder omits the byte-order mark. Non-ASCII text, which Str
            // leaves unescaped, is stored as UTF-8 bytes.
            File.WriteAllText(path, json, new UTF8Encoding(false)); // no BOM
            return path;
        }

        // ==================================================================
        // Montagem do JSON (string manual; sem dependencias)
        // ==================================================================

        public static string MontarJson(DadosExport d)
        {
            var sb = new StringBuilder(65536);
            // Counted up front because the summary object is written before the pieces are walked.
            int totalSub = 0;
            foreach (var p in d.Pecas) totalSub += p.Subpecas.Count;

            sb.Append("{\n");
            Prop(sb, 1, "schema", SCHEMA_NOME); sb.Append(",\n");
            PropNum(sb, 1, "versaoSchema", SCHEMA_VERSAO); sb.Append(",\n");
            // The zzz format appends the local UTC offset as ±hh:mm, and InvariantCulture keeps
            // the digits and separators independent of the machine's regional settings.
            Prop(sb, 1, "exportadoEm",
                DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz",
                    CultureInfo.InvariantCulture)); sb.Append(",\n");

            Ind(sb, 1); sb.Append("\"projeto\": {\n");
            Prop(sb, 2, "nome",    d.ProjetoNome);    sb.Append(",\n");
            Prop(sb, 2, "numero",  d.ProjetoNumero);  sb.Append(",\n");
            Prop(sb, 2, "cliente", d.ProjetoCliente); sb.Append(",\n");
            Prop(sb, 2, "arquivo", d.Arquivo); sb.Append("\n");
            Ind(sb, 1); sb.Append("},\n");

            Ind(sb, 1); sb.Append("\"apartamento\": {\n");
            Prop(sb, 2, "nome", d.ApartamentoNome); sb.Append(",\n");
            PropNum(sb, 2, "multiplicador", d.Multiplicador); sb.Append("\n");
            Ind(sb, 1); sb.Append("},\n");

            Ind(sb, 1); sb.Append("\"resumo\": {\n");
            PropNum(sb, 2, "totalPecas",     d.Pecas.Count);       sb.Append(",\n");
            PropNum(sb, 2, "totalSubpecas",  totalSub);            sb.Append(",\n");
            PropNum(sb, 2, "totalItensGeral", d.QuantitativoGeral.Count); sb.Append("\n");
            Ind(sb, 1); sb.Append("},\n");

            Ind(sb, 1); sb.Append("\"quantitativoGeral\": ");
            // Only the general list gets the apartment multiplier, so only its items carry
            // quantTotal.
            EscreverItens(sb, 1, d.QuantitativoGeral, d.Multiplicador);
            sb.Append(",\n");

            Ind(sb, 1); sb.Append("\"pecas\": [");
            // Writing an empty array as "[]" on the same line avoids a bracket followed by an
            // empty line.
            if (d.Pecas.Count == 0)
            {
                sb.Append("]\n");
            }
            else
            {
                sb.Append("\n");
                for (int pi = 0; pi < d.Pecas.Count; pi++)
                {
                    var p = d.Pecas[pi];
                    Ind(sb, 2); sb.Append("{\n");
                    Prop(sb, 3, "id",         p.Id);         sb.Append(",\n");
                    Prop(sb, 3, "rotulo",     p.Rotulo);     sb.Append(",\n");
                    Prop(sb, 3, "ambiente",   p.Ambiente);   sb.Append(",\n");
                    Ind(sb, 3); sb.Append("\"quantitativo\": ");
                    // Passing 0 suppresses quantTotal for piece quantities, which stay per-unit.
                    EscreverItens(sb, 3, p.Quantitativo, 0);
                    sb.Append(",\n");
                    Ind(sb, 3); sb.Append("\"subpecas\": [");
                    if (p.Subpecas.Count == 0)
                    {
                        sb.Append("]\n");
                    }
                    else
                    {
                        sb.Append("\n");
                        for (int si = 0; si < p.Subpecas.Count; si++)
                        {
                            var s = p.Subpecas[si];
                            Ind(sb, 4); sb.Append("{\n");
                            Prop(sb, 5, "id",       s.Id);       sb.Append(",\n");
                            Prop(sb, 5, "rotulo",   s.Rotulo);   sb.Append(",\n");
                            Prop(sb, 5, "ambiente", s.Ambiente); sb.Append(",\n");
                            Ind(sb, 5); sb.Append("\"quantitativo\": ");
                            EscreverItens(sb, 5, s.Quantitativo, 0);
                            sb.Append("\n");
                            // A comma goes after every sub-piece except the last, since JSON
                            // rejects trailing commas.
                            Ind(sb, 4); sb.Append(si < p.Subpecas.Count - 1 ? "},\n" : "}\n");
                        }
                        Ind(sb, 3); sb.Append("]\n");
                    }
                    Ind(sb, 2); sb.Append(pi < d.Pecas.Count - 1 ? "},\n" : "}\n");
                }
                Ind(sb, 1); sb.Append("]\n");
            }

            sb.Append("}\n");
            return sb.ToString();
        }

        private static void EscreverItens(StringBuilder sb, int nivel,
            List<QuantLinha> itens, int multiplicador)
        {
            // Null and empty lists both become [], so a missing list never breaks the document.
            if (itens == null || itens.Count == 0) { sb.Append("[]"); return; }
            sb.Append("[\n");
            for (int i = 0; i < itens.Count; i++)
            {
                var it = itens[i];
                Ind(sb, nivel + 1);
                sb.Append("{ ");
                sb.Append("\"quant\": ").Append(Num(it.Quant));
                // Example: quant 2.5 with multiplicador 4 writes "quant": 2.5, "quantTotal": 10.
                if (multiplicador > 0)
                    sb.Append(", \"quantTotal\": ").Append(Num(it.Quant * multiplicador));
                sb.Append(", \"unidade\": ").Append(Str(it.Unidade));
                sb.Append(", \"ehMetro\": ").Append(it.EhMetro ? "true" : "false");
                sb.Append(", \"codSap\": ").Append(Str(it.CodSap));
                sb.Append(", \"descricao\": ").Append(Str(it.Descricao));
                // The numeric group and its readable name from NomeGrupo are both written, so
                // consumers can sort by number or display the label.
                sb.Append(", \"grupo\": ").Append(it.Ordem.ToString(CultureInfo.InvariantCulture));
                sb.Append(", \"grupoNome\": ").Append(Str(NomeGrupo(it.Ordem)));
                sb.Append(" }");
                sb.Append(i < itens.Count - 1 ? ",\n" : "\n");
            }
            Ind(sb, nivel);
            sb.Append("]");
        }

        /// <summary>Nome amigavel do grupo.</summary>
        private static string NomeGrupo(int ordem)
        {
            // Only values 1 to 7 have names; 0, negatives and anything above 7 all map to "outro".
            switch (ordem)
            {
                case 1: return "mangueira";
                case 2: return "qdc";
                case 3: return "luva";
                case 4: return "caixa";
                case 5: return "dispositivo";
                case 6: return "cabo";
                case 7: return "pvc";
                default: return "outro";
            }
        }

        // ----------------------------------------------------------------
        // Helpers de escrita
        // ----------------------------------------------------------------

        private static void Ind(StringBuilder sb, int nivel)
        {
            // Two spaces per level, so level 3 indents six spaces.
            sb.Append(' ', nivel * 2);
        }

        private static void Prop(StringBuilder sb, int nivel, string nome, string valor)
        {
            Ind(sb, nivel);
            sb.Append('"').Append(nome).Append("\": ").Append(Str(valor));
        }

        private static void PropNum(StringBuilder sb, int nivel, string nome, int valor)
        {
            Ind(sb, nivel);
            // InvariantCulture keeps a negative sign as a plain hyphen regardless of culture.
            sb.Append('"').Append(nome).Append("\": ").Append(valor.ToString(CultureInfo.InvariantCulture));
        }

        private static string Num(double v)
        {
            // Rounds to two decimals with halves going away from zero, then "0.##" drops trailing
            // zeros: 3.0 gives "3", 12.50 gives "12.5" and 0.126 gives "0.13".
            double r = Math.Round(v, 2, MidpointRounding.AwayFromZero);
            // JSON has no literal for NaN or infinity, so those values become 0 to keep the file
            // parseable.
            if (double.IsNaN(r) || double.IsInfinity(r)) return "0";
            return r.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static string Str(string s)
        {
            // A null string is written as "" instead of the JSON null literal, so consumers always
            // receive a string.
            if (s == null) return "\"\"";
            var sb = new StringBuilder(s.Length + 8);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }
    }
}
