using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace DalreTor.Services
{
    public static partial class FiacaoRevit
    {
        // ─── modo de leitura: nada é criado ─────────────────────────────

        /// <summary>
        /// O que o plugin "leria" neste quadro: a caixa, cada peça com seu polo de terminal, as
        /// barras, as faixas de trilho, os obstáculos, e se o projeto traz os tipos de fio que ele
        /// usaria. Nenhuma peça é colocada. Devolve um resumo de linhas.
        /// </summary>
        public static string DescreverLeitura(Document doc, FamilyInstance quadro)
        {
            var avisos = new List<string>();
            // Reading only: no placer is passed, and warnings are collected for the end of the
            // report.
            var L = Ler(doc, quadro, null, avisos, out _);
            var s = new StringBuilder();
            s.AppendLine(string.Format(
                "  caixa (por dentro): X {0:0}…{1:0} · Y {2:0}…{3:0} · Z {4:0}…{5:0} mm · {6}",
                L.Min.X, L.Max.X, L.Min.Y, L.Max.Y, L.Min.Z, L.Max.Z, L.Interior));
            foreach (var c in L.Componentes.OrderBy(c => c.Fileira).ThenBy(c => c.Min.X)
                                           .ThenByDescending(c => c.Max.Z))
                s.AppendLine(string.Format(
                    "    {0,-16} {1,-9} {2,-12} {3}P · X {4:0}…{5:0} · Y {6:0}…{7:0} · Z {8:0}…{9:0} · {10}",
                    c.Posicao, c.Fileira, c.Tipo, c.Polos,
                    c.Min.X, c.Max.X, c.Min.Y, c.Max.Y, c.Min.Z, c.Max.Z, c.Nome));
            foreach (var b in L.Barras)
                s.AppendLine(string.Format(
                    "    {0,-16} barra     · X {1:0}…{2:0} · Y {3:0}…{4:0} · Z {5:0}…{6:0}",
                    b.Nome, b.Min.X, b.Max.X, b.Min.Y, b.Max.Y, b.Min.Z, b.Max.Z));
            foreach (var (fmn, fmx) in L.Faixas)
                s.AppendLine(string.Format(
                    "    faixa de trilho  · X {0:0}…{1:0} · Y {2:0}…{3:0} · Z {4:0}…{5:0}",
                    fmn.X, fmx.X, fmn.Y, fmx.Y, fmn.Z, fmx.Z));
            s.AppendLine(string.Format("    peças internas do quadro (obstáculos): {0}",
                                       L.Obstaculos.Count));
            // Only the 40 largest obstacles by volume are listed. The total count is printed
            // above.
            foreach (var (omn, omx) in L.Obstaculos
                                        .OrderByDescending(o => (o.Item2.X - o.Item1.X)
                                                              * (o.Item2.Y - o.Item1.Y)
                                                              * (o.Item2.Z - o.Item1.Z))
                                        .Take(40))
                s.AppendLine(string.Format(
                    "      X {0:0}…{1:0} · Y {2:0}…{3:0} · Z {4:0}…{5:0}",
                    omn.X, omx.X, omn.Y, omx.Y, omn.Z, omx.Z));
            var tipos = TiposDeCondutor(doc);
            s.AppendLine("  tipos de fio: " + (tipos.Count == 0
                ? "NENHUM 'Condutor …' no projeto"
                : string.Join(", ", tipos.Select(kv =>
                      kv.Key + " = '" + kv.Value.Name + "' (curva '" +
                      Tentar(() => kv.Value.Elbow?.Name, "") + "')"))));
            // The 0.01 tolerance keeps sizes such as 12.0000001 that should count as 12 mm.
            s.AppendLine("  diâmetros das normas de conduíte (até 12 mm): " + string.Join(" · ",
                Tamanhos(doc).Where(x => x <= 12.01).Select(x => x.ToString("0.##", INV))));
            foreach (var a in avisos) s.AppendLine("  ⚠ " + a);
            return s.ToString().TrimEnd();
        }

        /// <summary>
        /// Any exception gives the default, so one unreadable value cannot break the report.
        /// </summary>
        private static T Tentar<T>(Func<T> f, T padrao) { try { return f(); } catch { return padrao; } }

        /// <summary>
        /// O primeiro tipo da família do projeto cujo nome (normalizado) casa com a regra;
        /// entre várias, a de nome mais curto primeiro.
        /// </summary>
        private static FamilySymbol Simbolo(Document doc, Func<string, bool> familia)
        {
            // Shortest name first, so the plainest family wins over longer variants. Families with
            // no loadable type are skipped.
            foreach (var fam in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                         .Where(f => familia(Montador.Norm(f.Name)))
                         .OrderBy(f => f.Name.Length))
            {
                var s = fam.GetFamilySymbolIds()
                           .Select(id => doc.GetElement(id) as FamilySymbol).FirstOrDefault(x => x != null);
                if (s != null) return s;
            }
            return null;
        }

        /// <summary>
        /// As pentes já calculadas no layout: DPS de fase e cada grupo de circuitos. Cada pente vira
        /// <c>Barramento de Fase</c> ou, sem ela no projeto, <b>pente Ralnetix</b>. Se a família
        /// <c>Barramento de Fase</c> existir no projeto mas nenhum dos seus tipos servir para uma
        /// pente, a parte fica por fio e o relatório diz por quê. Devolve se alguma pente de DPS
        /// foi colocada.
        /// </summary>
        private static bool Pentes(Document doc, FamilyInstance quadro, LayoutQuadro L,
                                   Colocador col, Quadro q, StringBuilder rel,
                                   HashSet<string> falhou = null)
        {
            var dps = L.Componentes.Where(c => c.Tipo == TipoPeca.Dps)
                        .OrderBy(c => c.Min.X).ToList();
            var circuitos = L.Componentes.Where(c => c.Pente.Length > 0).GroupBy(c => c.Pente).ToList();
            // Nothing to place, so no DPS comb was placed.
            if (dps.Count == 0 && circuitos.Count == 0 && L.Pentes.Count == 0) return false;
            var fam = FamiliaPente.Achar(doc);
            // The Ralnetix comb is only looked up when there is no 'Barramento de Fase'.
            var penteRalnetix = fam == null ? PenteRalnetix.Tipo(doc) : null;
            // Phases are clamped to 1…3. A missing panel counts as three-phase.
            int fases = Math.Max(1, Math.Min(3, q?.Fases ?? 3));
            // (nome, fases, pinos, X0, X1, Z, lado dos pinos, Y)
            var pentes = new List<(string Id, int Furos, int Vaos,
                                   double X0, double X1, double Z, int PinoZ, double Y)>();
            if (dps.Count > 0)
            {
                // All DPS combs share the Y of the first DPS's first input terminal, or of its
                // middle when it has no input terminals.
                double y = dps[0].Entrada.Count > 0 ? dps[0].Entrada[0].P.Y
                                                    : (dps[0].Min.Y + dps[0].Max.Y) / 2;
                var ult = dps[dps.Count - 1];
                // Mean width per DPS: the span from the first DPS's left edge to the last one's
                // right edge, divided by the count. Four DPS covering X 100…172 give 18 mm.
                double vao = (ult.Max.X - dps[0].Min.X) / dps.Count;   // vão de um DPS
                // o geral, se houver, entra na pente com os seus polos
                var geral = L.Componentes.FirstOrDefault(c => c.Posicao == "Disjuntor Geral"
                                                           && (c.Tipo == TipoPeca.Disjuntor
                                                             || c.Tipo == TipoPeca.CaixaMoldada));
                // With more DPS than phases, the first DPS stays off the top comb. Four DPS on
                // three phases leave three under the comb.
                var pentePin = dps.Count > fases ? dps.Skip(1).ToList() : dps;
                // One pin per DPS, plus one per pole of the main breaker when it exists, otherwise
                // one extra pin. Three DPS and a 3-pole main give 6 pins.
                int pinos = geral != null ? pentePin.Count + Math.Max(1, geral.Polos)
                                          : pentePin.Count + 1;
                // The top comb runs to the main breaker's right edge, or one DPS width past the
                // last DPS when there is no main breaker.
                double xm = geral != null ? geral.Max.X : ult.Max.X + vao;
                // com trilhos, o layout pode fixar o número de pinos da pente (PinosPenteDps)
                if (L.Trilhos && L.PinosPenteDps > 0)
                {
                    // Each pin added or removed moves the right end by one DPS width. The left end
                    // stays fixed.
                    xm += (L.PinosPenteDps - pinos) * vao;   // a pente cresce para a direita
                    pinos = L.PinosPenteDps;
                }
                // With rails, a negative PinosPenteDps drops the top comb but keeps the bottom
                // one.
                if (!L.Trilhos || L.PinosPenteDps >= 0)
                    pentes.Add(("pente dos DPS de fase (em cima" + (geral != null
                                    ? ", com o geral inteiro)" : ")"),
                               fases, pinos, pentePin.Count > 0 ? pentePin[0].Min.X : dps[0].Min.X,
                               xm, dps.Max(d => d.Max.Z), -1, y));
                // e a de baixo, sob os DPS
                pentes.Add(("pente dos DPS (embaixo)", 1, dps.Count,
                            dps[0].Min.X, ult.Max.X, dps.Min(d => d.Min.Z), 1, y));
            }
            foreach (var p in L.Pentes)
            {
                var g = L.Componentes.Where(c => c.Trilho == p.Trilho
                                                && c.Max.X > p.X0 + 1 && c.Min.X < p.X1 - 1)
                         .OrderBy(c => c.Min.X).ToList();
                if (g.Count == 0) continue;
                var vaos = g.Select(c => (c.Max.X - c.Min.X) / Math.Max(1, c.Polos)).OrderBy(x => x).ToList();
                // Pitch is the median width per pole. A median of 5 mm or less is treated as
                // unusable and replaced by 18 mm.
                double vao = vaos[vaos.Count / 2] > 5 ? vaos[vaos.Count / 2] : 18;
                // Number of spans is the comb length divided by the pitch, never less than 1. 90
                // mm at 18 mm gives 5.
                int oc = Math.Max(1, (int)Math.Round((p.X1 - p.X0) / vao));
                // Y is the frontmost input terminal (smallest Y). Without terminals, the middle of
                // the first piece is used.
                var furo = g.SelectMany(c => c.Entrada).OrderBy(b => b.P.Y).FirstOrDefault();
                pentes.Add((p.Nome + " (circuitos)", fases, oc, p.X0, p.X1, g.Max(c => c.Max.Z),
                            -1, furo != null ? furo.P.Y : (g[0].Min.Y + g[0].Max.Y) / 2));
            }
            // sem trilhos: os grupos de pente marcados nas próprias peças
            foreach (var g in circuitos.Where(x => !L.Trilhos))
            {
                var ch = g.OrderBy(c => c.Min.X).ToList();
                double gx0 = ch.Min(c => c.Min.X), gx1 = ch.Max(c => c.Max.X);
                var vaos = ch.Select(c => (c.Max.X - c.Min.X) / Math.Max(1, c.Polos)).OrderBy(x => x).ToList();
                double vao = vaos[vaos.Count / 2] > 5 ? vaos[vaos.Count / 2] : 18;
                int oc = Math.Max(1, (int)Math.Round((gx1 - gx0) / vao));
                var dg = ch[0];
                pentes.Add((g.Key + " (circuitos)", fases, oc, gx0, gx1, ch.Max(c => c.Max.Z), -1,
                            dg.Entrada.Count > 0 ? dg.Entrada[0].P.Y : (dg.Min.Y + dg.Max.Y) / 2));
            }
            // With neither family available, every planned comb is reported as failed, so the
            // caller can wire those parts.
            if (fam == null && penteRalnetix == null)
            {
                rel.AppendLine("    pentes: o projeto não tem a família 'Barramento de Fase' — liguei por fio");
                foreach (var p in pentes) falhou?.Add(p.Id);
                return false;
            }
            bool penteDps = false;
            foreach (var (nome, furos, vaos, x0, x1, z, pinoZ, y) in pentes)
            {
                FamilySymbol tipo;
                string rot;
                int diminuir = 0;
                if (fam != null)
                {
                    tipo = fam.Escolher(furos, vaos, out diminuir);
                    if (tipo == null)
                    {
                        rel.AppendLine($"    {nome}: a 'Barramento de Fase' não tem tipo com {vaos} ligações — liguei por fio");
                        falhou?.Add(nome);
                        continue;
                    }
                    rot = $"Diminuir barramento = {diminuir} ({vaos} pinos)";
                }
                else
                {
                    tipo = penteRalnetix;
                    rot = $"Pente Ralnetix, {vaos} pinos";
                }
                var ptopo = new P3((x0 + x1) / 2, y, z);
                FamilyInstance inst = null;
                // Starts below the lowest possible score (-1), so the first instance that places
                // always becomes the current best.
                double melhor = -2;
                string erro = "", ori = "?";
                // família que não é por plano de trabalho: uma só tentativa
                foreach (int hint in tipo.Family.FamilyPlacementType != FamilyPlacementType.WorkPlaneBased
                        ? new[] { 4 }
                        : (penteRalnetix != null ? new[] { 4, 5, 3, 2 }
                                               : new[] { pinoZ < 0 ? 5 : 4, pinoZ < 0 ? 4 : 5, 3, 2 }))
                {
                    FamilyInstance i = null;
                    try
                    {
                        i = col.Por(tipo, ptopo, hint, nome);
                        if (fam != null) { DefinirDiminuir(i, diminuir); DefinirPinosParaCima(i, pinoZ > 0); }
                        else PenteRalnetix.Ajustar(i, vaos, furos, pinoZ > 0);
                        doc.Regenerate();
                    }
                    catch (Exception e)
                    {
                        erro = e.Message;
                        if (i != null) try { doc.Delete(i.Id); } catch { }
                        continue;
                    }
                    // a direção dos pinos é o critério: se apontam ao contrário, tenta virar o
                    // plano de trabalho; fica a tentativa que melhor aponta
                    var p = col.Pinos(i);
                    // Score is the pin direction's Z times the wanted side. Near 1 means the pins
                    // face the right way, near -1 means they face the opposite way, and 0 means no
                    // pins were found.
                    double po = p.HasValue ? p.Value.Z * pinoZ : 0;
                    // If the pins face the wrong way, flip the work plane once and re-score before
                    // comparing.
                    if (p != null && po < -0.5 && i.CanFlipWorkPlane)
                    {
                        try
                        {
                            i.IsWorkPlaneFlipped = !i.IsWorkPlaneFlipped; doc.Regenerate();
                            p = col.Pinos(i);
                            po = p.HasValue ? p.Value.Z * pinoZ : 0;
                        }
                        catch { }
                    }
                    if (po > melhor)
                    {
                        // The previous best is deleted only when a better attempt replaces it.
                        if (inst != null) try { doc.Delete(inst.Id); } catch { }
                        inst = i; melhor = po;
                        ori = p == null ? "não achei os pinos"
                            : (p.Value.Z > 0.5 ? "para cima" : p.Value.Z < -0.5 ? "para baixo"
                               : p.Value.Y > 0.5 ? "para o fundo" : "para a frente");
                    }
                    else try { doc.Delete(i.Id); } catch { }
                    // A score above 0.9 is taken as correctly aimed, so no more hints are tried.
                    if (melhor > 0.9) break;
                }
                if (inst == null)
                {
                    rel.AppendLine($"    {nome}: o Revit recusou — {erro}");
                    falhou?.Add(nome);
                    continue;
                }
                // Families that are not work-plane based cannot be flipped, so mirroring is the
                // only way to turn their pins.
                if (melhor < 0.5 && pinoZ != 0 && tipo.Family.FamilyPlacementType != FamilyPlacementType.WorkPlaneBased)
                {
                    // último recurso: espelha a peça no plano horizontal pelo centro; ela só fica
                    // se os pinos passarem a apontar para o lado certo
                    try
                    {
                        var bb = inst.get_BoundingBox(null);
                        var eixo = bb != null ? (bb.Min + bb.Max) / 2 : col.Mundo(ptopo);
                        ElementTransformUtils.MirrorElement(doc, inst.Id,
                            Plane.CreateByNormalAndOrigin(XYZ.BasisZ, eixo));
                        doc.Regenerate();
                        var p = col.Pinos(inst);
                        if (p != null && p.Value.Z * pinoZ > 0.5)
                        { melhor = 1; ori = pinoZ > 0 ? "para cima (espelhado)" : "para baixo (espelhado)"; }
                    }
                    catch (Exception ex) { erro = ex.Message; }
                    // After mirroring, the instance is deleted unless the pins now face the right
                    // way.
                    if (melhor < 0.5)
                    {
                        rel.AppendLine($"    {nome}: a família é por nível e não deu para virar os pinos para " +
                                       (pinoZ > 0 ? "cima" : "baixo") +
                                       (erro.Length > 0 ? $" ({erro})" : "") + " — liguei por fio");
                        try { doc.Delete(inst.Id); } catch { }
                        falhou?.Add(nome);
                        continue;
                    }
                }
                // The measured box is needed to centre the comb on its target point. Without it,
                // the instance is removed.
                if (!col.Medir(inst, out var min, out var max))
                {
                    rel.AppendLine($"    {nome}: não consegui medir a peça — apaguei e liguei por fio");
                    try { doc.Delete(inst.Id); } catch { }
                    falhou?.Add(nome);
                    continue;
                }
                // com trilhos: a pente recua em Y até 2 mm antes da frente das peças que ela cobre
                double py = ptopo.Y;
                var emTrilho = new List<Componente>();
                if (L.Trilhos)
                {
                    // The pieces covered are those overlapping the comb in X and whose top (comb
                    // above) or bottom (comb below) lies within 5 mm of the comb's Z.
                    emTrilho = L.Componentes.Where(c => c.Max.X > x0 + 1 && c.Min.X < x1 - 1
                        && Math.Abs((pinoZ < 0 ? c.Max.Z : c.Min.Z) - z) < 5).ToList();
                    if (emTrilho.Count > 0)
                        py = Math.Max(ptopo.Y, emTrilho.Min(c => c.Max.Y) - 2 - ((max.Y - min.Y) / 2));
                }
                // Offset that brings the centre of the measured box onto the target point, with Y
                // replaced by the pulled-back value.
                var comb = new P3(ptopo.X - (min.X + max.X) / 2, py - (min.Y + max.Y) / 2,
                                  ptopo.Z - (min.Z + max.Z) / 2);
                col.Mover(inst, comb);
                var omn = new P3(min.X + comb.X, min.Y + comb.Y, min.Z + comb.Z);
                var omx = new P3(max.X + comb.X, max.Y + comb.Y, max.Z + comb.Z);
                // The placed box is recorded as an obstacle, so later routing and combs avoid it.
                L.Obstaculos.Add((omn, omx));
                col.Postas.Add((nome, omn, omx));
                // só as pentes de DPS contam para o retorno
                if (!nome.EndsWith("(circuitos)")) penteDps = true;
                // os bornes voltados para a pente, junto dela, recuam em Y para que o fio chegue
                // por fora dela (folga do tamanho do WAGO, se o projeto o tiver)
                {
                    // Minimum clearance is 9 mm. With a WAGO type in the project, it becomes half
                    // its largest dimension plus 2 mm, if that is larger.
                    double folga = 9;
                    var wagoTam = Simbolo(doc, n => n.Contains("WAGO"));
                    var wtam = wagoTam != null ? TamanhoDoSimbolo(doc, wagoTam) : null;
                    if (wtam.HasValue)
                        folga = Math.Max(9, Math.Max(wtam.Value.X, Math.Max(wtam.Value.Y, wtam.Value.Z)) / 2 + 2);
                    // Only terminals whose normal points toward the comb are moved: code 4 for a
                    // comb above, 5 for a comb below.
                    int revPino = pinoZ < 0 ? 4 : 5;
                    // Terminals within 5 mm of the comb in X, within 15 mm in Z, and not in front
                    // of it are pushed to the clearance in front of the comb's face. They never go
                    // past their own Y0.
                    foreach (var c in L.Componentes)
                        foreach (var b in c.Entrada.Concat(c.Saida))
                            if (b.Normal == revPino
                                && !(b.P.X < omn.X - 5 || b.P.X > omx.X + 5
                                     || b.P.Z < omn.Z - 15 || b.P.Z > omx.Z + 15
                                     || b.P.Y < omn.Y - 5))
                                b.P = b.P.Com(1, Math.Max(b.Y0, omn.Y - folga));
                }
                rel.AppendLine($"    {nome}: '{tipo.FamilyName} : {tipo.Name}'" +
                               $" · {max.X - min.X:0} mm (vão {x1 - x0:0})" +
                               $" · pinos {ori}" +
                               $"{(melhor < 0.9 ? " (NÃO consegui virar para o DPS)" : "")}" +
                               $" · {rot}" +
                               $" · X {omn.X:0}…{omx.X:0} · Y {omn.Y:0}…{omx.Y:0} · Z {omn.Z:0}…{omx.Z:0}");
            }
            return penteDps;
        }
    }
}
