/*
 * Routes wires through a 3D grid of cells aligned to a common origin, keeping per-cell obstacle,
 * cost and ownership data so that wires routed one after another avoid each other. Callers first
 * mark regions with Bloquear, Encarecer or Cercar and reserve an exit cell for each end with
 * Reservar. They then call Rotear for an end-to-end path or RotearAtePlano for a path that ends at
 * a plane. Both run Busca, an A* search over states of cell, direction and current straight run,
 * then mark the found cells as owned by the wire, record them for its bundle and compress them
 * into a polyline. Soltar frees a wire's cells so that it can be routed again.
 */
using System;
using System.Collections.Generic;

namespace DalreTor.Services
{
    /// <summary>
    /// Roteador ortogonal tridimensional em grade: busca A* com estado
    /// (célula, direção, trecho reto) e trecho mínimo limitado a RMAX.
    /// </summary>
    public sealed class Roteador
    {
        /// <summary>
        /// Upper bound on the minimum straight run; each direction has this many run-length slots
        /// in the state space, so the state arrays hold 6 × 5 entries per cell.
        /// </summary>
        public const int RMAX = 5;
        /// <summary>
        /// Value of _dono for an unowned cell; owned cells hold the wire id, and reserved cells
        /// hold -2 - fio, which is never -1 for a non-negative wire.
        /// </summary>
        const int LIVRE = -1;

        public readonly double Passo;
        readonly int _nxy;
        /// <summary>
        /// _bloq marks obstacle cells, _dono holds LIVRE, an owner id or a reservation, and _custo
        /// is the step cost per cell; all are indexed by i + nx·j + nx·ny·k.
        /// </summary>
        readonly bool[] _bloq;
        readonly int[] _dono;
        readonly float[] _custo;
        public double PenalidadeCurto;
        /// <summary>
        /// Per-cell stamp: a cell holding the current _busca neighbours a cell of the wire's
        /// bundle, so in that search its step cost is multiplied by FatorFeixe.
        /// </summary>
        readonly int[] _atr;
        /// <summary>
        /// Number of expansions made by the last Busca.
        /// </summary>
        public int Expansoes { get; private set; }
        /// <summary>
        /// Best cost, parent state and search stamp per state (cell, direction, run); an entry is
        /// valid only where _marca equals _busca, so the arrays need no clearing between searches.
        /// </summary>
        readonly float[] _g;
        readonly int[] _pai;
        readonly int[] _marca;
        int _busca;
        /// <summary>
        /// Extra cost added for each change of direction.
        /// </summary>
        public double CustoDobra = 6.0;
        /// <summary>
        /// When this cap is reached the search stops and returns the best arrival found so far, or
        /// null.
        /// </summary>
        public int MaxExpansoes = 2500000;
        /// <summary>
        /// Cost multiplier for cells next to cells of the wire's own bundle; a value below 1 pulls
        /// bundled wires together.
        /// </summary>
        public double FatorFeixe = 0.55;
        /// <summary>
        /// Maps wire to bundle, and bundle to every cell routed by its wires so far; cells are
        /// appended after each route and duplicates are kept.
        /// </summary>
        readonly Dictionary<int, int> _feixeDoFio = new Dictionary<int, int>();
        readonly Dictionary<int, List<int>> _celulasDoFeixe = new Dictionary<int, List<int>>();
        /// <summary>
        /// Cached lowest cell cost, capped at 1; -1 marks it as stale, and Encarecer sets that
        /// value so the next Busca recomputes it.
        /// </summary>
        float _custoMin = -1f;
        /// <summary>
        /// Binary min-heap of (priority, state) pairs used as the A* open list; it grows by
        /// doubling.
        /// </summary>
        float[] _hk = new float[4096];
        int[] _hv = new int[4096];
        int _hn;
        /// <summary>
        /// _o is the coordinate of cell index 0 and _n is the cell count on each axis.
        /// </summary>
        readonly double[] _o = new double[3];
        readonly int[] _n = new int[3];

        // Faixa admissível de cada eixo no roteamento até plano.
        readonly int[] _fmin = new int[3], _fmax = new int[3];

