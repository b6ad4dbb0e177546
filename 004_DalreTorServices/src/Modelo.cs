using System;
using System.Collections.Generic;

namespace DalreTor.Services
{
    /// <summary>Ponto (ou vetor) em mm nos eixos do quadro.</summary>
    public struct P3
    {
        public readonly double X, Y, Z;
        public P3(double x, double y, double z) { X = x; Y = y; Z = z; }

        /// <summary>Coordenada do eixo: 0 = X, 1 = Y, 2 = Z.</summary>
        public double this[int eixo] => eixo == 0 ? X : eixo == 1 ? Y : Z;

        /// <summary>O mesmo ponto com a coordenada do eixo trocada.</summary>
        public P3 Com(int eixo, double v) => eixo == 0 ? new P3(v, Y, Z) : eixo == 1 ? new P3(X, v, Z) : new P3(X, Y, v);

        public double Dist(P3 o) => Math.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y) + (Z - o.Z) * (Z - o.Z));

        public override string ToString() => FormattableString.Invariant($"({X:0.#};{Y:0.#};{Z:0.#})");
    }

    public enum TipoPeca { Outro, Livre, Disjuntor, CaixaMoldada, Dps, Idr }

    /// <summary>Onde a peça está no quadro de posições fixas: a fileira de cima ou as colunas do barramento.</summary>
    public enum Fileira { Topo = 0, Esquerda, Direita }

    public enum PapelBarra { Neutro, Terra }

    /// <summary>Uma peça do quadro lida do modelo (caixa em mm nos eixos do quadro) e os seus bornes.</summary>
    public sealed class Componente
    {
        public long Id;
        public string Posicao = "", Nome = "";
        public TipoPeca Tipo;
        public int Polos;
        public Fileira Fileira;
        public P3 Min, Max;
        public int Trilho;
        public string Pente = "", Fases = "", Fonte = "";
        public bool PentePeca, ComDr;
        public readonly List<Borne> Entrada = new List<Borne>();
        public readonly List<Borne> Saida = new List<Borne>();
    }

    /// <summary>
    /// Um borne: o ponto fica 2 mm para dentro da face da peça; Normal é a direção em que o fio sai
    /// (0..5 = +X, −X, +Y, −Y, +Z, −Z); Y0…Y1 é a faixa de profundidade onde o borne pode ficar.
    /// </summary>
    public sealed class Borne
    {
        public P3 P;
        public int Normal;
        public double Y0, Y1;
        public string Nome = "";
    }

    /// <summary>Barra de neutro ou de terra, com os furos reais (lidos da família) e os de cada lado.</summary>
    public sealed class Barra
    {
        public string Nome = "";
        public PapelBarra Papel;
        public P3 Min, Max;
        public readonly List<(double y, double z, double x0, double x1, bool esq, bool dir)> Reais
            = new List<(double, double, double, double, bool, bool)>();
        public string Leitura = "";
        public double CentroX => (Min.X + Max.X) / 2;
        /// <summary>Furos que abrem para a esquerda (−X) e para a direita (+X), de cima para baixo.</summary>
        public readonly List<Borne> Esq = new List<Borne>();
        public readonly List<Borne> Dir = new List<Borne>();
    }

    /// <summary>Ponta de um fio na grade do roteador; Celula é −1 enquanto não reservada.</summary>
    public sealed class Ponta
    {
        public P3 P;
        public int Normal;
        public double Rabicho;
        public int Celula = -1;
    }
}
