/*
 * Takes each element whose family matches a coifa pattern and moves it, together with the elements
 * around it, out of their connectivity segments. It starts from what crosses the coifa's enlarged
 * bounding box. It then grows that set through adjRef to nearby elements above the slab line,
 * optionally adds a bounded stretch of water piping up to a valve, and adds pass-through fittings
 * at the base. The result is either a new segment appended to segs or a merge into the segment of
 * an adjacent route. segs and segDe are edited together, so a moved id is removed from its old
 * list, appended to the new one, and has its index rewritten. Atravessa and EhRegistro supply the
 * geometric and name tests, and LerGabarito separately reads a per-element template value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using DalreTor.Models;

namespace DalreTor.Services
{
    public partial class HidCalculator
    {
        /// <summary>
        /// Rewrites segs and segDe in place. log, motivos and kitsCoifa are optional outputs and
        /// may be null. A null sistema turns off the water sub-rule. Any exception stops processing
        /// of the remaining coifas, but segment changes already made are kept.
        /// </summary>
        private void ExtrairPelasCoifas(
            List<Element> elems,
            Dictionary<ElementId, Element> porId,
            List<List<ElementId>> segs,
            Dictionary<ElementId, int> segDe,
            Dictionary<ElementId, HashSet<ElementId>> adjRef,
            List<string> log,
            Dictionary<string, string> motivos = null,
            Dictionary<ElementId, List<ElementId>> kitsCoifa = null,
            Dictionary<ElementId, string> sistema = null)
        {
            // True only when sistema has an entry for the id and its text, after HidConfig.Norm,
            // contains the normalized "AGUA". A null map, a missing id or a null system name all
            // give false.
            bool EhAgua(ElementId idAgua)
            {
                string sis;
                return sistema != null && sistema.TryGetValue(idAgua, out sis) && sis != null
                    && HidConfig.Norm(sis).Contains(HidConfig.Norm("AGUA"));
            }

            // Water pieces get their own bounded walk further down. When this returns true, the
            // generic upward walk does not spread from a water piece unless that piece crosses the
            // box.
            bool AguaPelaRegraPropria(ElementId idAgua)
            {
                return HidConfig.COIFA_AGUA_ATE_REGISTRO && EhAgua(idAgua);
            }

            if (!HidConfig.COIFA_KIT_PROPRIO)
            {
                log?.Add("COIFA: regra DESLIGADA (HidConfig.COIFA_KIT_PROPRIO = false) — a coifa entra no kit do ponto pela conectividade, sem extração espacial.");
                return;
            }
            // Wrapped so that a Revit API failure is logged instead of reaching the caller. Coifas
            // after the failing one are not processed.
            try
            {
                var coifas = elems.Where(e =>
                {
                    string fam = "";
                    // Elements that are not family instances, or whose family cannot be read, are
                    // matched with an empty name.
                    try { fam = (e as FamilyInstance)?.Symbol?.Family?.Name ?? ""; } catch { }
                    // The match is by containment of normalized text, so any family whose name
                    // includes one of the configured patterns counts as a coifa.
                    return HidConfig.FAMILIAS_COIFA.Any(p => HidConfig.Norm(fam).Contains(HidConfig.Norm(p)));
                }).ToList();
                if (coifas.Count == 0) return;
                foreach (var coifa in coifas)
                {
                    // Coifas without a model bounding box are skipped and keep their current
                    // segment.
                    BoundingBoxXYZ bb = coifa.get_BoundingBox(null);
                    if (bb == null) continue;
                    // The box is grown by the clearance on all six sides. For example, a box from
                    // Z=10 to Z=12 with a clearance of 0.5 ft is tested as 9.5 to 12.5.
                    double g = HidConfig.FOLGA_COIFA_FT;
                    XYZ mn = new XYZ(bb.Min.X - g, bb.Min.Y - g, bb.Min.Z - g);
                    XYZ mx = new XYZ(bb.Max.X + g, bb.Max.Y + g, bb.Max.Z + g);

                    var motivo = new Dictionary<ElementId, string>();
                    var kit = new List<ElementId>();
                    // Every input element is tested against the enlarged box, not only neighbours,
                    // so the crossing set does not depend on connectivity.
                    foreach (var e in elems)
                    {
                        if (e.Id == coifa.Id)
                        {
                            kit.Add(e.Id);
                            motivo[e.Id] = "é a própria coifa";
                        }
                        else if (Atravessa(e, mn, mx))
                        {
                            kit.Add(e.Id);
                            // The reason text is only a label. Atravessa picks its own test from
                            // the element's location kind.
                            motivo[e.Id] = e is MEPCurve
                                ? "ATRAVESSA (curva amostrada)"
                                : "ATRAVESSA (bbox — teste grosseiro)";
                        }
                    }
                    // kit always holds the coifa itself, so fewer than two entries means nothing
                    // crosses the box and this coifa is left untouched.
                    if (kit.Count < 2) continue;

                    var kitSet = new HashSet<ElementId>(kit);
                    var rotaPropria = new HashSet<ElementId>();
                    // The slab reference sits 0.16 ft (about 49 mm) below the box bottom. Elements
                    // whose point is below it are never absorbed and never chosen as an owner
                    // route.
                    double alturaCoifa = bb.Min.Z - 0.16;
                    // Breadth-first walk seeded with every crossing element. kitSet doubles as the
                    // visited set, so each element is enqueued at most once.
                    var fila = new Queue<ElementId>(kit);

                    // Horizontal reach limit, measured in plan from the centre of the unenlarged
                    // box; Z is ignored.
                    const double raioLaje = HidConfig.RAIO_COIFA_FT;

                    while (fila.Count > 0)
                    {
                        ElementId atual = fila.Dequeue();
                        if (AguaPelaRegraPropria(atual) && !kit.Contains(atual))
                            continue;
                        if (!adjRef.TryGetValue(atual, out var viz))
                            continue;
                        foreach (var vid in viz)
                        {
                            if (!kitSet.Contains(vid) && porId.TryGetValue(vid, out Element original))
                            {
                                // Neighbours with no point, or with a point below the slab
                                // reference, are skipped.
                                XYZ opt = PontoDe(original);
                                if (opt == null || opt.Z < alturaCoifa)
                                    continue;

                                // For example, a box centre at (10,20) and a neighbour point at
                                // (13,24) give dx=3, dy=4 and afast=5 ft (1524 mm in the log).
                                // That neighbour is absorbed only if RAIO_COIFA_FT is at least 5.
                                double dx = opt.X - (bb.Min.X + bb.Max.X) / 2.0;
                                double dy = opt.Y - (bb.Min.Y + bb.Max.Y) / 2.0;
                                double afast = Math.Sqrt(dx * dx + dy * dy);
                                if (afast > raioLaje)
                                    continue;

                                // Counts how many members of the neighbour's current segment lie
                                // at or above the slab reference. A negative or out-of-range
                                // segment index leaves the count at 0, so the neighbour is not
                                // rejected on this test.
                                int acimaDaLaje = 0;
                                if (segDe.TryGetValue(vid, out int segV) && segV >= 0 && segV < segs.Count)
                                {
                                    foreach (var idSeg in segs[segV])
                                    {
                                        if (porId.TryGetValue(idSeg, out Element elSeg))
                                        {
                                            XYZ pt = PontoDe(elSeg);
                                            if (pt != null && pt.Z >= alturaCoifa) acimaDaLaje++;
                                        }
                                    }
                                }
                                // With COIFA_ACIMA_SEG_MAX = 3, a segment with 4 members above the
                                // slab is rejected. The neighbour goes into rotaPropria, which
                                // excludes it from the owner search below, and the walk does not
                                // pass through it.
                                if (acimaDaLaje > HidConfig.COIFA_ACIMA_SEG_MAX)
                                {
                                    log?.Add("   COIFA " + coifa.Id + " NÃO absorveu id " + vid.Value + ": rota própria "
                                        + "(" + acimaDaLaje + " elem. ACIMA da laje > teto " + HidConfig.COIFA_ACIMA_SEG_MAX + ")");
                                    rotaPropria.Add(vid);
                                    continue;
                                }

                                kitSet.Add(vid);
                                // Records the horizontal distance and the height above the slab
                                // reference, converted from Revit internal feet to whole
                                // millimetres.
                                motivo[vid] = "ACIMA, conectado a " + atual + " (Δh="
                                    + UnitUtils.ConvertFromInternalUnits(afast, UnitTypeId.Millimeters).ToString("0")
                                    + "mm, " + "Δz=+"
                                    + UnitUtils.ConvertFromInternalUnits(opt.Z - alturaCoifa, UnitTypeId.Millimeters).ToString("0") + "mm)";
                                fila.Enqueue(vid);
                            }
                        }
                    }

                    // Holds water pieces just past an absorbed valve, so the owner search does not
                    // treat the continuing water network as another route.
                    var alemDoRegistro = new HashSet<ElementId>();
                    if (HidConfig.COIFA_AGUA_ATE_REGISTRO && sistema != null)
                    {
                        // Caches every connector origin of every water element once per coifa as
                        // (point, owner) pairs, for the coincidence test in VizinhosAgua.
                        var conAgua = new List<(XYZ Origem, ElementId Dono)>();
                        foreach (var e in elems)
                        {
                            if (!EhAgua(e.Id)) continue;
                            ConnectorSet csAgua = Conectores(e);
                            if (csAgua == null) continue;
                            foreach (Connector c in csAgua)
                            {
                                // Connectors whose origin cannot be read are skipped.
                                try { conAgua.Add((c.Origin, e.Id)); } catch { }
                            }
                        }

                        // Returns the adjRef neighbours plus any other water element with a
                        // connector origin within 0.01 ft (about 3 mm) of one of this piece's
                        // connectors. Touching water pieces therefore count as neighbours even
                        // when adjRef lacks the link. Each call scans the whole cached list once
                        // per connector.
                        IEnumerable<ElementId> VizinhosAgua(ElementId idPeca)
                        {
                            var res = new HashSet<ElementId>();
                            if (adjRef.TryGetValue(idPeca, out var adj))
                                res.UnionWith(adj);
                            if (porId.TryGetValue(idPeca, out Element peca))
                            {
                                ConnectorSet csPeca = Conectores(peca);
                                if (csPeca != null)
                                {
                                    foreach (Connector c in csPeca)
                                    {
                                        XYZ o = null;
                                        try { o = c.Origin; } catch { }
                                        if (o == null) continue;
                                        foreach (var ca in conAgua)
                                            if (ca.Dono != idPeca && ca.Origem.DistanceTo(o) <= 0.01)
                                                res.Add(ca.Dono);
                                    }
                                }
                            }
                            return res;
                        }

                        // Only water elements that cross the box and have a location curve start a
                        // water walk. ToList takes a snapshot before kitSet changes.
                        foreach (var tubo in kit.Where(t => t != coifa.Id && EhAgua(t)).ToList())
                        {
                            if (!porId.TryGetValue(tubo, out Element elTubo)) continue;
                            var lcTubo = elTubo.Location as LocationCurve;
                            if (lcTubo == null || lcTubo.Curve == null) continue;
                            XYZ p0 = lcTubo.Curve.GetEndPoint(0);
                            XYZ p1 = lcTubo.Curve.GetEndPoint(1);
                            // The upper end is the endpoint with greater Z, or end 0 when both are
                            // equal. pisoTopo is 0.16 ft below it.
                            XYZ topo = p0.Z >= p1.Z ? p0 : p1;
                            double pisoTopo = topo.Z - 0.16;

                            var ligadas = new List<ElementId>();
                            // A neighbour counts as attached at the top if one of its connectors
                            // lies within COIFA_AGUA_PONTE_FT of the top end. Failing that, it
                            // counts if its point is no lower than pisoTopo and within 1.0 ft
                            // (304.8 mm) of the top end.
                            foreach (var vid in VizinhosAgua(tubo))
                            {
                                if (!porId.TryGetValue(vid, out Element elViz) || !EhAgua(vid)) continue;
                                ConnectorSet csViz = Conectores(elViz);
                                bool liga = false;
                                if (csViz != null)
                                {
                                    foreach (Connector c in csViz)
                                    {
                                        try
                                        {
                                            if (c.Origin.DistanceTo(topo) <= HidConfig.COIFA_AGUA_PONTE_FT)
                                            {
                                                liga = true;
                                                break;
                                            }
                                        }
                                        catch { }
                                    }
                                }
                                if (!liga)
                                {
                                    XYZ ptViz = PontoDe(elViz);
                                    liga = ptViz != null && ptViz.Z >= pisoTopo && ptViz.DistanceTo(topo) <= 1.0;
                                }
                                if (liga) ligadas.Add(vid);
                            }

                            // With nothing attached, this pipe adds nothing, but the other
                            // crossing pipes are still processed.
                            if (ligadas.Count == 0)
                            {
                                log?.Add("   COIFA " + coifa.Id + ": água " + tubo.Value + " atravessa, mas nada ligado na ponta de cima dela");
                                continue;
                            }

                            // pai records each piece's walk parent so valve-to-pipe paths can be
                            // rebuilt. nivel is both the visited set and the depth: the starting
                            // pipe is at 0 and the attached pieces are at 1.
                            var pai = new Dictionary<ElementId, ElementId>();
                            var nivel = new Dictionary<ElementId, int> { [tubo] = 0 };
                            foreach (var idLig in ligadas)
                            {
                                nivel[idLig] = 1;
                                pai[idLig] = tubo;
                            }
                            var registros = new List<ElementId>();
                            var filaAgua = new Queue<ElementId>();
                            // Valves are recorded but never enqueued, so the walk stops at every
                            // valve, including those attached directly at the top.
                            foreach (var idLig in ligadas)
                            {
                                if (porId.TryGetValue(idLig, out Element elLig) && EhRegistro(elLig))
                                    registros.Add(idLig);
                                else
                                    filaAgua.Enqueue(idLig);
                            }

                            bool redeSegue = false;
                            while (filaAgua.Count > 0)
                            {
                                ElementId atualAgua = filaAgua.Dequeue();
                                foreach (var vid in VizinhosAgua(atualAgua))
                                {
                                    // Visited, unknown and non-water pieces are ignored, as are
                                    // pieces whose point lies below pisoTopo. This keeps the walk
                                    // at or above the level of the pipe's top.
                                    if (nivel.ContainsKey(vid) || !porId.TryGetValue(vid, out Element elProx) || !EhAgua(vid))
                                        continue;
                                    XYZ ptProx = PontoDe(elProx);
                                    if (ptProx == null || ptProx.Z < pisoTopo)
                                        continue;
                                    // Depth cap. For example, with COIFA_AGUA_MAX_PECAS = 3, a
                                    // piece at level 3 cannot add a level-4 piece. Instead
                                    // redeSegue records that the network goes on beyond the cap.
                                    if (nivel[atualAgua] + 1 > HidConfig.COIFA_AGUA_MAX_PECAS)
                                    {
                                        redeSegue = true;
                                        continue;
                                    }
                                    nivel[vid] = nivel[atualAgua] + 1;
                                    pai[vid] = atualAgua;
                                    if (EhRegistro(elProx))
                                        registros.Add(vid);
                                    else
                                        filaAgua.Enqueue(vid);
                                }
                            }

                            // If the walk ended by itself, everything reached except the starting
                            // pipe joins. If it was capped but found valves, only the chains from
                            // each valve back to the pipe join. If it was capped with no valve,
                            // only the pieces attached at the top join.
                            var absorver = new HashSet<ElementId>();
                            string criterio;
                            if (!redeSegue)
                            {
                                foreach (var idNivel in nivel.Keys)
                                    if (idNivel != tubo)
                                        absorver.Add(idNivel);
                                criterio = "conjunto inteiro acima";
                            }
                            else if (registros.Count > 0)
                            {
                                foreach (var reg in registros)
                                {
                                    // Follows parents from the valve back to the starting pipe,
                                    // which ends every chain. For example, a valve at level 3 adds
                                    // itself and its level-2 and level-1 ancestors.
                                    ElementId passo = reg;
                                    while (passo != tubo)
                                    {
                                        absorver.Add(passo);
                                        passo = pai[passo];
                                    }
                                }
                                criterio = "caminho até o registro (a rede segue além)";
                            }
                            else
                            {
                                foreach (var idLig in ligadas)
                                    absorver.Add(idLig);
                                criterio = "só a ponta (sem registro e a rede segue além)";
                            }

                            int adicionadas = 0;
                            foreach (var idAbs in absorver)
                            {
                                // Water pieces earlier rejected as a separate route are taken out
                                // of rotaPropria. motivo is written only for pieces new to kitSet,
                                // so an existing reason is kept.
                                rotaPropria.Remove(idAbs);
                                if (kitSet.Add(idAbs))
                                {
                                    adicionadas++;
                                    motivo[idAbs] = "ÁGUA da coifa — " + criterio + " (o tubo " + tubo.Value + " atravessa)";
                                }
                            }
                            // Only valves that were absorbed contribute; their water neighbours
                            // outside the kit are excluded from the owner search.
                            foreach (var reg in registros.Where(absorver.Contains))
                                foreach (var idAlem in VizinhosAgua(reg))
                                    if (!absorver.Contains(idAlem) && !kitSet.Contains(idAlem))
                                        alemDoRegistro.Add(idAlem);

                            log?.Add("   COIFA " + coifa.Id + ": água " + tubo.Value + " → " + criterio + ": +" + adicionadas + " peça(s) no kit da coifa"
                                + (registros.Count > 0 ? " · registro(s) " + string.Join(", ", registros.Select(x => x.Value)) : "")
                                + " · ligadas na ponta de cima: " + string.Join(", ", ligadas.Select(x => x.Value)));
                        }
                    }

                    // Iterates over a snapshot so pass-through fittings can be added during the
                    // loop. Fittings added here are not themselves scanned for further neighbours.
                    foreach (var pid in kitSet.ToList())
                    {
                        if (!adjRef.TryGetValue(pid, out var vzBase)) continue;
                        foreach (var vid in vzBase)
                        {
                            if (kitSet.Contains(vid) || !porId.TryGetValue(vid, out Element elBase)) continue;
                            string famV = "";
                            try { famV = (elBase as FamilyInstance)?.Symbol?.Family?.Name ?? ""; } catch { }
                            if (HidConfig.FAMILIAS_PASSANTE.Any(p => HidConfig.Norm(famV).Contains(HidConfig.Norm(p))))
                            {
                                kitSet.Add(vid);
                                motivo[vid] = "PASSANTE na base, conectado a " + pid;
                            }
                        }
                    }

                    // Diagnostic only. Writes one line per kit member with its category, its name
                    // cut to 30 characters plus an ellipsis, and the segment index and size it
                    // came from (-1 and 0 when it had none).
                    if (log != null)
                    {
                        foreach (var pid in kitSet)
                        {
                            if (!porId.TryGetValue(pid, out Element elKit)) continue;
                            string nome = "";
                            // Elements that are not family instances fall back to their type's
                            // name.
                            try { nome = (elKit as FamilyInstance)?.Symbol?.Family?.Name ?? _doc.GetElement(elKit.GetTypeId())?.Name ?? ""; } catch { }
                            if (nome.Length > 30) nome = nome.Substring(0, 30) + "…";
                            string cat = elKit.Category?.Name ?? "?";
                            int segOrigem = segDe.TryGetValue(pid, out int sv) ? sv : -1;
                            int tamSeg = segOrigem >= 0 && segOrigem < segs.Count ? segs[segOrigem].Count : 0;
                            log.Add("   COIFA " + coifa.Id + " ← id " + pid + " [" + cat + "] '" + nome + "' "
                                + "· vinha do segmento " + segOrigem + " (" + tamSeg + " elem.) "
                                + "· motivo: " + (motivo.TryGetValue(pid, out string mt) ? mt : "?"));
                        }
                    }

                    // Finds the first neighbour outside the kit that is not in rotaPropria or
                    // alemDoRegistro and whose point is at or above the slab reference. HashSet
                    // enumeration order decides which candidate is found first.
                    ElementId donoCoifa = ElementId.InvalidElementId;
                    foreach (var pid in kitSet)
                    {
                        if (!adjRef.TryGetValue(pid, out var viz)) continue;
                        foreach (var vid in viz)
                        {
                            if (kitSet.Contains(vid) || !porId.TryGetValue(vid, out Element el) ||
                                rotaPropria.Contains(vid) || alemDoRegistro.Contains(vid))
                                continue;
                            XYZ pt = PontoDe(el);
                            if (pt != null && pt.Z >= alturaCoifa)
                            {
                                donoCoifa = vid;
                                break;
                            }
                        }
                        if (donoCoifa != ElementId.InvalidElementId) break;
                    }

                    // With an owner found, the kit is merged into the owner's segment. The
                    // open-end report, new segment, motivos and kitsCoifa steps are then skipped
                    // for this coifa.
                    if (donoCoifa != ElementId.InvalidElementId)
                    {
                        if (segDe.TryGetValue(donoCoifa, out int segDono) && segDono < segs.Count)
                        {
                            foreach (var pid in kitSet)
                            {
                                if (segDe.TryGetValue(pid, out int segAtual))
                                {
                                    if (segAtual == segDono) continue;
                                    // Members already in the owner's segment stay where they are.
                                    // Others are removed from their old list before being
                                    // appended, so each id stays in a single segment list.
                                    if (segAtual < segs.Count) segs[segAtual].Remove(pid);
                                }
                                segDe[pid] = segDono;
                                segs[segDono].Add(pid);
                            }
                            log?.Add("COIFA id " + coifa.Id + ": conjunto conectado a OUTRO RAMAL "
                                + "(viz " + donoCoifa + ") → adere ao kit do ramal (" + kitSet.Count + " elem.), "
                                + "sem subpeça de coifa.");
                        }
                        else
                        {
                            log?.Add("COIFA id " + coifa.Id + ": rota continua acima (viz " + donoCoifa + ") "
                                + "mas sem segmento — nada a fazer.");
                        }
                        continue;
                    }

                    // Diagnostic pass that changes nothing. A connector counts as an open end when
                    // none of its references belongs to another element in porId and its origin is
                    // at or above the slab reference.
                    foreach (var pid in kitSet)
                    {
                        if (!porId.TryGetValue(pid, out Element elPonta)) continue;
                        ConnectorSet csPonta = Conectores(elPonta);
                        if (csPonta == null) continue;
                        foreach (Connector c in csPonta)
                        {
                            bool ligado = false;
                            try
                            {
                                foreach (Connector r in c.AllRefs)
                                {
                                    Element dono = r.Owner;
                                    if (dono != null && dono.Id != elPonta.Id && porId.ContainsKey(dono.Id))
                                    {
                                        ligado = true;
                                        break;
                                    }
                                }
                            }
                            catch { }
                            if (ligado) continue;

                            XYZ origem = null;
                            try { origem = c.Origin; } catch { }
                            if (origem == null || origem.Z < alturaCoifa) continue;

                            // Linear scan over all elements outside the kit for each open
                            // connector. A match is logged only if it lies within 3.0 ft (about
                            // 914 mm).
                            Element maisProximo = null;
                            double menorDist = double.MaxValue;
                            foreach (var e in elems)
                            {
                                if (kitSet.Contains(e.Id)) continue;
                                XYZ ptFora = PontoDe(e);
                                if (ptFora == null) continue;
                                double dist = origem.DistanceTo(ptFora);
                                if (dist < menorDist)
                                {
                                    menorDist = dist;
                                    maisProximo = e;
                                }
                            }
                            if (maisProximo != null && menorDist < 3.0)
                            {
                                string nomeProx = "";
                                try { nomeProx = (maisProximo as FamilyInstance)?.Symbol?.Family?.Name ?? _doc.GetElement(maisProximo.GetTypeId())?.Name ?? ""; } catch { }
                                log?.Add("COIFA id " + coifa.Id + ": PONTA ABERTA acima da laje no id " + pid + " — "
                                    + "mais próximo fora do kit: id " + maisProximo.Id + " '" + nomeProx + "' a "
                                    + UnitUtils.ConvertFromInternalUnits(menorDist, UnitTypeId.Millimeters).ToString("0") + " mm.");
                            }
                        }
                    }

                    // The new index equals the current count, so the segment is appended at the
                    // end and earlier indices stay valid.
                    int novoSeg = segs.Count;
                    segs.Add(new List<ElementId>());
                    foreach (var pid in kitSet)
                    {
                        // Each member leaves its old segment list, when that index is in range,
                        // before being added to the new one.
                        if (segDe.TryGetValue(pid, out int segAntigo) && segAntigo < segs.Count)
                            segs[segAntigo].Remove(pid);
                        segDe[pid] = novoSeg;
                        segs[novoSeg].Add(pid);
                    }

                    // Every edge from a kit member to an element outside the kit gets a reason
                    // under ChaveAresta(pid, vid). This overwrites any earlier reason for that
                    // key.
                    if (motivos != null)
                        foreach (var pid in kitSet)
                            if (adjRef.TryGetValue(pid, out var vz))
                                foreach (var vid in vz)
                                    if (!kitSet.Contains(vid))
                                        motivos[ChaveAresta(pid, vid)] = "regra da COIFA id " + coifa.Id + " (extraiu para kit próprio)";
                    // Stores the final member list under the coifa's id, replacing any earlier
                    // entry.
                    if (kitsCoifa != null)
                        kitsCoifa[coifa.Id] = kitSet.ToList();
                    // kit.Count is the number of crossing elements including the coifa itself. The
                    // difference from kitSet.Count is everything added by the walks and the
                    // pass-through step.
                    log?.Add("COIFA id " + coifa.Id + " → kit próprio: " + kit.Count + " atravessa(m) + " +
                             (kitSet.Count - kit.Count) + " " +
                             "acima = " + kitSet.Count + " elemento(s).");
                }
            }
            catch (Exception ex)
            {
                log?.Add("(falha na regra da coifa: " + ex.Message + ")");
            }
        }

        /// <summary>
        /// True when the normalized family name and type name, joined by a space, contain any
        /// normalized FAMILIAS_REGISTRO pattern. A name that cannot be read contributes nothing.
        /// </summary>
        private static bool EhRegistro(Element e)
        {
            string fam = "";
            string typ = "";
            try { fam = (e as FamilyInstance)?.Symbol?.Family?.Name ?? ""; } catch { }
            try { typ = (e as FamilyInstance)?.Symbol?.Name ?? ""; } catch { }
            string n = HidConfig.Norm(fam + " " + typ);
            return HidConfig.FAMILIAS_REGISTRO.Any(pd => n.Contains(HidConfig.Norm(pd)));
        }

        /// <summary>
        /// Crossing test chosen by location kind. Curve-based elements cross when any of 11 samples
        /// at normalized parameters 0, 0.1 … 1.0 falls inside the box. Family instances cross when
        /// any connector origin or their location point is inside. Anything else is tested by
        /// bounding-box overlap. Any exception gives false.
        /// </summary>
        private static bool Atravessa(Element e, XYZ mn, XYZ mx)
        {
            // Inside is inclusive on every face, and a null point never counts as inside.
            Func<XYZ, bool> dentro = (m) => m != null &&
                m.X >= mn.X && m.X <= mx.X && m.Y >= mn.Y && m.Y <= mx.Y && m.Z >= mn.Z && m.Z <= mx.Z;
            try
            {
                var lc = e.Location as LocationCurve;
                if (lc != null && lc.Curve != null)
                {
                    Curve cv = lc.Curve;
                    // Only the sampled points are checked, so a curve that clips a corner between
                    // two samples is not detected.
                    for (int i = 0; i <= 10; i++)
                        if (dentro(cv.Evaluate(i / 10.0, true))) return true;
                    // For curves the sampled result is final, with no bounding-box fallback.
                    return false;
                }
                var fi = e as FamilyInstance;
                if (fi != null)
                {
                    try
                    {
                        var cm = fi.MEPModel?.ConnectorManager;
                        if (cm != null)
                            foreach (Connector k in cm.Connectors)
                            {
                                XYZ o = null;
                                try { o = k.Origin; } catch { }
                                if (dentro(o)) return true;
                            }
                    }
                    catch { }
                    try
                    {
                        if (dentro((e.Location as LocationPoint)?.Point)) return true;
                    }
                    catch { }
                    // A family instance with no connector or location point inside returns false
                    // without trying its bounding box.
                    return false;
                }
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb == null) return false;
                // Axis-aligned overlap: the boxes intersect when, on every axis, neither box's
                // minimum lies past the other's maximum.
                return bb.Min.X <= mx.X && bb.Max.X >= mn.X
                    && bb.Min.Y <= mx.Y && bb.Max.Y >= mn.Y
                    && bb.Min.Z <= mx.Z && bb.Max.Z >= mn.Z;
            }
            catch { return false; }
        }

        /// <summary>
        /// Maps element ids to their trimmed, non-empty template text read through LookupFlex and
        /// LerValor. Elements without a value are left out of the map.
        /// </summary>
        private Dictionary<ElementId, string> LerGabarito(List<Element> elems)
        {
            var g = new Dictionary<ElementId, string>();
            foreach (var e in elems)
            {
                string raw = (LerValor(LookupFlex(e, "RALNETIX_Gabarito HID")) ?? "").Trim();
                if (raw.Length == 0) continue;
                // Drops values that start with SUB, any spacing, PEÇA, any spacing, H- and a
                // digit, ignoring case. For example, "sub peça H-2" is dropped while "H-2" is
                // kept.
                if (Regex.IsMatch(raw, @"^SUB\s*PEÇA\s*H-\d", RegexOptions.IgnoreCase)) continue;
                g[e.Id] = raw;
            }
            return g;
        }
    }
}
