namespace DalreTor.Services
{
    /// <summary>Um circuito lido da planilha, com a linha de origem.</summary>
    public class Circuito
    {
        /// <summary>
        /// Linha is the worksheet row it came from. NFases defaults to single-phase, and string
        /// fields are never null.
        /// </summary>
        public int Linha;
        public string Numero = "";
        public string Nome = "";
        public double VA;
        public int NFases = 1;
        public double Disjuntor;
        public bool Neutro;
        public bool Alimentador;
        public string Curva = "";
        public string Bitola = "";
        public string Fase = "";
        public string DR = "";
    }
}
