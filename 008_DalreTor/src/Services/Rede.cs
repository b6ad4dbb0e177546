/*
 * Builds a graph of conduits and conduit fittings from a whole Revit document by reading their
 * connector links. It then bridges gaps by proximity, joining loose ends to nearby electrical
 * elements or to other loose ends. NoDe maps any element to a node of that graph. Arvore runs a
 * shortest-path search weighted by conduit length, and Caminho walks its predecessor map back into
 * a path. Trechos labels the connected runs. All of this depends on the maps that Montar fills
 * through Add and Ligar.
 */
using System; using System.Collections.Generic; using System.Linq; using Autodesk.Revit.DB; using Autodesk.Revit.DB.Electrical;
namespace DalreTor.Services {
    /// Grafo do sistema mecânico: eletrodutos como arestas, curvas/caixas como nós, ligados pelos conectores. A proximidade
    /// (50 mm até um ponto, 20 mm entre pontas soltas) só liga extremidades que ficaram sem conexão.
    public class Rede {
        /// <summary>
        /// Metres per foot. Revit lengths are in feet, so 0.05 / FT turns 50 mm into about 0.164
        /// ft.
        /// </summary>
        private const double FT = 0.3048;
        /// <summary>
        /// Ligar writes both directions, so a link from a to b always also appears as b to a.
        /// </summary>
        private readonly Dictionary<long, HashSet<long>> _adj = new Dictionary<long, HashSet<long>>(); // vizinhança por conexão física
        /// <summary>
        /// This is the cost of entering a node in Arvore, not the cost of leaving it.
        /// </summary>
        private readonly Dictionary<long, double> _custo = new Dictionary<long, double>();            // comprimento do eletroduto (pesa a passagem)
        /// <summary>
        /// Holds the origin of every non-reference connector that got no usable connection. Both
        /// proximity passes read it, and so does the last fallback in NoDe.
        /// </summary>
        private readonly List<(XYZ ponta, long eletrodutoId)> _pontasLivres = new List<(XYZ, long)>(); // extremidade solta de eletroduto
        public readonly Dictionary<long, Element> Nos = new Dictionary<long, Element>();              // id -> elemento mecânico
        /// <summary>
        /// Goes up once per proximity match, even when the pair was already linked.
        /// </summary>
        public int LigacoesPorProximidade;
        // Categorias de hospedeiro/conexão elétrica (filtro multicategoria)
        private static readonly BuiltInCategory[] CATS_PONTO = {
            BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_ElectricalCircuit, BuiltInCategory.OST_Conduit
        };

        public static bool EhEletroduto(Element e) => e is Conduit;
        public static bool EhConexao(Element e) { return e is FamilyInstance fi && fi.Category != null && fi.Category.Id.Value == (long)BuiltInCategory.OST_ConduitFitting; }

