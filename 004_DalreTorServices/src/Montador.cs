/*
 * Turns a panel's circuit sheet (phases, breaker current, curve, DR, DPS) into a plan that says
 * which family type each "Posição" parameter of a 3D panel should hold, then writes that plan into
 * the model or renders it as text. Posicoes finds the writable family-type parameters, Catalogo
 * and Ler turn the types those parameters accept into classified Peca records by parsing their
 * names, and Planejar picks types for each position. Planejar uses either fixed slots plus two
 * busbar columns, or the rail layout in Trilhos when the probe maps free modules. All choices and
 * warnings go into one Plano that Aplicar and Descrever only read, so Planejar must run first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;

namespace DalreTor.Services
{
    /// <summary>
    /// Pega a PLANILHA DE CIRCUITOS (quantidade de fases, corrente da proteção, DR) e a CAIXA
    /// do quadro 3D e decide que peça vai em cada posição.
    ///
    /// A "Posição N" é um parâmetro de tipo de família: o valor é o Id do tipo da peça que
    /// mora ali. Planejar só monta o plano; Aplicar grava os tipos nas posições do quadro.
    /// </summary>
    public static class Montador
    {
        /// <summary>
        /// Number parsing uses the invariant culture so the digits captured by the regexes below
        /// parse the same on any machine locale.
        /// </summary>
        static readonly CultureInfo INV = CultureInfo.InvariantCulture;

        // "DISJUNTOR TERMOMAGNETICO TRIPOLAR 70A CURVA C" / "DISJUNTOR CAIXA MOLDADA TETRAPOLAR 100A" /
        // "DPS 275V 40KA" / "IDR TETRAPOLAR 80A 30MA" — olhando o nome do TIPO e o da FAMÍLIA.
        static readonly Regex RX_DISJ = new Regex(
            @"(MONOPOLAR|BIPOLAR|TRIPOLAR)\s+(\d+)\s*A\W*CURVA\s*([BCD])", RegexOptions.Compiled);
        /// <summary>
        /// Both alternatives share the named group 'a', so the current is found whether it comes
        /// before or after "CAIXA MOLDADA". The patterns are uppercase and accent-free because they
        /// run on Norm output.
        /// </summary>
        static readonly Regex RX_CM = new Regex(
            @"(?<a>\d+)\s*A\s+CAIXA\s+MOLDADA|CAIXA\s+MOLDADA\D*(?<a>\d+)\s*A", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is the voltage in V and group 2 the capacity in kA.
        /// </summary>
        static readonly Regex RX_DPS = new Regex(
            @"DPS\W*(\d+)\s*V\W*(\d+)\s*KA", RegexOptions.Compiled);
        /// <summary>
        /// Groups are polarity (only bipolar or tetrapolar), current in A and leakage in mA.
        /// </summary>
        static readonly Regex RX_IDR = new Regex(
            @"IDR\s+(BIPOLAR|TETRAPOLAR)\s+(\d+)\s*A\W*(\d+)\s*MA", RegexOptions.Compiled);

        /// <summary>Uma posição do quadro: o nome dela (ex.: "Posição 3") e o parâmetro.</summary>
        public static Dictionary<string, Parameter> Posicoes(FamilyInstance quadro)
        {
            // Keys are compared ignoring case, so "posição 3" and "Posição 3" land on the same
            // entry.
            var d = new Dictionary<string, Parameter>(StringComparer.OrdinalIgnoreCase);
            // Any exception while reaching the family gives null, and the method then returns an
            // empty map instead of throwing.
            Family fam = Try(() => quadro.Symbol.Family, null);
            if (fam == null) return d;
            foreach (Parameter p in quadro.Parameters)
            {
                // Only ElementId parameters the user can write can hold a type Id, so everything
                // else is skipped first.
                if (p.StorageType != StorageType.ElementId || p.IsReadOnly) continue;
                // A non-empty set of allowed values marks a family-type parameter. Parameters the
                // family does not recognise throw inside Try and count as empty.
                ISet<ElementId> vals = Try(() => fam.GetFamilyTypeParameterValues(p.Id), null);
                if (vals == null || vals.Count == 0) continue;     // só as que mandam no tipo
                // If two parameters share a name, the later one in the enumeration replaces the
                // earlier.
                d[p.Definition.Name] = p;                          // "Posição N" (ou outro nome)
            }
            return d;
        }

        /// <summary>
        /// As peças que a família aceita nas posições, uma vez cada; só os FamilySymbol contam.
        /// </summary>
        public static List<Peca> Catalogo(Document doc, FamilyInstance quadro, Dictionary<string, Parameter> pos)
        {
            Family fam = quadro.Symbol.Family;
            var vistos = new HashSet<long>();
            var lista = new List<Peca>();
            // Each position's allowed set is read again. A failed read becomes an empty set, so
            // that position adds nothing.
            foreach (Parameter p in pos.Values)
                foreach (ElementId id in Try(() => fam.GetFamilyTypeParameterValues(p.Id), null)
                                         ?? new HashSet<ElementId>())
                    if (vistos.Add(id.Value) && doc.GetElement(id) is FamilySymbol fs)
                        lista.Add(Ler(fs));
            // Element Ids that resolve to something other than a FamilySymbol are dropped, and
            // each Id is kept once even when several positions allow it.
            return lista;
        }

        /// <summary>
        /// Classifies a type by matching the normalised "family type" text against the patterns in
        /// a fixed order: free position, IDR, DPS, molded case, plain breaker. Anything else stays
        /// Outro, and the pickers never choose it.
        /// </summary>
        internal static Peca Ler(FamilySymbol s)
        {
            // Family and type names are joined so a pattern can match text split across both, such
            // as polarity in the family name and current in the type name.
            string fa = Norm(s.FamilyName), ty = Norm(s.Name), nome = fa + " " + ty;
            var p = new Peca { S = s, Tipo = TipoPeca.Outro };
            // Nota is a 0–2 tie-break penalty that later selections sort ascending. "Bipolar 80A
            // 2" adds 1 for the spaced trailing number, "CEMAR 70A 1" adds 1 for the trailing
            // digit, and an unnumbered name scores 0.
            p.Nota = (Regex.IsMatch(s.Name, @"\s\d+$") ? 1 : 0)             // "Bipolar 80A 2"
                   + (Regex.IsMatch(s.FamilyName, @"\d+$") ? 1 : 0);        // "CEMAR 70A 1"
            // Norm has already turned "Posição" into "POSICAO", so the accented spelling matches
            // here.
            if (nome.Contains("POSICAO LIVRE")) { p.Tipo = TipoPeca.Livre; return p; }

            Match m;
            if ((m = RX_IDR.Match(nome)).Success)
            {
                p.Tipo = TipoPeca.Idr;
                // Any polarity text other than TETRAPOLAR is treated as 2 poles.
                p.Polos = m.Groups[1].Value == "TETRAPOLAR" ? 4 : 2;
                p.A = double.Parse(m.Groups[2].Value, INV);
                // KA holds the leakage here, so "IDR TETRAPOLAR 80A 30MA" gives Polos 4, A 80 and
                // KA 30.
                p.KA = double.Parse(m.Groups[3].Value, INV);           // no IDR é a fuga, em mA
                return p;
            }
            if ((m = RX_DPS.Match(nome)).Success)
            {
                p.Tipo = TipoPeca.Dps;
                p.Uc = double.Parse(m.Groups[1].Value, INV);
                p.KA = double.Parse(m.Groups[2].Value, INV);
                return p;
            }
            // Molded case is tested before the plain breaker, so a name that fits both patterns is
            // classed as molded case.
            if ((m = RX_CM.Match(nome)).Success)                       // caixa moldada ANTES do
            {                                                          // disjuntor comum
                p.Tipo = TipoPeca.CaixaMoldada;
                p.A = double.Parse(m.Groups["a"].Value, INV);
                // o polo vem do nome da família
                p.Polos = fa.Contains("TETRAPOLAR") ? 4 : fa.Contains("BIPOLAR") ? 2 : 3;
                return p;
            }
            if ((m = RX_DISJ.Match(nome)).Success)
            {
                p.Tipo = TipoPeca.Disjuntor;
                // TRIPOLAR is the only remaining alternative of group 1, so it maps to 3.
                p.Polos = m.Groups[1].Value == "MONOPOLAR" ? 1
                        : m.Groups[1].Value == "BIPOLAR" ? 2 : 3;
                p.A = double.Parse(m.Groups[2].Value, INV);
                // Curve is the single letter B, C or D that Disjuntor compares against.
                p.Curva = m.Groups[3].Value;
            }
            return p;
        }

        /// <summary>
        /// Monta o plano do quadro. Sem posição "Disjuntor Geral" e com vagas achadas pela sonda,
        /// é um quadro de trilhos; senão usa as posições fixas (geral, DPS, IDR, circuitos com DR)
        /// e as duas colunas do barramento para os demais circuitos.
        /// </summary>
        public static Plano Planejar(Document doc, FamilyInstance quadro, Quadro q, ParametrosDps dps)
        {
            // Positions and catalogue are read once here, and the local functions at the end of
            // this method use them.
            var plano = new Plano();
            Dictionary<string, Parameter> pos = Posicoes(quadro);
            List<Peca> cat = Catalogo(doc, quadro, pos);
            // The free type is the fallback for every position left without a part. The lowest
            // Nota wins, then the shortest type name. If there is none, unfilled positions get a
            // null piece.
            Peca livre = cat.Where(x => x.Tipo == TipoPeca.Livre).OrderBy(x => x.Nota).ThenBy(x => x.S.Name.Length)
                            .FirstOrDefault();
            if (livre == null) plano.Avisos.Add("a família do quadro não tem o tipo '. Posição Livre' — não dá para deixar posição vazia");

            try
            {
                // Phases are clamped to 1–3. The return values of both calls are ignored, and any
                // exception is swallowed.
                FiacaoRevit.PinosQueFuncionam(doc, quadro, Math.Max(1, Math.Min(3, q.Fases)), 2, 12);
                FiacaoRevit.PinosQueFuncionam(doc, quadro, 1, 2, 12);
            }
            catch { }       // se a sonda quebrar, o plano sai do mesmo jeito

            // ---------------- sem geral fixo: quadro de trilhos ----------------
            if (AchaChave("Disjuntor Geral") == null)
            {
                // The out value from Mapa is discarded, and a probe exception only becomes a
                // warning.
                MapaQuadro mapa = null;
                try { mapa = FiacaoRevit.Mapa(doc, quadro, out _); }
                catch (Exception ex) { plano.Avisos.Add("sonda das posições falhou: " + ex.Message); }
                // A rail panel needs at least one probed vacancy; Trilhos then builds the whole
                // plan and the fixed-slot path below is skipped.
                if (mapa != null && mapa.Vagas.Count > 0)
                { Trilhos(doc, quadro, q, dps, plano, pos, cat, livre, mapa); return plano; }
                // An empty map falls through to the fixed-position layout below.
                if (mapa != null) plano.Avisos.Add("sonda das posições: " + mapa.Leitura + " — usei a arrumação do CEMAR");
            }

            // ---------------- disjuntor geral + IDR + DPS: POSIÇÕES FIXAS ----------------
            int fases = Math.Max(1, Math.Min(3, q.Fases));
            // The main breaker uses the panel's phase count as its pole count. motivoG is
            // non-empty only when Disjuntor had to deviate from the request.
            Peca geral = Disjuntor(cat, fases, q.DisjGeral, q.Curva, out string motivoG);
            if (geral == null) plano.Avisos.Add($"geral {q.Curva}{q.DisjGeral:0}A {fases}P: nenhum tipo serve");
            else if (motivoG.Length > 0) plano.Avisos.Add("geral: " + motivoG);
            // A null breaker still fills the position, with the free type.
            AtribuirUm("Disjuntor Geral", geral, $"geral {q.Curva}{q.DisjGeral:0}A");

            // DPS: um tipo só, fases + N
            int ndps = q.Dps ? q.Fases + 1 : 0;
            // The DPS search has two passes. The first looks among types within 0.5 V of the
            // required Uc and ranks those meeting the kA rating first, then by kA distance, then
            // Nota. If none is within 0.5 V, the second takes the nearest voltage of any DPS, then
            // the nearest kA.
            double uc = dps.Uc(q);
            Peca dpsT = cat.Where(x => x.Tipo == TipoPeca.Dps && Math.Abs(x.Uc - uc) < 0.5)
                           .OrderBy(x => x.KA >= dps.ImaxKA - 0.01 ? 0 : 1).ThenBy(x => Math.Abs(x.KA - dps.ImaxKA))
                           .ThenBy(x => x.Nota).FirstOrDefault()
                         ?? cat.Where(x => x.Tipo == TipoPeca.Dps).OrderBy(x => Math.Abs(x.Uc - uc))
                              .ThenBy(x => Math.Abs(x.KA - dps.ImaxKA)).FirstOrDefault();
            // When a DPS type is found but misses the voltage or the rating, it is still used and
            // the warning names what was used.
            if (ndps > 0 && dpsT == null) plano.Avisos.Add($"DPS {uc:0}V {dps.ImaxKA:0}kA: nenhum tipo de DPS na família");
            else if (ndps > 0 && (Math.Abs(dpsT.Uc - uc) > 0.5 || dpsT.KA < dps.ImaxKA - 0.01))
                plano.Avisos.Add($"DPS: a planilha pede {uc:0}V {dps.ImaxKA:0}kA — usei {dpsT.Curto}");
            // The DPS fill the last of slots 1–4. Three phases give ndps 4 and slots 1–4, one
            // phase gives ndps 2 and slots 3–4, and no DPS gives 5, so none are used. Above 4 the
            // start is held at 1.
            int primeiroDps = Math.Max(1, 5 - ndps);    // os DPS ficam nas últimas posições de DPS
            for (int k = 1; k <= 4; k++)
            {
                // Unused DPS slots get null, which AtribuirUm turns into the free type with an
                // empty reason.
                bool usa = ndps > 0 && k >= primeiroDps;
                AtribuirUm($"DPS {k}", usa ? dpsT : null,
                    usa ? $"DPS {k - primeiroDps + 1} de {ndps} (fases + N, encostado no geral)" : "");
            }
            if (ndps > 4) plano.Avisos.Add($"a planilha pede {ndps} DPS e o quadro só tem 4 posições de DPS");

            // IDR: 4 polos se a planilha pede, ou se não diz e o quadro é trifásico
            if (q.IdrIn > 0)
            {
                // An IdrPolos starting with "4" forces 4 poles. Empty IdrPolos on a three-phase
                // panel also gives 4, and everything else gives 2.
                int polosIdr = (q.IdrPolos ?? "").StartsWith("4") || (string.IsNullOrEmpty(q.IdrPolos)
                               && q.Fases == 3) ? 4 : 2;
                // o menor que atende a corrente, preferindo 30mA
                Peca idr = cat.Where(x => x.Tipo == TipoPeca.Idr && x.Polos == polosIdr
                                          && x.A >= q.IdrIn - 0.01)
                              .OrderBy(x => x.A).ThenBy(x => Math.Abs(x.KA - 30))
                              .ThenBy(x => x.Nota).FirstOrDefault();
                // The pick is the smallest rating at or above IdrIn, then the leakage closest to
                // 30 mA, then Nota. Only a different rating triggers the second warning.
                if (idr == null) plano.Avisos.Add($"IDR {polosIdr}P {q.IdrIn:0}A: nenhum tipo serve");
                else if (Math.Abs(idr.A - q.IdrIn) > 0.01) plano.Avisos.Add($"IDR: não há {q.IdrIn:0}A — usei {idr.A:0}A");
                AtribuirUm("IDR", idr, $"IDR {q.IdrIn:0}A {polosIdr}P");
                // Only one IDR is placed whatever NumIdrs says; the extra count is only reported.
                if (q.NumIdrs > 1) plano.Avisos.Add($"a planilha tem {q.NumIdrs} IDRs e o quadro só tem 1 posição de IDR");
            }
            else AtribuirUm("IDR", null, "sem IDR na planilha");

            // ---------------- circuitos COM DR: posições "DPS 5" a "DPS 8", depois do IDR ----------------
            var posCirc = Enumerable.Range(5, 4).Select(i => $"DPS {i}").Where(n => AchaChave(n) != null).ToList();
            // Records which DR slots were taken, so the rest can be cleared afterwards.
            var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Cursor into posCirc. A circuit with several poles takes that many consecutive slots.
            int pos_ = 0;
            foreach (Circuito c in q.Circuitos.Where(c => (c.DR ?? "").Length > 0))
            {
                // A circuit with 0 phases is treated as single-pole.
                int qDr = Math.Max(1, c.NFases);
                // With four DR slots, a bipolar circuit moves the cursor to 2, and a following
                // tripolar needs 2 + 3 > 4, so it is left out while later smaller ones can still
                // fit.
                if (pos_ + qDr > posCirc.Count)
                { plano.Avisos.Add($"circ {c.Numero} ({c.Nome}, com DR): não coube depois do IDR — FICOU DE FORA"); continue; }
                Peca dTipo = Disjuntor(cat, qDr, c.Disjuntor, c.Curva, out string motDr);
                if (motDr.Length > 0) plano.Avisos.Add($"circ {c.Numero}: {motDr}");
                if (dTipo == null) { plano.Avisos.Add($"circ {c.Numero}: {c.Curva}{c.Disjuntor:0}A {qDr}P sem tipo — ficou de fora"); continue; }
                AtribuirUm(posCirc[pos_], dTipo, $"circ {c.Numero} {c.Nome} (DR)");
                // posCirc already holds only names that resolve, so the key lookup is expected to
                // succeed.
                string chv = AchaChave(posCirc[pos_]);
                if (chv != null) plano.Circuitos[chv] = c;
                usados.Add(posCirc[pos_]);
                // Only the first slot carries the breaker type; the following slots of the same
                // circuit get the free type.
                for (int j = 1; j < qDr; j++) { AtribuirUm(posCirc[pos_ + j], null, $"ocupada pelo circ {c.Numero}"); usados.Add(posCirc[pos_ + j]); }
                pos_ += qDr;
            }
            // DR slots no circuit reached are reset to the free type, so old types do not stay in
            // them.
            foreach (string fix in posCirc.Where(s => !usados.Contains(s))) AtribuirUm(fix, null, "");

            // ---------------- SEM DR: as duas colunas do barramento ----------------
            int maxPos = pos.Keys.Select(k => Regex.Match(Norm(k), @"^POSICAO\s*(\d+)$"))
                                 .Where(m => m.Success).Select(m => int.Parse(m.Groups[1].Value))
                                 .DefaultIfEmpty(16).Max();
            // Two columns share the rows, so 16 positions give 8 rows and 15 give 8 as well.
            int fileiras = Math.Max(1, (maxPos + 1) / 2);
            // Odd numbers form column 0 (left) and even numbers column 1. Row r holds positions
            // 2r−1 and 2r, and names that do not exist are dropped.
            List<string> impares = Enumerable.Range(0, fileiras).Select(i => $"Posição {2 * i + 1}")
                                             .Where(n => AchaChave(n) != null).ToList();
            List<string> pares = Enumerable.Range(0, fileiras).Select(i => $"Posição {2 * i + 2}")
                                           .Where(n => AchaChave(n) != null).ToList();
            var ocupadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Each entry holds the circuit, its pole count and its breaker type. Circuits with no
            // type are left out here, so the indexes of semDr and lugares stay aligned.
            var semDr = new List<(Circuito, int, Peca)>();
            foreach (Circuito c in q.Circuitos.Where(c => (c.DR ?? "").Length == 0))
            {
                int np = Math.Max(1, c.NFases);
                Peca t = Disjuntor(cat, np, c.Disjuntor, c.Curva, out string mot);
                if (mot.Length > 0) plano.Avisos.Add("circ " + c.Numero + ": " + mot);
                if (t == null) plano.Avisos.Add($"circ {c.Numero}: {c.Curva}{c.Disjuntor:0}A {np}P sem tipo — ficou de fora");
                else semDr.Add((c, np, t));
            }

            // as letras das fileiras do barramento, de cima para baixo
            List<(double, string)> barra;
            string leitura;
            // barra holds one phase letter per busbar row, top to bottom. On failure it stays
            // empty, and Letra falls back to the A, B, C cycle.
            try { barra = FiacaoRevit.FasesDoBarramento(doc, quadro, out leitura); }
            catch (Exception ex)
            {
                barra = new List<(double, string)>();
                leitura = "barramento: não consegui ler (" + ex.Message + ") — usei o padrão A, B, C de cima para baixo";
            }
            // When there are fewer read rows than position rows, the list is cleared so Letra uses
            // the cycle. When there are more, only the top rows are indexed.
            if (barra.Count > 0 && barra.Count < fileiras)
            {
                leitura += $" — mas são {barra.Count} fileiras de dedos e {fileiras} de posições: usei o padrão A, B, C";
                barra.Clear();
            }
            else if (barra.Count > fileiras)
                leitura += $" — as {fileiras} fileiras de posições usam as {fileiras} de cima";
            plano.Barramento = $"colunas: {fileiras} fileira(s) por coluna ({maxPos} posições) · " + leitura;

            // de que lado do quadro sai cada circuito (se der para ler a fiação)
            List<int> lados = null;
            try
            {
                // Any failure while reading the wiring leaves lados null, and placement then goes
                // without side information.
                LayoutQuadro layout = FiacaoRevit.Ler(doc, quadro, null, new List<string>(), out Transform tr);
                List<Boca> bocas = FiacaoRevit.Bocas(doc, quadro, tr, layout, q.Circuitos, new StringBuilder());
                // One side per semDr entry, in the same order.
                lados = semDr.Select(x => Fiacao.LadoDoCircuito(bocas, x.Item1.Numero)).ToList();
            }
            catch { }

            // Returns, per circuit in semDr order, the column, the top row and whether the phases
            // match the sheet. A column below 0 means the circuit did not fit.
            List<(int, int, bool)> lugares = Fiacao.PosicoesNoBarramento(
                semDr.Select(x => (x.Item2, x.Item1.Fase ?? "")).ToList(), Letra, fileiras, lados);

            for (int i = 0; i < semDr.Count; i++)
            {
                var (c, np, peca) = semDr[i];
                var (col, lin, _) = lugares[i];
                if (col < 0)
                {
                    plano.Avisos.Add("circ " + c.Numero + " (" + c.Nome + "): não coube no barramento — FICOU DE FORA");
                    continue;
                }
                // Rows lin to lin+np−1 in column col map to Posição 2(r−1)+1+col. For col 1, lin 3
                // and np 2 this gives Posição 6 and Posição 8.
                List<string> casas = Enumerable.Range(lin, np).Select(r => $"Posição {2 * (r - 1) + 1 + col}").ToList();
                // The left column is anchored at its top cell and the right column at its bottom
                // cell, so the example above uses Posição 8.
                string principal = col == 0 ? casas[0] : casas[casas.Count - 1];
                // With the default cycle, rows 3 and 4 give "CA".
                string letras = string.Concat(Enumerable.Range(lin, np).Select(r => Letra(r)));
                AtribuirUm(principal, peca, "circ " + c.Numero + " " + c.Nome + (c.Alimentador ? " (alimentador)" : "")
                                            + " · barramento " + letras);
                string chave = AchaChave(principal);
                if (chave != null) plano.Circuitos[chave] = c;
                foreach (string casa in casas)
                {
                    ocupadas.Add(casa);
                    if (casa != principal) AtribuirUm(casa, null, "ocupada pelo circ " + c.Numero);
                }
            }

            // o que sobrou livre no barramento, por fase
            var ocup = new HashSet<(int, int)>();
            for (int i = 0; i < semDr.Count; i++)
            {
                var (col, lin, _) = lugares[i];
                if (col < 0) continue;
                for (int r = lin; r < lin + semDr[i].Item2; r++) ocup.Add((col, r));
            }
            // A phase letter is listed once when any row with that letter still has a free cell in
            // either column.
            List<string> livres = Enumerable.Range(1, fileiras).SelectMany(r => new[] { (0, r), (1, r) })
                                            .Where(x => !ocup.Contains(x)).Select(x => Letra(x.Item2))
                                            .Distinct().ToList();
            // Counts single-pole circuits per phase over every circuit, including those with DR. A
            // circuit listing several letters counts for each of them.
            Dictionary<string, int> porFase = "ABC".Select(ch => ch.ToString()).ToDictionary(l => l,
                l => q.Circuitos.Count(x => Math.Max(1, x.NFases) == 1 && Fiacao.LetrasDe(x.Fase).Contains(l)));

            // circuitos que ficaram numa fase diferente da planilha
            for (int i = 0; i < semDr.Count; i++)
            {
                // Only circuits that were placed but whose phases differ from the sheet reach the
                // message.
                var (c, np, _) = semDr[i];
                var (col, lin, certo) = lugares[i];
                if (col < 0 || certo) continue;
                string letras = string.Concat(Enumerable.Range(lin, np).Select(r => Letra(r)));
                List<string> pedidas = Fiacao.LetrasDe(c.Fase);
                // Every entry with 3 or more poles counts as a tripolar for the explanation.
                int tripolares = semDr.Count(x => x.Item2 >= 3);
                // For one requested phase the text gives the slots on that phase. With 8 rows on
                // the A, B, C cycle, phase A has rows 1, 4 and 7, so 6 slots.
                string explica = pedidas.Count == 1
                    ? string.Format("o barramento tem {0} posições na fase {1} e os {2} tripolares já usam {3} delas (cada tripolar gasta uma fileira de cada fase)",
                                    VagasNaFase(pedidas[0]), pedidas[0], tripolares, Math.Min(tripolares, VagasNaFase(pedidas[0])))
                    : "não sobrou posição com essas fases (cada tripolar gasta uma fileira de cada fase)";
                // Suggested phases are single letters that are free or that the circuit now uses,
                // excluding the phase it asked for, least loaded first.
                List<string> sugestoes = livres.Concat(new[] { letras })
                                               .Where(l => l.Length == 1 && !pedidas.Contains(l)).Distinct()
                                               .OrderBy(l => porFase.TryGetValue(l, out int nf) ? nf : 0).ToList();
                plano.Avisos.Add("circ " + c.Numero + " (" + c.Nome + "): a planilha diz fase " + c.Fase
                    + ", mas não tem como ele ficar nessa fase — " + explica + ". Ficou no barramento " + letras + "."
                    + (np == 1 && sugestoes.Count > 0
                        ? " Para ficar certo, mude a fase dele na planilha para " + string.Join(" ou ", sugestoes)
                          + " (monofásicos hoje: " + string.Join(" · ", porFase.Select(kv => $"{kv.Key} {kv.Value}")) + ")."
                        : " Para ficar certo, equilibre as fases na planilha."));
            }

            // Column positions no circuit took become "reserva" with the free type, including
            // cells a circuit left out of the busbar did not use.
            foreach (string reserva in impares.Concat(pares).Where(s => !ocupadas.Contains(s)))
                AtribuirUm(reserva, null, "reserva");

            // The listing order is DPS, main breaker, IDR, DR slots, the odd column, then the even
            // column. Only assigned positions are added, each once.
            foreach (string nome in new[] { "DPS 1", "DPS 2", "DPS 3", "DPS 4", "Disjuntor Geral", "IDR" }
                                        .Concat(posCirc).Concat(impares).Concat(pares))
            {
                string chave = AchaChave(nome);
                if (chave != null && plano.Posicoes.ContainsKey(chave) && !plano.Ordem.Contains(chave))
                    plano.Ordem.Add(chave);
            }

            return plano;

            // Matches through Norm so accent, case and underscore differences still find the real
            // parameter key. Returns null when no position matches.
            string AchaChave(string nome) => pos.Keys.FirstOrDefault(k => Norm(k) == Norm(nome));

            void AtribuirUm(string nome, Peca p, string motivo)
            {
                string chave = AchaChave(nome);
                if (chave == null) return;
                // A null piece becomes the free type. The entry is kept even when the free type is
                // itself null, so the position still shows up.
                plano.Posicoes[chave] = (p ?? livre, motivo);
            }

            // lin is 1-based. On the fallback cycle row 4 gives "A" again; otherwise the letter
            // comes from the busbar read.
            string Letra(int lin) =>
                barra.Count < fileiras ? "ABC"[(lin - 1) % 3].ToString() : barra[lin - 1].Item2;

            // Each row has two columns, so each row with that letter adds 2 slots.
            int VagasNaFase(string l) => 2 * Enumerable.Range(1, fileiras).Count(r => Letra(r) == l);
        }

        /// <summary>
        /// Quadro de trilhos: os DPS e o geral no primeiro trilho, o IDR e os circuitos nos
        /// seguintes, cada peça com a medida lida do tipo; os pentes ligam as peças vizinhas.
        /// </summary>
        private static void Trilhos(Document doc, FamilyInstance quadro, Quadro q, ParametrosDps dps, Plano plano,
            Dictionary<string, Parameter> pos, List<Peca> cat, Peca livre, MapaQuadro mapa)
        {
            // The map is stored in the plan so later steps can read the probed layout.
            plano.Mapa = mapa;
            int fases = Math.Max(1, Math.Min(3, q.Fases));
            Peca geral = Disjuntor(cat, fases, q.DisjGeral, q.Curva, out string motivoG);
            if (geral == null) plano.Avisos.Add($"geral {q.Curva}{q.DisjGeral:0}A {fases}P: nenhum tipo serve");
            else if (motivoG.Length > 0) plano.Avisos.Add("geral: " + motivoG);

            int ndps = q.Dps ? q.Fases + 1 : 0;
            double uc = dps.Uc(q);
            Peca dpsT = cat.Where(x => x.Tipo == TipoPeca.Dps && Math.Abs(x.Uc - uc) < 0.5)
                           .OrderBy(x => x.KA >= dps.ImaxKA - 0.01 ? 0 : 1).ThenBy(x => Math.Abs(x.KA - dps.ImaxKA))
                           .ThenBy(x => x.Nota).FirstOrDefault()
                         ?? cat.Where(x => x.Tipo == TipoPeca.Dps).OrderBy(x => Math.Abs(x.Uc - uc))
                              .ThenBy(x => Math.Abs(x.KA - dps.ImaxKA)).FirstOrDefault();
            if (ndps > 0 && dpsT == null) plano.Avisos.Add($"DPS {uc:0}V {dps.ImaxKA:0}kA: nenhum tipo de DPS na família");
            else if (ndps > 0 && (Math.Abs(dpsT.Uc - uc) > 0.5 || dpsT.KA < dps.ImaxKA - 0.01))
                plano.Avisos.Add($"DPS: a planilha pede {uc:0}V {dps.ImaxKA:0}kA — usei {dpsT.Curto}");

            Peca idr = null;
            int polosIdr = 0;
            if (q.IdrIn > 0)
            {
                polosIdr = (q.IdrPolos ?? "").StartsWith("4") || (string.IsNullOrEmpty(q.IdrPolos)
                           && q.Fases == 3) ? 4 : 2;
                idr = cat.Where(x => x.Tipo == TipoPeca.Idr && x.Polos == polosIdr && x.A >= q.IdrIn - 0.01)
                         .OrderBy(x => x.A).ThenBy(x => Math.Abs(x.KA - 30))
                         .ThenBy(x => x.Nota).FirstOrDefault();
                if (idr == null) plano.Avisos.Add($"IDR {polosIdr}P {q.IdrIn:0}A: nenhum tipo serve");
                else if (Math.Abs(idr.A - q.IdrIn) > 0.01) plano.Avisos.Add($"IDR: não há {q.IdrIn:0}A — usei {idr.A:0}A");
                // Only one IDR is built on rails; the extra count is only reported.
                if (q.NumIdrs > 1) plano.Avisos.Add($"a planilha tem {q.NumIdrs} IDRs — o quadro de trilhos, por enquanto, monta 1");
            }

            var doGeral = new List<(Circuito, Peca)>();
            var doDr = new List<(Circuito, Peca)>();
            foreach (Circuito c in q.Circuitos)
            {
                int np = Math.Max(1, c.NFases);
                Peca tipo = Disjuntor(cat, np, c.Disjuntor, c.Curva, out string mot);
                if (mot.Length > 0) plano.Avisos.Add("circ " + c.Numero + ": " + mot);
                if (tipo == null) plano.Avisos.Add($"circ {c.Numero}: {c.Curva}{c.Disjuntor:0}A {np}P sem tipo — ficou de fora");
                else ((c.DR ?? "").Length > 0 && idr != null ? doDr : doGeral).Add((c, tipo));
            }
            if (idr == null && q.Circuitos.Any(c => (c.DR ?? "").Length > 0))
                plano.Avisos.Add("há circuitos com DR, mas nenhum IDR montado: foram para o pente do geral");

            // Types to measure, duplicates included. Measurement failure leaves medida empty, and
            // Medida then falls back to pole counts.
            List<FamilySymbol> tipos = new[] { geral?.S, dpsT?.S, idr?.S }
                .Concat(doGeral.Concat(doDr).Select(x => x.Item2.S))
                .Where(x => x != null).ToList();
            Dictionary<long, (int, int)> medida;
            try { medida = FiacaoRevit.MedirTipos(doc, quadro, mapa, tipos); }
            catch { medida = new Dictionary<long, (int, int)>(); }

            // Index of probed vacancies by (rail, module), used to check that a run of modules
            // exists.
            var vagaDe = new Dictionary<(int, int), MapaQuadro.Vaga>();
            foreach (MapaQuadro.Vaga vg in mapa.Vagas) vagaDe[(vg.Trilho, vg.Modulo)] = vg;
            int nTrilhos = mapa.Trilhos;
            // The last module of each rail is its highest probed module, or 0 for a rail with
            // none, which blocks every placement there.
            Dictionary<int, int> fim = Enumerable.Range(1, nTrilhos).ToDictionary(t => t,
                t => mapa.Vagas.Where(v => v.Trilho == t).Select(v => v.Modulo).DefaultIfEmpty(0).Max());
            // Every rail fills from module 1 upward. cursor is the next module still free, and
            // nothing is ever placed behind it.
            Dictionary<int, int> cursor = Enumerable.Range(1, nTrilhos).ToDictionary(t => t, t => 1);
            var ocupadas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int trilhoGeral = 1;
            // Circuits start on rail 2 when there is one, otherwise they share rail 1 with the
            // main breaker.
            int trilhoCirc = nTrilhos >= 2 ? 2 : 1;

            // DPS e geral no primeiro trilho
            for (int k = 1; k <= ndps && dpsT != null; k++)
            {
                // The first DPS is labelled neutral and the rest cycle through phases: k=2→A, 3→B,
                // 4→C, 5→A.
                string papelDps = k == 1
                    ? $"DPS 1 de {ndps} (neutro)"
                    : $"DPS {k} de {ndps} (fase {"ABC"[(k - 2) % 3]}, no pente com o geral)";
                if (Colocar(trilhoGeral, dpsT, $"DPS {k}", papelDps) == null)
                    plano.Avisos.Add($"DPS {k}: não coube no trilho {trilhoGeral} — FICOU DE FORA");
            }
            // The main breaker goes after the DPS on the same rail; Colocar returns null when it
            // does not fit from the cursor.
            bool geralPosto = geral != null
                && Colocar(trilhoGeral, geral, "Disjuntor Geral", $"geral {q.Curva}{q.DisjGeral:0}A") != null;
            if (geral != null && !geralPosto) plano.Avisos.Add($"geral: não coube no trilho {trilhoGeral} — FICOU DE FORA");

            Dictionary<int, (int, int)> pinosOk = null;
            // Keys are the comb pin counts usable in this project. An exception leaves pinosOk
            // null, which is reported as the comb family missing.
            try { pinosOk = FiacaoRevit.PinosQueFuncionam(doc, quadro, fases, 2, 12); }
            catch { }
            List<int> validos = pinosOk != null ? pinosOk.Keys.ToList() : null;
            bool temPente = validos != null && validos.Count > 0;
            if (pinosOk == null) plano.Avisos.Add("sem a família de pente 'Barramento de Fase' no projeto: os pentes viraram fio");

            if (ndps > 0 && dpsT != null && geralPosto)
            {
                // Pins needed by the DPS-plus-main comb. When there are more DPS than phases, one
                // DPS is left out of the count, and the main breaker adds its poles. Three phases
                // with 4 DPS and a 3-pole main breaker need 3 + 3 = 6.
                int precisa = (ndps > fases ? ndps - 1 : ndps) + Math.Max(1, geral.Polos);
                // The space left on rail 1 caps how many extra pins the comb may have past the
                // main breaker.
                int usa = PentePinos(precisa, fim[trilhoGeral] - cursor[trilhoGeral] + 1);
                if (usa > 0)
                {
                    // Each extra pin beyond precisa takes a module after the main breaker, which
                    // becomes free type and moves the cursor. Valid sizes {4, 8} with precisa 6
                    // give 8 pins and 2 vacant modules.
                    for (int i = 0; i < usa - precisa && cursor[trilhoGeral] <= fim[trilhoGeral]; i++)
                    {
                        if (vagaDe.TryGetValue((trilhoGeral, cursor[trilhoGeral]), out MapaQuadro.Vaga vago))
                        {
                            Atribuir(vago.Nome, null, $"{Onde(trilhoGeral, cursor[trilhoGeral], 1)} · pino vago do pente dos DPS (a peça desta família não existe com {precisa} pinos)");
                            ocupadas.Add(vago.Nome);
                        }
                        cursor[trilhoGeral]++;
                    }
                    plano.PinosPenteDps = usa;
                    if (usa > precisa)
                        plano.Avisos.Add($"pente dos DPS com o geral: a peça desta família não existe com {precisa} pinos — usei {usa}, {usa - precisa} vago(s) depois do geral");
                }
                else if (validos != null)
                {
                    // -1 marks that a comb family exists but no size fits, so the phase DPS are
                    // wired by cable instead.
                    plano.PinosPenteDps = -1;
                    plano.Avisos.Add($"pente dos DPS com o geral: a peça desta família não tem tamanho que caiba ({precisa} pinos) — os DPS de fase ligam no geral por fio");
                }
            }

            bool idrPosto = false;
            (int, int, int, string) idrLugar = (0, 0, 0, null);
            // On a separate circuit rail the IDR opens that rail before any circuit.
            if (trilhoCirc != trilhoGeral) PorIdr(trilhoCirc);
            var partes = new Dictionary<string, int>();
            // When everything shares rail 1, the IDR goes straight after the main breaker.
            if (trilhoCirc == trilhoGeral) PorIdr(trilhoGeral);

            // DR circuits fill the circuit rail first, with comIdr set so their first comb can
            // include the IDR. Without a placed IDR the list is returned unchanged.
            List<(Circuito, Peca)> sobraDr = idrPosto ? Encher(doDr, new[] { trilhoCirc }, "IDR", "pente do DR", true, false) : doDr;
            // When the IDR was placed, one empty module separates the DR comb from the
            // main-breaker comb, if every remaining circuit still fits after it.
            List<(Circuito, Peca)> sobraGeral = Encher(doGeral, new[] { trilhoCirc }, "geral", "pente do geral", false, idrPosto);
            // Without an IDR on the rail, DR circuits fall back to the main-breaker comb.
            if (!idrPosto && doDr.Count > 0) sobraGeral.AddRange(doDr);

            List<int> todos = Enumerable.Range(1, nTrilhos).ToList();
            // Whatever did not fit goes over all rails, rail 1 first, always after each rail's
            // current cursor.
            sobraGeral = Encher(sobraGeral, todos, "geral", "pente do geral", false, false);
            if (idrPosto) sobraDr = Encher(sobraDr, todos, "IDR", "pente do DR", false, false);

            foreach (var (c, _) in sobraGeral.Concat(idrPosto ? sobraDr : new List<(Circuito, Peca)>()))
                plano.Avisos.Add("circ " + c.Numero + " (" + c.Nome + "): não coube em nenhum trilho — FICOU DE FORA");

            // Probed vacancies nothing claimed become "reserva", and positions the probe did not
            // map are left free.
            foreach (MapaQuadro.Vaga vg in mapa.Vagas)
                if (!plano.Posicoes.ContainsKey(vg.Nome))
                    Atribuir(vg.Nome, null, Onde(vg.Trilho, vg.Modulo, 1) + " · reserva");
            foreach (string chave in pos.Keys)
                if (!plano.Posicoes.ContainsKey(chave))
                    Atribuir(chave, null, "fora do mapa da sonda — livre");

            // Listing order follows the probe's vacancy order first, then any remaining position
            // names.
            foreach (MapaQuadro.Vaga vg in mapa.Vagas)
                if (plano.Posicoes.ContainsKey(vg.Nome) && !plano.Ordem.Contains(vg.Nome))
                    plano.Ordem.Add(vg.Nome);
            foreach (string chave in pos.Keys)
                if (plano.Posicoes.ContainsKey(chave) && !plano.Ordem.Contains(chave))
                    plano.Ordem.Add(chave);

            // The summary shows modules per rail, the front orientation, each comb's rail and
            // module span, and how many types were measured.
            plano.Barramento = $"quadro de trilhos: {nTrilhos} trilho(s) de {string.Join("/", fim.Values)} módulos de {mapa.Passo:0.#} mm"
                + (mapa.FrenteMaisY ? " · a família tem a frente no +Y (o plugin gira 180°)" : "")
                + " · pentes: " + (plano.Pentes.Count == 0
                    ? "nenhum nos circuitos"
                    : string.Join(", ", plano.Pentes.Select(kv =>
                        $"{kv.Key} (trilho {kv.Value.Item1}, módulos {kv.Value.Item2}–{kv.Value.Item3}, ligado pelo {kv.Value.Item4})")))
                + $" · medida das peças: {medida.Count} de {tipos.Select(x => x.Id.Value).Distinct().Count()} tipo(s)";

            void Atribuir(string k, Peca p, string motivo)
            {
                // Names that are not positions of this panel are ignored.
                if (k != null && pos.ContainsKey(k)) plano.Posicoes[k] = (p ?? livre, motivo);
            }

            // quantos módulos a peça ocupa e em qual deles fica a posição que a representa
            (int largura, int ancora) Medida(Peca p)
            {
                // The measured width and anchor win. Otherwise the width is the pole count (1 for
                // a DPS), anchored at the last module when the map's Cresce is negative and at the
                // first otherwise. A tripolar with no measurement and negative Cresce gives (3,
                // 2).
                if (medida.TryGetValue(p.S.Id.Value, out (int, int) m)) return (m.Item1, m.Item2);
                int n = p.Tipo == TipoPeca.Dps ? 1 : Math.Max(1, p.Polos);
                return (n, mapa.Cresce < 0 ? n - 1 : 0);
            }

            // Places a part at the rail cursor only, never later on the rail. It fails when the
            // part would pass the rail end or any module in its span is missing from the map.
            string Colocar(int t, Peca p, string papel, string motivo)
            {
                var (largura, ancora) = Medida(p);
                int ini = cursor[t];
                if (ini + largura - 1 > fim[t]) return null;
                for (int i = 0; i < largura; i++)
                    if (!vagaDe.ContainsKey((t, ini + i))) return null;
                // The type goes on the anchor module; the other modules in the span get the free
                // type with an "ocupada por" reason.
                string nome = vagaDe[(t, ini + ancora)].Nome;
                Atribuir(nome, p, Onde(t, ini, largura) + " · " + motivo);
                for (int i = 0; i < largura; i++)
                {
                    MapaQuadro.Vaga vg = vagaDe[(t, ini + i)];
                    ocupadas.Add(vg.Nome);
                    if (vg.Nome != nome)
                        Atribuir(vg.Nome, null, Onde(t, ini + i, 1) + " · ocupada por " + (papel.Length > 0 ? papel : motivo));
                }
                // A role is recorded only for named parts (DPS, geral, IDR); circuits pass an
                // empty role.
                if (papel.Length > 0) plano.Papeis[nome] = papel;
                // The cursor moves past the whole width, and the name of the anchor position is
                // returned.
                cursor[t] = ini + largura;
                return nome;
            }

            // o menor pente que funciona com ao menos 'precisa' pinos e cabe na sobra
            int PentePinos(int precisa, int sobra)
            {
                // Returns the smallest usable pin count that covers precisa with no more than
                // sobra extra pins, or 0 when none does. With sizes {3, 6}, precisa 5 and sobra 1,
                // it returns 6.
                if (!temPente) return 0;
                return validos.Where(n => n >= precisa && n - precisa <= sobra).DefaultIfEmpty(0).Min();
            }

            void PorIdr(int t)
            {
                // The IDR is placed at most once; a failure is reported and the IDR is not tried
                // on another rail.
                if (idr == null || idrPosto) return;
                int ini = cursor[t];
                string nome = Colocar(t, idr, "IDR", $"IDR {q.IdrIn:0}A {polosIdr}P");
                idrPosto = nome != null;
                // Records rail, start module, width and position name so the first DR comb can
                // start at the IDR.
                if (idrPosto) idrLugar = (t, ini, Medida(idr).largura, nome);
                else plano.Avisos.Add($"IDR: não coube no trilho {t} — FICOU DE FORA (os com DR foram para o pente do geral)");
            }

            // Fills the given rails in order from each cursor, one comb per rail. It returns the
            // circuits that did not fit in any of them.
            List<(Circuito, Peca)> Encher(List<(Circuito, Peca)> lista, IEnumerable<int> trilhos, string fonte,
                string nomeBase, bool comIdr = false, bool vagoAntes = false)
            {
                // Works on a copy so the caller's list is not changed.
                var resto = new List<(Circuito, Peca)>(lista);
                foreach (int t in trilhos)
                {
                    if (resto.Count == 0) break;
                    int sobra = fim[t] - cursor[t] + 1;
                    if (sobra <= 0) continue;
                    int total = resto.Sum(x => Medida(x.Item2).largura);
                    // The separator is added only if everything left still fits after giving up
                    // one module.
                    if (vagoAntes && sobra - 1 >= total && vagaDe.TryGetValue((t, cursor[t]), out MapaQuadro.Vaga sep))
                    {
                        Atribuir(sep.Nome, null, Onde(t, cursor[t], 1) + " · vago, separa os pentes");
                        ocupadas.Add(sep.Nome);
                        cursor[t]++;
                        sobra--;
                    }

                    // First-fit in list order: a circuit too wide for the space left is skipped,
                    // and later smaller ones can still enter the same comb.
                    var grupo = new List<(Circuito, Peca)>();
                    int soma = 0;
                    foreach (var y in resto.ToList())
                    {
                        int w = Medida(y.Item2).largura;
                        if (soma + w <= sobra) { grupo.Add(y); soma += w; resto.Remove(y); }
                    }
                    if (grupo.Count == 0) continue;

                    // Comb names are numbered per base name: "pente do geral", then "pente do
                    // geral 2" on the next rail used.
                    int parte = partes.TryGetValue(nomeBase, out int j) ? j + 1 : 1;
                    partes[nomeBase] = parte;
                    string nomePente = parte == 1 ? nomeBase : $"{nomeBase} {parte}";
                    // The IDR joins a comb only for the first DR comb, on the IDR's rail, when
                    // that comb starts right where the IDR ends.
                    bool juntoIdr = comIdr && parte == 1 && idrPosto && idrLugar.Item1 == t
                                    && idrLugar.Item2 + idrLugar.Item3 == cursor[t];
                    // The IDR adds its width minus one to the pin count; a 4-module IDR adds 3.
                    int doIdr = juntoIdr ? Math.Max(0, idrLugar.Item3 - 1) : 0;
                    // Allowed extra pins are the modules left after the group plus 2, so a comb
                    // may overhang the rail end, as the later warning reports.
                    int pinos = PentePinos(doIdr + soma, sobra - soma + 2);
                    bool comPente = pinos > 0;
                    string fasesPinos = "";
                    List<int> ordem;
                    if (comPente)
                    {
                        // OrdemNoPente gives the order of group indexes, where a negative entry
                        // stands for a module to leave empty. inicio sets where the phase pattern
                        // starts.
                        ordem = Fiacao.OrdemNoPente(grupo.Select(x => (Medida(x.Item2).largura, x.Item1.Fase ?? "")).ToList(),
                                                    soma, fases, out int inicio, out _, juntoIdr ? doIdr : (int?)null);
                        // One phase letter per module from the comb start. The letters for a
                        // circuit are read at its offset from ini.
                        fasesPinos = Fiacao.FasesDosPinos(sobra + 3, fases, inicio);
                    }
                    else ordem = Enumerable.Range(0, grupo.Count).ToList();

                    int ini = cursor[t];
                    foreach (int idx in ordem)
                    {
                        // A skipped module becomes a vacant pin with the free type and moves the
                        // cursor.
                        if (idx < 0)
                        {
                            if (vagaDe.TryGetValue((t, cursor[t]), out MapaQuadro.Vaga vago))
                            {
                                Atribuir(vago.Nome, null, Onde(t, cursor[t], 1) + " · pino vago do " + nomePente + " (acerta a fase)");
                                ocupadas.Add(vago.Nome);
                            }
                            cursor[t]++;
                            continue;
                        }
                        var (c, peca) = grupo[idx];
                        int largura = Medida(peca).largura;
                        int nf = Math.Max(1, c.NFases);
                        int desl = cursor[t] - ini;
                        string letras;
                        // Near the end of the string the substring is shortened so it cannot run
                        // past its length.
                        if (comPente) letras = fasesPinos.Substring(desl, Math.Min(largura, fasesPinos.Length - desl));
                        else
                        {
                            // Without a comb the sheet phases are kept only if the panel has them,
                            // then topped up with A, B, C in order. Three phases, 2 poles and Fase
                            // "C" give "CA".
                            List<string> lf = Fiacao.LetrasDe(c.Fase).Where(x => "ABC".IndexOf(x[0]) < fases).ToList();
                            foreach (string f in "ABC".Take(fases).Select(ch => ch.ToString()))
                                if (lf.Count < nf && !lf.Contains(f)) lf.Add(f);
                            letras = string.Concat(lf.Take(nf));
                        }
                        string nome = Colocar(t, peca, "", "circ " + c.Numero + " " + c.Nome + (c.Alimentador ? " (alimentador)" : "")
                            + " · " + nomePente
                            + (comPente ? ", pino" + (largura > 1 ? "s" : "") + " " + letras : " (fio em arco), fase " + letras));
                        // A failed placement is only reported; the loop goes on with the next
                        // circuit.
                        if (nome == null)
                        {
                            plano.Avisos.Add($"circ {c.Numero} ({c.Nome}): não coube no trilho {t} — FICOU DE FORA");
                            continue;
                        }
                        plano.Circuitos[nome] = c;
                        plano.NoPente[nome] = (nomePente, letras, fonte, comPente);
                        List<string> pedidas = Fiacao.LetrasDe(c.Fase);
                        // Flags a mismatch only for circuits with fewer poles than the panel has
                        // phases, and only when the sheet lists exactly as many phases as the
                        // circuit has poles.
                        if (comPente && fases > 1 && nf < fases && pedidas.Count == nf
                            && !new HashSet<string>(letras.Take(nf).Select(ch => ch.ToString())).SetEquals(pedidas))
                            plano.Avisos.Add("circ " + c.Numero + " (" + c.Nome + "): a planilha diz fase " + c.Fase + ", mas no "
                                + nomePente + " ele ficou no pino " + letras.Substring(0, Math.Min(nf, letras.Length))
                                + " (não sobrou módulo para pular até o pino certo) — equilibre as fases na planilha");
                    }

                    if (comPente)
                    {
                        // ult moves forward until the comb span plus the IDR's share reaches the
                        // chosen pin count. Modules past the rail end or missing from the map are
                        // counted without being assigned.
                        int ult = cursor[t] - 1;
                        while (doIdr + ult - ini + 1 < pinos)
                        {
                            ult++;
                            if (ult <= fim[t] && vagaDe.TryGetValue((t, ult), out MapaQuadro.Vaga vago))
                            {
                                Atribuir(vago.Nome, null, $"{Onde(t, ult, 1)} · pino vago do {nomePente} (a peça desta família não existe com {doIdr + soma} pinos)");
                                ocupadas.Add(vago.Nome);
                            }
                        }
                        if (pinos > doIdr + soma)
                            plano.Avisos.Add($"{nomePente}: a peça desta família não existe com {doIdr + soma} pinos — usei {pinos}"
                                + (ult > fim[t]
                                    ? $", {ult - fim[t]} pino(s) vago(s) na ponta do trilho {t}, além do último disjuntor"
                                    : ", com pino(s) vago(s) no fim"));
                        // The cursor moves past the vacant pins but stops at the rail end plus
                        // one.
                        cursor[t] = Math.Max(cursor[t], Math.Min(fim[t] + 1, ult + 1));
                        // A comb joined to the IDR starts one module after the IDR's first module.
                        int de = juntoIdr ? idrLugar.Item2 + 1 : ini;
                        plano.Pentes[nomePente] = (t, de, ult, fonte);
                        if (juntoIdr)
                            plano.NoPente[idrLugar.Item4] = (nomePente,
                                "N" + "ABC".Substring(0, Math.Min(3, Math.Max(1, idrLugar.Item3 - 1))), fonte, true);
                    }
                    else if (grupo.Count > 0)
                        plano.Avisos.Add(temPente
                            ? $"{nomePente}: {doIdr + soma} pino(s) — a peça desta família só funciona com {string.Join(", ", validos.OrderBy(x => x))} pinos e não cabe pino vago no trilho {t} (sobram {sobra - soma} módulo(s) + a ponta); liguei com fio em arco"
                            : nomePente + ": sem peça de pente que funcione — liguei com fio em arco");
                }
                // Circuits still here had no room on any of the rails given.
                return resto;
            }
        }

        /// <summary>
        /// O disjuntor para 'polos' e 'a' ampères: o exato na curva pedida; senão em outra curva
        /// (C primeiro); senão o próximo acima; senão a caixa moldada que atende.
        /// </summary>
        private static Peca Disjuntor(List<Peca> cat, int polos, double a, string curva, out string motivo)
        {
            // The search goes through four steps and stops at the first match. First comes the
            // exact current on the requested curve (any curve when none is given). Next is the
            // exact current on another curve, C first. Then the next higher current on the
            // requested curve. Last is the smallest molded case with enough poles and current.
            motivo = "";
            string cv = Norm(curva).Trim();
            // Only the first letter of the normalised curve counts, so "C" and "curva C" differ:
            // "CURVA C" yields "C" only by chance of spelling.
            cv = cv.Length > 0 ? cv.Substring(0, 1) : "";
            // Plain breakers must match the pole count exactly; only molded case may have more
            // poles.
            List<Peca> mesmos = cat.Where(x => x.Tipo == TipoPeca.Disjuntor && x.Polos == polos).ToList();

            Peca d = mesmos.Where(x => Igual(x.A) && (cv.Length == 0 || x.Curva == cv))
                           .OrderBy(x => x.Nota).FirstOrDefault();
            if (d != null) return d;

            // A match on current is preferred over keeping the curve; the change is reported in
            // motivo.
            d = mesmos.Where(x => Igual(x.A)).OrderBy(x => x.Curva == "C" ? 0 : 1).ThenBy(x => x.Nota).FirstOrDefault();
            if (d != null)
            {
                motivo = $"não há {polos}P {a:0}A curva {cv} — usei curva {d.Curva}";
                return d;
            }

            // Asking 3P 70A C with only 63A and 80A C available returns 80A and reports "usei
            // 80A".
            d = mesmos.Where(x => x.A > a && (cv.Length == 0 || x.Curva == cv))
                      .OrderBy(x => x.A).ThenBy(x => x.Nota).FirstOrDefault();
            if (d != null && a <= mesmos.Max(x => x.A))
            {
                motivo = $"não há {polos}P {a:0}A — usei {d.A:0}A";
                return d;
            }

            // Molded case accepts a current within 0.01 A below the request. An exact current
            // leaves motivo empty.
            Peca cm = cat.Where(x => x.Tipo == TipoPeca.CaixaMoldada && x.Polos >= polos && x.A >= a - 0.01)
                         .OrderBy(x => x.A).ThenBy(x => x.Nota).FirstOrDefault();
            if (cm != null)
            {
                motivo = Igual(cm.A) ? "" : $"não há {a:0}A — usei caixa moldada {cm.A:0}A";
                return cm;
            }
            // null means no type fits; callers report the circuit as left out.
            return null;

            // Currents count as equal within 0.01 A.
            bool Igual(double x) => Math.Abs(x - a) < 0.01;
        }

        /// <summary>Grava no quadro o tipo escolhido para cada posição do plano.</summary>
        public static string Aplicar(Document doc, FamilyInstance quadro, Plano plano)
        {
            // Positions are read again from the instance, so plan keys that no longer match a
            // parameter are skipped.
            Dictionary<string, Parameter> pos = Posicoes(quadro);
            int trocadas = 0, certas = 0, erros = 0;
            var msgs = new List<string>();
            foreach (var kv in plano.Posicoes)
            {
                Peca peca = kv.Value.Item1;
                // Entries with a null piece (no free type in the family) are skipped.
                if (peca == null || !pos.TryGetValue(kv.Key, out Parameter prm)) continue;
                try
                {
                    // A parameter that already holds the chosen Id is counted as correct and not
                    // written again. Revit requires an open transaction for Set, and this method
                    // does not start one.
                    if (prm.AsElementId() == peca.S.Id) { certas++; continue; }
                    // A false return from Set counts as a refusal; an exception is counted the
                    // same way with its message.
                    if (prm.Set(peca.S.Id)) trocadas++;
                    else
                    {
                        erros++;
                        msgs.Add(kv.Key + ": o Revit recusou '" + peca.Nome + "'");
                    }
                }
                catch (Exception ex)
                {
                    erros++;
                    msgs.Add(kv.Key + ": " + ex.Message);
                }
            }
            // Only the first six error messages go into the summary.
            return $"{trocadas} posição(ões) trocada(s), {certas} já estavam certas"
                   + (erros > 0 ? $", {erros} erro(s): {string.Join("; ", msgs.Take(6))}" : "") + ".";
        }

        /// <summary>O plano em texto: uma linha por posição, o barramento e os avisos.</summary>
        public static string Descrever(Plano plano)
        {
            var sb = new StringBuilder();
            // Ordem only holds keys present in Posicoes, so the lookup is expected to succeed.
            foreach (string nome in plano.Ordem)
            {
                var (peca, motivo) = plano.Posicoes[nome];
                // Name and type are padded to 16 and 24 characters so the reasons line up in a
                // column.
                sb.AppendLine(string.Format("{0,-16} {1,-24} {2}", nome, peca == null ? "(sem tipo)" : peca.Curto, motivo));
            }
            if (plano.Barramento.Length > 0)
            {
                sb.AppendLine();
                sb.AppendLine(plano.Barramento);
            }
            if (plano.Avisos.Count > 0)
            {
                sb.AppendLine();
                foreach (string aviso in plano.Avisos) sb.AppendLine("⚠ " + aviso);
            }
            return sb.ToString();
        }

        /// <summary>Maiúsculas, sem acentos, '_' vira espaço.</summary>
        public static string Norm(string s)
        {
            // Null and empty both give an empty string, so comparisons through Norm never see
            // null.
            if (string.IsNullOrEmpty(s)) return "";
            // FormD splits letters such as "ç" and "ã" into a base letter plus a combining mark,
            // which the loop drops. "Posição 3" becomes "POSICAO 3".
            string decomposto = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (char ch in decomposto)
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToUpperInvariant(ch));
            // Underscores become spaces after upper-casing, then the ends are trimmed.
            return sb.ToString().Replace('_', ' ').Trim();
        }

        private static T Try<T>(Func<T> f, T padrao)
        {
            // Any exception from the delegate is swallowed, and the fallback value is returned.
            try { return f(); }
            catch { return padrao; }
        }

        internal static string Onde(int trilho, int modulo, int largura)
        {
            // Width 3 at module 5 of rail 2 gives "trilho 2 · módulos 5–7". Width 1 names a single
            // module.
            if (largura != 1) return $"trilho {trilho} · módulos {modulo}–{modulo + largura - 1}";
            return $"trilho {trilho} · módulo {modulo}";
        }
    }
}