        /// <summary>
        /// Total cell count; the state arrays are 30 times this size.
        /// </summary>
        public int Celulas { get { return _nxy * _n[2]; } }
        public int N(int e) { return _n[e]; }
        public string Tamanho
        {
            get { return string.Format("{0}×{1}×{2} células de {3:0.#} mm", _n[0], _n[1], _n[2], Passo); }
        }
        /// <summary>
        /// Coordinate of grid index i on axis e; the index is not clamped.
        /// </summary>
        public double Coord(int e, int i) { return _o[e] + i * Passo; }

        // Coordenada da grade mais próxima ao longo do eixo.
        public double Grade(int e, double v)
        {
            // Example with _o = 10, Passo = 10 and 4 cells: v = 57 rounds to index 5, is clamped
            // to 3 and returns 40.
            int i = (int)Math.Round((v - _o[e]) / Passo);
            i = Math.Max(0, Math.Min(_n[e] - 1, i));
            return _o[e] + i * Passo;
        }

        /// <summary>
        /// _o is the first multiple of passo counted from origem that lies at or above min, and the
        /// count reaches the last multiple at or below max, with 1e-9 absorbing rounding. Example:
        /// origem 0, min 3, max 47 and passo 10 give _o = 10 and four cells at 10, 20, 30 and 40. A
        /// range shorter than one step still yields one cell.
        /// </summary>
        public Roteador(P3 min, P3 max, double passo, P3 origem, double custoFrente)
        {
            Passo = passo;
            for (int e = 0; e < 3; e++)
            {
                double o = origem[e];
                _o[e] = o + Math.Ceiling((min[e] - o) / passo - 1e-9) * passo;
                _n[e] = Math.Max(1, (int)Math.Floor((max[e] - _o[e]) / passo + 1e-9) + 1);
            }
            _nxy = _n[0] * _n[1];
            int n = _nxy * _n[2];
            _bloq = new bool[n];
            _dono = new int[n];
            _custo = new float[n];
            _atr = new int[n];
            for (int c = 0; c < n; c++)
            {
                _dono[c] = LIVRE;
                // Preferência de frente: custo progressivo conforme a célula se afasta
                // da frente (maior índice Y).
                int j = (c / _n[0]) % _n[1];
                // Example: with 5 rows and custoFrente 0.5, row j = 4 costs 1 and row j = 0 costs
                // 3.
                _custo[c] = (float)(1 + custoFrente * (_n[1] - 1 - j));
            }
            // Six directions times RMAX run lengths per cell, matching the packing in Estado.
            int ne = n * 6 * 5;
            _g = new float[ne];
            _pai = new int[ne];
            _marca = new int[ne];
        }

        /// <summary>
        /// Splits the cell index back into i, j and k and converts each to a coordinate.
        /// </summary>
        P3 Centro(int c) { return new P3(Coord(0, c % _n[0]), Coord(1, (c / _n[0]) % _n[1]), Coord(2, c / _nxy)); }
        int Cel(int i, int j, int k)
        {
            // Returns -1 for any index outside the grid, and every caller treats -1 as off-grid.
            return i < 0 || j < 0 || k < 0 || i >= _n[0] || j >= _n[1] || k >= _n[2] ? -1 : i + _n[0] * j + _nxy * k;
        }
        int Indice(int c, int e) { return e == 0 ? c % _n[0] : e == 1 ? (c / _n[0]) % _n[1] : c / _nxy; }
        /// <summary>
        /// Direction codes are 0/1 = +X/-X, 2/3 = +Y/-Y and 4/5 = +Z/-Z, so d &gt;&gt; 1 gives the
        /// axis and d ^ 1 the opposite direction. The result is -1 past an edge; the check is made
        /// on the index, so a step never wraps into the next row or layer.
        /// </summary>
        int Vizinho(int c, int d)
        {
            switch (d)
            {
                case 0: return c % _n[0] + 1 >= _n[0] ? -1 : c + 1;
                case 1: return c % _n[0] - 1 < 0 ? -1 : c - 1;
                case 2: return (c / _n[0]) % _n[1] + 1 >= _n[1] ? -1 : c + _n[0];
                case 3: return (c / _n[0]) % _n[1] - 1 < 0 ? -1 : c - _n[0];
                case 4: return c / _nxy + 1 >= _n[2] ? -1 : c + _nxy;
                default: return c / _nxy - 1 < 0 ? -1 : c - _nxy;
            }
        }

