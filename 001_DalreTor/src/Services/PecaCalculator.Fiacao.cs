/*
 * Builds conduit-wiring text and room names for Revit elements and writes them into text
 * parameters. Material descriptions decide exclusion checks (EhNaoListar,
 * TemAninhadaComDescricao). PreencherFiacaoCalculada groups connected conduits and fittings into
 * segments by breadth-first search over a supplied adjacency map. It sums conduit lengths and
 * estimated fitting arc lengths and adds the dominant diameter and material. It then appends a
 * per-gauge cable summary read from count parameters on the conduit, or on a nearby conduit for a
 * fitting. PreencherAmbientes writes room names, asking Revit first and falling back to
 * point-in-room tests; the cable key table is built once and cached in a static field.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace DalreTor.Services
{
    // Cálculo de fiação de eletroduto/eletrocalha + ambiente.
    public partial class PecaCalculator
    {
        // modelo: descrição do material do tipo do componente (padrão) ou da instância; fallback anotação.
        string DescricaoMaterial(Element e)
        {
            // A null element gives an empty string. Lookup order is the type's "Descrição do
            // Material", then the instance's own, then the type's built-in model description; the
            // result is trimmed and never null.
            if (e == null) return string.Empty;
            Element tipo = _doc.GetElement(e.GetTypeId());
            string d = tipo != null ? LerValor(LookupFlex(tipo, "Descrição do Material")) : string.Empty;
            if (string.IsNullOrWhiteSpace(d)) d = LerValor(LookupFlex(e, "Descrição do Material"));
            // Only family instances with a resolvable type reach the built-in description
            // fallback.
            if (string.IsNullOrWhiteSpace(d) && e is FamilyInstance && tipo != null)
                d = LerValor(tipo.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION));
            return (d ?? string.Empty).Trim();
        }
        // aninhada com descrição relevante = o conjunto não é o item real
        bool TemAninhadaComDescricao(Element e)
        {
            // Returns true at the first nested subcomponent whose description is non-empty and is
            // not the "Não Listar" marker. Any API exception while reading subcomponents ends the
            // scan with false.
            try
            {
                var fi = e as FamilyInstance;
                if (fi == null) return false;
                var sub = fi.GetSubComponentIds();
                if (sub == null) return false;
                foreach (var sid in sub)
                {
                    Element s = _doc.GetElement(sid);
                    if (s == null) continue;
                    string d = DescricaoMaterial(s);
                    // Both sides pass through Normalizar, so the marker is compared in the same
                    // form as the description.
                    if (d.Length > 0 && Normalizar(d) != Normalizar("Não Listar")) return true;
                }
            }
            catch { }
            return false;
        }
        // exclusão global, uma fonte só: descrição "Não Listar" (ou "Não Incluir") exclui;
        // fallback: família/tipo 'POSIÇÃO LIVRE'.
        bool EhNaoListar(Element e)
        {
            // An empty description skips the marker test and goes straight to the name fallback.
            string d = DescricaoMaterial(e);
            if (d.Length > 0)
            {
                string n = Normalizar(d);
                if (n == Normalizar("Não Listar") || n == Normalizar("Não Incluir")) return true;
            }
            // The literal is already in normalized form, so the family or type name must normalize
            // to text containing it.
            return Normalizar(NomeFamilia(e)).Contains("posicaolivre") || Normalizar(NomeTipo(e)).Contains("posicaolivre");
        }
        static double ComprimentoCurvaFitting(Element e)
        {
            try
            {
                // curva só pelos 2 conectores extremos (T/cruz têm mais)
                var m = (e as FamilyInstance)?.MEPModel?.ConnectorManager;
                if (m == null) return 0;
                var cons = m.Connectors.Cast<Connector>().ToList();
                // Only two-connector fittings get a length; tees, crosses and fittings without a
                // connector manager count as 0.
                if (cons.Count != 2) return 0;
                XYZ p1 = cons[0].Origin, p2 = cons[1].Origin;
                double chord = p1.DistanceTo(p2);
                if (chord < 1e-9) return 0;
                // Connector Z axes point out of the fitting, so a straight coupling has an angle
                // of π (arc 0) and a 90° elbow has π/2.
                double turn = cons[0].CoordinateSystem.BasisZ.AngleTo(cons[1].CoordinateSystem.BasisZ);
                double arc = Math.PI - turn;
                // Arc length from chord uses L = c·θ/(2·sin(θ/2)). For a 90° elbow θ = π/2, giving
                // c·1.5708/1.4142 ≈ 1.111·c. Near-straight fittings use the chord itself to avoid
                // dividing by sin(0).
                double len = arc < 1e-4 ? chord : (chord * arc / (2 * Math.Sin(arc / 2)));
                // Converts from Revit internal feet to meters; any exception makes the whole
                // length 0.
                return UnitUtils.ConvertFromInternalUnits(len, UnitTypeId.Meters);
            }
            catch { return 0; }
        }
        /// <summary>
        /// Accumulates meters per description in a slot laid out as [meters, gauge, type index].
        /// Only the first call for a description sets gauge and index; later calls add length only.
        /// Non-positive lengths are ignored.
        /// </summary>
        static void AddCabo(Dictionary<string, double[]> cabos, string desc, double bitola, int tipoIdx, double metros)
        {
            if (metros <= 0) return;
            double[] slot;
            if (cabos.TryGetValue(desc, out slot)) { slot[0] += metros; return; }
            cabos[desc] = new[] { metros, bitola, tipoIdx };
        }
        static string[,] ChavesCabo()
        {
            // The table is built on first use and reused. Each key is the normalized
            // "<gauge>mm²_<type name>", matching how parameter names are normalized in
            // MapaParamsNorm.
            if (_chavesCabo == null)
            {
                var ch = new string[BITOLAS_CABO.Length, TIPOS_CABO.Length];
                for (int b = 0; b < BITOLAS_CABO.Length; b++)
                    for (int t = 0; t < TIPOS_CABO.Length; t++)
                        ch[b, t] = Normalizar(BITOLAS_CABO[b] + "mm²_" + TIPOS_CABO[t].Nome);
                _chavesCabo = ch;
            }
            return _chavesCabo;
        }
        // mapa nome normalizado -> parâmetro (1ª ocorrência = instância; depois tipo)
        static Dictionary<string, Parameter> MapaParamsNorm(Element e)
        {
            // Parameters with an empty normalized name are skipped. When two parameters normalize
            // to the same name, the first one iterated wins. An exception mid-iteration returns
            // whatever was collected so far.
            var mapa = new Dictionary<string, Parameter>();
            try
            {
                foreach (Parameter p in e.Parameters)
                {
                    string n = Normalizar(p?.Definition?.Name ?? string.Empty);
                    if (n.Length > 0 && !mapa.ContainsKey(n)) mapa[n] = p;
                }
            }
            catch { }
            return mapa;
        }
        // quantidade inteira de um cabo (bitola b, modalidade t) via o mapa
        static int ContagemCabo(Dictionary<string, Parameter> mapa, int b, int t)
        {
            Parameter p;
            // A missing parameter or one without a numeric value counts as 0. Math.Round uses
            // banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4.
            double? v = mapa.TryGetValue(ChavesCabo()[b, t], out p) ? ValorNum(p) : null;
            return v.HasValue ? (int)Math.Round(v.Value) : 0;
        }
        // Quantidades gravadas por tipo de cabo e bitola são autoritativas
        // para calcular o comprimento da fiação (cada quantidade x comprimento do eletroduto).
        void AgregarCabos(Element cond, double metros, Dictionary<string, double[]> cabos)
        {
            // For each gauge × cable type with a positive count, adds count × conduit length. For
            // example, 3 cables on a 12.5 m conduit give 37.5 m. Types sharing a Sigla and gauge
            // merge into one entry.
            if (metros <= 0) return;
            var mapa = MapaParamsNorm(cond);
            for (int b = 0; b < BITOLAS_CABO.Length; b++)
            {
                string bitola = BITOLAS_CABO[b];
                double bVal = ParseBitola(bitola);
                for (int t = 0; t < TIPOS_CABO.Length; t++)
                {
                    int q = ContagemCabo(mapa, b, t);
                    if (q <= 0) continue;
                    AddCabo(cabos, TIPOS_CABO[t].Sigla + " - " + bitola + " mm²", bVal,
                        TIPOS_CABO[t].Idx, q * metros);
                }
            }
        }
        // Eletroduto conectado diretamente ao fitting: o dono do conector pode ser o conduíte
        // ou outro fitting (conduíte→conduíte, conduíte→fitting→conduíte, etc.). Desce pelos
        // fittings até achar um conduíte; devolve null se não chega a nenhum.
        Element ConduiteAdjacente(Element fitting)
        {
            try
            {
                // The first pass returns the first conduit directly connected. It records adjacent
                // fittings so the second pass can look one hop further. Deeper chains are not
                // followed, and any exception returns null.
                var fitsVistos = new List<Element>();
                var cm0 = (fitting as FamilyInstance)?.MEPModel?.ConnectorManager;
                if (cm0 != null)
                    foreach (Connector conn in cm0.Connectors)
                        foreach (Connector r in conn.AllRefs)
                        {
                            Element owner = r.Owner;
                            // Skips the fitting's own connectors, which can appear among the
                            // references.
                            if (owner == null || owner.Id == fitting.Id) continue;
                            if (owner is Conduit c) return c;
                            if (IsFitting(owner)) fitsVistos.Add(owner);
                        }
                // nível 2: fitting ligado a outro fitting que por sua vez toca um conduíte
                foreach (Element f in fitsVistos)
                {
                    var cm = (f as FamilyInstance)?.MEPModel?.ConnectorManager;
                    if (cm == null) continue;
                    foreach (Connector conn in cm.Connectors)
                        foreach (Connector r in conn.AllRefs)
                        {
                            if (r.Owner is Conduit c && c.Id != f.Id) return c;
                        }
                }
            }
            catch { }
            return null;
        }
        static double ParseBitola(string b)
        {
            double v;
            // A comma decimal is turned into a dot and parsed invariantly, so "2,5" gives 2.5.
            // Null or unparsable text gives 0.
            return double.TryParse((b ?? "").Replace(",", "."), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0;
        }
        // PT-BR compacto: uma linha por bitola "bitola mm²: nF+nN+...", linhas separadas por \n (célula).
        // Modalidades 0-2: "F" (ou "FA"/"FB"/"FC" quando há mais de uma delas); 3: "N"; 4: "R"; demais: "T".
        public string MontarResumoFiacao(Element cond)
        {
            // Example: for gauge "2,5" with 2 cables of index 0, 1 of index 3 and 1 of index 5,
            // the line is "2,5mm²: 2F+1N+1T". If indices 0 and 1 both occur, they become "FA" and
            // "FB". Gauges with no counts add no line, so a conduit without counts yields an empty
            // string.
            if (cond == null) return string.Empty;
            var mapa = MapaParamsNorm(cond);
            var linhas = new List<string>();
            for (int b = 0; b < BITOLAS_CABO.Length; b++)
            {
                var porTipo = new Dictionary<int, int>();
                for (int t = 0; t < TIPOS_CABO.Length; t++)
                {
                    int q = ContagemCabo(mapa, b, t);
                    // Keyed by Idx, so two cable types with the same Idx overwrite each other's
                    // count.
                    if (q > 0) porTipo[TIPOS_CABO[t].Idx] = q;
                }
                if (porTipo.Count == 0) continue;
                // Counts how many distinct phase indices (0–2) are present; this decides whether
                // letters are appended.
                int kTot = porTipo.Keys.Count(k => k <= 2);
                var cats = new List<string>();
                // Output order follows TIPOS_CABO, not the numeric index order.
                foreach (var tp in TIPOS_CABO)
                {
                    int n;
                    if (!porTipo.TryGetValue(tp.Idx, out n)) continue;
                    string s;
                    if (tp.Idx <= 2) s = kTot <= 1 ? "F" : "F" + "ABC"[tp.Idx];
                    else if (tp.Idx == 3) s = "N";
                    else if (tp.Idx == 4) s = "R";
                    else s = "T";
                    cats.Add(n + s);
                }
                linhas.Add(BITOLAS_CABO[b] + "mm²: " + string.Join("+", cats));
            }
            return string.Join("\n", linhas);
        }
        // Segmentos por eletroduto: cada conjunto de eletrodutos e/ou conexões ligados entre si
        // (a outros eletrodutos ou conexões) vira UM segmento, e cada elemento do conjunto leva o
        // mesmo valor — o comprimento total do conjunto, não o comprimento de uma única peça.
        // Ex.: conexão + eletroduto + uma segunda conexão ligados em série = 1 segmento só,
        // todas as 3 peças com a mesma quantidade.
        int PreencherFiacaoCalculada(List<Element> elementos, Dictionary<ElementId, HashSet<ElementId>> adj)
        {
            int n = 0;
            // ToDictionary throws on a repeated id, so the list must hold each element once.
            var porId = elementos.ToDictionary(e => e.Id, e => e);
            var cacheResumo = new Dictionary<ElementId, string>();
            // Keyed by type id, so every conduit of one type shares a single MaterialDoEletroduto
            // call.
            var cacheMat = new Dictionary<ElementId, string>();
            // resumo da fiação sempre do eletroduto (o próprio ou o da ponta da conexão).
            string ResumoDe(Element cond)
            {
                if (cond == null) return string.Empty;
                string s;
                if (!cacheResumo.TryGetValue(cond.Id, out s)) { s = MontarResumoFiacao(cond); cacheResumo[cond.Id] = s; }
                return s;
            }
            string MaterialCache(Element cond)
            {
                ElementId tid = cond.GetTypeId();
                string s;
                if (!cacheMat.TryGetValue(tid, out s)) { s = MaterialDoEletroduto(cond); cacheMat[tid] = s; }
                return s;
            }
            // Only conduits and fittings from this list take part. A link that passes through any
            // other element does not join segments.
            var elemIds = new HashSet<ElementId>(elementos.Where(e => IsConduit(e) || IsFitting(e)).Select(e => e.Id));
            var segDe = new Dictionary<ElementId, int>();
            var segMembros = new List<List<ElementId>>();
            var visitados = new HashSet<ElementId>();
            foreach (ElementId start in elemIds)
            {
                // Ids are marked when first enqueued, so each element lands in exactly one
                // segment. An element with no adjacency entry forms a segment of its own.
                if (!visitados.Add(start)) continue;
                int segIdx = segMembros.Count;
                var membros = new List<ElementId>();
                var fila = new Queue<ElementId>();
                fila.Enqueue(start);
                while (fila.Count > 0)
                {
                    ElementId id = fila.Dequeue();
                    membros.Add(id);
                    segDe[id] = segIdx;
                    HashSet<ElementId> viz;
                    // With a null map, every conduit and fitting becomes its own segment.
                    if (adj == null || !adj.TryGetValue(id, out viz)) continue;
                    foreach (ElementId v in viz)
                        if (elemIds.Contains(v) && visitados.Add(v)) fila.Enqueue(v);
                }
                segMembros.Add(membros);
            }
            // Resumo calculado por segmento: comprimento total do conjunto ligado.
            // DN e material do segmento = os predominantes entre os eletrodutos dele.
            var resumoSeg = new string[segMembros.Count];
            for (int si = 0; si < segMembros.Count; si++)
            {
                double total = 0;
                var diametros = new List<string>();
                var materiais = new List<string>();
                foreach (ElementId mid in segMembros[si])
                {
                    Element e = porId[mid];
                    if (IsConduit(e))
                    {
                        Parameter pL = e.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                        // Conduit length comes from its curve-length parameter in feet, converted
                        // to meters. Fittings add only their estimated arc length, and only
                        // conduits vote on diameter and material.
                        if (pL != null) total += UnitUtils.ConvertFromInternalUnits(pL.AsDouble(), UnitTypeId.Meters);
                        string dn = DiametroTexto(e);
                        if (!string.IsNullOrWhiteSpace(dn)) diametros.Add(dn);
                        string m = MaterialCache(e);
                        if (!string.IsNullOrWhiteSpace(m)) materiais.Add(m);
                    }
                    else
                        total += ComprimentoCurvaFitting(e);
                }
                string dom = Dominante(diametros);
                // Adds the Ø sign unless the dominant diameter text already has it. An empty value
                // leaves out the DN part.
                string dnStr = dom.Length > 0 ? (dom.IndexOf('Ø') >= 0 ? dom : "Ø" + dom) : string.Empty;
                // Always uses pt-BR formatting with two decimals, so 7.5 becomes "7,50 m".
                string t = total.ToString("0.00", CultureInfo.GetCultureInfo("pt-BR")) + " m";
                var cel = new List<string>();
                // Example cell first line: "DN = Ø25   C = 7,50 m"; the dominant material, if any,
                // goes on the next line.
                cel.Add(dnStr.Length > 0 ? "DN = " + dnStr + "   C = " + t : "C = " + t);
                string matDom = Dominante(materiais);
                if (matDom.Length > 0) cel.Add(matDom);
                resumoSeg[si] = string.Join("\n", cel);
            }
            foreach (Element cond in elementos)
            {
                if (!(IsConduit(cond) || IsFitting(cond))) continue;
                // A fitting takes the summary of a nearby conduit. When none is found,
                // ResumoDe(null) gives an empty string.
                string fiac = ResumoDe(IsConduit(cond) ? cond : ConduiteAdjacente(cond));
                string calc; int segIdx;
                calc = segDe.TryGetValue(cond.Id, out segIdx) ? resumoSeg[segIdx] : string.Empty;
                // Final text is the segment lines followed by the wiring lines, joined by
                // newlines.
                if (fiac.Length > 0) calc = calc.Length > 0 ? calc + "\n" + fiac : fiac;
                Parameter p = LookupFlex(cond, PARAM_FIACAO_CALC);
                // Elements without a writable target parameter are skipped and not counted.
                if (p == null || p.IsReadOnly) continue;
                try
                {
                    // Writes only when the text changes. The count includes unchanged non-empty
                    // values, but a failing Set skips the increment.
                    if ((p.AsString() ?? string.Empty) != calc) p.Set(calc);
                    if (calc.Length > 0) n++;
                }
                catch { }
            }
            return n;
        }
        // Preenche o parâmetro de texto de ambiente nas instâncias com o nome da sala em que
        // cada uma está (valores manuais são mantidos). Retorna quantas ficaram preenchidas.
        int PreencherAmbientes(List<Element> elementos)
        {
            // Only rooms with positive area are used; unplaced or unenclosed rooms report zero
            // area.
            var rooms = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .Cast<SpatialElement>()
                .Where(r => ((r as Room)?.Area ?? 0) > 0)
                .Cast<Room>()
                .ToList();
            // With no usable rooms nothing is written. The result counts elements whose current
            // value EhAmbienteManual accepts.
            if (rooms.Count == 0)
                return elementos.Count(e =>
                {
                    try { return EhAmbienteManual(LerValor(LookupFlex(e, PARAM_AMBIENTE_CALC))); }
                    catch { return false; }
                });
            int n = 0;
            foreach (Element e in elementos)
            {
                Parameter p = LookupFlex(e, PARAM_AMBIENTE_CALC);
                if (p == null || p.IsReadOnly) continue;
                // Manual values are kept untouched and still counted as filled.
                if (EhAmbienteManual(p.AsString())) { n++; continue; }
                string nome = AmbienteDoElemento(e, rooms) ?? string.Empty;
                try
                {
                    // When no room is found, an empty name is written, clearing an earlier
                    // automatic value.
                    if ((p.AsString() ?? string.Empty) != nome) p.Set(nome);
                    if (nome.Length > 0) n++;
                }
                catch { }
            }
            return n;
        }
        // Primeiro: pergunta direto ao Revit (FamilyInstance.Room, não depende só de ponto-dentro
        // -do-poly). Depois: teste geométrico — (1) ponto no plano exato; (2) na laje mais próxima
        // abaixo; (3) na mais próxima em geral (sala em pé-direito encurtado).
        string AmbienteDoElemento(Element e, List<Room> rooms)
        {
            try
            {
                // Revit's own room for a family instance takes priority; an exception here falls
                // through to the geometric tests.
                if (e is FamilyInstance fi && fi.Room != null)
                    return NomeAmbiente(fi.Room);
            }
            catch { }
            XYZ pt = PontoElemento(e);
            if (pt == null) return string.Empty;
            foreach (Room r in rooms)
            {
                // The first room in list order that contains the point wins.
                try { if (r.IsPointInRoom(pt)) return NomeAmbiente(r); } catch { }
            }
            var doPonto = new List<(Room Room, double Elev)>();
            foreach (Room r in rooms)
            {
                double elev;
                try { elev = r.Level != null ? r.Level.Elevation : pt.Z; } catch { elev = pt.Z; }
                try
                {
                    // The point is lowered or raised to each room's level elevation plus
                    // OFFSET_Z_FT. Rooms without a level use the point's own height.
                    if (r.IsPointInRoom(new XYZ(pt.X, pt.Y, elev + OFFSET_Z_FT)))
                        doPonto.Add((r, elev));
                }
                catch { }
            }
            if (doPonto.Count == 0) return string.Empty;
            // Rooms whose level is at or below the element come first, nearest level first;
            // otherwise the lowest level above is taken. Example: element at Z = 10 ft with
            // candidates at 0, 8 and 12 picks 8. With only 12 and 15 it picks 12.
            var melhor = doPonto
                .OrderBy(c => (c.Elev <= pt.Z) ? 0 : 1)
                .ThenByDescending(c => (c.Elev <= pt.Z) ? c.Elev : double.NegativeInfinity)
                .ThenBy(c => c.Elev)
                .First();
            return NomeAmbiente(melhor.Room);
        }
        static string NomeAmbiente(Room r)
        {
            try
            {
                // The room-name parameter is preferred; Room.Name is used only when it is blank.
                // Any exception gives an empty name.
                Parameter p = r.get_Parameter(BuiltInParameter.ROOM_NAME);
                string n = p?.AsString();
                if (!string.IsNullOrWhiteSpace(n)) return n.Trim();
                return (r.Name ?? string.Empty).Trim();
            }
            catch { return string.Empty; }
        }
        // Caixa que engloba todas as salas (com área). Null se não há sala.
        public BoundingBoxXYZ BboxAmbientes()
        {
            // Values start at extreme sentinels, and achou tells "no room boxes found" apart from
            // real coordinates.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool achou = false;
            try
            {
                var rooms = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .Cast<SpatialElement>()
                    .Where(s => ((s as Room)?.Area ?? 0) > 0);
                foreach (Room r in rooms.Cast<Room>())
                {
                    // A null view gives the model-space box; rooms without one are skipped.
                    BoundingBoxXYZ bb = r.get_BoundingBox(null);
                    if (bb == null) continue;
                    achou = true;
                    minX = Math.Min(minX, bb.Min.X); minY = Math.Min(minY, bb.Min.Y); minZ = Math.Min(minZ, bb.Min.Z);
                    maxX = Math.Max(maxX, bb.Max.X); maxY = Math.Max(maxY, bb.Max.Y); maxZ = Math.Max(maxZ, bb.Max.Z);
                }
            }
            catch { }
            if (!achou) return null;
            return new BoundingBoxXYZ { Min = new XYZ(minX, minY, minZ), Max = new XYZ(maxX, maxY, maxZ) };
        }
        // Nome + ponto de cada sala com área (LocationPoint da sala).
        public List<(string Nome, XYZ Local)> RotulosAmbientes()
        {
            var lista = new List<(string, XYZ)>();
            try
            {
                var rooms = new FilteredElementCollector(_doc)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .WhereElementIsNotElementType()
                    .Cast<SpatialElement>()
                    .Where(s => ((s as Room)?.Area ?? 0) > 0);
                foreach (Room r in rooms.Cast<Room>())
                {
                    XYZ p = null;
                    // Rooms without a location point or with a blank name are left out of the
                    // list.
                    try { var lp = r.Location as LocationPoint; if (lp != null) p = lp.Point; } catch { }
                    if (p == null) continue;
                    string nome = NomeAmbiente(r);
                    if (!string.IsNullOrWhiteSpace(nome)) lista.Add((nome, p));
                }
            }
            catch { }
            return lista;
        }
        // Ponto de referência do elemento: meio da LocationCurve, senão o LocationPoint,
        // senão o centro da bounding box.
        static XYZ PontoElemento(Element e)
        {
            // Each fallback has its own try, so a failure moves on to the next source.
            // Evaluate(0.5, true) uses the normalized parameter, giving the curve's parametric
            // middle. Null means no location or box was available.
            try { var lc = e.Location as LocationCurve; if (lc != null && lc.Curve != null) return lc.Curve.Evaluate(0.5, true); } catch { }
            try { var lp = e.Location as LocationPoint; if (lp != null) return lp.Point; } catch { }
            try { BoundingBoxXYZ bb = e.get_BoundingBox(null); if (bb != null) return (bb.Min + bb.Max) * 0.5; } catch { }
            return null;
        }
    }
}
