using System.Globalization;
using DalreTor.Services;

namespace DalreTor.Views
{
    /// <summary>Linha da tabela de quadros: lê e grava direto no Quadro.</summary>
    public class QuadroVM
    {
        public QuadroVM(Quadro q) { Quadro = q; }

        public Quadro Quadro { get; }
        /// <summary>
        /// Set from outside this class. It is shown only through Vista.
        /// </summary>
        public string EstadoVista { get; set; } = "";                 // "nova" ou "atualiza", pelo nome da vista

        public bool Gerar { get { return Quadro.Gerar; } set { Quadro.Gerar = value; } }
        public string Aba { get { return Quadro.Aba; } }
        /// <summary>
        /// A null from the grid is stored as "".
        /// </summary>
        public string Nome { get { return Quadro.Nome; } set { Quadro.Nome = value ?? ""; } }
        // "Vem de" digitado vale sobre o inferido; apagar volta ao inferido.
        public string VemDe { get { return Quadro.VemDe; } set { Quadro.VemDeManual = string.IsNullOrWhiteSpace(value) ? null : value.Trim(); } }
        /// <summary>
        /// 3 phases show as "3F".
        /// </summary>
        public string Fases { get { return Quadro.Fases + "F"; } }
        public string Potencia { get { return Quadro.VA.ToString("0", PT); } }
        /// <summary>
        /// Trim drops the trailing space when Curva is empty. 40 A with no curve shows as "40 A".
        /// </summary>
        public string Geral { get { return (Quadro.DisjGeral.ToString("0.##", PT) + " A " + Quadro.Curva).Trim(); } }
        public int Circuitos { get { return Quadro.Circuitos.Count; } }
        /// <summary>
        /// Unifilar draws this many reserves after the circuits.
        /// </summary>
        public int Reservas { get { return Quadro.Reservas; } set { Quadro.Reservas = value; } }
        public bool Dps { get { return Quadro.Dps; } set { Quadro.Dps = value; } }
        public bool DisjDps { get { return Quadro.DisjDps; } set { Quadro.DisjDps = value; } }
        public string Barramento { get { return Quadro.Barramento; } set { Quadro.Barramento = value ?? ""; } }
        public string Vista { get { return EstadoVista; } }
        public string Situacao { get { return Quadro.Avisos.Length > 0 ? Quadro.Avisos : "ok"; } }

        /// <summary>
        /// Used only to format Potencia and Geral for display.
        /// </summary>
        private static readonly CultureInfo PT = CultureInfo.GetCultureInfo("pt-BR");
    }
}
