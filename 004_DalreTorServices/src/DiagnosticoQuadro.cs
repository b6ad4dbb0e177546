/*
 * Builds a plain-text diagnostic report about one selected panel instance in a Revit document, and
 * returns a short bullet summary through the out parameter. Gerar writes the numbered sections in
 * a fixed order. Before writing them, it computes the panel's transform once and inverts it. Every
 * helper receives that inverse, so all positions come out in the panel's own axes, in millimetres.
 * Fios turns the conduits and fittings near the panel into a neighbour graph and walks it to
 * rebuild whole wires. Nearly every Revit read goes through Ignorar or a try/catch, so one
 * unreadable property prints a placeholder or a message instead of stopping the report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace DalreTor.Services
{
    /// <summary>
    /// O DIAGNÓSTICO DO QUADRO em números: a família, os parâmetros de tipo, o eixo das posições e o MAPA
    /// das posições, as peças aninhadas e as que estão dentro da caixa, os fios (conduítes) com o seu percurso,
    /// os circuitos e as famílias de quadro/componentes do projeto.
    /// </summary>
    public static class DiagnosticoQuadro
    {
        /// <summary>
        /// Revit keeps lengths in feet internally. Multiplying by this gives millimetres and
        /// dividing converts back, so 30.0 / MM is the 30 mm margin expressed in feet, about 0.098
        /// ft.
        /// </summary>
        private const double MM = 304.8; // pés → mm

        /// <summary>
        /// Appends each section to sb and collects one-line findings in res; resumo is filled from
        /// res at the end. The quadro argument is used as a FamilyInstance throughout; when it is
        /// not one, fq is null and the dependent reads fall back to their defaults.
        /// </summary>
        public static string Gerar(Document doc, Element quadro, out string resumo)
        {
            var sb = new StringBuilder();
            var res = new List<string>();
            sb.AppendLine($"RALNETIX — QUADRO 3D — DIAGNÓSTICO ({DateTime.Now:yyyy-MM-dd HH:mm:ss}) · arquivo '{doc.Title}'");
            sb.AppendLine("Posições em mm nos EIXOS DO QUADRO: X = largura (da esquerda para a direita de quem olha de frente), Y = profundidade (a frente é o −Y), Z = altura.");
            sb.AppendLine();

            // ----- 1. o quadro selecionado ------------------------------------------------------------
            var fq = quadro as FamilyInstance;
            // o MAPA DAS POSIÇÕES: uma peça em cada posição, lida e desfeita.
            MapaQuadro mapa = null; string erroMapa = "";
            // The position probe runs only when the family exposes positions; its exception
            // message is kept for section 1b rather than aborting.
            if (fq != null && Montador.Posicoes(fq).Count > 0)
            {
                try { mapa = FiacaoRevit.MapearPosicoes(doc, fq); }
                catch (Exception ex) { erroMapa = ex.Message; }
            }
            string eixos = "";
            // If the axes call throws or returns null, the identity transform is used and every
            // "panel axis" coordinate is plain model coordinates. The axes description ends up in
            // eixos, which stays empty in that case.
            var T = Ignorar(() => FiacaoRevit.Eixos(fq, out eixos)) ?? Transform.Identity;
            // inv maps model points and vectors into panel axes; Sitio later inverts it again to
            // go back to model space.
            var inv = T.Inverse;

            sb.AppendLine("=== 1. O QUADRO SELECIONADO ===");
            sb.AppendLine($"  {Cat(quadro)} · '{FamTipo(doc, quadro)}' · id {quadro.Id.Value} · posicionamento da família: " + Ignorar(() => fq.Symbol.Family.FamilyPlacementType.ToString(), "?"));
            sb.AppendLine($"  hospedeiro: {Ignorar(() => fq.Host?.Name, "")} ({Cat(Ignorar(() => fq.Host))}) · nível {Ignorar(() => doc.GetElement(quadro.LevelId)?.Name, "")}");
            sb.AppendLine($"  origem {P(T.Origin)} m · eixo X {V(T.BasisX)} · Y {V(T.BasisY)} · Z {V(T.BasisZ)} · " +
                          $"espelhado {Ignorar(() => fq.Mirrored, false)} · frente virada {Ignorar(() => fq.FacingFlipped, false)} · mão virada {Ignorar(() => fq.HandFlipped, false)}");

            // Axis-aligned model-space box of the panel, or null. When it is null, sections 3 and
            // 3b find nothing.
            var bb = quadro.get_BoundingBox(null);
            BoundingBoxXYZ caixaLocal = null;
            if (bb != null)
            {
                // Re-expressed in panel axes from its eight corners. For a rotated panel this box
                // is larger than the panel, because it encloses the whole model-axis box.
                caixaLocal = Local(bb, inv);
                sb.AppendLine($"  caixa nos eixos do quadro: {Faixa(caixaLocal)}");
            }
            Parametros(quadro, sb, "  instância");
            Parametros(Ignorar(() => doc.GetElement(quadro.GetTypeId())), sb, "  tipo");
            res.Add($"quadro '{FamTipo(doc, quadro)}'");

            // Os PARÂMETROS DE POSIÇÃO da família: cada parâmetro de tipo de família, o valor atual e os tipos que aceita.
            var famQ = Ignorar(() => fq.Symbol.Family);
            if (famQ != null)
            {
                sb.AppendLine($"  POSIÇÕES (parâmetros de tipo de família) — valor atual · tipos aceitos:");
                // ultimaLista lets consecutive parameters that accept the same family list print a
                // short note instead of repeating it. Only the immediately preceding list is
                // compared.
                int nPos = 0; string ultimaLista = null;
                foreach (Parameter p in quadro.Parameters)
                {
                    // Family type parameters store an ElementId, so other storage types cannot be
                    // positions. Parameters for which the family returns no accepted values are
                    // skipped as well.
                    if (p.StorageType != StorageType.ElementId) continue;
                    var aceitos = Ignorar(() => famQ.GetFamilyTypeParameterValues(p.Id));
                    if (aceitos == null || aceitos.Count == 0) continue;
                    nPos++;
                    // Accepted symbols are grouped by family name and counted, e.g. "Disjuntor
                    // (3), DPS (1)"; ids that do not resolve to a FamilySymbol drop out.
                    var tipos = aceitos.Select(id => doc.GetElement(id)).OfType<FamilySymbol>()
                        .GroupBy(s => s.FamilyName).Select(g => $"{g.Key} ({g.Count()})").ToList();
                    string lista = string.Join(", ", tipos);
                    sb.AppendLine($"    '{p.Definition.Name}' = '{Ignorar(() => p.AsValueString(), "")}' · aceita {aceitos.Count} tipo(s)" +
                                  (lista == ultimaLista ? " (a mesma lista da anterior)" : " de: " + lista));
                    ultimaLista = lista;
                }
                res.Add($"{nPos} posição(ões) configuráveis no quadro");
            }

            // ----- 1b. os eixos e uma peça em cada posição, lida de volta ------------------------------
            sb.AppendLine();
            sb.AppendLine("=== 1b. EIXOS E MAPA DAS POSIÇÕES (sonda: uma peça em cada posição, mede e desfaz) ===");
            sb.AppendLine("  eixos: " + (eixos.Length > 0 ? eixos : "os da família"));
            if (mapa != null) sb.Append(FiacaoRevit.DescreverMapa(mapa));
            else if (erroMapa.Length > 0) sb.AppendLine("  sonda: não consegui — " + erroMapa);
            else sb.AppendLine("  sonda: o quadro não tem posições");
            if (mapa != null && mapa.Vagas.Count > 0)
                res.Add($"{mapa.Vagas.Count} posição(ões) em {mapa.Trilhos} trilho(s)" +
                        (mapa.FrenteMaisY ? " · frente no +Y da família (girei 180°)" : ""));

            // ----- 2. peças que ficaram ANINHADAS dentro da família do quadro -------------------------
            sb.AppendLine();
            sb.AppendLine("=== 2. PEÇAS ANINHADAS NA FAMÍLIA DO QUADRO (subcomponentes) ===");
            // Subcomponent ids, stored as long values, so section 3 can leave out anything already
            // listed as nested here.
            var nosQuadro = new HashSet<long>();
            // With no family instance, or when the call fails, an empty list is used and the
            // section prints "nenhuma".
            foreach (var subId in Ignorar(() => fq?.GetSubComponentIds()) ?? new List<ElementId>())
            {
                nosQuadro.Add(subId.Value);
                Peca(doc, doc.GetElement(subId), inv, sb);
            }
            if (nosQuadro.Count == 0) sb.AppendLine("  nenhuma");

            // ----- 3. peças dentro da caixa, ordenadas de cima para baixo e da esquerda para a direita -
            sb.AppendLine();
            sb.AppendLine("=== 3. PEÇAS DENTRO DA CAIXA (de cima para baixo, da esquerda para a direita) ===");
            var dentro = new List<(Element e, XYZ p)>();
            if (bb != null)
            {
                // um pouco para fora: uma peça colada na borda conta como dentro
                double folga = 30.0 / MM;
                // The panel box is grown by the margin on every side before the intersect query,
                // so a piece touching the border is still found.
                var outline = new Outline(bb.Min - new XYZ(folga, folga, folga), bb.Max + new XYZ(folga, folga, folga));
                var candidatos = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))
                    .WherePasses(new BoundingBoxIntersectsFilter(outline));
                foreach (var e in candidatos)
                {
                    // Skips the panel itself and its nested parts, which section 2 already
                    // printed.
                    if (e.Id == quadro.Id || nosQuadro.Contains(e.Id.Value)) continue;
                    var c = Centro(e);
                    // Pieces with neither a location point nor a bounding box have no centre and
                    // are left out.
                    if (c == null) continue;
                    var local = inv.OfPoint(c);
                    // The collector tests model-axis boxes. This second test keeps only centres
                    // that fall inside the panel-axis box, using the same margin.
                    if (caixaLocal != null && !Dentro(local, caixaLocal, folga)) continue;
                    dentro.Add((e, local));
                }
            }
            res.Add($"{dentro.Count} peça(s) dentro da caixa");
            var fileiras = new List<List<(Element e, XYZ p)>>();
            const double passoMm = 40.0; // peças com o eixo da altura a menos que isto são da mesma fileira
            // Groups pieces into rows from the top down. A piece joins the first row whose first,
            // highest member is less than 40 mm away in height. Example: centres at 1200, 1180 and
            // 1150 mm. 1180 joins the 1200 row (20 mm), but 1150 starts a new row (50 mm from
            // 1200), even though it is only 30 mm from 1180.
            foreach (var item in dentro.OrderByDescending(x => x.p.Z))
            {
                var fila = fileiras.FirstOrDefault(f => Math.Abs(f[0].p.Z - item.p.Z) * MM < passoMm);
                if (fila == null) fileiras.Add(fila = new List<(Element, XYZ)>());
                fila.Add(item);
            }
            int nFileira = 0;
            foreach (var fila in fileiras)
            {
                nFileira++;
                sb.AppendLine($"  --- fileira {nFileira}: altura média {fila.Average(x => x.p.Z) * MM:0} mm · {fila.Count} peça(s)");
                // Within a row, pieces print left to right by panel-axis X, each with its instance
                // and type parameters.
                foreach (var it in fila.OrderBy(x => x.p.X))
                    Peca(doc, it.e, inv, sb, comParametros: true);
            }
            if (dentro.Count == 0)
                sb.AppendLine("  nenhuma (as peças estão aninhadas na família do quadro? veja a seção 2)");

            // ----- 3b. FIOS (conduítes) dentro da caixa -----------------------------------------------
            sb.AppendLine();
            // Section 3b is written only when the panel has a bounding box; Fios prints its own
            // header.
            if (bb != null) Fios(doc, bb, inv, caixaLocal, sb, res);

            // ----- 3c. FIAÇÃO e 3d. ELETRODUTOS: o que o plugin enxerga do quadro ----------------------
            sb.AppendLine("=== 3c. FIAÇÃO — COMO O PLUGIN ENXERGA O QUADRO ===");
            // The cast and the read share one try, so a non-family-instance panel or a failing
            // read becomes a single message line.
            try { sb.AppendLine(FiacaoRevit.DescreverLeitura(doc, (FamilyInstance)quadro)); }
            catch (Exception ex) { sb.AppendLine("  (não consegui ler: " + ex.Message + ")"); }
            sb.AppendLine();
            sb.AppendLine("=== 3d. ELETRODUTOS QUE ENTRAM NO QUADRO ===");
            try { sb.AppendLine(FiacaoRevit.DescreverEletrodutos(doc, (FamilyInstance)quadro)); }
            catch (Exception ex) { sb.AppendLine("  (não consegui ler: " + ex.Message + ")"); }

            // ----- 4. circuitos do Revit ligados a este quadro ----------------------------------------
            sb.AppendLine();
            sb.AppendLine("=== 4. CIRCUITOS DO QUADRO (Revit) ===");
            try
            {
                // The systems returned for the panel are filtered to those whose base equipment is
                // this panel. They are sorted by the leading circuit number; a system whose number
                // cannot be read sorts as "" and goes last. A missing MEP model gives an empty
                // list.
                var circuitos = fq?.MEPModel?.GetElectricalSystems()?
                    .Where(s => Ignorar(() => s.BaseEquipment?.Id == quadro.Id, false))
                    .OrderBy(s => Ordem(Ignorar(() => s.CircuitNumber, "")))
                    .ToList() ?? new List<ElectricalSystem>();
                foreach (var s in circuitos)
                    sb.AppendLine($"  circ {Ignorar(() => s.CircuitNumber, "?")} · '{Ignorar(() => s.LoadName, "")}' · {Ignorar(() => s.PolesNumber, 0)} polo(s) · " +
                                  "disjuntor " + Ignorar(() => s.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_RATING_PARAM)?.AsValueString(), "") +
                                  " · bitola '" + Ignorar(() => s.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_SIZE_PARAM)?.AsString(), "") + "'");
                if (circuitos.Count == 0) sb.AppendLine("  nenhum circuito ligado a este quadro");
                // Only reached when listing succeeded; on an exception the summary gets no circuit
                // count.
                res.Add($"{circuitos.Count} circuito(s) no Revit");
            }
            catch (Exception ex) { sb.AppendLine("  (não li os circuitos: " + ex.Message + ")"); }

            // ----- 5. famílias de quadro e componentes carregadas no projeto ---------------------------
            sb.AppendLine();
            sb.AppendLine("=== 5. FAMÍLIAS DE QUADRO / DISJUNTOR / DPS / IDR / TRILHO / PENTE / BORNE NO PROJETO ===");
            int nFam = 0;
            foreach (var fam in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().OrderBy(f => f.Name))
            {
                // Builds the matching form of the family name: accents removed, upper case,
                // underscores and hyphens turned into spaces, and a space added at each end so
                // word edges can be matched.
                string nome = " " + Norm(fam.Name).Replace('_', ' ').Replace('-', ' ') + " ";
                // A keyword matches at the start or end of a word. A keyword longer than 4
                // characters also matches anywhere in the name. So " DPS MONOFASICO " matches DPS,
                // and "BARRA" is found inside "BARRAMENTO".
                if (!PALAVRAS.Any(k => nome.Contains(" " + k) || nome.Contains(k + " ") || k.Length > 4 && nome.Contains(k))) continue;
                nFam++;
                // Type names are listed up to 14, followed by an ellipsis; the parameters of the
                // first type are shown as a sample.
                var tipos = Ignorar(() => fam.GetFamilySymbolIds().Select(id => doc.GetElement(id)).Where(x => x != null).ToList(), new List<Element>());
                sb.AppendLine("  '" + fam.Name + "' · " + Ignorar(() => fam.FamilyCategory?.Name, "?") + " · " + Ignorar(() => fam.FamilyPlacementType.ToString(), "?") + " · " +
                              $"{tipos.Count} tipo(s): {string.Join(" | ", tipos.Take(14).Select(t => t.Name))}{(tipos.Count > 14 ? " | …" : "")}");
                if (tipos.Count > 0) Parametros(tipos[0], sb, "      1º tipo");
            }
            res.Add($"{nFam} família(s) de quadro/componentes no projeto");

            // ----- 6. a família do pente, aberta só para leitura ---------------------------------------
            sb.AppendLine();
            sb.AppendLine("=== 6. FAMÍLIA DO PENTE (Barramento de Fase) POR DENTRO — aberta só para ler ===");
            try { sb.Append(FiacaoRevit.DescreverFamiliaPente(doc)); }
            catch (Exception ex) { sb.AppendLine("  (não consegui: " + ex.Message + ")"); }

            // Each finding becomes a "• " line; findings from sections that failed are simply
            // absent.
            resumo = string.Join(Environment.NewLine, res.Select(r => "• " + r));
            return sb.ToString();
        }

        /// <summary>
        /// Os fios (conduítes) dentro da caixa, agrupados em FIOS: trechos ligados entre si são o MESMO fio.
        /// Para cada tipo: o conduíte, o diâmetro, a curva, o tê, a transição e a luva. Para cada fio: onde
        /// começa, onde termina (a peça mais perto) e o percurso.
        /// </summary>
        private static void Fios(Document doc, BoundingBoxXYZ bbq, Transform inv, BoundingBoxXYZ caixaLocal,
                                 StringBuilder sb, List<string> res)
        {
            // Together with the caller's blank line, this leaves two blank lines before the
            // header.
            sb.AppendLine();
            sb.AppendLine("=== 3b. FIOS (conduítes) DENTRO DA CAIXA ===");
            double folga = 30.0 / MM;
            var outline = new Outline(bbq.Min - new XYZ(folga, folga, folga), bbq.Max + new XYZ(folga, folga, folga));
            // Intersect filters use the model-axis box grown by the margin, so a conduit that only
            // crosses the panel is included.
            var conduites = new FilteredElementCollector(doc).OfClass(typeof(Conduit))
                .WherePasses(new BoundingBoxIntersectsFilter(outline)).ToList();
            // basta o conduíte tocar a caixa: não precisa estar inteiro dentro dela.
            var curvas = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_ConduitFitting)
                .OfClass(typeof(FamilyInstance)).WherePasses(new BoundingBoxIntersectsFilter(outline))
                .ToList();
            // Counted before the early return, so the summary gets a conduit count even when there
            // are none.
            res.Add($"{conduites.Count} conduíte(s) de fio e {curvas.Count} curva(s) dentro da caixa");
            if (conduites.Count == 0) { sb.AppendLine("  nenhum conduíte"); return; }
            // The printed diameter comes from the first conduit of each type group only.
            foreach (var g in conduites.GroupBy(c => c.GetTypeId().Value))
            {
                var t = doc.GetElement(new ElementId(g.Key)) as MEPCurveType;
                double diam = Ignorar(() => g.First().get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM).AsDouble() * MM, 0);
                sb.AppendLine($"  tipo '{Ignorar(() => t.FamilyName + " : " + t.Name, "?")}' · {g.Count()} trecho(s) · Ø {diam:0.#} mm · " +
                              $"curva '{Ignorar(() => t.Elbow?.FamilyName + " : " + t.Elbow?.Name)}' · " +
                              $"tê '{Ignorar(() => t.Tee?.FamilyName)}' · transição '{Ignorar(() => t.Transition?.FamilyName)}' · luva '{Ignorar(() => t.Union?.FamilyName)}'");
            }
            // a MESMA conexão aparece nas DUAS pontas de cada ligação: os vizinhos repetidos são descartados.
            var nos = new Dictionary<long, Element>(); // o que é nó do percurso: os conduítes e as curvas dentro da caixa
            // Conduits and fittings become graph nodes keyed by id value.
            foreach (var e in conduites.Concat(curvas)) nos[e.Id.Value] = e;
            var viz = new Dictionary<long, List<long>>();
            foreach (var e in nos.Values)
            {
                var vizinhos = new List<long>();
                // Neighbours are owners of connected references that are also nodes. Links to
                // pieces outside the margin, or to non-node elements, are dropped.
                foreach (Connector c in Conectores(e))
                {
                    if (!Ignorar(() => c.IsConnected, false)) continue;
                    foreach (Connector r in c.AllRefs)
                        if (r.Owner != null && r.Owner.Id != e.Id && nos.ContainsKey(r.Owner.Id.Value)) vizinhos.Add(r.Owner.Id.Value);
                }
                // The same link is reached from both connectors, so duplicates are removed before
                // the adjacency is stored.
                viz[e.Id.Value] = vizinhos.Distinct().ToList();
            }
            // as peças perto da caixa, para dizer onde cada fio começa e termina
            var pecas = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance))
                .WherePasses(new BoundingBoxIntersectsFilter(outline))
                .Cast<FamilyInstance>()
                .Where(f => f.Category?.Id.Value != (long)BuiltInCategory.OST_ConduitFitting).ToList();
            // The panel is the instance whose box matches bbq almost exactly; with no match,
            // InvalidElementId is used and no piece is excluded as the panel.
            var quadroId = pecas.Where(f => { var x = f.get_BoundingBox(null);
                return x != null && x.Min.IsAlmostEqualTo(bbq.Min) && x.Max.IsAlmostEqualTo(bbq.Max); }).Select(f => f.Id).FirstOrDefault()
                ?? ElementId.InvalidElementId;
            // Volume of the panel's model-axis box in cubic feet, the yardstick for Pequena.
            double volQ = (bbq.Max.X - bbq.Min.X) * (bbq.Max.Y - bbq.Min.Y) * (bbq.Max.Z - bbq.Min.Z);

            // uma peça conta como ponto de partida se for bem menor que o quadro
            bool Pequena(FamilyInstance f)
            {
                var b = Ignorar(() => f.get_BoundingBox(null));
                // A piece whose box reaches 20% of the panel box volume, such as a housing or an
                // enclosure, is never reported as a wire end.
                return b != null && (b.Max.X - b.Min.X) * (b.Max.Y - b.Min.Y) * (b.Max.Z - b.Min.Z) < 0.2 * volQ;
            }
            string Sitio(XYZ local)
            {
                // Path points are in panel axes; they are mapped back to model space because
                // Distancia compares them with model-axis boxes.
                var mundo = inv.Inverse.OfPoint(local);
                var perto = pecas.Where(f => f.Id != quadroId && Pequena(f))
                    .Select(f => (peca: f, dist: Distancia(f, mundo)))
                    .OrderBy(x => x.dist).FirstOrDefault();
                // With no small piece in range, the default tuple has a null piece.
                if (perto.peca == null) return "nada perto";
                string aninhada = Ignorar(() => (perto.peca.SuperComponent as FamilyInstance)?.Symbol.FamilyName);
                // The distance is box-to-point, so 0 mm means the wire end lies inside the piece's
                // box.
                return $"'{Ignorar(() => perto.peca.Symbol.FamilyName + " : " + perto.peca.Symbol.Name, "?")}'{(aninhada != null ? " (aninhada)" : "")} a {perto.dist * MM:0} mm";
            }

            var vistos = new HashSet<long>();
            int k = 0;
            // Nodes with at most one neighbour sort first, so chains are walked from an end rather
            // than from the middle. The id is the tiebreak, which keeps the order repeatable.
            foreach (var inicioId in nos.Keys.OrderBy(id => viz[id].Count > 1 ? 1 : 0).ThenBy(id => id).ToList())
            {
                if (vistos.Contains(inicioId)) continue;
                var trecho = new List<long>(); long? antes = null; long? atual = inicioId;
                // vistos.Add returns false on a node already walked, which ends the walk and stops
                // loops in the graph.
                while (atual.HasValue && vistos.Add(atual.Value))
                {
                    trecho.Add(atual.Value);
                    // Only the first unvisited neighbour is followed, so at a tee the other
                    // branches are left for later starts and print as separate wires.
                    var proximo = viz[atual.Value].Where(v => v != antes && !vistos.Contains(v)).Select(v => (long?)v).FirstOrDefault();
                    antes = atual;
                    atual = proximo;
                }
                var trechos = trecho.Select(id => nos[id]).OfType<Conduit>().ToList();
                // A chain made only of fittings is not a wire and does not advance the counter.
                if (trechos.Count == 0) continue;
                k++;
                // o percurso do FIO inteiro, ponta a ponta
                var percurso = new List<XYZ>();
                // Joins the conduits into one polyline. Each conduit is flipped when its far end
                // is nearer the last point, and its start is added only if it is more than 1 mm
                // from that point. Example: last point (100;0;500); ends (100;0;900) and
                // (100;0;502). They are swapped, (100;0;502) is 2 mm away and is added, then
                // (100;0;900).
                foreach (var c in trechos)
                {
                    var curva = (c.Location as LocationCurve)?.Curve; if (curva == null) continue;
                    var a = inv.OfPoint(curva.GetEndPoint(0)); var z = inv.OfPoint(curva.GetEndPoint(1));
                    if (percurso.Count > 0 && percurso[percurso.Count - 1].DistanceTo(z) < percurso[percurso.Count - 1].DistanceTo(a)) { var t = a; a = z; z = t; }
                    if (percurso.Count == 0 || percurso[percurso.Count - 1].DistanceTo(a) > 1.0 / MM) percurso.Add(a);
                    percurso.Add(z);
                }
                // Type name and diameter come from the first conduit of the wire; the length is
                // the sum of every conduit's length parameter.
                var tipoCnd = Ignorar(() => doc.GetElement(trechos[0].GetTypeId()).Name, "?");
                var diamCnd = Ignorar(() => trechos[0].get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM).AsDouble() * MM, 0);
                sb.AppendLine($"  fio {k} · '{tipoCnd}' Ø{diamCnd:0.#} · {trechos.Count} trecho(s), {trechos.Sum(c => Ignorar(() => c.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH).AsDouble() * MM, 0)):0} mm · " +
                              "de " + Sitio(percurso[0]) + " · até " + Sitio(percurso[percurso.Count - 1]));
                sb.AppendLine("      percurso (X;Y;Z mm): " + string.Join(" → ", percurso.Select(p => $"({p.X*MM:0};{p.Y*MM:0};{p.Z*MM:0})")));
            }
            res.Add($"{k} fio(s) remontado(s)");
        }

        /// <summary>
        /// Connectors of a conduit or of an MEP family instance. Any other element, or a failing
        /// read, gives an empty set, so it simply has no neighbours.
        /// </summary>
        private static ConnectorSet Conectores(Element e)
        {
            try
            {
                if (e is MEPCurve curva) return curva.ConnectorManager.Connectors;
                if (e is FamilyInstance fi && fi.MEPModel?.ConnectorManager != null) return fi.MEPModel.ConnectorManager.Connectors;
            }
            catch { }
            return new ConnectorSet();
        }

        /// <summary>Distância de um ponto à caixa de uma peça (zero se o ponto está dentro dela).</summary>
        private static double Distancia(Element e, XYZ p)
        {
            // Elements without a box get double.MaxValue, which sorts them after every real
            // candidate.
            var b = Ignorar(() => e.get_BoundingBox(null));
            if (b == null) return double.MaxValue;
            // Per-axis gap, clamped at zero inside the box. Example: box X 0…1 and point X 1.5
            // gives dx 0.5, and 0 if X were 0.4.
            double dx = Math.Max(0, Math.Max(b.Min.X - p.X, p.X - b.Max.X));
            double dy = Math.Max(0, Math.Max(b.Min.Y - p.Y, p.Y - b.Max.Y));
            double dz = Math.Max(0, Math.Max(b.Min.Z - p.Z, p.Z - b.Max.Z));
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Prints one line per piece: centre and size in panel axes, the piece's X direction
        /// rotated into panel axes, and the host family when nested. Parameters are added only for
        /// section 3.
        /// </summary>
        private static void Peca(Document doc, Element e, Transform inv, StringBuilder sb, bool comParametros = false)
        {
            if (e == null) return;
            var fi = e as FamilyInstance;
            var c = Centro(e);
            // Without a centre, the coordinates print as "?".
            var local = c == null ? (XYZ)null : inv.OfPoint(c);
            var ebb = Ignorar(() => e.get_BoundingBox(null));
            string tam = ebb == null ? "?" : Tamanho(Local(ebb, inv));
            string eixo = fi == null ? "" : " · eixo X da peça " + V(inv.OfVector(Ignorar(() => fi.GetTransform().BasisX, XYZ.BasisX)));
            string dentroDe = Ignorar(() => (fi?.SuperComponent as FamilyInstance)?.Symbol.FamilyName, null);

            sb.AppendLine($"    [{Cat(e)}] '{FamTipo(doc, e)}' id {e.Id.Value} · centro X {Mm(local?.X)} Y {Mm(local?.Y)} Z {Mm(local?.Z)} · tamanho {tam}{eixo}" +
                          (dentroDe != null ? " · dentro de '" + dentroDe + "'" : "") + " · " +
                          Ignorar(() => fi.Symbol.Family.FamilyPlacementType.ToString(), ""));
            if (!comParametros) return;

            Parametros(e, sb, "      instância");
            Parametros(Ignorar(() => doc.GetElement(e.GetTypeId())), sb, "      tipo");
        }

        /// <summary>
        /// Os parâmetros com valor, em ordem alfabética, sem o ruído comum a toda família; no máximo 60.
        /// </summary>
        private static void Parametros(Element e, StringBuilder sb, string rotulo)
        {
            // The element comes through Ignorar at most call sites, so a null type is silently
            // skipped.
            if (e == null) return;
            var itens = new List<string>();
            foreach (Parameter p in e.Parameters)
            {
                try
                {
                    string nome = p.Definition?.Name ?? "";
                    if (nome.Length == 0 || RUIDO.Contains(nome)) continue;
                    // Text parameters use the raw string; other types use the display value with
                    // units.
                    string valor = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                    if (string.IsNullOrWhiteSpace(valor)) continue;
                    // Line breaks are flattened so the entry stays on the label's single line.
                    itens.Add(nome + "=" + valor.Replace("\r", " ").Replace("\n", " "));
                }
                catch { }
            }
            // Sorted case-insensitively. Only the first 60 print, followed by a count of the rest.
            itens.Sort(StringComparer.OrdinalIgnoreCase);
            if (itens.Count > 0) sb.AppendLine(rotulo + ": " + string.Join(" · ", itens.Take(60)) + (itens.Count > 60 ? $" · … +{itens.Count - 60}" : ""));
        }

        /// <summary>
        /// Prefers the placement point and falls back to the box centre; null when neither is
        /// readable.
        /// </summary>
        private static XYZ Centro(Element e)
        {
            var lp = Ignorar(() => (e.Location as LocationPoint)?.Point);
            if (lp != null) return lp;
            var b = Ignorar(() => e.get_BoundingBox(null));
            return b == null ? null : (b.Min + b.Max) / 2.0;
        }

        /// <summary>
        /// Transforms all eight corners and takes per-axis min and max, so the result is
        /// axis-aligned in the new frame.
        /// </summary>
        private static BoundingBoxXYZ Local(BoundingBoxXYZ bb, Transform inv)
        {
            var cantos = new List<XYZ>();
            foreach (double x in new[] { bb.Min.X, bb.Max.X })
                foreach (double y in new[] { bb.Min.Y, bb.Max.Y })
                    foreach (double z in new[] { bb.Min.Z, bb.Max.Z })
                        cantos.Add(inv.OfPoint(new XYZ(x, y, z)));
            return new BoundingBoxXYZ { Min = new XYZ(cantos.Min(p => p.X), cantos.Min(p => p.Y), cantos.Min(p => p.Z)),
                                        Max = new XYZ(cantos.Max(p => p.X), cantos.Max(p => p.Y), cantos.Max(p => p.Z)) };
        }

        /// <summary>
        /// Inclusive bounds, each widened by folga.
        /// </summary>
        private static bool Dentro(XYZ p, BoundingBoxXYZ b, double folga)
            => p.X >= b.Min.X - folga && p.X <= b.Max.X + folga &&
               p.Y >= b.Min.Y - folga && p.Y <= b.Max.Y + folga &&
               p.Z >= b.Min.Z - folga && p.Z <= b.Max.Z + folga;

        private static string Faixa(BoundingBoxXYZ b) =>
            $"X {Mm(b.Min.X)}…{Mm(b.Max.X)} · Y {Mm(b.Min.Y)}…{Mm(b.Max.Y)} · Z {Mm(b.Min.Z)}…{Mm(b.Max.Z)} mm ({Tamanho(b)})";
        /// <summary>
        /// Width × depth × height in panel axes, rounded to whole millimetres.
        /// </summary>
        private static string Tamanho(BoundingBoxXYZ b) => $"{(b.Max.X - b.Min.X) * MM:0}×{(b.Max.Y - b.Min.Y) * MM:0}×{(b.Max.Z - b.Min.Z) * MM:0} mm (L×P×A)";
        /// <summary>
        /// Invariant culture with no decimals, so values print the same on any system locale.
        /// </summary>
        private static string Mm(double? v) => v == null ? "?" : (v.Value * MM).ToString("0", INV);
        /// <summary>
        /// Origin converted from feet to metres with three decimals, unlike the millimetre values
        /// elsewhere.
        /// </summary>
        private static string P(XYZ p) => p == null ? "?" : $"({p.X*0.3048:0.000}; {p.Y*0.3048:0.000}; {p.Z*0.3048:0.000})";
        private static string V(XYZ v) => v == null ? "?" : $"({v.X:0.##}; {v.Y:0.##}; {v.Z:0.##})";
        private static string Cat(Element e) => e == null ? "" : Ignorar(() => e.Category?.Name, "?") ?? "?";

        /// <summary>
        /// Invariant culture for number output and for Ordem's parsing.
        /// </summary>
        private static readonly CultureInfo INV = CultureInfo.InvariantCulture;

        // o que NÃO entra no DIAGNÓSTICO: é ruído (igual em toda família, não define a peça).
        private static readonly HashSet<string> RUIDO = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Fase de criação", "Fase de demolição", "Imagem", "Comentários", "Marca", "Nível", "Família",
            "Tipo", "Família e tipo", "Nome do tipo", "Categoria", "Area", "Área", "Volume",
            "Hospedeiro", "Id do tipo", "Projeto"
        };

        // palavras que marcam uma família de quadro/componente na seção 5
        private static readonly string[] PALAVRAS = { "DISJUNTOR", "DPS", "IDR", "DIFERENCIAL", "TRILHO", "DIN", "PENTE", "BARRAMENTO", "BARRA", "BORNE", "CONECTOR", "QUADRO", "QDC", "QDFL", "CAIXA", "DR " };

        /// <summary>
        /// FormD decomposition splits accented letters into base letter plus combining mark.
        /// Dropping the marks and upper-casing turns "Proteção" into "PROTECAO", matching the
        /// accent-free keywords.
        /// </summary>
        private static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var d = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (char ch in d)
                if (char.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(char.ToUpperInvariant(ch));
            return sb.ToString();
        }

        /// <summary>
        /// Returns padrao on any exception. A null returned by f is passed through unchanged, so
        /// callers still check for null or use ??.
        /// </summary>
        private static T Ignorar<T>(Func<T> f, T padrao = default(T)) { try { return f(); } catch { return padrao; } }

        /// <summary>
        /// Family and type for instances. Otherwise the type element's name, falling back to the
        /// element's own name only when that lookup throws.
        /// </summary>
        private static string FamTipo(Document doc, Element e)
        {
            var fi = e as FamilyInstance;
            if (fi != null) return Ignorar(() => fi.Symbol.FamilyName + " : " + fi.Symbol.Name, "?");
            return Ignorar(() => doc.GetElement(e.GetTypeId())?.Name, e.Name);
        }

        // número do circuito ("1,3" → 1) para ordenar; sem número vai para o fim.
        private static double Ordem(string s) => double.TryParse((s ?? "").Split(',')[0].Trim(),
            System.Globalization.NumberStyles.Float, INV, out var d) ? d : 1e9;
    }
}
