/*
 * Maps where each breaker position of a panel family instance really lands, using Revit edits that
 * are always rolled back. MapearPosicoes loads one probe part into one position at a time and
 * reads back the part's box. It then groups the positions into rails and modules, stores the map
 * in Mapas and writes it with GravarSonda. MedirTipos needs such a map, with its Vagas and Passo,
 * to measure how many modules each part type spans, and it caches the results in Medidas under the
 * same panel key. DescreverMapa renders the map as text. The last two methods set a busbar
 * parameter and list usable comb sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DalreTor.Services
{
    /// <summary>
    /// Bridge between the wiring engine and Revit.
    /// Revit's API is single-threaded — every method here must be called on the UI thread.
    /// </summary>
    public static partial class FiacaoRevit
    {
        /// <summary>Sonda o quadro (uma transação, revertida): carrega um disjuntor em cada posição, uma por vez, e mede onde ele fica.</summary>
        public static MapaQuadro MapearPosicoes(Document doc, FamilyInstance quadro)
        {
            var m = new MapaQuadro();
            // pos maps each position name to the type parameter whose element id picks the part
            // loaded there; with no such parameters only a reading is returned.
            var pos = Montador.Posicoes(quadro);
            if (pos.Count == 0)
            {
                m.Leitura = "o quadro não tem posições (parâmetros de tipo de família)";
                return m;
            }

            List<Peca> cat = Montador.Catalogo(doc, quadro, pos);
            // Probe candidates are up to two single-pole breakers (lowest Nota, then A) plus one
            // DPS, deduplicated by element id so no symbol is tried twice.
            List<FamilySymbol> disjuntores = cat.Where(p => p.Tipo == TipoPeca.Disjuntor && p.Polos == 1)
                .OrderBy(p => p.Nota).ThenBy(p => p.A).Select(p => p.S).Take(2)
                .Concat(cat.Where(p => p.Tipo == TipoPeca.Dps).OrderBy(p => p.Nota).Select(p => p.S).Take(1))
                .GroupBy(x => x.Id.Value).Select(g => g.First()).ToList();
            // When a Livre part exists it fills every position during the probe, so the part being
            // probed is the only breaker shown.
            FamilySymbol livre = cat.Where(p => p.Tipo == TipoPeca.Livre).OrderBy(p => p.Nota).Select(p => p.S).FirstOrDefault();
            // Picks the multipole breaker with the most poles, ties broken by lowest Nota; it is
            // probed once later to see which way it grows.
            FamilySymbol multi = cat.Where(p => p.Tipo == TipoPeca.Disjuntor && p.Polos >= 2)
                .OrderByDescending(p => p.Polos).ThenBy(p => p.Nota).Select(p => p.S).FirstOrDefault();
            if (disjuntores.Count == 0)
            {
                m.Leitura = "a família do quadro não aceita monopolar nem DPS — não deu para sondar as posições";
                return m;
            }

            Transform world = quadro.GetTransform();
            Transform inv = world.Inverse;
            // Positions are probed by the trailing number of their name, so "P2" comes before
            // "P10"; names without a trailing number sort as 0, then alphabetically.
            List<string> ordem = pos.Keys.OrderBy(k =>
            {
                var mm = System.Text.RegularExpressions.Regex.Match(k, @"\d+$");
                return mm.Success ? int.Parse(mm.Value) : 0;
            }).ThenBy(k => k).ToList();
            // The original ids are kept so a position can be reset when there is no Livre part.
            var orig = pos.ToDictionary(kv => kv.Key, kv => kv.Value.AsElementId());
            var ctx = new ContextoQuadro { quadro = quadro, doc = doc, livre = livre, orig = orig, pos = pos, m = m, inv = inv };

            var achada = new Dictionary<string, (P3 origem, P3 min, P3 max)>();
            var naoAchou = new List<string>();
            P3? mMin = null, mMax = null;   // extremos do multipolar, quando ele coube
            string multiEm = null;          // posição onde o multipolar foi sondado
            Autodesk.Revit.DB.Transaction txAberta = null;                        // transação só da sonda, desfeita no fim
            SubTransaction tx = null;
            try
            {
                // Inside an already open transaction a SubTransaction is used, otherwise a
                // Transaction of its own; the finally rolls back whichever was started, so the
                // model ends unchanged.
                if (doc.IsModifiable) { tx = new SubTransaction(doc); tx.Start(); }
                else { txAberta = new Autodesk.Revit.DB.Transaction(doc, "Quadro 3D: sonda das posições"); txAberta.Start(); }
                // as posições ficam com a peça livre enquanto a sonda passa por elas
                if (livre != null)
                    foreach (Parameter par in pos.Values)
                        try { if (par.AsElementId() != livre.Id) par.Set(livre.Id); } catch { }
                foreach (string nome in ordem)
                {
                    // o primeiro tipo aceito nesta posição fica valendo
                    string erro = "";
                    // The finally resets the position after every attempt, including the accepted
                    // one, so at most one position holds a probe at any time.
                    foreach (FamilySymbol sonda in disjuntores)
                    {
                        try
                        {
                            if (!sonda.IsActive) sonda.Activate();
                            if (!pos[nome].Set(sonda.Id)) { erro = "o Revit recusou '" + sonda.Name + "'"; continue; }
                            doc.Regenerate();                                        // sem isso o bounding box vem desatualizado
                            var art = ctx.LimitesDoTipo(sonda);
                            if (art != null) { achada[nome] = art.Value; break; }     // aceito nesta tentativa
                            erro = "'" + sonda.Name + "' não apareceu entre as peças do quadro";
                        }
                        catch (Exception e) { erro = e.Message; }
                        finally { pos[nome].Set(livre?.Id ?? orig[nome]); }          // volta antes da próxima tentativa
                    }
                    // Only the last candidate's error is reported for a position where none fit.
                    if (!achada.ContainsKey(nome)) naoAchou.Add(nome + ": " + erro);
                }
                // o multipolar é sondado numa só posição, para medir para onde ele cresce
                if (multi != null && achada.Count > 0)
                {
                    // a posição com o centro mais perto de X = 0
                    multiEm = ctx.multiEm = achada.OrderBy(kv => Math.Abs((kv.Value.min.X + kv.Value.max.X) / 2.0)).First().Key;
                    // The multipole part stays loaded until the rollback; its extremes are later
                    // compared with the single-module box of the chosen position.
                    if (!multi.IsActive) multi.Activate();
                    if (pos[multiEm].Set(multi.Id))
                    {
                        doc.Regenerate();
                        var art = ctx.LimitesDoTipo(multi);
                        if (art != null) { mMin = art.Value.min; mMax = art.Value.max; }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure mid-probe keeps every position already found, and the message becomes
                // the start of the reading.
                m.Leitura = "sonda: " + e.Message;
            }
            finally
            {
                // Rollback errors are swallowed so the measurements already taken are still turned
                // into a map.
                try { if (tx != null) tx.RollBack(); else txAberta?.RollBack(); } catch { }
            }

            // At most five missing positions are listed by name; an ellipsis marks that there are
            // more.
            if (naoAchou.Count > 0)
                m.Leitura = (m.Leitura.Length > 0 ? m.Leitura + " · " : "")
                          + $"não achei {naoAchou.Count}: " + string.Join("; ", naoAchou.Take(5))
                          + (naoAchou.Count > 5 ? "…" : "");
            if (achada.Count == 0)
            {
                if (m.Leitura.Length == 0) m.Leitura = "a sonda não achou nenhuma posição";
                return m;
            }

            // frente da família: para que lado do Y as peças ficam em relação à origem delas
            int acima = achada.Values.Count(v => (v.min.Y + v.max.Y) / 2.0 - v.origem.Y > 5);
            int abaixo = achada.Values.Count(v => (v.min.Y + v.max.Y) / 2.0 - v.origem.Y < -5);
            m.FrenteMaisY = acima > abaixo && !pos.Keys.Any(k => Montador.Norm(k) == "DISJUNTOR GERAL");

            // tudo em coordenadas locais do quadro
            foreach (var kv in achada)
            {
                // Orientar can swap which corner is smaller, so X and Y are reordered here, while
                // Z is taken from a and b as given.
                P3 a = ctx.Orientar(kv.Value.min), b = ctx.Orientar(kv.Value.max);
                m.Vagas.Add(new MapaQuadro.Vaga
                {
                    Nome = kv.Key,
                    Origem = ctx.Orientar(kv.Value.origem),
                    Min = new P3(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), a.Z),
                    Max = new P3(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), b.Z),
                });
            }

            // passo = a largura mediana das peças sondadas
            List<double> larguras = m.Vagas.Select(v => v.Max.X - v.Min.X).OrderBy(x => x).ToList();
            // Median width: widths 17, 18, 18, 36 give index 2, so 18. A median of 5 or less
            // leaves Passo unchanged.
            if (larguras.Count > 0 && larguras[larguras.Count / 2] > 5) m.Passo = larguras[larguras.Count / 2];

            // trilhos = fileiras de posições à mesma altura, de cima para baixo
            var trilhos = new List<List<MapaQuadro.Vaga>>();
            // Positions are visited from highest centre Z downward. Each joins the first rail
            // whose first member's centre Z is within 25, otherwise it starts a new rail, so rail
            // 1 is the top one.
            foreach (var v in m.Vagas.OrderByDescending(x => (x.Min.Z + x.Max.Z) / 2.0))
            {
                var t = trilhos.FirstOrDefault(x => Math.Abs((x[0].Min.Z + x[0].Max.Z) / 2.0
                                                          - (v.Min.Z + v.Max.Z) / 2.0) < 25);
                if (t == null) trilhos.Add(t = new List<MapaQuadro.Vaga>());
                t.Add(v);
            }
            for (int i = 0; i < trilhos.Count; i++)
            {
                var ini = trilhos[i].Min(v => v.CentroX);
                foreach (var v in trilhos[i])
                {
                    v.Trilho = i + 1;
                    // Module is 1 plus the rounded offset from the rail's leftmost centre, in
                    // steps. With Passo 18 and centres 9, 27 and 63, the modules are 1, 2 and 4.
                    v.Modulo = 1 + (int)Math.Round((v.CentroX - ini) / m.Passo);
                }
            }
            m.Vagas.Sort((a, b) => a.Trilho != b.Trilho ? a.Trilho.CompareTo(b.Trilho)
                                                        : a.Modulo.CompareTo(b.Modulo));

            if (mMin.HasValue && multiEm != null)
            {
                // alvo is the first position, in rail/module order, that EhVagaMulti accepts.
                var alvo = m.Vagas.FirstOrDefault(ctx.EhVagaMulti);
                if (alvo != null)
                {
                    P3 a = ctx.Orientar(mMin.Value), b = ctx.Orientar(mMax.Value);
                    double lo = Math.Min(a.X, b.X), hi = Math.Max(a.X, b.X);
                    // Gives 1 when the multipole part's left edge matches the single one within 2
                    // and it reaches more than 2 past the right edge, and -1 for the mirror case.
                    // Example: single 0…18 and multi 0…54 give 1.
                    m.Cresce = Math.Abs(lo - alvo.Min.X) < 2 && hi > alvo.Max.X + 2 ? 1
                             : Math.Abs(hi - alvo.Max.X) < 2 && lo < alvo.Min.X - 2 ? -1 : 0;
                    m.Multipolar = $"{multi.FamilyName} : {multi.Name} em '{multiEm}' · X {lo:0}…{hi:0}"
                                 + $" (a de 1 módulo: {alvo.Min.X:0}…{alvo.Max.X:0})";
                }
            }

            // The reading names only the first candidate, even when another candidate was the one
            // accepted in some positions.
            m.Leitura = $"{m.Vagas.Count} de {pos.Count} posição(ões) achadas, uma por vez (com '{disjuntores[0].Name}')"
                      + (m.Leitura.Length > 0 ? " · " + m.Leitura : "");
            // The new map replaces any cached one for this panel key, and measurements tied to the
            // old map are dropped before the probe is written out.
            string kQ = ChaveDoMapa(quadro);
            Mapas[kQ] = m;
            LidoDoDisco.Add(kQ);
            foreach (string id in Medidas.Keys.Where(id => id.StartsWith(kQ + "|", StringComparison.OrdinalIgnoreCase)).ToList())
                Medidas.Remove(id);                               // mapa novo: as medidas antigas deste quadro não valem mais
            GravarSonda(quadro);
            return m;
        }

        /// <summary>
        /// Medida de cada tipo de peça no quadro: <c>módulos</c> — quantos módulos a peça ocupa — e
        /// <c>posição</c> — em qual desses módulos fica a posição em que ela foi carregada.
        /// </summary>
        public static Dictionary<long, (int modulos, int posicao)> MedirTipos(Document doc, FamilyInstance quadro,
                                                                               MapaQuadro m, IEnumerable<FamilySymbol> tipos)
        {
            var res = new Dictionary<long, (int, int)>();
            // Null entries are dropped, and types are made distinct by element id.
            List<FamilySymbol> porTipo = tipos.Where(x => x != null)
                                              .GroupBy(x => x.Id.Value)
                                              .Select(g => g.First())
                                              .ToList();
            if (porTipo.Count == 0 || m.Vagas.Count == 0) return res;

            string kQ = ChaveDoMapa(quadro);
            // The saved probe is read before the cache lookup when no saved map is found, so the
            // Medidas entries it holds can be consulted.
            if (MapaSalvo(quadro) == null) LerSonda(quadro);
            // cache por tipo da família — a medida depende do quadro, não do pedido
            foreach (FamilySymbol s in porTipo.ToList())
                if (Medidas.TryGetValue(kQ + "|" + s.UniqueId, out var em)) { res[s.Id.Value] = em; porTipo.Remove(s); }
            if (porTipo.Count == 0) return res;

            var pos = Montador.Posicoes(quadro);
            List<Peca> todos = Montador.Catalogo(doc, quadro, pos);
            FamilySymbol livreQ = todos.Where(p => p.Tipo == TipoPeca.Livre)
                                       .OrderBy(p => p.Nota).Select(p => p.S).FirstOrDefault();
            var cv = new ContextoVagas { pos = pos, m = m };
            // Only positions that TemPosicao accepts are used, ordered by rail then X; the first,
            // top-left one is where every type is measured.
            List<MapaQuadro.Vaga> ordenadas = m.Vagas
                .Where(cv.TemPosicao)
                .OrderBy(v => v.Trilho).ThenBy(v => v.CentroX)
                .ToList();
            if (ordenadas.Count == 0) return res;

            Transform inv = quadro.GetTransform().Inverse;
            MapaQuadro.Vaga vaga = ordenadas[0];
            ElementId orig = pos[vaga.Nome].AsElementId();

            Autodesk.Revit.DB.Transaction txAberta = null;
            SubTransaction tx = null;
            try
            {
                if (doc.IsModifiable) { tx = new SubTransaction(doc); tx.Start(); }
                else { txAberta = new Autodesk.Revit.DB.Transaction(doc, "Quadro 3D: medida das peças"); txAberta.Start(); }
                if (livreQ != null)
                    foreach (Parameter par in pos.Values)
                        try { if (par.AsElementId() != livreQ.Id) par.Set(livreQ.Id); } catch { }
                foreach (FamilySymbol s in porTipo)
                {
                    try
                    {
                        if (!s.IsActive) s.Activate();
                        if (!pos[vaga.Nome].Set(s.Id)) continue;
                        doc.Regenerate();
                        // Looks for the panel subcomponent of the loaded type and uses the first
                        // one with a bounding box; the part is brought into the same local frame
                        // as the map.
                        foreach (ElementId i in quadro.GetSubComponentIds())
                        {
                            FamilyInstance fi = doc.GetElement(i) as FamilyInstance;
                            if (fi == null || fi.Symbol.Id != s.Id) continue;
                            BoundingBoxXYZ b = fi.get_BoundingBox(null);
                            if (b == null) continue;
                            Local(b, inv, out P3 p0, out P3 p1);               // coordenadas locais do quadro
                            P3 a = cv.Orientar(p0), z = cv.Orientar(p1);
                            double lo = Math.Min(a.X, z.X), hi = Math.Max(a.X, z.X);
                            // md is the width in steps, at least 1. po is which of those modules
                            // holds the position. Example: Passo 18 and part -18…36 give md 3; a
                            // position centre at 9 gives (9+18-9)/18 = 1, the middle module.
                            int md = Math.Max(1, (int)Math.Round((hi - lo) / m.Passo));
                            int po = Math.Max(0, Math.Min(md - 1, (int)Math.Round((vaga.CentroX - lo - m.Passo / 2) / m.Passo)));
                            res[s.Id.Value] = (md, po);
                            Medidas[kQ + "|" + s.UniqueId] = (md, po);  // cache por quadro
                            break;
                        }
                    }
                    catch { }
                    finally { try { pos[vaga.Nome].Set(livreQ?.Id ?? orig); } catch { } }
                }
            }
            catch { }
            finally
            {
                try { if (tx != null) tx.RollBack(); else txAberta?.RollBack(); } catch { }
            }
            // The probe is written even when no new measurement was added.
            GravarSonda(quadro);                              // grava as medidas novas
            return res;
        }

        // Resumo do mapa: frente da família, trilhos, módulo e para onde o multipolar cresce.
        public static string DescreverMapa(MapaQuadro m)
        {
            var sb = new StringBuilder();
            sb.AppendLine("  sonda: " + m.Leitura);
            // With no positions found, only the reading line is returned.
            if (m.Vagas.Count == 0) return sb.ToString();
            sb.AppendLine($"  frente da família: {(m.FrenteMaisY ? "+Y (o plugin gira 180°)" : "−Y")}"
                        + $" · {m.Trilhos} trilho(s) · módulo de {m.Passo:0.#} mm · "
                        + "multipolar cresce " + (m.Cresce > 0 ? "para a DIREITA (a posição é o módulo da esquerda dele)"
                                       : m.Cresce < 0 ? "para a ESQUERDA (a posição é o módulo da direita dele)"
                                       : "para os dois lados / não deu para saber"));
            if (m.Multipolar.Length > 0) sb.AppendLine("    (" + m.Multipolar + ")");
            // Groups follow the order of Vagas, which MapearPosicoes sorts by rail then module.
            foreach (var grupo in m.Vagas.GroupBy(v => v.Trilho))
            {
                sb.AppendLine($"  trilho {grupo.Key} (Z {grupo.Min(v => v.Min.Z):0}…{grupo.Max(v => v.Max.Z):0}): "
                            + $"{grupo.Count()} posição(ões), da esquerda para a direita de quem olha:");
                sb.AppendLine("    " + string.Join(" · ", grupo.Select(v =>
                      $"m{v.Modulo} = {v.Nome} (X {v.Min.X:0}…{v.Max.X:0})")));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns true when "Diminuir barramento" already equals d or the set succeeds. It returns
        /// false for a missing or read-only parameter, a storage type other than integer or double,
        /// or an exception; doubles are compared within 1e-9.
        /// </summary>
        private static bool DefinirDiminuir(FamilyInstance fi, int d)
        {
            Parameter par = fi?.LookupParameter("Diminuir barramento");
            if (par == null || par.IsReadOnly) return false;
            try
            {
                if (par.StorageType == StorageType.Integer)
                    return par.AsInteger() == d || par.Set(d);
                if (par.StorageType == StorageType.Double)
                    return Math.Abs(par.AsDouble() - d) < 1e-9 || par.Set((double)d);
            }
            catch { }
            return false;
        }

        public static Dictionary<int, (int, int)> PinosQueFuncionam(Document doc, FamilyInstance quadro, int fases, int de = 2, int ate = 12)
        {
            // When a comb family is found, each size n from 1 to Maximo(fases) that Escolher can
            // serve maps to (n plus slack, slack); null is returned when no size works.
            FamiliaPente familia = FamiliaPente.Achar(doc);
            if (familia != null)
            {
                var res = new Dictionary<int, (int, int)>();
                for (int n = 1; n <= familia.Maximo(fases); n++)
                {
                    if (familia.Escolher(fases, n, out int folga) != null)
                        res[n] = (n + folga, folga);
                }
                return res.Count > 0 ? res : null;
            }
            if (PenteRalnetix.Tipo(doc) == null) return null;
            // When no FamiliaPente is found but VelleNor has a type, every size from 1 to 24 is
            // offered with no slack. The de and ate arguments are not used on either path.
            return Enumerable.Range(1, 24).ToDictionary(n => n, n => (n, 0));
        }
    }
}
