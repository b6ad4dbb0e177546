using System;
using System.Collections.Generic;
using System.Linq;

namespace DalreTor.Models
{
    /// <summary>
    /// Configuração de classificação MEP: mapeia a abreviatura do sistema
    /// (parâmetro "Abreviatura do sistema") para a disciplina HID ou SAN,
    /// e define os parâmetros de ambiente/nível usados na detecção.
    /// </summary>
    public class DisciplinaConfig
    {
        /// <summary>Nome do parâmetro de texto que liga um elemento MEP ao ambiente.</summary>
        public string ParamAmbiente { get; set; } = "Ambiente (Construção)";

        /// <summary>Parâmetro com a abreviatura do sistema (Hidráulica).</summary>
        public string ParamSistema { get; set; } = "Abreviatura do sistema";

        /// <summary>Abreviaturas que pertencem a Hidráulica (HID).</summary>
        public HashSet<string> AbreviaturasHid { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "AF", "AQ", "AGF", "AGQ", "AR", "AQ1"
        };

        /// <summary>Abreviaturas que pertencem a Sanitário (SAN).</summary>
        public HashSet<string> AbreviaturasSan { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ES", "EP", "ES1", "VT", "VG", "AP", "EG"
        };

        /// <summary>Margem (em metros) acrescentada ao redor do ambiente na vista.</summary>
        public double MargemMetros { get; set; } = 0.30;

        public int EscalaPlanta { get; set; } = 25;
        public int EscalaIsometrico { get; set; } = 25;

        public string PrefixoVista { get; set; } = "BC";

        /// <summary>Classifica uma abreviatura em HID, SAN ou vazio (não reconhecido).</summary>
        public string Classificar(string abreviatura)
        {
            // Blank or null yields an empty string, the same result as an unknown abbreviation, so
            // the caller does not tell these cases apart.
            if (string.IsNullOrWhiteSpace(abreviatura)) return string.Empty;
            string a = abreviatura.Trim();

            // HID is checked first, so an abbreviation in both sets is classified as HID.
            if (AbreviaturasHid.Contains(a)) return "HID";
            if (AbreviaturasSan.Contains(a)) return "SAN";
            return string.Empty;
        }

        /// <summary>Converte texto separado por vírgula/ponto-e-vírgula/espaço em set.</summary>
        public static HashSet<string> ParseAbreviaturas(string texto)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(texto)) return set;

            // Split on spaces as well, so abbreviations containing a space cannot be entered in
            // this text.
            var partes = texto.Split(new[] { ',', ';', ' ', '\t', '\n', '\r', '/' },
                                     StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in partes)
            {
                var v = p.Trim();
                if (v.Length > 0) set.Add(v);
            }
            return set;
        }

        /// <summary>
        /// Sorted only for display; the set order does not matter for classification.
        /// </summary>
        public string AbreviaturasHidTexto => string.Join(", ", AbreviaturasHid.OrderBy(x => x));
        public string AbreviaturasSanTexto => string.Join(", ", AbreviaturasSan.OrderBy(x => x));
    }
}
