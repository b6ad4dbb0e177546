using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using DalreTor.Models;

namespace DalreTor.Services
{

    public partial class HidCalculator
    {

        bool IsGateway(Element x, ElementId vizId)
        {
            // Elements with fewer than three connections have no junction to decide, so every
            // neighbour is treated as a gateway.
            if (grau[x.Id] < 3) return true;
            var lordem = ligDe[x.Id].Where(l => l.Item2 == vizId).ToList();
            if (lordem.Count == 0) return true;
            if ((x.Category?.Id.Value ?? 0) == CAT_LOUCA)
            {
                // For fixtures, only the connection with the largest value counts as the gateway.
                // The 1e-6 tolerance lets equal sizes that differ by rounding still match.
                var maior = ligDe[x.Id].Max(l => l.Item3);
                return lordem.Any(l => l.Item3 >= maior - 1e-6);
            }
            var pas = PasDe(x);
            if (pas == null) return true;
            return lordem.Any(l => pas.Contains(l.Item1));
        }

        bool? SegueVoto(Element x, ElementId vizId)
        {
            Element elV = porId.TryGetValue(vizId, out var t) ? t : null;
            // Tries the most specific signature first, then the fine one, then the plain one. The
            // first vote that decides wins, and undecided votes fall through to the next level.
            foreach (var l in ligDe[x.Id])
            {
                if (l.Item2 != vizId) continue;
                if (Opcoes.NivelExtra
                    && votosTab.TryGetValue(AssinaturaExtra(x, l.Item1, l.Item3, elV, adj, porId), out var vx))
                {
                    var d = Opcoes.Decidir(vx);
                    if (d.HasValue) return d;
                }
                if (Opcoes.NivelFino
                    && votosTab.TryGetValue(AssinaturaFina(x, l.Item1, l.Item3, elV), out var vf))
                {
                    var d = Opcoes.Decidir(vf);
                    if (d.HasValue) return d;
                }
                if (votosTab.TryGetValue(Assinatura(x, l.Item1, l.Item3), out var v))
                {
                    var d = Opcoes.Decidir(v);
                    if (d.HasValue) return d;
                }
            }
            return null;
        }

        void AnotaMotivo(string porque, Element e, ElementId vId)
        {
            if (motivos != null) motivos[ChaveAresta(e.Id, vId)] = porque;
        }

        double ComprimentoSeg(List<ElementId> sg) => sg.Sum(id => ComprimentoM(porId[id]));

        /// <summary>
        /// Elements with no system are ignored. If no system is known, or the list is empty, the
        /// result is an empty string.
        /// </summary>
        string SistemaPredominante(List<ElementId> sg) =>
            sg.Select(id => sistema.TryGetValue(id, out var s) ? s : "")
              .Where(v => v.Length > 0)
              .GroupBy(v => v)
              .OrderByDescending(g => g.Count())
              .Select(g => g.Key)
              .FirstOrDefault() ?? "";

        string ChavePredominante(List<ElementId> sg) =>
            sg.Where(chaves.ContainsKey)
              .GroupBy(id => chaves[id])
              .OrderByDescending(g => g.Count())
              .Select(g => g.Key)
              .FirstOrDefault() ?? "";

        bool EhPluvial(int i) =>
            segs[i].Count > 0 && string.Equals(SistemaPredominante(segs[i]), "PLUV", StringComparison.OrdinalIgnoreCase);

        // Procura um registro a até 4 peças do medidor, seguindo apenas peças de passagem.
        bool LigaPorRegistro(ElementId medidor, ElementId inicio)
        {
            var anterior = medidor;
            var atual = inicio;
            // Walks at most four elements from the meter. Each step moves to the neighbour that is
            // not the previous element, so the walk never turns back.
            for (int i = 0; i < 4; i++)
            {
                if (!porId.TryGetValue(atual, out var el)) return false;
                if (HidConfig.Norm(NomeFamSimb(el)).Contains(HidConfig.Norm("registro"))) return true;
                // Only pass-through elements with exactly two connections are followed. A branch
                // or a dead end stops the search without a valve.
                if (!adj.TryGetValue(atual, out var viz) || viz.Count != 2) return false;
                var prox = viz.FirstOrDefault(v => v != anterior);
                if (prox == null) return false;
                anterior = atual;
                atual = prox;
            }
            return false;
        }

        bool ElEhMedidor(Element e) =>
            (e.Category?.Id.Value ?? 0) == CAT_ACESS
            && HidConfig.Norm(NomeFamSimb(e)).Contains(HidConfig.Norm("hidrometro"));

        bool NaZonaPredial(ElementId id)
        {
            var z = PontoDe(porId[id])?.Z;
            // An element without a point is kept in the zone. The height band is inclusive at both
            // ZMin and ZMax.
            return !z.HasValue || z.Value >= ZMin && z.Value <= ZMax;
        }

        HashSet<ElementId> VizinhancaRede(ElementId inicio)
        {
            var comp = new HashSet<ElementId>();
            // Meters are never entered, so each meter bounds the network that feeds it. A start
            // outside the band yields an empty set.
            if (idsMed.Contains(inicio) || !NaZonaPredial(inicio)) return comp;
            var q = new Queue<ElementId>();
            comp.Add(inicio); q.Enqueue(inicio);
            while (q.Count > 0)
            {
                var c = q.Dequeue();
                if (adj.TryGetValue(c, out var dd))
                    foreach (var n in dd)
                        if (!idsMed.Contains(n) && NaZonaPredial(n) && comp.Add(n)) q.Enqueue(n);
            }
            return comp;
        }

        (ElementId id, HashSet<ElementId> rede, int alc, bool gateway) AlimentacaoDe(Element m, ElementId v)
        {
            var rede = VizinhancaRede(v);
            // Counts the other meters that touch this network. A higher count means the supply is
            // shared.
            int outros = medidores.Count(o => o.Id != m.Id
                && adj.TryGetValue(o.Id, out var viz) && viz.Any(rede.Contains));
            return (v, rede, outros, LigaPorRegistro(m.Id, v));
        }

        string SistemaDe(ElementId id)
        {
            if (sistema == null || !sistema.TryGetValue(id, out var s) || s == null) return "";
            return s;
        }

        bool MesmoSistema(ElementId a, ElementId b)
        {
            var sa = SistemaDe(a);
            var sb = SistemaDe(b);
            // An unknown system on either side counts as compatible. Two elements are kept apart
            // only when both systems are known and differ.
            return sa.Length == 0 || sb.Length == 0 || sa == sb;
        }

        string ResultadoDe(ElementId id)
        {
            if (!res.TryGetValue(id, out var r) || r == null) return "";
            return r;
        }

    }

}
namespace DalreTor.Services { public partial class HidCalculator { struct bw { public Autodesk.Revit.DB.XYZ mn, mx; } } }
