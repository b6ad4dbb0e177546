/*
 * Contagem tallies results by category and Resumo joins them into a one-line summary, while
 * OpcoesAuto holds three flags that all default to true.
 */
using System.Collections.Generic;
using System.Linq;

namespace DalreTor.Services
{
    /// <summary>Contagem S/I/E/Err/antigos com exemplo e problema por categoria.</summary>
    public class Contagem
    {
        public int Mudou, Igual, SemValor, Erro, Manteve;
        public string RotuloManteve = "mantido(s) (CASTELO/PISCINA marcados à mão)";
        public readonly Dictionary<string, int> SemParametro = new Dictionary<string, int>();
        public readonly List<string> Exemplos = new List<string>();
        public readonly List<string> Problemas = new List<string>();

        public string Resumo(string nome, string semValor = "sem valor calculado")
        {
            // The updated and already-correct counts always appear, even at zero. Every other part
            // is added only when its count is above zero, so for example Mudou=2, Igual=0, Erro=1
            // gives "nome: 2 atualizado(s) · 0 já certo(s) · 1 erro(s)".
            var partes = new List<string>
            {
                $"{Mudou} atualizado(s)", $"{Igual} já certo(s)"
            };
            if (Manteve > 0) partes.Add($"{Manteve} {RotuloManteve}");
            if (SemValor > 0) partes.Add($"{SemValor} {semValor}");
            // Entries are ordered by count from highest to lowest.
            if (SemParametro.Count > 0)
                partes.Add("SEM o parâmetro em " + string.Join(", ",
                    SemParametro.OrderByDescending(k => k.Value).Select(k => $"{k.Key} {k.Value}")));
            if (Erro > 0) partes.Add($"{Erro} erro(s)");
            return nome + ": " + string.Join(" · ", partes);
        }
    }

    /// <summary>Opções do motor "Auto".</summary>
    public class OpcoesAuto
    {
        public bool Sistema = true;
        public bool Classificacao = true;
        public bool CriarParametros = true;
    }
}
