/*
 * Describes one named rule configuration: signal and level flags, a minimum vote count and a
 * margin. Decidir turns a pair of vote counts into true, false or null for undecided. Varredura
 * builds a fixed list of configurations, each overriding only some defaults.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using System;
using System.Collections.Generic;
using DalreTor.Models;

namespace DalreTor.Models
{
    /// <summary>
    /// Opções de VOTO DE PÉ que regem a decisão de topologia.
    /// </summary>
    public class OpcoesRegra
    {
        public string Nome = "padrão";

        public bool TeAscendente;
        public double TeAscDiamMinMm = 75.0;
        public bool TeAscSoEsgoto = true;
        /// <summary>
        /// v[0] and v[1] are the two counts, so v needs at least two elements. A tie, a winner
        /// below MinVotos, or a winner under Margem times a nonzero loser gives null. With Margem
        /// 2: {3,1} gives true, {3,2} gives null because 3 &lt; 4, and {0,2} gives false. At the
        /// default Margem of 1.0 the margin test never fires, because the winner is already
        /// strictly larger.
        /// </summary>
        public System.Nullable<bool> Decidir(int[] v)
        {
            if (v == null) return null;
            int p0 = v[0], m0 = v[1];
            if (p0 == m0) return null;
            int a = p0 > m0 ? p0 : m0, b = p0 > m0 ? m0 : p0;
            if (a < MinVotos) return null;
            if (b > 0 && a < Margem * b) return null;
            return p0 > m0;
        }

        public bool SinalTerminal = true;
        public bool SinalDerivacao = true;
        public bool NivelExtra = true;
        public bool NivelFino = true;
        public int MinVotos = 1;
        public double Margem = 1.0;

        public static List<OpcoesRegra> Varredura()
        {
            // Fields left out of an initializer keep their defaults, so "ATUAL (base)" equals a
            // plain new OpcoesRegra with that name. A new list is built on each call.
            return new List<OpcoesRegra>
            {
                new OpcoesRegra { Nome = "ATUAL (base)" },
                new OpcoesRegra { Nome = "sem #p", SinalTerminal = false },
                new OpcoesRegra { Nome = "sem #n/#m", SinalDerivacao = false },
                new OpcoesRegra { Nome = "só #p (sem #n/#m)", SinalDerivacao = false, SinalTerminal = true },
                new OpcoesRegra { Nome = "sem nível EXTRA", NivelExtra = false },
                new OpcoesRegra { Nome = "só nível GROSSO", NivelExtra = false, NivelFino = false },
                new OpcoesRegra { Nome = "min 2 votos", MinVotos = 2 },
                new OpcoesRegra { Nome = "min 3 votos", MinVotos = 3 },
                new OpcoesRegra { Nome = "margem 2x", Margem = 2.0 },
                new OpcoesRegra { Nome = "min 2 votos + margem 2x", MinVotos = 2, Margem = 2.0 },
                new OpcoesRegra { Nome = "só #p + min 2", SinalDerivacao = false, MinVotos = 2 },
                new OpcoesRegra { Nome = "só #p + min 2 + 2x", SinalDerivacao = false, MinVotos = 2, Margem = 2.0 },
                new OpcoesRegra { Nome = "tê asc. Ø>=100 esgoto", TeAscendente = true, TeAscDiamMinMm = 100.0 },
                new OpcoesRegra { Nome = "tê asc. Ø>=75 esgoto", TeAscendente = true, TeAscDiamMinMm = 75.0 },
                new OpcoesRegra { Nome = "tê asc. Ø>=100 qualquer", TeAscendente = true, TeAscDiamMinMm = 100.0, TeAscSoEsgoto = false },
                new OpcoesRegra { Nome = "tê asc. Ø>=100 + grosso", TeAscendente = true, TeAscDiamMinMm = 100.0, NivelExtra = false, NivelFino = false }
            };
        }
    }
}
