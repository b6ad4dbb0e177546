/*
 * Plain data holders: a piece carries its own materials plus subpieces that each carry materials,
 * while a quantity line pairs an amount with a unit label derived from a flag.
 */
using System.Collections.Generic;

namespace DalreTor.Models
{
    public class MaterialItem
    {
        public string Categoria { get; set; } = string.Empty;
        public string Descricao { get; set; } = string.Empty;
        public int Quantidade { get; set; }
        public double Comprimento { get; set; }
        public string Fiacao { get; set; } = string.Empty;
    }

    public class QuantLinha
    {
        public double Quant { get; set; }
        public bool EhMetro { get; set; }
        /// <summary>
        /// Computed only from EhMetro, so the unit follows the flag: true gives "m", false gives
        /// "un.".
        /// </summary>
        public string Unidade => EhMetro ? "m" : "un.";
        public int Ordem { get; set; }
        public string CodSap { get; set; } = string.Empty;
        public double Sub { get; set; }
        public string Descricao { get; set; } = string.Empty;
    }

    public class SubPecaModel
    {
        public string Id { get; set; } = string.Empty;
        public string Nome => "Subpeça " + Id;
        public List<MaterialItem> Materiais { get; set; } = new();
    }

    public class PecaModel
    {
        public string Id { get; set; } = string.Empty;
        /// <summary>
        /// Derived from Id, so Id "3" yields "Peça 3"; an empty Id leaves "Peça ".
        /// </summary>
        public string Nome => "Peça " + Id;
        /// <summary>
        /// Starts as an empty list, so callers can add without a null check unless it is
        /// reassigned.
        /// </summary>
        public List<SubPecaModel> SubPecas { get; set; } = new();
        public List<MaterialItem> Materiais { get; set; } = new();
    }
}