        /// <summary>
        /// Reserved cells (-2 - fio) fail this test for every non-negative wire, so searches route
        /// around reservations; cells already owned by the asking wire pass.
        /// </summary>
        bool Livre(int c, int fio) { return !_bloq[c] && (_dono[c] == LIVRE || _dono[c] == fio); }

        public void Bloquear(P3 min, P3 max)
        {
            int[] lo = new int[3], hi = new int[3];
            for (int e = 0; e < 3; e++)
            {
                // The box becomes inclusive cell indices whose centres lie inside it, clamped to
                // the grid; if lo exceeds hi on any axis, no cell is marked.
                lo[e] = Math.Max(0, (int)Math.Ceiling((min[e] - _o[e]) / Passo - 1e-9));
                hi[e] = Math.Min(_n[e] - 1, (int)Math.Floor((max[e] - _o[e]) / Passo + 1e-9));
            }
            for (int k = lo[2]; k <= hi[2]; k++)
                for (int j = lo[1]; j <= hi[1]; j++)
                    for (int i = lo[0]; i <= hi[0]; i++) _bloq[i + _n[0] * j + _nxy * k] = true;
        }

        /// Encarece (sem bloquear) uma região.
        public void Encarecer(P3 min, P3 max, double fator)
        {
            // Costs are about to change, so the heuristic scale must be recomputed by the next
            // search.
            _custoMin = -1f;
            int[] lo = new int[3], hi = new int[3];
            for (int e = 0; e < 3; e++)
            {
                lo[e] = Math.Max(0, (int)Math.Ceiling((min[e] - _o[e]) / Passo - 1e-9));
                hi[e] = Math.Min(_n[e] - 1, (int)Math.Floor((max[e] - _o[e]) / Passo + 1e-9));
            }
            for (int k = lo[2]; k <= hi[2]; k++)
                for (int j = lo[1]; j <= hi[1]; j++)
                    for (int i = lo[0]; i <= hi[0]; i++) _custo[i + _n[0] * j + _nxy * k] *= (float)fator;
        }

        /// <summary>Ponto dentro da grade.</summary>
        public bool Dentro(P3 p)
        {
            // The point is rounded to the nearest cell centre, so a point up to half a step
            // outside the grid still counts as inside.
            return Cel((int)Math.Round((p.X - _o[0]) / Passo), (int)Math.Round((p.Y - _o[1]) / Passo),
                (int)Math.Round((p.Z - _o[2]) / Passo)) >= 0;
        }
        /// <summary>Ponto dentro de peça (célula bloqueada).</summary>
        public bool DePeca(P3 p)
        {
            int c = Cel((int)Math.Round((p.X - _o[0]) / Passo), (int)Math.Round((p.Y - _o[1]) / Passo),
                (int)Math.Round((p.Z - _o[2]) / Passo));
            return c >= 0 && _bloq[c];
        }
        /// <summary>Ponto de grade acessível para o fio.</summary>
        public bool LivrePara(P3 p, int fio)
        {
            int c = Cel((int)Math.Round((p.X - _o[0]) / Passo), (int)Math.Round((p.Y - _o[1]) / Passo),
                (int)Math.Round((p.Z - _o[2]) / Passo));
            return c >= 0 && Livre(c, fio);
        }

        // ponto fora da grade, em célula bloqueada ou com dono
        public bool Bloqueado(P3 p)
        {
            int c = Cel((int)Math.Round((p.X - _o[0]) / Passo), (int)Math.Round((p.Y - _o[1]) / Passo), (int)Math.Round((p.Z - _o[2]) / Passo));
            // Unlike Livre, any owner makes the point count as blocked, including reservations and
            // the wire that asks.
            return c < 0 || _bloq[c] || _dono[c] != LIVRE;
        }

