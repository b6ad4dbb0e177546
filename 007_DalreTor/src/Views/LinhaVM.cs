using System.Globalization;
using DalreTor.Services;

namespace DalreTor.Views
{
    /// <summary>Uma linha da tabela: lê e grava direto na LinhaRota.</summary>
    public class LinhaVM
    {
        /// <summary>
        /// Used only for display, which shows a decimal comma. Input goes through Num, which takes
        /// a comma or a point.
        /// </summary>
        private static readonly CultureInfo PT = CultureInfo.GetCultureInfo("pt-BR");
        private readonly LinhaRota l;

        public LinhaVM(LinhaRota l) { this.l = l; }

        /// <summary>Aceita vírgula ou ponto como separador decimal: "12,5" e "12.5" dão 12,5.</summary>
        public static bool Num(string s, out double v) =>
            double.TryParse((s ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v);

        public bool Gerar { get => l.Gerar; set => l.Gerar = value; }
        public string Ponto => l.Ponto.Rotulo;
        public string Sistema => l.Ponto.Sigla;
        public int Diametro => l.Ponto.DiamMm;

        /// <summary>Caimento em %.</summary>
        public string Inclinacao
        {
            // Inclinacao is stored as a fraction. 0.02 shows as "2" and 0.015 as "1,5".
            get => (l.Inclinacao * 100).ToString("0.##", PT);
            // Text that does not parse is ignored, and the previous value stays. Typing "2" stores
            // 0.02.
            set { if (Num(value, out double v)) l.Inclinacao = v / 100.0; }
        }

        /// <summary>Descida extra em cm.</summary>
        public string DescidaExtra
        {
            // The value is stored in feet and shown in cm (1 ft = 30.48 cm). 0.5 ft shows as
            // "15,2".
            get => (l.DescidaExtraFt * 30.48).ToString("0.#", PT);
            set { if (Num(value, out double v)) l.DescidaExtraFt = v / 30.48; }
        }

        public string Descida => (l.DescidaFt * 30.48).ToString("0", PT);
        /// <summary>
        /// Feet to metres (0.3048 m per ft). 10 ft shows as "3,05".
        /// </summary>
        public string Comprimento => (l.CompHorizFt * 0.3048).ToString("0.00", PT);
        public string Chegada => (l.ZChegada * 0.3048).ToString("0.00", PT);
        public string Forma => l.Forma;
        public long? CaixaId => l.Caixa?.Fi.Id.Value;
        public string Situacao => l.Situacao;
    }
}