        /// Monta o grafo do documento inteiro (não só o que aparece na vista), lendo as ligações dos conectores.
        public static Rede Montar(Document doc) {
            var r = new Rede();
            // Every conduit and fitting is added before any linking, so Ligar's key check passes
            // for both ends.
            var eletrodutos = new FilteredElementCollector(doc).OfClass(typeof(Conduit)).ToElements();
            var conexoes = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_ConduitFitting).WhereElementIsNotElementType().ToElements();
            foreach (var e in eletrodutos.Concat(conexoes)) r.Add(e);
            foreach (var e in eletrodutos.Concat(conexoes)) {
                foreach (Connector c in Conectores(e)) {
                    if (c.ConnectorType == ConnectorType.Reference) continue;
                    bool ligado = false;
                    try {
                        if (c.IsConnected) {
                            foreach (Connector other in c.AllRefs) {
                                Element o = other.Owner;
                                if (o == null || o.Id == e.Id || other.ConnectorType == ConnectorType.Reference) continue;
                                // A neighbour outside the two collected sets, such as a fixture,
                                // is added on demand so that Ligar accepts it.
                                if (o is MEPCurve || o is FamilyInstance) { r.Add(o); r.Ligar(e.Id.Value, o.Id.Value); ligado = true; }
                            }
                        }
                    } catch { }
                    // Covers three cases: an unconnected connector, one whose references were all
                    // filtered out, and one whose reading threw.
                    if (!ligado) try { r._pontasLivres.Add((c.Origin, e.Id.Value)); } catch { } // extremidade solta: tenta encostar num ponto (limiar 50 mm)
                }
            }
            var catPonto = new ElementMulticategoryFilter(CATS_PONTO.ToList());
            var pontos = new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).WherePasses(catPonto).ToElements()
                .Select(p => (p, bb: Try(() => p.get_BoundingBox(null)))).Where(t => t.bb != null).ToList();
            foreach (var (ponta, eletrodutoId) in r._pontasLivres) { // pendurado/solto: conta como ligado até o ponto, dentro de 50 mm
                foreach (var (p, bb) in pontos) {
                    // Dist is zero when the end lies inside the box. One loose end can link to
                    // several points.
                    if (Dist(ponta, bb) > 0.05 / FT) continue; // limiar de ligação por proximidade: 50 mm
                    r.Add(p); r.Ligar(eletrodutoId, p.Id.Value); r.LigacoesPorProximidade++;
                }
            }
            // Compares every pair of loose ends. Two ends of the same conduit never link to each
            // other.
            for (int i = 0; i < r._pontasLivres.Count; i++) // solta/cortada a 20 mm de outra ponta
                for (int j = i + 1; j < r._pontasLivres.Count; j++) {
                    var a = r._pontasLivres[i]; var b = r._pontasLivres[j];
                    if (a.eletrodutoId == b.eletrodutoId || a.ponta.DistanceTo(b.ponta) > 0.02 / FT) continue;
                    r.Ligar(a.eletrodutoId, b.eletrodutoId); r.LigacoesPorProximidade++;
                }
            return r;
        }
        private void Add(Element e) {
            long id = e.Id.Value;
            if (Nos.ContainsKey(id)) return;
            Nos[id] = e; _adj[id] = new HashSet<long>();
            // Gives a floor of about 0.0328 ft. A 3 m conduit costs its curve length, about 9.84
            // ft, while fittings and points keep the floor.
            double c = 0.010 / FT; // mínimo 10 mm
            if (e is Conduit cd) { try { c = Math.Max(c, ((cd.Location as LocationCurve).Curve).Length); } catch { } }
            _custo[id] = c;
        }
        private void Ligar(long a, long b) { if (a == b || !_adj.ContainsKey(a) || !_adj.ContainsKey(b)) return; _adj[a].Add(b); _adj[b].Add(a); }

        /// <summary>Nó da rede mecânica onde o elemento está ligado: o próprio se ele fizer parte do traço, senão o componente pai, a caixa mais perto (150 mm) ou a ponta solta mais perto (500 mm).</summary>
        public long? NoDe(Element e) {
            if (e == null) return null;
            // An element only counts as its own node if it has at least one neighbour.
            if (Nos.ContainsKey(e.Id.Value) && _adj[e.Id.Value].Count > 0) return e.Id.Value;
            FamilyInstance fi = e as FamilyInstance;
            // Climbs the SuperComponent chain, so a nested family resolves to the first ancestor
            // that is a linked node.
            FamilyInstance sup = Try(() => fi?.SuperComponent as FamilyInstance);
            while (sup != null) {
                if (Nos.ContainsKey(sup.Id.Value) && _adj[sup.Id.Value].Count > 0) return sup.Id.Value;
                sup = Try(() => sup.SuperComponent as FamilyInstance);
            }
            BoundingBoxXYZ bbE = Try(() => e.get_BoundingBox(null)); if (bbE == null) return null;
            // 150 mm is about 0.492 ft. Only non-conduit, non-fitting nodes with links can match
            // here, meaning the points added by Montar.
            long? melhor = null; double dMelhor = 0.150 / FT;
            foreach (var kv in Nos) {
                if (kv.Value is Conduit || EhConexao(kv.Value)) continue;
                if (_adj[kv.Key].Count == 0) continue;
                BoundingBoxXYZ bbN = Try(() => kv.Value.get_BoundingBox(null)); if (bbN == null) continue;
                // Overlapping boxes give 0, so an overlap always beats the limit.
                double dist = DistCaixas(bbE, bbN);
                if (dist < dMelhor) { dMelhor = dist; melhor = kv.Key; }
            }
            if (melhor != null) return melhor;
            // This fallback returns the id of the conduit that owns the nearest loose end within
            // about 1.64 ft.
            double dMelhorP = 0.500 / FT; // 500 mm = limiar por ponta solta
            foreach (var (ponta, eletrodutoId) in _pontasLivres) {
                double dist = Dist(ponta, bbE); if (dist < dMelhorP) { dMelhorP = dist; melhor = eletrodutoId; }
            }
            return melhor;
        }

        /// <summary>Árvore de caminho mínimo do nó raiz até todos os alcançáveis (custo por comprimento do eletroduto).</summary>
        public Dictionary<long, long> Arvore(long origem) {
            var dist = new Dictionary<long, double> { [origem] = 0 };
            var pred = new Dictionary<long, long>();
            // The SortedSet serves as the priority queue. Tuples order by distance and then by id,
            // so entries with equal distances stay distinct.
            var fila = new SortedSet<(double d, long id)> { (0, origem) };
            while (fila.Count > 0) {
                (double d, long id) = fila.Min; fila.Remove(fila.Min);
                if (d > dist[id]) continue;
                foreach (long viz in _adj[id]) {
                    // The neighbour's cost is added and the origin's own length is not. For
                    // example, origin to a fitting (0.0328) to a 3 m conduit (9.84) totals about
                    // 9.87 ft.
                    double nd = d + _custo[viz];
                    if (dist.TryGetValue(viz, out var atual) && atual <= nd) continue;
                    // Removes the old entry before re-inserting, so the queue keeps one entry per
                    // node.
                    if (dist.ContainsKey(viz)) fila.Remove((atual, viz));
                    dist[viz] = nd; pred[viz] = id; fila.Add((nd, viz));
                }
            }
            // The origin and unreachable nodes have no entry in the predecessor map.
            return pred;
        }
        public static List<long> Caminho(Dictionary<long, long> pred, long origem, long destino) {
            var caminho = new List<long> { destino };
            long atual = destino;
            while (atual != origem) {
                // Returns null when destino is unreachable from origin in this map.
                if (!pred.TryGetValue(atual, out long ant)) return null;
                caminho.Add(ant); atual = ant;
                // Stops a predecessor cycle from looping forever.
                if (caminho.Count > 100000) return null;
            }
            // When destino equals origin, the result is the single-element list.
            caminho.Reverse(); return caminho;
        }
        /// <summary>
        /// Labels connected runs by following only conduits and fittings. Points get no label, and
        /// runs joined only through a point stay separate.
        /// </summary>
        public Dictionary<long, int> Trechos() {
            var grupo = new Dictionary<long, int>();
            int g = 0;
            foreach (var kv in Nos) {
                if (grupo.ContainsKey(kv.Key)) continue;
                if (!(kv.Value is Conduit) && !EhConexao(kv.Value)) continue;
                // Despite its name, fila is a stack, so this is a depth-first walk.
                var fila = new Stack<long>(); fila.Push(kv.Key); grupo[kv.Key] = g;
                while (fila.Count > 0) {
                    long id = fila.Pop();
                    foreach (long viz in _adj[id]) {
                        if (grupo.ContainsKey(viz)) continue;
                        if (!(Nos[viz] is Conduit) && !EhConexao(Nos[viz])) continue;
                        grupo[viz] = g; fila.Push(viz);
                    }
                }
                g++;
            }
            return grupo;
        }
        /// <summary>
        /// Turns any exception into null, which callers treat as missing data.
        /// </summary>
        private static T Try<T>(System.Func<T> f) where T : class { try { return f(); } catch { return null; } }
        public static ConnectorSet Conectores(Element e) {
            try {
                switch (e) {
                    case MEPCurve mc: return mc.ConnectorManager.Connectors;
                    case FamilyInstance fi when fi.MEPModel?.ConnectorManager != null: return fi.MEPModel.ConnectorManager.Connectors;
                }
            } catch { }
            // Returns an empty set on failure or for elements without MEP connectors, so callers
            // can loop without a null check.
            return new ConnectorSet();
        }
        private static double Dist(XYZ p, BoundingBoxXYZ b) {
            // Takes the gap from point to box on each axis, clamped to zero inside, then the
            // Euclidean length.
            double dx = Math.Max(0, Math.Max(b.Min.X - p.X, p.X - b.Max.X));
            double dy = Math.Max(0, Math.Max(b.Min.Y - p.Y, p.Y - b.Max.Y));
            double dz = Math.Max(0, Math.Max(b.Min.Z - p.Z, p.Z - b.Max.Z));
            return System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
        private static double DistCaixas(BoundingBoxXYZ a, BoundingBoxXYZ b) {
            // Negative gaps on an axis mean the boxes overlap there and are clamped to zero.
            double dx = Math.Max(0, Math.Max(a.Min.X - b.Max.X, b.Min.X - a.Max.X));
            double dy = Math.Max(0, Math.Max(a.Min.Y - b.Max.Y, b.Min.Y - a.Max.Y));
            double dz = Math.Max(0, Math.Max(a.Min.Z - b.Max.Z, b.Min.Z - a.Max.Z));
            return System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }
}