        /// Reserva para o fio a célula de saída da ponta, afastada ao longo da normal.
        public bool Reservar(int fio, Ponta p)
        {
            // The normal holds the axis in Normal >> 1 and the sign in its low bit (even means
            // positive), using the same codes as Vizinho.
            int ea = p.Normal >> 1;
            int s = (p.Normal & 1) == 0 ? 1 : -1;
            P3 c = p.P;
            int[] g = new int[3];
            // alinha os eixos transversais à célula mais próxima
            for (int e = 0; e < 3; e++)
                if (e != ea)
                {
                    int i = (int)Math.Round((c[e] - _o[e]) / Passo);
                    if (i < 0 || i >= _n[e]) return false;
                    g[e] = i;
                    c = c.Com(e, _o[e] + i * Passo);
                }
            // g1 is the first cell at or beyond 2 + Rabicho from the point along the normal; b is
            // the first cell strictly beyond the point. Example: point at x = 12 with _o = 0,
            // Passo 10, Normal 0 and Rabicho 20 gives q = 3.4 and g1 = 4, and qb = 1.2 gives b =
            // 2, so cells 2 and 3 form the offset.
            double q = (c[ea] + s * (2 + p.Rabicho) - _o[ea]) / Passo;
            int g1 = s > 0 ? (int)Math.Ceiling(q - 1e-9) : (int)Math.Floor(q + 1e-9);
            double qb = (c[ea] - _o[ea]) / Passo;
            int b = s > 0 ? (int)Math.Floor(qb + 1e-9) + 1 : (int)Math.Ceiling(qb - 1e-9) - 1;
            // se a célula de saída não estiver livre, avança um passo (até três vezes)
            for (int amplo = 0; amplo <= 3; amplo++)
            {
                // Leaving the grid ends the attempt; four exit positions are tried in all before
                // false is returned.
                if (g1 < 0 || g1 >= _n[ea]) return false;
                g[ea] = g1;
                int idx = g[0] + _n[0] * g[1] + _nxy * g[2];
                if (Livre(idx, fio))
                {
                    // as células do afastamento não podem pertencer a outro fio,
                    // nem como dono nem como reserva
                    var temp = new List<int>();
                    bool ok = true;
                    // Off-grid indices are skipped. A conflict returns false at once, without
                    // trying a farther exit cell.
                    for (int t = b; s > 0 ? t < g1 : t > g1; t += s)
                    {
                        if (t < 0 || t >= _n[ea]) continue;
                        g[ea] = t;
                        int idx2 = g[0] + _n[0] * g[1] + _nxy * g[2];
                        int d = _dono[idx2];
                        if (d != LIVRE && d != fio && d != -2 - fio) { ok = false; break; }
                        temp.Add(idx2);
                    }
                    if (!ok) return false;
                    // reserva o afastamento e marca a célula de saída
                    foreach (int i in temp) _dono[i] = -2 - fio;
                    _dono[idx] = fio;
                    // The cell one step past the exit is also given to the wire when it is free
                    // and not an obstacle.
                    g[ea] = g1 + s;
                    int outra = g[ea] >= 0 && g[ea] < _n[ea] ? g[0] + _n[0] * g[1] + _nxy * g[2] : -1;
                    if (outra >= 0 && !_bloq[outra] && _dono[outra] == LIVRE) _dono[outra] = fio;
                    // Rotear and RotearAtePlano require this Celula to be non-negative.
                    p.Celula = idx;
                    return true;
                }
                g1 += s;
            }
            return false;
        }

        /// <summary>Reserva para o fio as células livres da região.</summary>
        public void Cercar(int fio, P3 min, P3 max)
        {
            // Only free cells that are not obstacles change; cells already owned or reserved keep
            // their value. The reservation keeps every search out and is cleared by Soltar(fio).
            int[] lo = new int[3], hi = new int[3];
            for (int e = 0; e < 3; e++)
            {
                lo[e] = Math.Max(0, (int)Math.Ceiling((min[e] - _o[e]) / Passo - 1e-9));
                hi[e] = Math.Min(_n[e] - 1, (int)Math.Floor((max[e] - _o[e]) / Passo + 1e-9));
            }
            for (int k = lo[2]; k <= hi[2]; k++)
                for (int j = lo[1]; j <= hi[1]; j++)
                    for (int i = lo[0]; i <= hi[0]; i++)
                    {
                        int ix = i + _n[0] * j + _nxy * k;
                        if (!_bloq[ix] && _dono[ix] == LIVRE) _dono[ix] = -2 - fio;
                    }
        }

