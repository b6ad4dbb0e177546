/*
 * Defines Combo, a value type holding counts for F and R and flags for N and T, which is read from
 * a type name by TryParse, and MoldeTag, which stores family symbols keyed by Combo plus drawing
 * settings per type id. Since Combo implements value equality and hashing, it can serve as a key
 * in PorCombo.
 */
using System;
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DalreTor.Services
{
    public struct Combo : IEquatable<Combo>
    {
        public readonly int F;
        public readonly int R;
        public readonly bool N;
        public readonly bool T;
        public Combo(int f, bool n, int r, bool t)
        {
            F = f;
            N = n;
            R = r;
            T = t;
        }
        /// <summary>
        /// True only for default(Combo), where both counts are zero and both flags are false.
        /// </summary>
        public bool Vazio => F == 0 && !N && R == 0 && !T;

        public bool Equals(Combo o) => F == o.F && N == o.N && R == o.R && T == o.T;

        public override bool Equals(object o) => o is Combo a && Equals(a);

        /// <summary>
        /// Equal combos hash alike because the same four fields are used; for example F=2, R=1,
        /// N=true, T=false gives 2000+10+2=2012.
        /// </summary>
        public override int GetHashCode() => F * 1000 + R * 10 + (N ? 2 : 0) + (T ? 1 : 0);

        public override string ToString()
        {
            List<string> p = new List<string>();
            // A count of one prints as the bare letter, so F=2, N, R=1 gives "2F+N+R".
            if (F > 0) p.Add(F > 1 ? $"{F}F" : "F");
            if (N) p.Add("N");
            if (R > 0) p.Add(R > 1 ? $"{R}R" : "R");
            if (T) p.Add("T");
            return p.Count == 0 ? "(nada)" : string.Join("+", p);
        }

        /// <summary>Lê a combinação do nome "[nº].F+R+T": soma os números de cada letra,
        /// FAIL (false) se sobrar caractere desconhecido/vazio/incompleto.</summary>
        public static bool TryParse(string nomeTipo, out Combo c)
        {
            c = default;
            // Strips a leading numbered prefix such as "12a." and then removes every space, so "
            // 3. f + r " becomes "F+R".
            string m = Regex.Replace(nomeTipo ?? "", @"^\s*\d+[A-Za-z]?\s*\.\s*", "")
                            .ToUpperInvariant().Replace(" ", "");
            int f = 0, n = 0, r = 0, t = 0, num = 0;
            bool ok = false;
            foreach (char ch in m)
            {
                // Digits build a multiplier for the next letter, so "2F+3R" yields f=2 and r=3.
                if (char.IsDigit(ch)) { num = num * 10 + (ch - '0'); continue; }
                if (ch == '+') { if (num != 0) return false; continue; } // número colado no "+" é inválido ("2+F")
                // A letter with no number counts once, and repeated letters add up, so "F+F"
                // yields f=2.
                int q = num == 0 ? 1 : num;
                num = 0;
                switch (ch)
                {
                    case 'F': f += q; break;
                    case 'N': n += q; break;
                    case 'R': r += q; break;
                    case 'T': t += q; break;
                    default: return false; // texto estranho no meio
                }
                ok = true;
            }
            // Fails when the name has no letter at all, or when it ends with an unused number such
            // as "F2".
            if (!ok || num != 0) return false;
            // N and T keep only whether they appeared, so "2N" parses the same as "N".
            c = new Combo(f, n > 0, r, t > 0);
            return true;
        }
    }

    public class MoldeTag
    {
        public BuiltInCategory CategoriaPonto;
        /// <summary>Linha-desenho do tipo; sem registro → PADRAO.</summary>
        public Desenho DesenhoDe(FamilySymbol s) =>
            Desenhos.TryGetValue(s.Id.Value, out Desenho d) ? d : PADRAO;

        public string Familia = "";
        public readonly Dictionary<Combo, FamilySymbol> PorCombo = new Dictionary<Combo, FamilySymbol>();
        // linhas-desenho por TIPO (FamilySymbol.Id)
        public readonly Dictionary<long, Desenho> Desenhos = new Dictionary<long, Desenho>();
        /// <summary>(GUID, nome, tipo).</summary>
        public readonly List<(Guid Guid, string Nome, ForgeTypeId Id)> Compartilhados = new List<(Guid, string, ForgeTypeId)>();
        // em pés: 5 mm de comprimento, ±1 mm de altura, ±4 mm para a tag
        public static readonly Desenho PADRAO = new Desenho { X0 = 0, X1 = 0.016404199475065617, Y0 = -0.0032808398950131233, Y1 = 0.0032808398950131233,
            TY0 = -0.013123359580052493, TY1 = 0.013123359580052493 };
    }
}
