/*
 * Holds the working state and helper contexts for laying out and wiring a Revit panel, plus the
 * panel map, part and plan types they read. The private structs and context classes group fields
 * used by the partial FiacaoRevit code: wiring state, solid-intersection data, family managers,
 * and per-task helpers for slots, formatting and conduit routing. MapaQuadro describes slots by
 * rail and module, Peca labels a family symbol by its electrical kind, and Plano gathers
 * positions, circuits, comb-busbar data and warnings keyed case-insensitively by name. Two helper
 * classes each carry their own Orientar with the same 180-degree flip driven by
 * MapaQuadro.FrenteMaisY.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace DalreTor.Services
{
    public static partial class FiacaoRevit
    {
        /// <summary>
        /// Because this is a struct, a copy gets its own erros and ultimoErro values, while the
        /// lists, sets and dictionaries it holds stay shared with the original.
        /// </summary>
        private struct EstadoFiacao
        {
            public System.Collections.Generic.HashSet<System.ValueTuple<FioQuadro, bool>> semTerminal;
            public System.Collections.Generic.List<string> pulados;
            public FamilySymbol wago;
            public FamilySymbol fase;
            public FamilySymbol termN;
            public FamilySymbol termTerra;
            public Colocador col;
            public System.Collections.Generic.List<System.ValueTuple<FamilyInstance, P3>> postos;
            public System.Collections.Generic.List<System.ValueTuple<FamilyInstance, FioQuadro, bool, Ponta>> ligar;
            public System.Collections.Generic.Dictionary<string, int> conta;
            public int erros;
            public string ultimoErro;
            public System.Collections.Generic.List<System.ValueTuple<FamilyInstance, FioQuadro, Ponta, P3, P3, P3>> caixas;
        }
        private struct ComponenteAtual { public Componente c; }
        private struct EstadoInversao
        {
            public Transform inv;
            public double[] a;
            public double[] b;
        }

        private sealed partial class ContextoQuadro
        {
            /// <summary>
            /// Walks the panel's sub-components and returns the bounds of the first one whose
            /// symbol matches s and for which LimitesDaPeca yields a value. It returns null when no
            /// sub-component uses that type or when every match has no bounds.
            /// </summary>
            internal (P3 origem, P3 min, P3 max)? LimitesDoTipo(FamilySymbol s)
            {
                foreach (ElementId sid in quadro.GetSubComponentIds())
                {
                    FamilyInstance sub = doc.GetElement(sid) as FamilyInstance;
                    if (sub != null && sub.Symbol.Id == s.Id)
                    {
                        var d = LimitesDaPeca(sub);
                        if (d != null) return d;
                    }
                }

                return null;
            }

            internal void RestaurarPosicao(string nome)
            {
                try
                {
                    // When livre is set, its id wins. Otherwise the value stored in orig for this
                    // slot name is used.
                    ElementId id = livre?.Id ?? orig[nome];
                    // The parameter is written only when its current id differs. Any exception,
                    // including a name absent from orig or pos, is swallowed, so the call then
                    // leaves the parameter as it was.
                    if (pos[nome].AsElementId() != id) pos[nome].Set(id);
                }
                catch { }
            }

            internal P3 Orientar(P3 p)
            {
                // A front facing +Y turns the point 180 degrees about Z, so (10, 5, 2) becomes
                // (-10, -5, 2). Z is kept either way.
                return m.FrenteMaisY ? new P3(-p.X, -p.Y, p.Z) : p;
            }

            internal bool EhVagaMulti(MapaQuadro.Vaga v) => v.Nome == multiEm;
            /// <summary>
            /// Matches keys that begin with this panel's kq followed by "|". A key equal to kq with
            /// no separator does not match.
            /// </summary>
            internal bool EhDoQuadro(string x) => x.StartsWith(kq + "|");
        }

        private struct EstadoIntersecao
        {
            public List<(Solid, Transform, P3, P3)> sols;
            public SolidCurveIntersectionOptions opc;
        }
        private struct EstadoSolidos
        {
            public List<(Solid, Transform)> r;
        }
        private struct GerenteFamilia
        {
            public FamilyManager fm;
        }
        private struct GerenteFamiliaTipos
        {
            public FamilyManager fm;
        }

        private sealed class ContextoVagas
        {
            public Dictionary<string, Parameter> pos;
            public MapaQuadro m;

            internal bool TemPosicao(MapaQuadro.Vaga v)
            {
                return pos.ContainsKey(v.Nome);
            }

            /// <summary>
            /// Measures how far a slot's module lies from the middle of its own rail. The middle is
            /// taken as (highest module on that rail + 1) / 2. For example, with modules up to 12
            /// the middle is 6.5, so module 3 gives |3 - 6.5| = 3.5.
            /// </summary>
            internal double DistanciaDoCentro(MapaQuadro.Vaga v)
            {
                double num = v.Modulo - ((double)m.Vagas.Where(
                    delegate(MapaQuadro.Vaga x)
                    {
                        return x.Trilho == v.Trilho;
                    }).Max(
                    delegate(MapaQuadro.Vaga x)
                    {
                        return x.Modulo;
                    }) + 1.0) / 2.0;
                return Math.Abs(num);
            }

            internal P3 Orientar(P3 p)
            {
                return m.FrenteMaisY ? new P3(-p.X, -p.Y, p.Z) : p;
            }
        }

        private sealed class ContextoFormato
        {
            public CultureInfo inv;
            public Document doc;

            internal string Mm(double pes)
            {
                // Scales the value by MM_PE and prints up to two decimals with the culture in inv.
                // Trailing zeros are dropped, so 2.50 prints as 2.5.
                return (pes * MM_PE).ToString("0.##", inv);
            }

            internal string Ponto(XYZ p)
            {
                return "(" + Mm(p.X) + ";" + Mm(p.Y) + ";" + Mm(p.Z) + ")";
            }

            internal string Vetor(XYZ v)
            {
                // Unlike Ponto, the components are printed unscaled, because a direction vector
                // carries no length unit.
                return "(" + v.X.ToString("0.##", inv) + ";" + v.Y.ToString("0.##", inv) + ";" + v.Z.ToString("0.##", inv) + ")";
            }

            internal FamilySymbol Simbolo(ElementId id)
            {
                return doc.GetElement(id) as FamilySymbol;
            }

            /// <summary>
            /// Gives "—" when the type has no value for p and "?" when reading throws or the
            /// storage type is None. Yes/No integers become "Sim"/"Não", with a missing integer
            /// read as 0. Length doubles go through Mm with an "mm" suffix, and other doubles print
            /// with up to three decimals.
            /// </summary>
            internal string ValorDoParametro(FamilyType t, FamilyParameter p)
            {
                try
                {
                    if (!t.HasValue(p)) return "—";
                    switch (p.StorageType)
                    {
                        case StorageType.Integer:
                            if (p.Definition.GetDataType() == SpecTypeId.Boolean.YesNo)
                                return ((t.AsInteger(p) ?? 0) == 1) ? "Sim" : "Não";
                            return t.AsInteger(p)?.ToString();
                        case StorageType.Double:
                            double d = t.AsDouble(p) ?? 0;
                            return p.Definition.GetDataType() == SpecTypeId.Length ? Mm(d) + "mm" : d.ToString("0.###", inv);
                        case StorageType.String: return t.AsString(p);
                        case StorageType.ElementId: return t.AsElementId(p)?.Value.ToString();
                    }
                }
                catch { }
                return "?";
            }
        }

        /// <summary>
        /// Pairs one family parameter with a formatter, so Valor can render that parameter for any
        /// family type given to it.
        /// </summary>
        private sealed class ContextoValor
        {
            public ContextoFormato formato;

            internal string Valor(FamilyType t)
            {
                return formato.ValorDoParametro(t, p);
            }

            public FamilyParameter p;
        }

        private sealed class ContextoCabeamento
        {
            public Dictionary<string, ConduitType> tipos;
            public HashSet<string> penteFalhou;
            public Transform tf;
            public Dictionary<string, int> cantosDe;
            public Func<string, bool> semTipo;
            public Func<Componente, bool> comPenteFalho;
            public Func<P3, XYZ> paraXyz;
            public Func<FioQuadro, bool> comCantos;

            internal bool SemTipo(string c)
            {
                return !tipos.ContainsKey(c);
            }

            internal bool ComPenteFalho(Componente c)
            {
                // Only components flagged PentePeca can count as failed. The lookup key is the
                // comb name with " (circuitos)" appended.
                return c.PentePeca && penteFalhou.Contains(c.Pente + " (circuitos)");
            }

            internal XYZ ParaXyz(P3 p)
            {
                // Each coordinate is divided by MM_PE before tf maps it as a point, so tf's
                // translation is applied as well as its rotation.
                return this.tf.OfPoint(new XYZ(p.X / MM_PE, p.Y / MM_PE, p.Z / MM_PE));
            }

            internal bool ComCantos(FioQuadro x)
            {
                // Needs both a route and an entry under the wire's name in cantosDe. A wire with a
                // name but no route is false.
                return x.Rota != null && cantosDe.ContainsKey(x.Nome);
            }
        }
    }

    public sealed class MapaQuadro
    {
        public sealed class Vaga
        {
            public string Nome = "";
            public int Trilho;
            public int Modulo;
            public P3 Origem, Min, Max;
            /// <summary>
            /// Midpoint of the slot's X extent, for example Min.X = 0 and Max.X = 18 give 9.
            /// </summary>
            public double CentroX => (Min.X + Max.X) / 2.0;
        }

        public readonly List<Vaga> Vagas = new List<Vaga>();
        public bool FrenteMaisY;
        public double Passo = 18;
        public int Cresce;
        public string Multipolar = "";
        public string Leitura = "";
        /// <summary>
        /// Returns the highest rail number, not a count of distinct rails, and 0 when there are no
        /// slots.
        /// </summary>
        public int Trilhos => Vagas.Count == 0 ? 0 : Vagas.Max(v => v.Trilho);
    }

    public class Peca
    {
        public FamilySymbol S;
        public string Nome => S.FamilyName + " : " + S.Name;
        public TipoPeca Tipo;
        public int Polos;
        public string Curva = "";
        public double A;
        public double Uc;
        public double KA;
        public int Nota;
        public string Curto
        {
            get
            {
                switch (Tipo)
                {
                    case TipoPeca.Livre: return "(livre)";
                    // Polos 1 gives "Mono", 2 gives "Bi", and any other count falls to "Tri". For
                    // example, Polos 2, Curva "C" and A 32 yield "Bipolar C32".
                    case TipoPeca.Disjuntor: return $"{(Polos == 1 ? "Mono" : (Polos == 2 ? "Bi" : "Tri"))}polar {Curva}{A:0}";
                    case TipoPeca.CaixaMoldada: return $"Caixa moldada {A:0}A";
                    case TipoPeca.Dps: return $"DPS {Uc:0}V {KA:0}kA";
                    // Only 4 poles reads "tetra". Every other count is labelled "bi".
                    case TipoPeca.Idr: return $"IDR {(Polos == 4 ? "tetra" : "bi")}polar {A:0}A";
                }
                // Types without a case above use the symbol's own name.
                return S.Name;
            }
        }
    }
    public class Plano
    {
        public MapaQuadro Mapa;
        /// <summary>
        /// This and the other dictionaries compare keys ignoring case, so "Q1" and "q1" refer to
        /// the same entry.
        /// </summary>
        public readonly Dictionary<string, (Peca S, string Situada)> Posicoes = new Dictionary<string, (Peca, string)>(System.StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, Circuito> Circuitos = new Dictionary<string, Circuito>(System.StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Avisos = new List<string>();
        public int PinosPenteDps;
        public readonly List<string> Ordem = new List<string>();
        public string Barramento = "";
        public readonly Dictionary<string, string> Papeis = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, (string Painel, string Perna, string NoAux, bool Par)> NoPente = new Dictionary<string, (string, string, string, bool)>(System.StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, (int P1, int P2, int Faixas, string Mod)> Pentes = new Dictionary<string, (int, int, int, string)>(System.StringComparer.OrdinalIgnoreCase);
    }
}