        public void Ocupar(int dono, List<P3> pts)
        {
            for (int s = 0; s + 1 < pts.Count; s++)
            {
                P3 a = pts[s], b = pts[s + 1];
                // Each segment is sampled at intervals of at most half a step, so no cell along an
                // axis-aligned segment is skipped; for example, 25 mm with Passo 10 gives st = 6
                // intervals and 7 samples. A sample marks its cell as owned by dono whatever the
                // cell held before, and samples off the grid are ignored.
                int st = (int)Math.Ceiling(a.Dist(b) / (Passo / 2)) + 1;
                for (int t = 0; t <= st; t++)
                {
                    double f = (double)t / st;
                    P3 p = new P3(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f, a.Z + (b.Z - a.Z) * f);
                    int c = Cel((int)Math.Round((p.X - _o[0]) / Passo), (int)Math.Round((p.Y - _o[1]) / Passo), (int)Math.Round((p.Z - _o[2]) / Passo));
                    if (c >= 0) _dono[c] = dono;
                }
            }
        }

        public void Soltar(int fio)
        {
            // Scans the whole grid and frees both the cells owned by fio and those reserved for
            // it.
            for (int c = 0; c < _dono.Length; c++) if (_dono[c] == fio || _dono[c] == -2 - fio) _dono[c] = LIVRE;
        }

        /// <summary>Percurso de ponta a ponta, em polilinha reduzida.</summary>
        public List<P3> Rotear(int fio, Ponta a, Ponta b, int trechoMin)
        {
            // Both ends need cells from Reservar.
            if (a.Celula < 0 || b.Celula < 0) return null;
            // Resets the axis ranges to the whole grid, dropping any limits left by
            // RotearAtePlano.
            for (int e = 0; e < 3; e++) { _fmin[e] = 0; _fmax[e] = _n[e] - 1; }
            // The path must arrive at b's cell heading opposite to b's normal (Normal ^ 1), that
            // is, moving into b from outside.
            List<int> cels = Busca(fio, a.Celula, a.Normal, trechoMin, b.Celula, b.Normal ^ 1, -1, 0, 0);
            if (cels == null) return null;
            // The found cells become owned by the wire, so later routes of other wires avoid them;
            // NoFeixe then makes their neighbours cheaper for wires of the same bundle.
            foreach (int c in cels) _dono[c] = fio;
            NoFeixe(fio, cels);
            return Polilinha(a.P, cels, b.P);
        }

        /// <summary>
        /// Percurso da ponta até um plano de coordenada fixa no eixo dado — para na
        /// primeira célula que atinge o plano no sentido pedido. faixaMin/faixaMax,
        /// por eixo (NaN = livre), restringem os demais eixos.
        /// </summary>
        public List<P3> RotearAtePlano(int fio, Ponta a, int eixo, double valor, int sentido,
            int trechoMin, double[] faixaMin = null, double[] faixaMax = null)
        {
            if (a.Celula < 0) return null;
            // Index of the first cell at or past valor in the direction of travel. Example: _o =
            // 0, Passo 10 and valor 25 give 2 when sentido < 0 and 3 otherwise.
            int idxPlano = sentido < 0
                ? (int)Math.Floor((valor - _o[eixo]) / Passo + 1e-9)
                : (int)Math.Ceiling((valor - _o[eixo]) / Passo - 1e-9);
            for (int e = 0; e < 3; e++)
            {
                _fmin[e] = 0; _fmax[e] = _n[e] - 1;
                if (e == eixo) continue;
                // Limits become inclusive cell indices on the other axes; an empty range makes the
                // route impossible, so the method returns null.
                if (faixaMin != null && !double.IsNaN(faixaMin[e]))
                    _fmin[e] = Math.Max(0, (int)Math.Ceiling((faixaMin[e] - _o[e]) / Passo - 1e-9));
                if (faixaMax != null && !double.IsNaN(faixaMax[e]))
                    _fmax[e] = Math.Min(_n[e] - 1, (int)Math.Floor((faixaMax[e] - _o[e]) / Passo + 1e-9));
                if (_fmin[e] > _fmax[e]) return null;
            }
            // No target cell (-1) is passed, so the search ends when it reaches the plane.
            List<int> cels = Busca(fio, a.Celula, a.Normal, trechoMin, -1, -1, eixo, idxPlano, sentido);
            if (cels == null) return null;
            foreach (int c in cels) _dono[c] = fio;
            NoFeixe(fio, cels);
            // With no end point, the polyline stops at the centre of the plane cell.
            return Polilinha(a.P, cels, null);
        }

