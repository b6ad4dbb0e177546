/*
 * Holds the counters and message lists filled during a piece and subpiece calculation, and turns
 * them into a plain-text report. Relatorio only reads the fields.
 */
using System.Collections.Generic;
using System.Text;

namespace DalreTor.Services
{
    /// <summary>Contadores e avisos de um cálculo de peças e subpeças (CalcularPecas).</summary>
    public class ResultadoCalculo
    {
        /// <summary>
        /// These are public fields, not properties, so the calculation can increment them directly;
        /// all start at zero.
        /// </summary>
        public int TotalElementos, TotalConduites, NumQDCs, SemConexao;
        public int ForaEscopoSemHall, ForaEscopoEmprestados, CodigosForaEscopo, LuvasNoEscopo;
        public int RamaisFronteira, RamaisPontaSolta, RamaisAmbiguos, RamaisSemEntrada;
        public int NumPecas, NumSubpecas, LuvasDivisoras, LuvasPorDesempate, SubpecaDivergente;
        public int NumFiacao, NumAmbiente, ElementosGravados, SemParametro, SomenteLeitura, JaPreenchidos;
        public int LigacoesPorCaixa, LigacoesPorPonta;
        /// <summary>
        /// An empty string means "not set". Relatorio tests Length, so these strings must never be
        /// null.
        /// </summary>
        public string ModoEscopo = string.Empty, DiagEscopo = string.Empty, LuvasResumo = string.Empty;
        /// <summary>
        /// The lists are created up front, so callers can Add to them without a null check.
        /// </summary>
        public List<string> Avisos = new List<string>();
        public List<string> CandidatosParam = new List<string>();
        public List<string> ExemplosAmbiguos = new List<string>();
        public List<string> ExemplosDivergentes = new List<string>();

        /// <summary>Relatório em texto do cálculo (RalnetixKitEle_Calculo.txt).</summary>
        public string Relatorio()
        {
            var sb = new StringBuilder();
            sb.AppendLine("KIT ELÉTRICO — CÁLCULO DE PEÇAS E SUBPEÇAS");
            // An empty ModoEscopo labels the report as covering the whole model.
            sb.AppendLine("Escopo: " + (ModoEscopo.Length > 0 ? ModoEscopo : "modelo inteiro"));
            sb.AppendLine();
            sb.AppendLine($"Elementos do kit: {TotalElementos} (conduítes: {TotalConduites})");
            sb.AppendLine($"QDCs: {NumQDCs}");
            sb.AppendLine($"Sem ligação a QDC: {SemConexao}");
            sb.AppendLine($"Ligações por proximidade: {LigacoesPorCaixa} ponta→caixa, {LigacoesPorPonta} ponta→ponta");
            sb.AppendLine($"Peças: {NumPecas}   Subpeças: {NumSubpecas}");
            sb.AppendLine($"Elementos gravados: {ElementosGravados}   já preenchidos: {JaPreenchidos}");
            sb.AppendLine($"Sem parâmetro: {SemParametro}   somente leitura: {SomenteLeitura}");
            sb.AppendLine($"Subpeça divergente do cálculo anterior: {SubpecaDivergente}");
            sb.AppendLine($"Fiação calculada em: {NumFiacao}   ambiente em: {NumAmbiente}");
            // The out-of-scope, branch and sleeve lines appear only when a scope mode was set.
            if (ModoEscopo.Length > 0)
            {
                sb.AppendLine();
                sb.AppendLine($"Fora do escopo: códigos limpos {CodigosForaEscopo}, sem ambiente do manual {ForaEscopoSemHall}, emprestados {ForaEscopoEmprestados}");
                sb.AppendLine($"Ramais: pela fronteira {RamaisFronteira}, pela ponta solta {RamaisPontaSolta}, ambíguos {RamaisAmbiguos}, sem entrada {RamaisSemEntrada}");
                sb.AppendLine($"Luvas no escopo: {LuvasNoEscopo}   divisoras: {LuvasDivisoras}   por desempate: {LuvasPorDesempate}");
                if (LuvasResumo.Length > 0) sb.AppendLine("Luvas divisoras: " + LuvasResumo);
                // This uses Append rather than AppendLine, so DiagEscopo must carry its own line
                // breaks.
                if (DiagEscopo.Length > 0) sb.Append(DiagEscopo);
            }
            // Each example list prints on a single line, and only when it is non-empty.
            if (ExemplosAmbiguos.Count > 0) sb.AppendLine("Ramais ambíguos (pontas): " + string.Join(" · ", ExemplosAmbiguos));
            if (ExemplosDivergentes.Count > 0) sb.AppendLine("Subpeças divergentes: " + string.Join(" · ", ExemplosDivergentes));
            if (CandidatosParam.Count > 0) sb.AppendLine("Parâmetros candidatos nos elementos: " + string.Join(", ", CandidatosParam));
            // Warnings come last, after a blank line and a heading, one bullet per entry in the
            // order they were added.
            if (Avisos.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("AVISOS:");
                foreach (var a in Avisos) sb.AppendLine("• " + a);
            }
            return sb.ToString();
        }
    }
}
