using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using DalreTor.Services;

namespace DalreTor.Views
{
    /// <summary>
    /// O que a janela e o comando dividem entre uma abertura e outra da janela: o arquivo, a posição
    /// da janela, os campos da etapa 2, a caixa escolhida, as linhas e o registro.
    /// </summary>
    public class EstadoLigacao
    {
        public EstadoLigacao(Document doc) { Doc = doc; }

        public Document Doc { get; }
        public double? Esquerda { get; set; }
        public double? Topo { get; set; }
        /// <summary>Cota do terreno em metros; NaN = topo da caixa.</summary>
        public double CotaTerrenoM { get; set; } = double.NaN;
        public double RecobrimentoCm { get; set; } = 30;
        public double AfastamentoCm { get; set; } = 0;
        public bool AprofundarCaixa { get; set; } = true;
        /// <summary>A caixa escolhida no modelo.</summary>
        public FamilyInstance Caixa { get; set; }
        /// <summary>A pegada (planta, topo, fundo, entradas) da caixa escolhida.</summary>
        public Pegada Pegada { get; set; }
        public List<LinhaRota> Linhas { get; } = new List<LinhaRota>();
        public string Log { get; set; } = "";

        public void Recalcular()
        {
            var par = new ParametrosRota
            {
                RecobrimentoFt = RecobrimentoCm / 100.0 / 0.3048,
                AfastamentoFt = AfastamentoCm / 100.0 / 0.3048,
                CotaTerrenoFt = double.IsNaN(CotaTerrenoM) ? double.NaN : CotaTerrenoM / 0.3048,
                AprofundarCaixa = AprofundarCaixa,
            };
            Rota.Calcular(Linhas, par);
        }

        public string Resumo()
        {
            if (Linhas.Count == 0) return "Nenhuma ponta escolhida.";
            int ok = Linhas.Count(l => l.Ok);
            int aviso = Linhas.Count(l => l.Situacao != "OK");
            int gerar = Linhas.Count(l => l.Ok && l.Gerar);
            return string.Format("{0} ponta(s) · {1} com rota · {2} com aviso · {3} para gerar", Linhas.Count, ok, aviso, gerar);
        }
    }
}
