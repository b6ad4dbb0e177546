using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DalreTor.Services {
    /// <summary>
    /// Lê a mesma planilha que o gerador Python usa:
    /// uma aba por quadro, colunas fixas. NÃO é o "QMED" (medição) nem outra planilha: é o arquivo dos
    /// QDCs com âncoras de texto (cabeçalho, TOTAL, colunas por nome).
    /// </summary>
    public class Circuito {
        public string Numero = "", Nome = "";                // D = número, E = nome (vai no circuito e na linha).
        public int    Linha;                                 // linha da planilha (para casar com a geometria do manual).
        public double VA;                                    // N = carga total do circuito (sem disjuntor).
        public int    NFases = 1;                            // H: 1F/2F/3F.
        public double Disjuntor;                             // O: corrente nominal, A.
        public string Curva = "";                            // P: B / C / D.
        public string Bitola = "";                           // U (manual): mm².
        public string Fase = "";                             // R/S/T "onde está a carga", na fase do barramento: A | AB | ABC …
        public string DR = "";                               // Z do QDC (texto): ex.: GRUPO, 30, 40, ...
        public bool   Neutro;                                // teve N: monofásico ou alimentador do QDC.
        public bool   Alimentador;                           // V: o circuito é o alimentador (manda o neutro correspondente).
    }

    /// <summary>Um quadro = uma aba da planilha, do 1º ao TOTAL.</summary>
    public class Quadro {
        public string Aba = "";                              // nome da aba (= nome da cópia no Revit).
        public double Tensao, VA, DisjGeral, IdrIn;
        public int    NumIdrs;
        public int    Disj1F, Disj2F, Disj3F;                // disjuntores dos circuitos, por nº de polos.
        public int    Fases = 3;
        public string Sigla = "", Nome = "";                 // V = sigla → nome da pasta = "AG5 - SQF IG 2502".
        /// <summary>
        /// Precedence: a filled "Vem de" wins; otherwise the inferred parent's Nome; with no
        /// parent, a board flagged as subordinate gets "" instead of "REDE", so Medidor stays false
        /// for it.
        /// </summary>
        public string VemDe { get { return VemDeManual ?? (Pai == null ? (Subordinado ? "" : "REDE") : Pai.Nome); } }          // do quadro MAIOR; REDE = medidor (entra pelo borne).
        public string VemDeManual;                           // planilha "Vem de" (da LISTAS, pré-preenchida pelo XLSX).
        public Quadro Pai;                                  // o pai começa inferido pela carga Z; a confirmação do usuário num painel ensina a orientação.
        public bool   Subordinado;                           // a LISTAS diz que é alimentado por outro quadro.
        /// <summary>
        /// True only when VemDe normalizes to "REDE", which also covers a manual "Vem de" typed as
        /// "rede" or with accents or extra spaces.
        /// </summary>
        public bool   Medidor { get { return QuadroCargas.Norm(VemDe) == "REDE"; } }
        public string Curva = "";                            // Curva do DTM principal.
        public string Cabo = "";                             // Cabo de alimentação principal.
        public string IdrPolos = "";                        // "2P", "4P" ... ("" sem IDR).
        public string IdrTopologia = "";                     // P/N/PE ... a configuração real do DR no quadro.
        public string Barramento = "";                       // "" = ainda não calculado; "Pente", "Espinha de peixe", ou coluna D (se a planilha trouxer).
        public string OrigemBarramento = "";                 // "calculado" ou "planilha"
        public int    Reservas;                              // MCBs vazios previstos no padrão de layout.
        public List<Circuito> Circuitos = new List<Circuito>();
        public bool   Gerar = true;                          // sai do quadro por balanço de fases, sem renumerar os circuitos.
        public bool   DisjDps;                               // usuário informou disjuntor/proteção do DPS; a compatibilidade decide.
        public bool   Dps = true;                            // planilha "DPS?" (comportamento padrão: sim).
        public string Avisos = "";                           // circuito sem disjuntor, sem carga, etc. — aparece ao gerar.
    }

    /// <summary>Parâmetros da aba QDC da planilha (com os padrões se faltar alguma célula).</summary>
    public class ParametrosQdc {
        /// <summary>
        /// Defaults used when a QDC sheet cell is missing or not numeric; LerQdc overwrites only
        /// the values it finds.
        /// </summary>
        public double Reserva = 0.25, ReservaMin = 3, LimitePente = 100, MaxModulosPente = 48, MaiorDin = 125;
        public double M1F = 1, M2F = 2, M3F = 3, MIdr2 = 2, MIdr4 = 4, MDps = 1;
        public Dictionary<string, string> TipoPorQuadro = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);   // aba → Tipo (Pente / Espinha de peixe)
        public Dictionary<string, double> ReservaPorQuadro = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase); // aba → reserva (MCBs)

        /// <summary>Módulos padrão (49 mm), como no layout: RESERVA = 25 % dos circuitos, no mínimo 3.</summary>
        public double Ocupados(Quadro q) {
            // Module count for the circuit breakers, weighted by poles: with M1F=1, M2F=2, M3F=3,
            // five 1F, two 2F and one 3F give 5+4+3 = 12 modules.
            double cir = q.Disj1F * M1F + q.Disj2F * M2F + q.Disj3F * M3F;
            // The main breaker takes as many modules as the board has phases, and none when
            // DisjGeral is zero or NaN.
            double geral = q.DisjGeral > 0 ? (q.Fases == 3 ? M3F : (q.Fases == 2 ? M2F : M1F)) : 0;
            string p = (q.IdrPolos ?? "").Trim().ToUpperInvariant();
            // An IDR with a pole text other than "2P" or "4P" adds no modules, even when NumIdrs
            // is above zero.
            double idr = q.NumIdrs == 0 ? 0 : (p == "4P" ? MIdr4 : (p == "2P" ? MIdr2 : 0));
            // One surge-protector module per phase plus one: a three-phase board counts 4 modules,
            // a single-phase board 2.
            double dps = (q.Fases + 1) * MDps;                    // N+PE por fase do quadro
            return cir + geral + idr + dps;
        }
        /// <summary>
        /// A board with zero occupied modules gets no spare slots; otherwise round up, with
        /// ReservaMin as the floor. Example: 20 modules × 0.25 = 5; 8 modules × 0.25 = 2, raised to
        /// 3.
        /// </summary>
        public double ReservaCalculada(Quadro q) { double oc = Ocupados(q); return oc == 0 ? 0 : Math.Max(Math.Ceiling(oc * Reserva), ReservaMin); }

        public string Calcular(Quadro q) {
            // Written as a negation so that a NaN DisjGeral also returns "".
            if (!(q.DisjGeral > 0)) return "";                 // sem o geral, o manual nem monta o quadro
            double oc = Ocupados(q), res = ReservaCalculada(q);
            // Modelo padrão: pente (barramento horizontal) sempre que cabe — até 48 módulos e geral ≤ 125 A.
            // As cargas ficam um de cada lado e o neutro corre em barra horizontal. Acima disso vira espinha de peixe.
            bool pente = !(q.DisjGeral > LimitePente || oc + res > MaxModulosPente || q.DisjGeral > MaiorDin);
            return pente ? "Pente (barramento horizontal)" : "Espinha de peixe (barramento vertical de cobre)";
        }
    }

    /// <summary>Parâmetros da aba DPS (com os padrões usados na planilha, se faltar alguma célula).</summary>
    public class ParametrosDps {
        public double ImaxKA = 40, FatorTN = 1.1, FatorTT = 1.5;
        public List<double> SerieUc = new List<double> { 175, 275, 320, 350, 385, 440 };
        public double DisjuntorA = 16;
        public bool TT;
        public double Uc(Quadro q) {                              // a partir da planilha — sem fórmula na mão
            // Phase-to-neutral voltage: 380 V on a three-phase board gives about 219.4 V; a
            // single-phase board uses Tensao directly.
            double fase = q.Fases == 1 ? q.Tensao : q.Tensao / Math.Sqrt(3);
            double min = (TT ? FatorTT : FatorTN) * fase;
            // Takes the smallest value in the series that reaches the minimum, with 0.5 V of
            // tolerance. Example: 1.1 × 219.4 ≈ 241.3 V selects 275.
            foreach (double v in SerieUc.OrderBy(x => x)) if (v >= min - 0.5) return v;
            // When nothing in the series is large enough, the largest value is used; 275 is used
            // only when the series is empty.
            return SerieUc.Count > 0 ? SerieUc.Max() : 275;
        }
    }

    /// <summary>Leitura da planilha (.xlsx de um quadro), genérica por cabeçalho — colunas podem mudar de letra.</summary>
    public static class QuadroCargas {
        static readonly IFormatProvider INV = CultureInfo.InvariantCulture;

        public static List<Quadro> Ler(string caminho, out ParametrosDps dps, out string resumo) {
            var quadros = new List<Quadro>();
            dps = new ParametrosDps();
            var qdcCelulas = new ParametrosQdc();
            var subordinado = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            var avisos = new StringBuilder();
            using (var xl = new Xlsx(caminho)) {
            foreach (Xlsx.Aba aba in xl.Abas) {
                // The parameter sheets are read whether hidden or not, and a read error on them is
                // ignored, so their defaults stay in place.
                if (Norm(aba.Nome) == "DPS") { try { LerDps(xl.Ler(aba), dps); } catch { } continue; }
                if (Norm(aba.Nome) == "QDC") { try { LerQdc(xl.Ler(aba), qdcCelulas); } catch { } continue; }
                if (Norm(aba.Nome) == "LISTAS") { try { subordinado = LerListas(xl.Ler(aba)); } catch { } continue; }
                // Only visible sheets are read as boards; hidden helper sheets are skipped.
                if (!aba.Visivel) continue;                          // BODY, T1PLT: auxiliares ocultas
                Dictionary<string, string> c;
                // A sheet that cannot be read is noted in the summary and the loop moves on to the
                // next sheet.
                try { c = xl.Ler(aba); } catch (Exception ex) { avisos.AppendLine("aba '" + aba.Nome + "': " + ex.Message); continue; }
                string porque;
                Quadro q = LerQuadro(aba.Nome, c, out porque);
                if (q != null) quadros.Add(q);
                else if (porque != null) avisos.AppendLine("aba '" + aba.Nome + "' ignorada: " + porque);
            }
            }
            // Barramento e reserva: o que o usuário definiu na aba QDC prevalece; senão, calcula-se pelos módulos.
            // (No Python o QDC define o barramento depois do balanço de fases, porque ali as cargas rebalanceadas
            // viram os disjuntores — aqui o disjuntor é o que veio dos circuitos, então o total já vale.)
            int semResultado = 0;                                     // barramento/reserva sem a fórmula recalculada
            foreach (Quadro q in quadros) {
                // A "Tipo" cell from the QDC sheet wins unless it is empty or only a dash; the
                // lookup by sheet name ignores case.
                string tipo; if (qdcCelulas.TipoPorQuadro.TryGetValue(q.Aba, out tipo) && tipo.Length > 0 && tipo != "—" && tipo != "-") { q.Barramento = tipo; q.OrigemBarramento = "planilha"; }
                else { q.Barramento = qdcCelulas.Calcular(q); q.OrigemBarramento = "calculado"; if (q.Barramento.Length > 0) semResultado++; }   // Calcular pode dar "" (sem o geral)
                // A spare count from the QDC sheet replaces the per-circuit estimate set in
                // LerQuadro; a negative value falls back to the calculation.
                double res; if (qdcCelulas.ReservaPorQuadro.TryGetValue(q.Aba, out res) && res >= 0) q.Reservas = (int)Math.Round(res);
                                else { q.Reservas = (int)qdcCelulas.ReservaCalculada(q); semResultado++; }
            }
            // "Vem de" (o quadro MAIOR que alimenta este): pela carga "Z" do QDC e confirmado pelo usuário no painel.
            foreach (Quadro q in quadros) {
                // A parent is any other board that has a circuit whose name, once normalized,
                // equals this board's sheet name.
                List<Quadro> pais = quadros.Where(o => o != q && o.Circuitos.Any(c => Norm(c.Nome) == Norm(q.Aba))).ToList();
                // With more than one candidate, the first in sheet order is kept and a warning is
                // added.
                q.Pai = pais.FirstOrDefault();
                bool sub; q.Subordinado = subordinado.TryGetValue(q.Aba, out sub) && sub;
                if (pais.Count > 1) q.Avisos += (q.Avisos.Length > 0 ? "; " : "") + "alimentado por " + string.Join(" e ", pais.Select(p => p.Aba)) + " — ficou o 1º";
                else if (q.Pai == null && q.Subordinado) q.Avisos += (q.Avisos.Length > 0 ? "; " : "") + "a LISTAS diz que é alimentado por outro quadro, que não está nesta planilha: preencha \"Vem de\"";
            }
            // Shown when at least one board got its busbar or spare count from the local
            // calculation and not from the QDC sheet.
            if (semResultado > 0) avisos.AppendLine("⚠ A planilha está sem os resultados das fórmulas (foi gravada sem recalcular no Excel): cabo, DR e reservas podem estar diferentes do que o Excel mostra. Abra a planilha no Excel, salve (Ctrl+S) e clique em Recarregar.");
            resumo = quadros.Count + " quadro(s) na planilha." + (avisos.Length > 0 ? Environment.NewLine + avisos.ToString().TrimEnd() : "");
            return quadros;
        }

        static Quadro LerQuadro(string nomeAba, Dictionary<string, string> c, out string porque) {
            porque = null;
            int lCab = 0;
            // Only the first 30 rows are searched for the "CIRCUITO" header; a sheet without it is
            // skipped without a warning.
            for (int l = 1; l <= 30 && lCab == 0; l++) if (Norm(T(c, "B", l)) == "CIRCUITO") lCab = l;   // a mesma âncora do script Python
            if (lCab == 0) return null;                                        // aba sem layout de quadro
            int i = 0;
            // The TOTAL row must fall within 400 rows below the header. The board's totals are
            // read from that row, and the circuits are the rows between the header and TOTAL.
            for (int l = lCab + 1; l <= lCab + 400 && i == 0; l++) if (Norm(T(c, "B", l)) == "TOTAL") i = l;
            if (i == 0) { porque = "sem a linha TOTAL"; return null; }

            // O QDC tem uma linha de grupo ("CARGA TOTAL [VA] | TENSÃO |…") acima do cabeçalho e a linha do
            // nome da coluna ("CARGA TOTAL", "FASES"…) logo acima da unidade — vai-se a elas pelo nome/unidade.
            int lNome = lCab - 1;
            string cVa = Coluna("CARGA TOTAL", "(VA)");
            string cTen = Coluna("TENSÃO (V)");
            string cFas = Coluna("FASES", "(1F/2F/3F)");
            string cCond = Coluna("CONDUTOR");
            string cProt = Coluna("PROTEÇÃO");
            string cCurva = ColunaTexto("CURVA");
            string cDr = Coluna("DR DO CIRCUITO");
            // Single-letter names for the three phase-marker columns; Coluna matches the whole
            // name, so "A" does not match longer headers.
            string cA = Coluna("A"), cB = Coluna("B"), cC = Coluna("C");
            string cObs = Coluna("OBSERVAÇÃO");
            string cQdcVa = Coluna("QDC (VA)");
            var cIn = ColunaTexto("In COMERCIAL DO IDR (A)");
            var polosCol = ColunaTexto("POLOS DO IDR");
            var topologiaCol = ColunaTexto("TOPOLOGIA DO DR NO QUADRO");
            var faltam = new List<string>();
            if (cVa == null) faltam.Add("CARGA TOTAL (VA)");
            if (cFas == null) faltam.Add("FASES");
            if (cProt == null) faltam.Add("PROTEÇÃO");
            if (cObs == null) faltam.Add("OBSERVAÇÃO");
            // Only these four columns are required; any other missing column gives a null letter,
            // and T then returns "".
            if (faltam.Count > 0) { porque = "colunas não achadas: " + string.Join(", ", faltam); return null; }

            Quadro q = new Quadro { Aba = nomeAba };
            q.Sigla = T(c, cObs, i).Trim();                          // V: coluna ímpar ("AG5") — é a pasta da cópia do quadro
            q.Nome = q.Sigla.Length > 0 ? q.Sigla + " - " + nomeAba : nomeAba;
            q.Fases = Fases(T(c, cFas, i), 3); q.Tensao = Num(T(c, cTen, i));
            q.VA = Num(T(c, cVa, i)); q.DisjGeral = Num(T(c, cProt, i));
            q.Curva = T(c, cCurva, i).Trim(); q.Cabo = Bitola(T(c, cCond, i));          // condutor alimentador do quadro
            string cIdr = Coluna("IDR");                        // tipo do IDR, p.ex.: clássico 2P/30 ou superior.
            double iin = Num(T(c, cDr, i));
            q.IdrIn = iin > 0 ? iin : Num(T(c, cIn, i));        // DR DO CIRCUITO do QDC (fallback para "In COMERCIAL DO IDR (A)")
            // The pole count is taken from the IDR type text first; the separate poles column is
            // used only when no digit followed by "P" is found.
            Match mp = Regex.Match(T(c, cIdr, i), @"(\d)\s*P"); // "2P" de "CLASSICO - 2P/30 A"
            q.IdrPolos = mp.Success ? mp.Groups[1].Value + "P" : T(c, polosCol, i).Trim();   // planilha antiga: coluna fixa
            q.IdrTopologia = T(c, topologiaCol, i).Trim();
            // A board with no readable voltage gets 220 V when it is single-phase and 380 V
            // otherwise.
            if (double.IsNaN(q.Tensao)) q.Tensao = q.Fases == 1 ? 220 : 380;

            string cNi = ColunaTextoInicio("Nº DE IDRS NO QUADRO");
            double ni = Num(T(c, cNi, i));
            // Without a count cell, one IDR is assumed when a rated current is present, and none
            // otherwise.
            q.NumIdrs = double.IsNaN(ni) ? (q.IdrIn > 0 ? 1 : 0) : (int)Math.Round(ni);

            for (int l = lCab + 1; l < i; l++) {                     // um disjuntor por circuito, pelo nº de polos
                // A row is counted only when it has a breaker above zero; a row with an empty or
                // unknown phase text is not counted.
                if (!(Num(T(c, cProt, l)) > 0)) continue;
                string f = Norm(T(c, cFas, l));
                if      (f == "1F") q.Disj1F++;
                else if (f == "2F") q.Disj2F++;
                else if (f == "3F") q.Disj3F++;
            }

            for (int l = lCab + 1; l < i; l++) {
                double va = Num(T(c, cVa, l));                       // circuito = tem CARGA TOTAL (o alimentador do quadro também;
                if (double.IsNaN(va) || va <= 0) continue;         // seu consumo fica no VA e a corrente do quadro puxa o cabo).
                var cir = new Circuito {
                    Linha = l, Numero = Inteiro(T(c, "B", l)),                 // "D"
                    Nome = T(c, cObs, l).Trim(),                               // "E"
                    VA = va,
                    NFases = Fases(T(c, cFas, l), 1),                          // "H"
                    Disjuntor = Num(T(c, cProt, l)),                           // "O"
                    Curva = T(c, cCurva, l).Trim(),                            // "P"
                    Bitola = Bitola(T(c, cCond, l)),                           // "U" (manual)
                    DR = DrDoCircuito(T(c, cDr, l)),                           // "Z" do QDC
                    Alimentador = Num(T(c, cQdcVa, l)) > 0                                  // "V" do QDC
                };
                // "Onde está a carga" no QDC: "x" em A, B e C. Vale se o nº de "x" é o nº de fases da linha;
                // senão (sem x ou a mais/menos) ficam as primeiras fases, na quantidade de fases da linha.
                // O neutro vai sempre no monofásico e no alimentador do quadro.
                var xr = new List<string>();
                if (Num(T(c, cA, l)) > 0) xr.Add("A");
                if (Num(T(c, cB, l)) > 0) xr.Add("B");
                if (Num(T(c, cC, l)) > 0) xr.Add("C");
                // Example: a 2F row with only an x in C is changed to "AB".
                if (xr.Count != cir.NFases) { xr = new[] { "A", "B", "C" }.Take(Math.Max(1, cir.NFases)).ToList(); }  // sem ou errado o marcador de fase → no de fases
                cir.Fase = string.Concat(xr);                                          // R/S/T do circuito
                // The neutral goes on every single-phase circuit and on the board's feeder
                // circuit, whatever its number of phases.
                cir.Neutro = cir.NFases == 1 || cir.Alimentador;
                if (double.IsNaN(cir.Disjuntor)) q.Avisos += (q.Avisos.Length > 0 ? "; " : "") + "circuito " + cir.Numero + " sem disjuntor";
                q.Circuitos.Add(cir);
            }
            if (q.Circuitos.Count == 0) { porque = "nenhum circuito com carga"; return null; }
            // This count is replaced later in Ler, by the QDC sheet value or by the module
            // calculation.
            q.Reservas = Math.Max(3, (int)Math.Ceiling(0.25 * q.Circuitos.Count));  // 25 % dos circuitos do quadro (mínimo 3): "QDC RESERVA"
            return q;

            // coluna onde o nome está na linha do nome; unidade opcional na linha do cabeçalho
            string Coluna(string nome, string unidade = null) {
                for (int col = 1; col <= 200; col++) {
                    string cab = Xlsx.Coluna(col);
                    if (Norm(T(c, cab, lNome)) != Norm(nome)) continue;
                    // When two columns share a name, the unit row decides which one is meant.
                    if (unidade != null && Norm(T(c, cab, lCab)) != Norm(unidade)) continue;     // evita a coluna vizinha quando está com unidade
                    return cab;
                }
                return null;
            }
            string ColunaTextoInicio(string inicio) {
                for (int col = 1; col <= 200; col++) {
                    string cab = Xlsx.Coluna(col);
                    if (Norm(T(c, cab, lCab)).StartsWith(Norm(inicio))) return cab;
                }
                return null;
            }
            string ColunaTexto(string texto) {
                for (int col = 1; col <= 200; col++) {
                    string cab = Xlsx.Coluna(col);
                    if (Norm(T(c, cab, lCab)) == Norm(texto)) return cab;
                }
                return null;
            }
        }

            // LISTAS (a planilha do Python): coluna A = aba do quadro, depois PAINEL_PAI, SUBORDINADO etc.
        static Dictionary<string, bool> LerListas(Dictionary<string, string> c) {
            var sub = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            string cSub = null;
            // The SUBORDINADO column is looked for only in row 1, within the first 40 columns.
            for (int col = 1; col <= 40 && cSub == null; col++) if (Norm(T(c, Xlsx.Coluna(col), 1)).StartsWith("SUBORDINADO")) cSub = Xlsx.Coluna(col);
            if (cSub == null) return sub;
            for (int l = 2; l <= 300; l++) {
                string aba = T(c, "A", l).Trim(); if (aba.Length == 0) continue;       // linha vazia: pula
                // Only "SIM", after normalization, counts as true; a repeated sheet name keeps the
                // last row read.
                sub[aba] = Norm(T(c, cSub, l)) == "SIM";
            }
            return sub;
        }

        static void LerQdc(Dictionary<string, string> c, ParametrosQdc p) {
            for (int l = 1; l <= 30; l++) {
                string b = Norm(T(c, "B", l)); double v = Num(T(c, "C", l));
                if (double.IsNaN(v)) continue;
                // Labels are matched after Norm, so the accented labels in the sheet match these
                // unaccented prefixes.
                if      (b.StartsWith("RESERVA TECNICA"))            p.Reserva = v;
                else if (b.StartsWith("RESERVA MINIMA"))             p.ReservaMin = v;
                else if (b.StartsWith("LIMITE DO BARRAMENTO PENTE")) p.LimitePente = v;
                else if (b.StartsWith("DISJUNTOR UNIPOLAR"))         p.M1F = v;
                else if (b.StartsWith("DISJUNTOR BIPOLAR"))          p.M2F = v;
                else if (b.StartsWith("DISJUNTOR TRIPOLAR"))         p.M3F = v;
                else if (b.StartsWith("IDR BIPOLAR"))                p.MIdr2 = v;
                else if (b.StartsWith("IDR TETRAPOLAR"))             p.MIdr4 = v;
                else if (b.StartsWith("DPS (POR POLO)"))             p.MDps = v;
                else if (b.StartsWith("MAX. MODULOS EM QUADRO COM PENTE")) p.MaxModulosPente = v;
                else if (b.StartsWith("MAIOR DISJUNTOR GERAL DIN"))  p.MaiorDin = v;
            }
            for (int l = 1; l <= 60; l++) {                      // resultados por quadro: linha "Quadro" da subtabela
                if (Norm(T(c, "B", l)) != "QUADRO") continue;
                string cTipo = null, cRes = null;
                for (int col = 2; col <= 60; col++) {
                    string h = Norm(T(c, Xlsx.Coluna(col), l));
                    if (h == "TIPO DO BARRAMENTO" && cTipo == null) cTipo = Xlsx.Coluna(col);
                    if (h == "RESERVA (MODULOS)" && cRes == null) cRes = Xlsx.Coluna(col);
                }
                if (cTipo == null && cRes == null) continue;
                for (int r = l + 1; r <= l + 200; r++) {
                    string nome = T(c, "B", r).Trim();
                    // The per-board table ends at the first empty name or at "OBSERVACOES".
                    if (nome.Length == 0 || Norm(nome) == "OBSERVACOES") break;
                    if (cTipo != null) p.TipoPorQuadro[nome] = T(c, cTipo, r).Trim();
                    double reserva = cRes == null ? double.NaN : Num(T(c, cRes, r));
                    if (!double.IsNaN(reserva)) p.ReservaPorQuadro[nome] = reserva;
                }
                // Only the first "Quadro" table that has one of the two headers is read.
                break;
            }
        }

        static void LerDps(Dictionary<string, string> c, ParametrosDps dps) {
            var serie = new List<double>();
            for (int l = 1; l <= 60; l++) {
                string b = Norm(T(c, "B", l)); double v = Num(T(c, "C", l));
                if      (b.StartsWith("IMAX ADOTADO") && v > 0) dps.ImaxKA = v;
                else if (b.StartsWith("FATOR UC/U0") && b.Contains("TN") && v > 0) dps.FatorTN = v;  // "TT" no texto é o aterramento, não o fator
                else if (b.StartsWith("FATOR UC/U0") && b.Contains("TT") && v > 0) dps.FatorTT = v;
                else if (b.StartsWith("ESQUEMA DE ATERRAMENTO")) dps.TT = Norm(T(c, "C", l)) == "TT";
                if (Norm(T(c, "F", l)).StartsWith("SERIE COMERCIAL")) {
                    // The series runs down column F and stops at the first empty or non-positive
                    // value, reading at most 20 values.
                    for (int k = l + 1; k <= l + 20; k++) { double x = Num(T(c, "F", k)); if (double.IsNaN(x) || x <= 0) break; serie.Add(x); }
                }
            }
            if (serie.Count > 0) dps.SerieUc = serie;
        }

        // ---- abaGenerica.py / importacao_dados.py ----
        static string T(Dictionary<string, string> c, string col, int linha) {
            string v;
            return col != null && c.TryGetValue(col + linha.ToString(INV), out v) ? v : "";
        }

        public static double Num(string s) {
            // A comma is read as the decimal point; thousand separators are not handled.
            s = (s ?? "").Trim().Replace(',', '.');
            double v;
            return double.TryParse(s, NumberStyles.Float, INV, out v) ? v : double.NaN;
        }

        static int Fases(string s, int padrao) {
            s = Norm(s);
            if (s.StartsWith("3")) return 3;
            if (s.StartsWith("2")) return 2;
            if (s.StartsWith("1")) return 1;
            return padrao;
        }

        static string Inteiro(string s) {
            double v = Num(s);
            // Numeric text is rounded to an integer ("3.0" → "3"); any other text is kept as it
            // is.
            return double.IsNaN(v) ? (s ?? "").Trim() : Math.Round(v).ToString(INV);
        }

        // Bitola sem zeros à direita ("2.50" → "2.5"): o rótulo do condutor é igual em todo quadro.
        static string Bitola(string s) {
            double v = Num(s);
            return double.IsNaN(v) ? (s ?? "").Trim() : v.ToString("0.##", INV);
        }

        // "DR" do QDC (importacao_dados.py): coluna Z do quadro — texto "GRUPO", "-" (sem DR) ou número (30, 40…).
        static string DrDoCircuito(string s) {
            string t = Norm(s);
            if (t.Length == 0 || t == "NAO" || t == "-") return "";    // "-" = sem DR: o manual pendura pelo disjuntor de grupo
            if (t.Contains("GRUPO")) return "GRUPO";
            double v = Num(s);
            // A number is written without decimals: "30.0" → "30".
            return double.IsNaN(v) || v <= 0 ? "" : v.ToString("0", INV);
        }

        // Comparação igual a do Python (acento ignorado, caixa e espaços aparados).
        public static string Norm(string s) {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            string d = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (char ch in d) if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) sb.Append(char.ToUpperInvariant(ch));
            // Splitting on an empty array splits on any whitespace, so runs of spaces collapse to
            // one.
            return string.Join(" ", sb.ToString().Split(new char[0], StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