        /// <summary>Associa o fio a um feixe; fios do mesmo feixe tendem a correr juntos.</summary>
        public void Feixe(int fio, int feixe) { _feixeDoFio[fio] = feixe; }

        void NoFeixe(int fio, List<int> cels)
        {
            int f;
            // A wire without a bundle adds no cells.
            if (!_feixeDoFio.TryGetValue(fio, out f)) return;
            List<int> l;
            if (!_celulasDoFeixe.TryGetValue(f, out l)) _celulasDoFeixe[f] = l = new List<int>();
            l.AddRange(cels);
        }

        /// <summary>
        /// Packs a state as cell·30 + direction·5 + (run - 1), with run in 1..RMAX; Busca unpacks
        /// it with s / 30, (s / 5) % 6 and s % 5 + 1.
        /// </summary>
        int Estado(int c, int d, int trecho) { return c * 30 + d * 5 + (trecho - 1); }

        /// <summary>Busca-A* com estado (célula, direção, trechos paralelos); custo reduzido junto às células do mesmo feixe.</summary>
        List<int> Busca(int fio, int ini, int dirIni, int R, int alvo, int dirFinal,
            int eixoPlano, int idxPlano, int sentidoPlano)
        {
            // Clamps the minimum run to 1..RMAX so that it fits the state packing.
            R = Math.Max(1, Math.Min(RMAX, R));
            // A new stamp invalidates all earlier _g and _pai entries; when the stamp reaches
            // int.MaxValue the stamps are cleared and numbering restarts at 1.
            if (++_busca == int.MaxValue)
            {
                Array.Clear(_marca, 0, _marca.Length);
                _busca = 1;
            }
            // Empties the open list.
            _hn = 0;

            List<int> feixe = null;
            bool coCaminho = _feixeDoFio.TryGetValue(fio, out var idf)
                && _celulasDoFeixe.TryGetValue(idf, out feixe) && feixe.Count > 0;
            // Neighbours of every cell already routed by the bundle get this search's stamp in
            // _atr.
            if (coCaminho)
                foreach (int c in feixe)
                    for (int d = 0; d < 6; d++)
                    {
                        int v = Vizinho(c, d);
                        if (v >= 0) _atr[v] = _busca;
                    }

            // The heuristic counts cells and multiplies the count by k0, the cheapest possible
            // step cost, so it never exceeds the real remaining cost. Example: if the lowest cell
            // cost is 0.5, a target 10 cells away is estimated at 5, or 2.75 with a bundle factor
            // of 0.55.
            if (_custoMin < 0f)
            {
                _custoMin = float.MaxValue;
                foreach (float v in _custo) if (v < _custoMin) _custoMin = v;
                _custoMin = Math.Min(1f, _custoMin);
            }
            float fatorFeixe = (float)FatorFeixe;
            float k0 = (coCaminho ? fatorFeixe : 1f) * _custoMin;
            int ti = alvo >= 0 ? Indice(alvo, 0) : 0, tj = alvo >= 0 ? Indice(alvo, 1) : 0,
                tk = alvo >= 0 ? Indice(alvo, 2) : 0;
            float H(int ch)
            {
                return k0 * H0(ch);
            }
            float H0(int ch)
            {
                if (alvo >= 0)
                    return Math.Abs(Indice(ch, 0) - ti) + Math.Abs(Indice(ch, 1) - tj) + Math.Abs(Indice(ch, 2) - tk);
                // In plane mode the estimate is the steps still needed toward the plane plus the
                // steps needed to enter the range on each other axis; for example, sentido < 0,
                // idxPlano 3 and a current index of 7 give 4.
                int v = Indice(ch, eixoPlano);
                float a = sentidoPlano < 0 ? Math.Max(0, v - idxPlano) : Math.Max(0, idxPlano - v);
                for (int e = 0; e < 3; e++)
                    if (e != eixoPlano)
                    {
                        int c = Indice(ch, e);
                        a += Math.Max(0, Math.Max(_fmin[e] - c, c - _fmax[e]));
                    }
                return a; // heurística admissível
            }
            bool NoPlano(int c) // a célula atravessa o plano alvo no sentido pedido e dentro da faixa
            {
                int v = Indice(c, eixoPlano);
                // A cell short of the plane index fails; any cell at or past that index and inside
                // the ranges counts as reached.
                if (sentidoPlano < 0 ? v > idxPlano : v < idxPlano) return false;
                for (int e = 0; e < 3; e++)
                    if (e != eixoPlano)
                    {
                        int i = Indice(c, e);
                        if (i < _fmin[e] || i > _fmax[e]) return false;
                    }
                return true;
            }

            // The search starts at the start cell, heading along its normal, with a run already of
            // length R, so a bend is allowed at once.
            int si = Estado(ini, dirIni, R);
            _marca[si] = _busca; _g[si] = 0f; _pai[si] = -1;
            Empilhar(H(ini), si);

            float best = float.MaxValue;
            int bestEst = -1;
            int bestVizinho = -1; // célula do plano alcançada — entra no percurso
            int exp = 0;
            while (_hn > 0)
            {
                Desempilhar(out float nf, out int s);
                // Keys are g + h with an underestimating h, so once the lowest key reaches the
                // best completed cost, no remaining path can beat it.
                if (nf >= best) break;
                float gc = _g[s];
                // Lazy deletion: a state improved after it was pushed leaves a stale entry whose
                // key exceeds its current g + h, and that entry is skipped.
                if (nf > gc + H(s / 30) + 1e-3f) continue;
                // Hitting the cap ends the search, but the best arrival found so far is still
                // returned.
                if (++exp > MaxExpansoes) break;
                int c = s / 30, d = (s / 5) % 6, tr = s % 5 + 1;
                if (c == alvo)
                {
                    // chegada na ponta — alinhada, ou fora de alinhamento paga dobras
                    float fim = d == dirFinal ? gc
                        : tr >= R ? gc + (float)CustoDobra
                        : PenalidadeCurto > 0 ? gc + (float)(CustoDobra + PenalidadeCurto * (R - tr))
                        : float.MaxValue;
                    // Example: CustoDobra 6, PenalidadeCurto 2 and R 4 make a misaligned arrival
                    // after a run of 1 cost gc + 6 + 2·3 = gc + 12; with PenalidadeCurto 0 that
                    // arrival is rejected. The target state is never expanded.
                    if (fim < best) { best = fim; bestEst = s; bestVizinho = -1; }
                    continue;
                }
                for (int d2 = 0; d2 < 6; d2++)
                {
                    // The search never reverses into the cell it just left.
                    if (d2 == (d ^ 1)) continue;
                    bool dobra = d2 != d;
                    // A bend before the run reaches R is allowed only when PenalidadeCurto is
                    // positive, and then costs that penalty for each missing cell.
                    if (dobra && tr < R && PenalidadeCurto <= 0) continue;
                    int v = Vizinho(c, d2);
                    // Off-grid, obstacle, foreign-owned and reserved cells are skipped.
                    if (v < 0 || !Livre(v, fio)) continue;
                    float g2 = gc + (coCaminho && _atr[v] == _busca ? _custo[v] * fatorFeixe : _custo[v])
                        + (dobra ? (float)CustoDobra : 0f)
                        + (dobra && tr < R ? (float)(PenalidadeCurto * (R - tr)) : 0f);
                    // Even directions are positive, so when the plane lies in the negative sense,
                    // a positive step along its axis moves away from it, and the same holds the
                    // other way round.
                    if (eixoPlano >= 0 && (d2 >> 1) == eixoPlano && (((d2 & 1) == 0) == (sentidoPlano < 0)))
                        g2 += 3f * _custo[v]; // não andar contra o sentido do plano
                    // Reaching the plane completes a candidate: its cost is kept together with the
                    // parent state and this cell, and the state is not pushed.
                    if (eixoPlano >= 0 && NoPlano(v))
                    {
                        if (g2 < best) { best = g2; bestEst = s; bestVizinho = v; }
                        continue;
                    }
                    // A cell at or past the plane index that failed NoPlano lies outside the
                    // ranges, and crossing the plane there is not allowed.
                    if (eixoPlano >= 0 && (sentidoPlano < 0 ? Indice(v, eixoPlano) <= idxPlano
                        : Indice(v, eixoPlano) >= idxPlano)) continue; // passou do plano sem o atingir
                    // A bend restarts the run at 1; straight runs stop counting at R because
                    // longer runs allow the same moves.
                    int s2 = Estado(v, d2, dobra ? 1 : Math.Min(R, tr + 1));
                    // Only an improvement on a state already reached in this search is recorded.
                    if (_marca[s2] == _busca && _g[s2] <= g2) continue;
                    _marca[s2] = _busca; _g[s2] = g2; _pai[s2] = s;
                    Empilhar(g2 + H(v), s2);
                }
            }
            Expansoes = exp;
            // Returns null when nothing was reached, including when the cap stopped the search
            // first.
            if (bestEst < 0) return null;
            var caminho = new List<int>();
            if (bestVizinho >= 0) caminho.Add(bestVizinho);
            // Parents are followed back to the start state, whose parent is -1; the plane cell was
            // added first, so after Reverse it comes last, and the start cell is included.
            for (int s = bestEst; s >= 0; s = _pai[s]) caminho.Add(s / 30);
            caminho.Reverse();
            return caminho;
        }

