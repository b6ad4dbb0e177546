using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace DalreTor.Services
{
    /// <summary>Desenho completo do quadro: portas, disjuntores, barramento e o caminho de cada fio.</summary>
    public sealed class LayoutQuadro
    {
        public P3 Min, Max;                 // interior do quadro
        public readonly List<Componente> Componentes = new List<Componente>();
        public readonly List<Barra> Barras = new List<Barra>();
        public bool Trilhos;                // quadro de trilhos presos sobrepostos
        public readonly List<(P3 Min, P3 Max)> Faixas = new List<(P3, P3)>(); // trilhos presos
        public readonly List<(P3 Min, P3 Max)> Obstaculos = new List<(P3, P3)>();
        public string Interior = "";
        public int PinosPenteDps;
        public readonly List<(double Y, string Circuito)> Barramento = new List<(double, string)>();
        // pente de circuitos do plano (quadro de trilhos): nome, X inicial e final, trilho e fonte.
        public readonly List<(string Nome, double X0, double X1, int Trilho, string Fonte)> Pentes
            = new List<(string, double, double, int, string)>();
    }

    public sealed class Boca
    {
        /// <summary>
        /// Lower number wins in Marcar, so a circuit taken from the explicit comment (0) always
        /// beats one derived from the circuit (1).
        /// </summary>
        public const int PELO_COMENTARIO = 0, PELO_CIRCUITO = 1;
        public string Nome = "";
        public P3 Centro;
        public double Raio = 8;
        public bool Cima;
        /// <summary>
        /// Case-insensitive, so circuit names differing only in letter case count as the same
        /// circuit here and in Prioridade.
        /// </summary>
        public readonly HashSet<string> Circuitos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public string Origem = "";  // de onde nasceu (quadro, "tomadas", "luminárias")
        // De onde cada circuito nasceu (número menor vence): o comentário explícito leva a boca ao
        // circuito, e a origem automática (tomadas/luminárias) nunca sobrescreve uma marcada à mão.
        public readonly Dictionary<string, int> Prioridade = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // Se o circuito está na boca veio de algo que entende medição.
        public bool Medicao;
        /// <summary>
        /// Starts at int.MaxValue so the first MarcarMedicao always sets it; afterwards it only
        /// decreases and keeps the lowest priority seen.
        /// </summary>
        public int MedicaoPrioridade = int.MaxValue;

        /// <summary>
        /// Records a circuit on this exit only if it has no priority yet or the new one is strictly
        /// lower; returns false and leaves everything unchanged otherwise, so a duplicate mark with
        /// an equal priority is a no-op.
        /// </summary>
        public bool Marcar(string circuito, int prioridade)
        {
            // The check uses <=, so the first mark at a given priority wins and later ties never
            // overwrite it.
            if (Prioridade.TryGetValue(circuito, out var atual) && atual <= prioridade) return false;
            Prioridade[circuito] = prioridade; Circuitos.Add(circuito); return true;
        }

        public void MarcarMedicao(int prioridade)
        { Medicao = true; if (prioridade < MedicaoPrioridade) MedicaoPrioridade = prioridade; }
    }

    /// <summary>Fio do diagrama. A, B e Rota estão no plano do quadro; Z=0.</summary>
    public sealed class FioQuadro
    {
        public string Nome = "", Cor = "";
        public double Bitola, Diametro;
        public Borne A, B;          // a = no disjuntor/barramento, b = na boca
        public bool ParaBaixo = true;
        /// <summary>
        /// Lower value is handled first, so inputs (0) come before outputs (1).
        /// </summary>
        public int Prioridade;      // entrada (0) antes de saída (1)
        public string Falha = "";   // falha de conexão ignorada (Imprecisao/Vazio);
                                    // "" quando ambos os lados têm elemento real
        // Qual vão de pente o cabo ocupa e a partir de onde a ponta torcida pode crescer:
        // vertical, na simples ACIMA da faixa vizinha; horizontal, à DIREITA da fila de baixo.
        public int Grupo = -1;
        /// <summary>
        /// NaN means no limit has been set yet for where the twisted end may grow.
        /// </summary>
        public double SaidaX0 = double.NaN, SaidaX1 = double.NaN;
        public double SaidaY0 = double.NaN, SaidaY1 = double.NaN;
        public List<P3> Rota;
        public bool Apertado;
        // Fio com as duas pontas no disjuntor/dispositivo (barramento, prot↔prot): rota fixa
        // do Revit, sem tangente torcida, sem attach e sem desenho próprio.
        public bool Fixo;
        public bool ForaDaBoca;   // ficou fora da boca: sem loop de volta, ponta saindo da boca
        // De onde o cabo chega à boca: circuito e ponta.
        public string Circuito = "";
        public Boca Boca;
        internal Ponta PA, PB;
    }

}
