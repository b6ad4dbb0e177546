/*
 * Detects and classifies the vertical run ("prumada") in a Revit plumbing model. Static helpers
 * test elements for configured text marks and read connector geometry. Resultado gathers a run's
 * counts, maps and logs. ContextoPrumada holds a shared connectivity graph (porId, adj, ligDe),
 * sorted level elevations, system codes and per-element keys, and its queries read that state, so
 * the dictionaries must be filled before they are called. Grau and Altura fall back to 0 for
 * unknown ids, but EhTeAscendente indexes grau and ligDe directly and needs the node present in
 * both.
 */
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Ink;
using DalreTor.Models;

namespace DalreTor.Services
{
    public partial class HidCalculator
    {
        /// <summary>True se o texto contém alguma das marcas de prumada.</summary>
        internal static bool ContemMarcaPrumada(string v) =>
            !string.IsNullOrWhiteSpace(v) && HidConfig.PRUMADA_MARCAS.Any(m
                => HidConfig.Norm(v).Contains(HidConfig.Norm(m)));

        /// <summary>
        /// Checks each configured parameter name in turn and returns true on the first one whose
        /// value carries a mark. It then falls back to the instance comments.
        /// </summary>
        internal static bool ElementoTemMarcaPrumada(Element el)
        {
            foreach (string p in HidConfig.PRUMADA_PARAMS_MARCA)
            {
                // If the lookup or the read throws, v stays empty, and ContemMarcaPrumada rejects
                // blank text, so a failing parameter simply counts as unmarked.
                string v = ""; try { v = LerValor(LookupFlex(el, p)); } catch { }
                if (ContemMarcaPrumada(v)) return true;
            }
            // A missing parameter gives null through ?. and ContemMarcaPrumada returns false for
            // it.
            try { if (ContemMarcaPrumada(el.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString())) return true; } catch { }
            return false;
        }

