/*
 * Two display models, for a piece and for its sub-pieces, each holding counts, a length and a
 * Rotulo label built from its own string properties.
 */
using System.Collections.Generic;
namespace DalreTor.Models
{
    public class SubPecaHidModel
    {
        public string Id { get; set; } = "";
        public string Diametro { get; set; } = "";
        public int Elementos { get; set; }
        public double Metros { get; set; }
        /// <summary>
        /// Diametro must stay non-null. Metros 2.5 shows as "2.50", with a comma instead under a
        /// comma-decimal current culture; zero omits the length part.
        /// </summary>
        public string Rotulo => Id + (Diametro.Length > 0 ? "   Ø" + Diametro : "") + (Metros > 0 ? string.Format(" · {0:0.00} m", Metros) : "");
    }
    public class PecaHidModel
    {
        public string Id { get; set; } = "";
        public string Sistema { get; set; } = "";
        public string Ambiente { get; set; } = "";
        public int Elementos { get; set; }
        public double Metros { get; set; }
        public List<SubPecaHidModel> SubPecas { get; set; } = new List<SubPecaHidModel>();
        public string Rotulo => Id + (Sistema.Length > 0 || Ambiente.Length > 0 ? "   " + Sistema + (Ambiente.Length > 0 ? " · " + Ambiente : "") : "");
    }
}
