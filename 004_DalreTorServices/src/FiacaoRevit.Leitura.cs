/*
 * Reads an electrical panel family instance and its subcomponents into a LayoutQuadro in the
 * panel's own axes, in millimetres. Neutral and ground bars go into Barras with their holes, and
 * every other positioned subcomponent is put in the top row or the left or right column. Position
 * names come from their order, or from the rail map of the plan or the saved map. Those names are
 * checked against Montador.Posicoes, and then the method builds Componentes, Pentes, Obstaculos
 * and Faixas. With a rail map the method returns right after the rail bands; without one it builds
 * one top band and one side band.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace DalreTor.Services
{
    public static partial class FiacaoRevit
    {
        /// <summary>
        /// Lê as peças do quadro, as barras e o painel, tudo no sistema de eixos do
        /// quadro (milímetros).
        /// </summary>
        public static LayoutQuadro Ler(Document doc, FamilyInstance quadro, Plano plano,
            List<string> avisos, out Transform tf)
        {
            // tf maps panel axes to the model and inv maps model coordinates into panel axes; tf
            // is handed back so callers can convert results to the model.
            tf = Eixos(quadro);
            var inv = tf.Inverse;
            var lay = new LayoutQuadro();

            // contorno do painel: pelo sólido do quadro, senão pela caixa do elemento
            if (!Caixa(quadro, inv, out lay.Min, out lay.Max))
            {
                // Fallback when the panel has no usable solid: the element bounding box (no view)
                // is converted into panel axes.
                Local(quadro.get_BoundingBox(null), inv, out lay.Min, out lay.Max);
            }

            // Runs after Min and Max are set, because it receives the layout.
            lay.Interior = Interior(quadro, tf, lay);

            // ---- as peças ----
            var sub = new List<(FamilyInstance inst, P3 c, Fileira fil, Peca pc)>();

            // Subcomponents that are not FamilyInstance are ignored; bars are handled here and
            // never enter sub.
            foreach (var id in quadro.GetSubComponentIds())
            {
                if (!(doc.GetElement(id) is FamilyInstance inst)) continue;
                var fam = Montador.Norm(inst.Symbol.FamilyName);

                // A bar without a solid box is dropped, because the continue runs either way.
                if (fam.Contains("BARRAMENTO DE NEUTRO") || fam.Contains("BARRAMENTO DE TERRA"))
                {
                    if (Caixa(inst, inv, out var bmin, out var bmax))
                    {
                        bool terra = fam.Contains("TERRA");
                        var barra = new Barra
                        {
                            Nome = terra ? "barra de terra" : "barra de neutro",
                            Papel = terra ? PapelBarra.Terra : PapelBarra.Neutro,
                            Min = bmin,
                            Max = bmax,
                        };
                        // A failure reading holes does not discard the bar; it is still added and
                        // carries the error text in Leitura.
                        try
                        {
                            barra.Reais.AddRange(FurosDaBarra(doc, inst, inv, bmin, bmax, out barra.Leitura));
                        }
                        catch (Exception ex) { barra.Leitura = "furos: " + ex.Message; }
                        lay.Barras.Add(barra);
                    }
                    continue;
                }

                if (!(inst.Location is LocationPoint lp)) continue;
                // c is the insertion point in panel axes, in millimetres.
                var c = Mm(inv.OfPoint(lp.Point));
                // The piece's local X direction, seen in panel axes, decides its row.
                var x = inv.OfVector(inst.GetTransform().BasisX);
                // A mostly horizontal X axis (ties included) means top row; otherwise the sign of
                // c.X picks the side, e.g. X=(0,0,1) and c.X=-120 gives Esquerda.
                var fil = Math.Abs(x.X) >= Math.Abs(x.Z) ? Fileira.Topo
                        : c.X < 0 ? Fileira.Esquerda : Fileira.Direita;
                sub.Add((inst, c, fil, Montador.Ler(inst.Symbol)));
            }

            // o neutro mais perto do centro é o do geral, os outros são do DR
            var neutros = lay.Barras.Where(b => b.Papel == PapelBarra.Neutro)
                .OrderBy(b => Math.Abs(b.CentroX)).ToList();
            // With one neutral the name stays "barra de neutro" here; the rail path below may
            // rename it again.
            if (neutros.Count > 1)
            {
                neutros[0].Nome = "neutro do geral";
                for (int k = 1; k < neutros.Count; k++) neutros[k].Nome = "neutro do DR";
            }

            // ---- o trilho onde cada uma fica ----
            var mapa = plano?.Mapa
                    ?? (Montador.Posicoes(quadro).Keys.Any(k => Montador.Norm(k) == "DISJUNTOR GERAL")
                        ? null : MapaSalvo(quadro));
            // Rails are used only when a map exists and has at least one slot; the map is null
            // whenever there is no plan and a position normalizes to "DISJUNTOR GERAL".
            lay.Trilhos = mapa != null && mapa.Vagas.Count > 0;

            // nome de posição → peça que deve estar nele
            var nomes = new Dictionary<FamilyInstance, string>();
            // Top pieces are collected only without rails, sorted left to right.
            var pecas_topo = lay.Trilhos
                ? new List<(FamilyInstance inst, P3 c, Fileira fil, Peca pc)>()
                : sub.Where(s => s.fil == Fileira.Topo).OrderBy(s => s.c.X).ToList();
            if (!lay.Trilhos)
            {
                // When the count matches TOPO, names are given by left-to-right order.
                if (pecas_topo.Count == TOPO.Length)
                {
                    for (int k = 0; k < pecas_topo.Count; k++)
                        nomes[pecas_topo[k].inst] = TOPO[k];
                }
                else
                {
                    avisos.Add($"a fileira de cima tem {pecas_topo.Count} posições " +
                               "(o modelo tem 10) — reconheci geral/IDR/DPS pelo tipo");
                    // Fallback by type: the first IDR, then the rightmost breaker or moulded case
                    // lying left of the IDR (or any, if there is no IDR) is the general.
                    var idr = pecas_topo.FirstOrDefault(s => s.pc.Tipo == TipoPeca.Idr);
                    if (idr.inst != null) nomes[idr.inst] = "IDR";
                    var geral = pecas_topo
                        .Where(s => (s.pc.Tipo == TipoPeca.Disjuntor || s.pc.Tipo == TipoPeca.CaixaMoldada)
                            && (idr.inst == null || s.c.X < idr.c.X))
                        .OrderByDescending(s => s.c.X).FirstOrDefault();
                    if (geral.inst != null) nomes[geral.inst] = "Disjuntor Geral";
                    int i2 = 0, i3 = 0;
                    // Remaining pieces are numbered by type: DPS pieces get "DPS 1", "DPS 2"…,
                    // others start at "DPS 5"; e.g. Dps, Dps, Disjuntor gives DPS 1, DPS 2, DPS 5.
                    foreach (var s in pecas_topo.Where(s => !nomes.ContainsKey(s.inst)))
                        nomes[s.inst] = s.pc.Tipo == TipoPeca.Dps
                            ? $"DPS {++i2}"
                            : $"DPS {5 + i3++}";
                }
            }

            // as laterais: a esquerda leva os ímpares, a direita os pares, de cima para baixo
            var fe = sub.Where(s => s.fil == Fileira.Esquerda).OrderByDescending(s => s.c.Z).ToList();
            // Both columns are ordered from the highest Z down.
            var fd = sub.Where(s => s.fil == Fileira.Direita).OrderByDescending(s => s.c.Z).ToList();
            // Left index i gives 2i+1 and right gives 2i+2, so the third piece on the right is
            // "Posição 6".
            for (int i = 0; i < fe.Count; i++) nomes[fe[i].inst] = $"Posição {2 * i + 1}";
            for (int i = 0; i < fd.Count; i++) nomes[fd[i].inst] = $"Posição {2 * i + 2}";

            // confere cada nome com o lugar que ela ocupa de fato no quadro
            var pos = Montador.Posicoes(quadro);
            // Counts names whose position exists but holds a different symbol than the piece;
            // names missing from pos are not counted.
            int divergem = 0;
            foreach (var kv in nomes)
                if (pos.TryGetValue(kv.Value, out var fiPos)
                    && fiPos.AsElementId() != kv.Key.Symbol.Id) divergem++;
            if (divergem > 0)
                avisos.Add($"{divergem} posição(ões) não bateram com o lugar da peça " +
                           "— confira o nome das posições no relatório");

            // ---- os componentes ----
            foreach (var s in sub)
            {
                // Pieces with an unset type or Outro, and those without a solid box, produce no
                // component.
                if (s.pc.Tipo == default(TipoPeca) || s.pc.Tipo == TipoPeca.Outro) continue;
                if (!Caixa(s.inst, inv, out var min, out var max)) continue;
                var comp = new Componente
                {
                    Id = s.inst.Id.Value,
                    Posicao = nomes.TryGetValue(s.inst, out var nome) ? nome : "?",
                    Nome = s.inst.Symbol.FamilyName + " : " + s.inst.Symbol.Name,
                    Tipo = s.pc.Tipo,
                    Polos = s.pc.Tipo == TipoPeca.Dps ? 1 : Math.Max(1, s.pc.Polos),
                    Fileira = s.fil,
                    Min = min,
                    Max = max,
                };
                // A slot belongs to the piece when its centre X lies inside the piece's X span
                // shrunk by 1 mm per side and its mid Z lies inside the piece's Z span.
                if (lay.Trilhos)
                {
                    var vagas = mapa.Vagas.Where(v => v.CentroX > min.X + 1 && v.CentroX < max.X - 1
                            && (v.Min.Z + v.Max.Z) / 2 > min.Z && (v.Min.Z + v.Max.Z) / 2 < max.Z)
                        .ToList();
                    // A slot whose position holds this piece's symbol is preferred, else the first
                    // overlapping slot.
                    var vaga = vagas.Select(v => v.Nome)
                                   .FirstOrDefault(k => pos.TryGetValue(k, out var par)
                                       && par.AsElementId() == s.inst.Symbol.Id)
                               ?? vagas.FirstOrDefault()?.Nome;
                    // Rail 0 marks a piece that overlaps no slot.
                    comp.Trilho = vagas.FirstOrDefault()?.Trilho ?? 0;
                    // The plan's role for the slot replaces the slot name when one exists.
                    comp.Posicao = vaga == null ? "?"
                        : plano != null && plano.Papeis.TryGetValue(vaga, out var papel) ? papel : vaga;
                    // Comb data comes from the plan's tuple for this slot.
                    if (vaga != null && plano != null && plano.NoPente.TryGetValue(vaga, out var pente))
                    {
                        comp.Pente = pente.Item1;
                        comp.Fases = pente.Item2;
                        comp.Fonte = pente.Item3;
                        comp.PentePeca = pente.Item4;
                    }
                    // Marks pieces fed from the IDR, except the IDR itself.
                    comp.ComDr = comp.Fonte == "IDR" && comp.Tipo != TipoPeca.Idr;
                }
                lay.Componentes.Add(comp);
            }

            // Copied only when both rails and a plan exist.
            if (lay.Trilhos && plano != null)
                lay.PinosPenteDps = plano.PinosPenteDps;

            // ---- os pentes ----
            if (lay.Trilhos && plano != null)
            {
                foreach (var kv in plano.Pentes)
                {
                    // Slots on the comb's rail whose module lies in the comb's inclusive range.
                    var vagas = mapa.Vagas.Where(v => v.Trilho == kv.Value.Item1
                        && v.Modulo >= kv.Value.Item2 && v.Modulo <= kv.Value.Item3).ToList();
                    if (vagas.Count == 0) continue;
                    int ultimo = vagas.Max(v => v.Modulo);
                    // The end is stretched by missing modules; e.g. range up to 12, last slot
                    // module 10 at X 300, Passo 18 gives 336.
                    double xFim = vagas.Max(v => v.Max.X) + Math.Max(0, kv.Value.Item3 - ultimo) * mapa.Passo;
                    lay.Pentes.Add((kv.Key, vagas.Min(v => v.Min.X), xFim, kv.Value.Item1, kv.Value.Item4));
                }
            }

            // com trilhos, o neutro do geral é o mais perto do primeiro DPS (ou do geral, ou do IDR)
            if (lay.Trilhos)
            {
                // Anchor: leftmost DPS, else the component named "Disjuntor Geral", else the IDR.
                var compIdr = lay.Componentes.FirstOrDefault(c => c.Tipo == TipoPeca.Idr);
                var ancora = lay.Componentes.Where(c => c.Tipo == TipoPeca.Dps)
                                 .OrderBy(c => c.Min.X).FirstOrDefault()
                             ?? lay.Componentes.FirstOrDefault(c => c.Posicao == "Disjuntor Geral")
                             ?? compIdr;
                var ns = lay.Barras.Where(b => b.Papel == PapelBarra.Neutro).ToList();
                if (ns.Count > 1 && compIdr != null && ancora != null)
                {
                    double cx = (ancora.Min.X + ancora.Max.X) / 2;
                    double cz = (ancora.Min.Z + ancora.Max.Z) / 2;
                    // The general's neutral is the one with the smallest X plus Z distance from
                    // the anchor centre.
                    var doGeral = ns.OrderBy(b => Math.Abs(b.CentroX - cx)
                                                  + Math.Abs((b.Min.Z + b.Max.Z) / 2 - cz)).First();
                    foreach (var n in ns)
                        n.Nome = n == doGeral ? "neutro do geral" : "neutro do DR";
                }
                else
                {
                    // Without an IDR, without an anchor or with a single neutral, every neutral is
                    // named general, overriding the earlier naming.
                    foreach (var n in ns)
                        n.Nome = "neutro do geral";
                }
            }

            // ---- o corpo ----
            double area = (lay.Max.X - lay.Min.X) * (lay.Max.Z - lay.Min.Z);
            foreach (var (min, max) in Solidos(quadro, inv))
            {
                // Solids covering more than half the panel outline area are skipped.
                if (((max.X - min.X) * (max.Z - min.Z)) > 0.5 * area) continue;    // a própria placa
                // Solids lying wholly within 8 mm of an edge of the outline are skipped.
                if (max.X < lay.Min.X + 8 || min.X > lay.Max.X - 8) continue;
                if (max.Z < lay.Min.Z + 8 || min.Z > lay.Max.Z - 8) continue;
                lay.Obstaculos.Add((min, max));
            }

            // ---- as faixas ----
            if (lay.Trilhos)
            {
                // One band per rail, spanning its components in X and Y and both slots and
                // components in Z; rails without components get none.
                foreach (var g in mapa.Vagas.GroupBy(v => v.Trilho))
                {
                    var doTrilho = lay.Componentes.Where(c => c.Trilho == g.Key).ToList();
                    if (doTrilho.Count == 0) continue;
                    double x0 = doTrilho.Min(c => c.Min.X);
                    double x1 = doTrilho.Max(c => c.Max.X);
                    double z0 = Math.Min(g.Min(v => v.Min.Z), doTrilho.Min(c => c.Min.Z));
                    double z1 = Math.Max(g.Max(v => v.Max.Z), doTrilho.Max(c => c.Max.Z));
                    double y0 = doTrilho.Min(c => c.Min.Y);
                    double y1 = doTrilho.Max(c => c.Max.Y);
                    lay.Faixas.Add((new P3(x0, y0, z0), new P3(x1, y1, z1)));
                }
                // The rail path ends here; the bands below are built only without rails.
                return lay;
            }

            // The top band reaches 18 mm left of the leftmost top centre and includes centres of
            // all top pieces, even those that produced no component.
            var noTopo = lay.Componentes.Where(c => c.Fileira == Fileira.Topo).ToList();
            if (noTopo.Count > 0)
            {
                double x0 = Math.Min(noTopo.Min(c => c.Min.X),
                    pecas_topo.Count > 0 ? pecas_topo.Min(s => s.c.X) - 18 : double.MaxValue);
                double x1 = Math.Max(noTopo.Max(c => c.Max.X),
                    pecas_topo.Count > 0 ? pecas_topo.Max(s => s.c.X) : double.MinValue);
                lay.Faixas.Add((new P3(x0, noTopo.Min(c => c.Min.Y), noTopo.Min(c => c.Min.Z)),
                                new P3(x1, noTopo.Max(c => c.Max.Y), noTopo.Max(c => c.Max.Z))));
            }

            // Left centres extend 18 mm up and right centres 18 mm down, together with the side
            // component extents.
            var laterais = lay.Componentes.Where(c => c.Fileira != Fileira.Topo).ToList();
            if (fe.Count + fd.Count > 0)
            {
                var zs = fe.Select(s => s.c.Z)
                    .Concat(fe.Select(s => s.c.Z + 18))
                    .Concat(fd.Select(s => s.c.Z))
                    .Concat(fd.Select(s => s.c.Z - 18))
                    .Concat(laterais.Select(c => c.Min.Z))
                    .Concat(laterais.Select(c => c.Max.Z))
                    .ToList();
                var xs = fe.Select(s => s.c.X)
                    .Concat(fd.Select(s => s.c.X))
                    .Concat(laterais.Select(c => c.Min.X))
                    .Concat(laterais.Select(c => c.Max.X))
                    .ToList();
                // Without side components, Y falls back to the outline inset by 10 mm and 30 mm.
                double y0 = laterais.Count > 0 ? laterais.Min(c => c.Min.Y) : lay.Min.Y + 10;
                double y1 = laterais.Count > 0 ? laterais.Max(c => c.Max.Y) : lay.Max.Y - 30;
                lay.Faixas.Add((new P3(xs.Min(), y0, zs.Min()), new P3(xs.Max(), y1, zs.Max())));
            }
            return lay;
        }
    }
}