        /// Comprime trechos colineares e junta a polilinha.
        List<P3> Polilinha(P3 ini, List<int> cels, P3? fim)
        {
            var pts = new List<P3> { ini };
            foreach (int c in cels) pts.Add(Centro(c));
            if (fim.HasValue) pts.Add(fim.Value);
            // Points closer than 1e-6 to the previous one are dropped, and a point that keeps the
            // dominant direction of the last segment replaces that segment's end. Example:
            // (0,0,0), (10,0,0), (20,0,0), (20,10,0) becomes (0,0,0), (20,0,0), (20,10,0).
            var r = new List<P3>();
            foreach (P3 p in pts)
            {
                if (r.Count > 0 && r[r.Count - 1].Dist(p) < 1e-6) continue;
                if (r.Count >= 2)
                {
                    int d0 = Direcao(r[r.Count - 2], r[r.Count - 1]);
                    int d1 = Direcao(r[r.Count - 1], p);
                    if (d0 == d1) { r[r.Count - 1] = p; continue; }
                }
                r.Add(p);
            }
            return r;
        }

        /// <summary>
        /// Returns the code of the dominant axis of b - a, numbered as in Vizinho; ties favour X
        /// and then Y, and a zero component counts as positive.
        /// </summary>
        public static int Direcao(P3 a, P3 b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y, dz = b.Z - a.Z;
            double ax = Math.Abs(dx), ay = Math.Abs(dy), az = Math.Abs(dz);
            if (ax >= ay && ax >= az) return dx >= 0 ? 0 : 1;
            if (ay >= az) return dy >= 0 ? 2 : 3;
            return dz >= 0 ? 4 : 5;
        }