        /// <summary>True se o sistema não é vazio e não está entre os sistemas da prumada.</summary>
        internal static bool EhSistemaForaDaPrumada(string x) => x.Length > 0 && !HidConfig.PRUMADA_SISTEMAS
            .Any(f => string.Equals(f, x, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A non-family element, a missing symbol or family, or any exception all yield an empty
        /// name.
        /// </summary>
        internal static string NomeFamilia(Element e) { try { return (e as FamilyInstance)?.Symbol?.Family?.Name ?? ""; } catch { return ""; } }
        /// <summary>
        /// Removes every "SUB PEÇA " occurrence, so "SUB PEÇA 12" becomes "12". An empty code is
        /// labelled "(sem kit)".
        /// </summary>
        internal static string RotuloKit(string cod) => cod.Length > 0 ? cod.Replace("SUB PEÇA ", "") : "(sem kit)";

        /// <summary>Ponto dentro da caixa, com folga f em todos os eixos.</summary>
        internal static bool DentroDaCaixa(XYZ q, BoundingBoxXYZ b, double f) =>
            q.X >= b.Min.X - f && q.X <= b.Max.X + f && q.Y >= b.Min.Y - f && q.Y <= b.Max.Y + f
            && q.Z >= b.Min.Z - f && q.Z <= b.Max.Z + f;

        /// <summary>
        /// A null connector set gives an empty list. A connector whose Origin throws is skipped, so
        /// the list can be shorter than the set.
        /// </summary>
        internal static List<XYZ> OrigensConectores(Element e)
        {
            var r = new List<XYZ>(); var cs = Conectores(e);
            if (cs != null) foreach (Connector c in cs) { try { r.Add(c.Origin); } catch { } }
            return r;
        }

        /// <summary>
        /// Unlike DentroDaCaixa there is no tolerance here. Bounds are inclusive and a null point
        /// is outside.
        /// </summary>
        private static bool DentroDoLimite(XYZ p, ref Limite a) => p != null && p.X >= a.mn.X && p.X <= a.mx.X && p.Y >= a.mn.Y && p.Y <= a.mx.Y && p.Z >= a.mn.Z && p.Z <= a.mx.Z;

        public class Resultado
        {
            public int Total;
            public int ComPeca;
            public int SemSistema;
            public int SemAmbiente;
            public int Anexados;
            public int Gravados;
            public int SemParametro;
            public int SomenteLeitura;
            public int Subpecas;
            public List<string> Pecas = new List<string>();

            // tipos de SISTEMA que o algoritmo viu mas não reconhece.
            public SortedSet<string> TiposSistemaNaoReconhecidos = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            public string Relatorio = "";
            public Dictionary<ElementId, string> MapaPeca = new Dictionary<ElementId, string>();
            public Dictionary<ElementId, string> MapaSubpeca = new Dictionary<ElementId, string>();

            public List<string> LogNos = new List<string>();
            public Dictionary<string, string> MotivoCorte = new Dictionary<string, string>();

            public Dictionary<ElementId, List<ElementId>> KitsCoifa = new Dictionary<ElementId, List<ElementId>>();

            public Dictionary<string, List<string>> VotosDetalhe = new Dictionary<string, List<string>>();

            public Dictionary<string, int[]> TabelaAprendida = new Dictionary<string, int[]>();
        }

        private sealed partial class ContextoPrumada
        {
            /// <summary>
            /// Used only as the last fallback in NomeNivel, after the typed level lookups have
            /// failed.
            /// </summary>
            private const BuiltInParameter NIVEL_INSTANCIA_PARAM = (BuiltInParameter)(-1001352);

            public Dictionary<ElementId, Element> porId;
            public Dictionary<ElementId, HashSet<ElementId>> adj;
            public List<double> niveisOrd;
            public HidCalculator calc;
            public HashSet<ElementId> candidatos;
            public Dictionary<ElementId, double> alturaDe;
            public HashSet<ElementId> naPrumada;
            public Dictionary<ElementId, int> grau;
            public Dictionary<ElementId, string> sistema;
            /// <summary>
            /// Each tuple is (connector id, neighbour id, connector radius), as built by
            /// LigacoesDiretas. EhTeAscendente matches the connector id against the node's
            /// connectors.
            /// </summary>
            public Dictionary<ElementId, List<ValueTuple<int, ElementId, double>>> ligDe;
            public Dictionary<ElementId, string> chaves;
            public long CAT_LOUCA;
            public Dictionary<string, int[]> votosTab;
            public Dictionary<string, string> motivos;
            public Dictionary<ElementId, HashSet<ElementId>> adjT;
            public List<double> compSeg;
            public List<List<ElementId>> segs;
            public HashSet<int> segsHidro;
            public Dictionary<List<ElementId>, int> ordemSeg;
            public Dictionary<ElementId, string> res;

            /// <summary>Ligações do elemento: (conector, vizinho conhecido, raio do conector).</summary>
            internal List<ValueTuple<int, ElementId, double>> LigacoesDiretas(Element e)
            {
                // Emits one entry per referenced connector, so a neighbour joined through several
                // connectors appears several times. Self-references and owners not in porId are
                // dropped, which keeps the graph inside the candidate set.
                var r = new List<ValueTuple<int, ElementId, double>>();
                ConnectorSet cs = Conectores(e);
                if (cs == null) return r;
                foreach (Connector c in cs)
                {
                    ConnectorSet refs;
                    // A connector whose AllRefs throws is skipped entirely, not treated as
                    // unconnected.
                    try { refs = c.AllRefs; } catch { continue; }
                    if (refs == null) continue;
                    foreach (Connector o in refs)
                    {
                        Element dono;
                        try { dono = o.Owner; } catch { continue; }
                        if (dono == null || dono.Id == e.Id || !porId.ContainsKey(dono.Id)) continue;
                        // The radius stays 0 when reading it throws.
                        double raio = 0; try { raio = c.Radius; } catch { }
                        r.Add(new ValueTuple<int, ElementId, double>(c.Id, dono.Id, raio));
                    }
                }
                return r;
            }

            /// <summary>
            /// Degree is the size of the adjacency set, or 0 for an id absent from adj.
            /// </summary>
            internal int Grau(Element e) { HashSet<ElementId> a; return adj.TryGetValue(e.Id, out a) ? a.Count : 0; }

            internal List<ValueTuple<int, ElementId, double>> LigacoesDe(Element e) => LigacoesDiretas(e);

            internal bool AcimaDoEntreforro(ElementId id)
            {
                // Returns false when the rule is off, there are no levels, or the element or its
                // point is unknown.
                if (!HidConfig.REGRA_ENTREFORRO || niveisOrd.Count == 0) return false;
                Element n; if (!porId.TryGetValue(id, out n)) return false;
                XYZ p = calc.PontoDe(n); if (p == null) return false;
                double pavAcima = niveisOrd[0];
                // Expects niveisOrd ascending and picks the highest level at or below the point
                // plus 0.33 ft. With levels 0, 10, 20 and Z 14, pavAcima is 10 and the 4 ft gap is
                // compared with ENTREFORRO_COTA_FT. At Z 19.8 the level 20 is accepted and the gap
                // is negative. If every level is higher, the lowest one is kept.
                foreach (double lv in niveisOrd) { if (lv > p.Z + 0.33) break; pavAcima = lv; }
                return (p.Z - pavAcima) >= HidConfig.ENTREFORRO_COTA_FT;
            }

            /// <summary>Nome do nível do elemento (dono).</summary>
            internal string NomeNivel(Element el)
            {
                // Tries in order the pipe's reference level, the schedule-level parameter, LevelId
                // and then the extra parameter. Each step runs only while the id is still invalid
                // and errors are swallowed. The result is "" if nothing resolves to a Level.
                ElementId li = ElementId.InvalidElementId;
                try { li = (el as Pipe)?.ReferenceLevel?.Id ?? ElementId.InvalidElementId; } catch { }
                if (li == ElementId.InvalidElementId) try { li = el.get_Parameter(BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM)?.AsElementId() ?? ElementId.InvalidElementId; } catch { }
                if (li == ElementId.InvalidElementId) try { li = el.LevelId ?? ElementId.InvalidElementId; } catch { }
                if (li == ElementId.InvalidElementId) try { li = el.get_Parameter(NIVEL_INSTANCIA_PARAM)?.AsElementId() ?? ElementId.InvalidElementId; } catch { }
                try { return li == ElementId.InvalidElementId ? "" : ((calc._doc.GetElement(li) as Level)?.Name ?? ""); } catch { return ""; }
            }

            internal bool ForaDosCandidatos(ElementId x) { return !candidatos.Contains(x); }

            internal bool EhCandidato(ElementId x) { return candidatos.Contains(x); }

            internal double Altura(ElementId id) { double v; return alturaDe.TryGetValue(id, out v) ? v : 0.0; }

            internal bool EstaNaPrumada(ElementId v) { return naPrumada.Contains(v); }

            /// <summary>Três tubos no nó e um íngreme: curva VERTICAL (descida de laje).</summary>
            internal bool EhTeAscendente(Element no, ElementId vizId)
            {
                if (!calc.Opcoes.TeAscendente) return false;
                // A node needs at least three connections. grau must contain the node or the
                // indexer throws outside any try.
                if (grau[no.Id] < 3) return false;
                try
                {
                    double dMax = 0;
                    ConnectorSet cs = Conectores(no);
                    // Takes the largest connector diameter and rejects nodes narrower than the
                    // configured minimum less 1 mm. Any exception in this block skips the size
                    // check.
                    if (cs != null) foreach (Connector cc in cs) { try { if (cc.Radius * 2 > dMax) dMax = cc.Radius * 2; } catch { } }
                    if (UnitUtils.ConvertFromInternalUnits(dMax, UnitTypeId.Millimeters) < calc.Opcoes.TeAscDiamMinMm - 1) return false;
                }
                catch { }
                if (calc.Opcoes.TeAscSoEsgoto)
                { string s; string sl = sistema.TryGetValue(no.Id, out s) ? s : "";
                  // With the drain-only option on, only the RE (esgoto), VENT, SAB, GORD and RP (pluvial)
                  // system codes can form a rising tee. An unknown system reads as empty and is rejected.
                  if (sl != "RE" && sl != "VENT" && sl != "SAB" && sl != "GORD" && sl != "RP") return false; }
                try
                {
                    // First test: the connector linking to vizId points upward with BasisZ.Z above
                    // 0.7, within about 45° of vertical. break only leaves the inner loop, so
                    // further links to the same neighbour are still checked.
                    foreach (ValueTuple<int, ElementId, double> lg in ligDe[no.Id])
                    { if (lg.Item2 != vizId) continue; ConnectorSet cs = Conectores(no);
                      if (cs == null) break; foreach (Connector cc in cs) { if (cc.Id != lg.Item1) continue; XYZ b = cc.CoordinateSystem.BasisZ; if (b == null || b.Z <= 0.7) break; return true; } }
                    // Second test: the neighbour's point lies more than SUBIDA_MIN_FT above the
                    // node's point.
                    XYZ a = calc.PontoDe(no); Element vze;
                    XYZ vz = porId.TryGetValue(vizId, out vze) ? calc.PontoDe(vze) : null;
                    if (a != null && vz != null && vz.Z - a.Z > HidConfig.SUBIDA_MIN_FT)
                        return true;
                }
                catch { }
                return false;
            }

            /// <summary>
            /// A family text match is required. With no room filter configured any match counts.
            /// Otherwise the room must be known and must contain one of the configured names.
            /// </summary>
            internal bool EhFronteira(Element x)
            {
                if (x == null) return false;
                bool fam = false;
                foreach (string t in calc.TextosDeIdentificacao(x))
                    if (HidConfig.FAMILIAS_FRONTEIRA.Any(p => HidConfig.Norm(t).Contains(HidConfig.Norm(p)))) { fam = true; break; }
                if (!fam) return false;
                if (HidConfig.FRONTEIRA_AMBIENTES.Length == 0) return true;
                string amb = "";
                // The key is split on SEP, and its second field is read as the room name.
                string ck; if (chaves.TryGetValue(x.Id, out ck)) { var pp = ck.Split(SEP); if (pp.Length > 1) amb = pp[1]; }
                if (amb.Length == 0) return false; // sem ambiente conhecido
                return HidConfig.FRONTEIRA_AMBIENTES.Any(a => HidConfig.Norm(amb).Contains(HidConfig.Norm(a)));
            }
        }

    }
}