        void Empilhar(float k, int v)
        {
            // Full arrays are doubled before insertion; the sift-up loop then moves parents with
            // larger keys down until the slot for k is found.
            if (_hn == _hk.Length) { Array.Resize(ref _hk, _hn * 2); Array.Resize(ref _hv, _hn * 2); }
            int i = _hn++;
            while (i > 0)
            {
                int p = (i - 1) >> 1;
                if (_hk[p] <= k) break;
                _hk[i] = _hk[p]; _hv[i] = _hv[p]; i = p;
            }
            _hk[i] = k; _hv[i] = v;
        }
        void Desempilhar(out float k, out int v)
        {
            // The heap must not be empty. The root is taken, and the last element is sifted down
            // from the root, moving the smaller child up while its key is below that element's.
            k = _hk[0]; v = _hv[0];
            float kk = _hk[--_hn]; int vv = _hv[_hn];
            int i = 0;
            while (true)
            {
                int l = 2 * i + 1; if (l >= _hn) break;
                int m = l + 1 < _hn && _hk[l + 1] < _hk[l] ? l + 1 : l;
                if (_hk[m] >= kk) break;
                _hk[i] = _hk[m]; _hv[i] = _hv[m]; i = m;
            }
            _hk[i] = kk; _hv[i] = vv;
        }
    }
}
