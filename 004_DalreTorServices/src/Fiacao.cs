using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DalreTor.Services
{
    /// <summary>
    /// O motor da fiação, sem Revit: bornes das peças, furos das barras, lugar de cada circuito no
    /// barramento, ordem das peças no pente e o percurso de cada fio na grade (Roteador). Tudo em mm
    /// nos eixos do quadro.
    /// </summary>
    public static class Fiacao
    {
        static readonly CultureInfo INV = CultureInfo.InvariantCulture;

        /// <summary>Quanto a curva come de cada lado, medida no Revit, por diâmetro (arredondado a 2 casas).</summary>
        public static readonly Dictionary<double, double> CortesMedidos = new Dictionary<double, double>();

        // ─── bornes e furos ─────────────────────────────────────────────

        /// <summary>
        /// Bornes da peça. Em pé (fileira de cima ou trilho): entrada em cima e saída embaixo de cada
        /// polo. Deitada numa coluna do barramento: entra pelo barramento e sai para o lado de fora.
        /// O borne fica a 'fundo' mm da frente da peça no máximo (Y0…Y1).
        /// </summary>
        public static void Bornes(Componente c, double fundo)
        {
            c.Entrada.Clear();
            c.Saida.Clear();
            if (c.Tipo == TipoPeca.Livre || c.Tipo == TipoPeca.Outro) return;
            int polos = Math.Max(1, c.Polos);
            double y0 = c.Min.Y, y1 = Math.Min(c.Max.Y, c.Min.Y + fundo), ym = (y0 + y1) / 2;
            if (c.Fileira == Fileira.Topo)
            {
                double larg = (c.Max.X - c.Min.X) / polos;
                for (int i = 0; i < polos; i++)
                {
                    double x = c.Min.X + larg * (i + 0.5);
                    c.Entrada.Add(new Borne { P = new P3(x, ym, c.Max.Z - 2), Normal = 4, Y0 = y0, Y1 = y1, Nome = $"{c.Posicao} entrada {i + 1}" });
                    c.Saida.Add(new Borne { P = new P3(x, ym, c.Min.Z + 2), Normal = 5, Y0 = y0, Y1 = y1, Nome = $"{c.Posicao} saída {i + 1}" });
                }
                return;
            }
            bool esq = c.Fileira == Fileira.Esquerda;
            double alt = (c.Max.Z - c.Min.Z) / polos;
            for (int i = 0; i < polos; i++)
            {
                double z = c.Max.Z - alt * (i + 0.5);
                c.Saida.Add(new Borne { P = new P3(esq ? c.Min.X + 2 : c.Max.X - 2, ym, z), Normal = esq ? 1 : 0, Y0 = y0, Y1 = y1, Nome = $"{c.Posicao} saída {i + 1}" });
            }
        }

        /// <summary>O plano dos bornes: o Y do borne mais à frente (os fios correm atrás dele).</summary>
        public static double LimiteFrente(LayoutQuadro L)
        {
            return L.Componentes.SelectMany(c => c.Entrada.Concat(c.Saida)).Select(b => b.P.Y)
                    .DefaultIfEmpty((L.Min.Y + L.Max.Y) / 2).Min();
        }

        /// <summary>Os furos lidos da família viram os bornes de cada lado; false se não há furo lido.</summary>
        public static bool FurosReais(Barra b)
        {
            b.Esq.Clear();
            b.Dir.Clear();
            if (b.Reais.Count == 0) return false;
            int k = 0;
            foreach (var f in b.Reais.OrderByDescending(f => f.z))
            {
                k++;
                if (f.esq) b.Esq.Add(new Borne { P = new P3(f.x0 + 2, f.y, f.z), Normal = 1, Y0 = f.y, Y1 = f.y, Nome = $"{b.Nome} furo {k} esq." });
                if (f.dir) b.Dir.Add(new Borne { P = new P3(f.x1 - 2, f.y, f.z), Normal = 0, Y0 = f.y, Y1 = f.y, Nome = $"{b.Nome} furo {k} dir." });
            }
            return true;
        }

        /// <summary>
        /// Furos estimados: um a cada 'passo' mm ao longo da barra, abrindo para os dois lados, na
        /// profundidade do plano dos bornes ('corte') quando ele cai dentro da barra.
        /// </summary>
        public static void Furos(Barra b, double passo, double corte)
        {
            b.Esq.Clear();
            b.Dir.Clear();
            if (passo <= 0) passo = 6;
            double y = Math.Min(b.Max.Y, Math.Max((b.Min.Y + b.Max.Y) / 2, corte));
            int n = Math.Max(1, (int)Math.Floor((b.Max.Z - b.Min.Z) / passo));
            double z0 = (b.Min.Z + b.Max.Z) / 2 + (n - 1) * passo / 2;
            for (int k = 0; k < n; k++)
            {
                double z = z0 - k * passo;
                b.Esq.Add(new Borne { P = new P3(b.Min.X + 2, y, z), Normal = 1, Y0 = y, Y1 = y, Nome = $"{b.Nome} furo {k + 1} esq." });
                b.Dir.Add(new Borne { P = new P3(b.Max.X - 2, y, z), Normal = 0, Y0 = y, Y1 = y, Nome = $"{b.Nome} furo {k + 1} dir." });
            }
        }

        /// <summary>
        /// Furos de um lado virados para a parede (menos de 'folga' mm até ela) passam para o outro
        /// lado da barra. Devolve quantos viraram.
        /// </summary>
        public static int VirarFurosDaParede(Barra b, LayoutQuadro L, double folga)
        {
            int n = 0;
            if (b.Esq.Count > 0 && b.Min.X - L.Min.X < folga)
            {
                foreach (var f in b.Esq) b.Dir.Add(new Borne { P = new P3(b.Max.X - 2, f.P.Y, f.P.Z), Normal = 0, Y0 = f.Y0, Y1 = f.Y1, Nome = f.Nome.Replace("esq.", "dir.") });
                n += b.Esq.Count;
                b.Esq.Clear();
            }
            else if (b.Dir.Count > 0 && L.Max.X - b.Max.X < folga)
            {
                foreach (var f in b.Dir) b.Esq.Add(new Borne { P = new P3(b.Min.X + 2, f.P.Y, f.P.Z), Normal = 1, Y0 = f.Y0, Y1 = f.Y1, Nome = f.Nome.Replace("dir.", "esq.") });
                n += b.Dir.Count;
                b.Dir.Clear();
            }
            return n;
        }

        /// <summary>
        /// Borne de cima com uma barra logo acima (menos de 'folga' mm): o fio não cabe entre os dois,
        /// então o borne vai para a frente da barra. Devolve quantos foram.
        /// </summary>
        public static int FrenteDasBarras(LayoutQuadro L, double folga)
        {
            int n = 0;
            foreach (var b in L.Componentes.SelectMany(c => c.Entrada.Concat(c.Saida)).Where(b => b.Normal == 4))
            {
                var barra = L.Barras.FirstOrDefault(x => b.P.X >= x.Min.X - 2 && b.P.X <= x.Max.X + 2
                                                        && x.Min.Z - b.P.Z >= 0 && x.Min.Z - b.P.Z <= folga + 2);
                if (barra == null || b.P.Y < barra.Min.Y - folga) continue;
                b.P = b.P.Com(1, barra.Min.Y - folga);
                n++;
            }
            return n;
        }

        // ─── barramento e pente ─────────────────────────────────────────

        /// <summary>As fases de um texto da planilha: "AB" → A, B; "" → nenhuma.</summary>
        public static List<string> LetrasDe(string fase)
        {
            return (fase ?? "").ToUpperInvariant().Where(ch => "ABC".IndexOf(ch) >= 0).Distinct()
                               .Select(ch => ch.ToString()).ToList();
        }

        /// <summary>
        /// De que lado do quadro sai o eletroduto do circuito: 0 = esquerda, 1 = direita, −1 = não se sabe.
        /// </summary>
        public static int LadoDoCircuito(List<Boca> bocas, string numero)
        {
            var boca = (bocas ?? new List<Boca>()).Where(b => b.Circuitos.Contains(numero ?? ""))
                       .OrderBy(b => b.Prioridade.TryGetValue(numero, out int p) ? p : int.MaxValue).FirstOrDefault();
            if (boca == null) return -1;
            return boca.Centro.X < 0 ? 0 : 1;
        }

        /// <summary>
        /// Lugar de cada circuito nas duas colunas do barramento: (coluna 0/1 ou −1 se não coube,
        /// primeira fileira a partir de 1, se ficou nas fases da planilha). Cada circuito ocupa
        /// 'polos' fileiras seguidas de uma coluna; as fileiras têm a fase de 'letra'. Vale primeiro
        /// um lugar com as fases pedidas (no lado do eletroduto, quando se sabe), de cima para baixo.
        /// </summary>
        public static List<(int col, int lin, bool certo)> PosicoesNoBarramento(List<(int polos, string fase)> circuitos,
            Func<int, string> letra, int fileiras, List<int> lados)
        {
            var ocupada = new bool[2, fileiras + 2];
            var res = new List<(int, int, bool)>();
            for (int i = 0; i < circuitos.Count; i++)
            {
                int np = Math.Max(1, circuitos[i].polos);
                List<string> pedidas = LetrasDe(circuitos[i].fase);
                int lado = lados != null && i < lados.Count ? lados[i] : -1;

                bool Cabe(int col, int lin)
                {
                    if (lin + np - 1 > fileiras) return false;
                    for (int r = lin; r < lin + np; r++) if (ocupada[col, r]) return false;
                    return true;
                }
                bool Casa(int lin)
                {
                    if (pedidas.Count == 0) return true;
                    var tem = Enumerable.Range(lin, np).Select(letra).ToList();
                    return pedidas.Count == np ? new HashSet<string>(tem).SetEquals(pedidas) : pedidas.All(tem.Contains);
                }
                (int, int)? Achar(bool fases, int soCol)
                {
                    for (int lin = 1; lin <= fileiras; lin++)
                        for (int col = 0; col < 2; col++)
                            if ((soCol < 0 || col == soCol) && Cabe(col, lin) && (!fases || Casa(lin))) return (col, lin);
                    return null;
                }

                var lugar = lado >= 0 ? Achar(true, lado) ?? Achar(true, 1 - lado) : Achar(true, -1);
                bool certo = lugar != null;
                lugar = lugar ?? (lado >= 0 ? Achar(false, lado) ?? Achar(false, 1 - lado) : Achar(false, -1));
                if (lugar == null) { res.Add((-1, 0, false)); continue; }
                var (c, l) = lugar.Value;
                for (int r = l; r < l + np; r++) ocupada[c, r] = true;
                res.Add((c, l, certo));
            }
            return res;
        }

        /// <summary>
        /// Ordem das peças no pente para que cada uma caia no pino da sua fase: 'inicio' é a fase
        /// (0 = A) do primeiro pino depois do IDR (com o IDR, ela segue os pinos dele), e 'acertos'
        /// quantas peças ficaram na fase pedida. Os índices são da lista dada.
        /// </summary>
        public static List<int> OrdemNoPente(List<(int largura, string fase)> pecas, int soma, int fases,
            out int inicio, out int acertos, int? doIdr)
        {
            fases = Math.Max(1, Math.Min(3, fases));
            IEnumerable<int> inicios = doIdr.HasValue ? new[] { doIdr.Value % fases } : Enumerable.Range(0, fases);
            List<int> melhor = null;
            inicio = 0;
            acertos = -1;
            foreach (int ini in inicios)
            {
                var resto = Enumerable.Range(0, pecas.Count).ToList();
                var ordem = new List<int>();
                int off = 0, ac = 0;
                while (resto.Count > 0)
                {
                    int o = off;
                    bool Casa(int k)
                    {
                        var pedidas = LetrasDe(pecas[k].fase);
                        if (pedidas.Count == 0) return false;
                        var pinos = FasesDosPinos(off + Math.Max(1, pecas[k].largura), fases, ini).Substring(o);
                        return pedidas.All(p => pinos.Contains(p));
                    }
                    int pega = resto.Where(Casa).DefaultIfEmpty(-1).First();
                    if (pega >= 0) ac++;
                    else pega = resto.Where(k => LetrasDe(pecas[k].fase).Count == 0).DefaultIfEmpty(resto[0]).First();
                    ordem.Add(pega);
                    off += Math.Max(1, pecas[pega].largura);
                    resto.Remove(pega);
                }
                if (ac > acertos) { acertos = ac; inicio = ini; melhor = ordem; }
            }
            return melhor ?? new List<int>();
        }

        /// <summary>A fase de cada um dos n pinos do pente, a partir da fase 'inicio' (0 = A).</summary>
        public static string FasesDosPinos(int n, int fases, int inicio)
        {
            fases = Math.Max(1, Math.Min(3, fases));
            return string.Concat(Enumerable.Range(0, Math.Max(0, n)).Select(k => "ABC"[(inicio + k) % fases]));
        }

        // ─── fios ───────────────────────────────────────────────────────

        /// <summary>Quanto a curva come de cada lado: a medida do Revit para o diâmetro, senão 1,5 Ø.</summary>
        public static double Corte(double diametro)
        {
            return CortesMedidos.TryGetValue(Math.Round(diametro, 2), out double c) ? c : 1.5 * diametro;
        }

        /// <summary>O borne recebe um conector WAGO: furo de barra com fio de até 4 mm².</summary>
        public static bool EhWago(Borne b, double bitola)
        {
            return b != null && b.Nome.Contains(" furo ") && bitola <= 4;
        }

        /// <summary>Diâmetro externo do fio (mm) pela seção (mm²): cobre mais a isolação.</summary>
        static double Diametro(double bitola)
        {
            double cobre = Math.Sqrt(4 * bitola / Math.PI);
            return Math.Round(cobre + 2 * (bitola <= 6 ? 0.8 : 1.0), 1);
        }

        static string CorDaFase(string letra) => letra == "B" ? "Preto" : letra == "C" ? "Branco" : "Vermelho";

        /// <summary>
        /// Os fios do quadro: de cada saída de disjuntor do plano até o eletroduto do circuito (ou a
        /// saída genérica), com o neutro e o terra do circuito vindos das barras, e o terra de cada DPS
        /// (só do primeiro quando o pente de baixo junta as saídas deles). E a alimentação: cada peça
        /// que nenhum pente liga recebe, fase a fase, o fio da saída da sua fonte (o geral ou o IDR),
        /// em arco de peça em peça do seu grupo; os DPS de fase, quando nenhum pente dos DPS os leva,
        /// ligam na entrada do geral, onde o pente de cima os pegaria.
        /// </summary>
        public static List<FioQuadro> Planejar(LayoutQuadro L, Quadro q, Dictionary<string, Circuito> circuitos,
            OpcoesFiacao op, List<string> avisos, List<Boca> bocas)
        {
            var fios = new List<FioQuadro>();
            circuitos = circuitos ?? new Dictionary<string, Circuito>(StringComparer.OrdinalIgnoreCase);
            bocas = bocas ?? new List<Boca>();
            var neutros = L.Barras.Where(b => b.Papel == PapelBarra.Neutro).ToList();
            var neutroGeral = neutros.FirstOrDefault(b => b.Nome != "neutro do DR") ?? neutros.FirstOrDefault();
            var neutroDr = neutros.FirstOrDefault(b => b.Nome == "neutro do DR") ?? neutroGeral;
            var terra = L.Barras.FirstOrDefault(b => b.Papel == PapelBarra.Terra);
            var usados = new Dictionary<Barra, int>();
            double passo = op.Passo > 0 ? op.Passo : 6;
            bool penteDeBaixo = op.PenteDps && !op.SemPenteDpsBaixo, terraDps = false;

            Borne Furo(Barra b, string quem)
            {
                if (b == null) return null;
                var furos = b.Esq.Concat(b.Dir).OrderByDescending(f => f.P.Z).ThenBy(f => f.P.X).ToList();
                usados.TryGetValue(b, out int k);
                if (k >= furos.Count) { avisos.Add($"{b.Nome}: sem furo livre para {quem}"); return null; }
                usados[b] = k + 1;
                return furos[k];
            }
            Borne NaBoca(Boca bo) => new Borne { P = bo.Centro, Normal = bo.Cima ? 5 : 4, Y0 = bo.Centro.Y, Y1 = bo.Centro.Y, Nome = bo.Nome };
            double BitolaDe(Circuito circ) => double.TryParse((circ?.Bitola ?? "").Replace(',', '.'), NumberStyles.Float, INV, out double bt) && bt > 0 ? bt : 2.5;

            var lidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in L.Componentes.OrderBy(c => c.Fileira).ThenBy(c => c.Min.X).ThenByDescending(c => c.Max.Z))
            {
                if (c.Tipo == TipoPeca.Dps)
                {
                    if (penteDeBaixo && terraDps) continue;     // o pente de baixo já liga esta saída à do primeiro DPS
                    foreach (var s in c.Saida)
                    {
                        var f = Furo(terra, c.Posicao);
                        if (f != null) fios.Add(new FioQuadro { Nome = $"{c.Posicao} terra", Cor = "Verde", Bitola = 4, Diametro = Diametro(4), A = s, B = f, Prioridade = 0 });
                        terraDps = true;
                    }
                    continue;
                }
                if (c.Tipo != TipoPeca.Disjuntor && c.Tipo != TipoPeca.CaixaMoldada) continue;
                if (!circuitos.TryGetValue(c.Posicao, out Circuito circ) || circ == null) continue;
                lidos.Add(c.Posicao);
                double bitola = BitolaDe(circ);
                double diam = Diametro(bitola);
                var boca = bocas.Where(b => b.Circuitos.Contains(circ.Numero))
                                .OrderBy(b => b.Prioridade.TryGetValue(circ.Numero, out int p) ? p : int.MaxValue).FirstOrDefault();
                if (boca == null) avisos.Add($"circ {circ.Numero}: nenhum eletroduto do circuito entra no quadro — saída genérica");
                // as fases em que a peça ficou no plano (o pino do pente), senão as da planilha
                var letras = c.Fases.Length > 0 ? LetrasDe(c.Fases) : LetrasDe(circ.Fase);
                FioQuadro Novo(string nome, string cor, Borne a, int prio) => new FioQuadro
                {
                    Nome = nome, Cor = cor, Bitola = bitola, Diametro = diam, A = a, B = boca != null ? NaBoca(boca) : null,
                    Boca = boca, Circuito = circ.Numero, Prioridade = prio,
                    ParaBaixo = boca != null ? !boca.Cima : op.SaidaPorBaixo,
                    SaidaX0 = boca != null ? double.NaN : c.Min.X - 20, SaidaX1 = boca != null ? double.NaN : c.Max.X + 20,
                };
                for (int k = 0; k < c.Saida.Count; k++)
                {
                    string l = k < letras.Count ? letras[k] : "ABC"[k % 3].ToString();
                    fios.Add(Novo($"circ {circ.Numero} fase {l}", CorDaFase(l), c.Saida[k], 1));
                }
                bool comDr = c.ComDr || c.Posicao.StartsWith("DPS ", StringComparison.OrdinalIgnoreCase);
                if (Math.Max(1, circ.NFases) == 1 || circ.Neutro)
                {
                    var f = Furo(comDr ? neutroDr : neutroGeral, "circ " + circ.Numero);
                    if (f != null) fios.Add(Novo($"circ {circ.Numero} neutro", "Azul", f, 1));
                }
                var t = Furo(terra, "circ " + circ.Numero);
                if (t != null) fios.Add(Novo($"circ {circ.Numero} terra", "Verde", t, 1));
            }
            foreach (var kv in circuitos.Where(kv => !lidos.Contains(kv.Key)))
                avisos.Add($"circ {kv.Value?.Numero}: a peça da posição '{kv.Key}' não foi lida no quadro — sem fio");

            // ─── a alimentação ───
            var geral = L.Componentes.FirstOrDefault(c => c.Posicao == "Disjuntor Geral" && (c.Tipo == TipoPeca.Disjuntor || c.Tipo == TipoPeca.CaixaMoldada));
            var idr = L.Componentes.FirstOrDefault(c => c.Tipo == TipoPeca.Idr);
            var usos = new Dictionary<Borne, int>();
            Borne Ponto(Borne b)     // outro fio no mesmo borne entra um passo mais para o fundo
            {
                usos.TryGetValue(b, out int n);
                usos[b] = n + 1;
                return n == 0 ? b : new Borne { P = b.P.Com(1, b.P.Y + n * passo), Normal = b.Normal, Y0 = b.Y0, Y1 = b.Y1, Nome = b.Nome };
            }
            // o borne da fase 'l' numa fileira de bornes cujos polos têm as fases 'letras'
            Borne Polo(List<Borne> bornes, string letras, string l) { int k = letras.IndexOf(l, StringComparison.Ordinal); return k >= 0 && k < bornes.Count ? bornes[k] : null; }
            void Alimentar(string de, string para, string l, double bitola, Borne a, Borne b, string circuito)
            {
                string nome = $"alimentação {de} → {para} fase {l}";
                if (a == null || b == null) { avisos.Add($"{nome}: a fonte não foi lida no quadro — sem fio"); return; }
                fios.Add(new FioQuadro { Nome = nome, Cor = CorDaFase(l), Bitola = bitola, Diametro = Diametro(bitola), A = Ponto(a), B = Ponto(b), Circuito = circuito, Prioridade = 0 });
            }
            // as peças sem pente que funcione: em arco a partir da saída da fonte, na ordem do trilho
            foreach (var g in L.Componentes.Where(c => c.Pente.Length > 0 && !c.PentePeca && (c.Tipo == TipoPeca.Disjuntor || c.Tipo == TipoPeca.CaixaMoldada))
                                           .GroupBy(c => c.Pente))
            {
                var ultimo = new Dictionary<string, (string Quem, Borne B)>();
                foreach (var c in g.OrderBy(c => c.Trilho).ThenBy(c => c.Min.X))
                {
                    var fonte = c.Fonte == "IDR" ? idr : geral;
                    // o IDR sai com o neutro no primeiro polo e as fases nos seguintes
                    string saidas = fonte != null && fonte == idr ? "N" + "ABC".Substring(0, Math.Min(3, Math.Max(1, idr.Polos - 1))) : "ABC";
                    circuitos.TryGetValue(c.Posicao, out Circuito circ);
                    string quem = circ != null ? "circ " + circ.Numero : c.Posicao;
                    for (int k = 0; k < c.Fases.Length && k < c.Entrada.Count; k++)
                    {
                        string l = c.Fases[k].ToString();
                        var de = ultimo.TryGetValue(l, out var u) ? u : (fonte?.Posicao ?? c.Fonte, fonte == null ? null : Polo(fonte.Saida, saidas, l));
                        Alimentar(de.Item1, quem, l, BitolaDe(circ), de.Item2, c.Entrada[k], circ?.Numero ?? "");
                        ultimo[l] = (quem, c.Entrada[k]);
                    }
                }
            }
            // os DPS de fase (com mais DPS que fases, o primeiro é o do neutro)
            if (!op.PenteDps || op.PenteDpsSoEmbaixo)
            {
                int fases = Math.Max(1, Math.Min(3, q?.Fases ?? 3));
                var dps = L.Componentes.Where(c => c.Tipo == TipoPeca.Dps).OrderBy(c => c.Min.X).ToList();
                var deFase = dps.Count > fases ? dps.Skip(1).ToList() : dps;
                for (int j = 0; j < deFase.Count && deFase[j].Entrada.Count > 0; j++)
                {
                    string l = "ABC"[j % fases].ToString();
                    Alimentar(geral?.Posicao ?? "Disjuntor Geral", deFase[j].Posicao, l, 4, geral == null ? null : Polo(geral.Entrada, "ABC", l), deFase[j].Entrada[0], "");
                }
            }
            return fios;
        }

        /// <summary>
        /// Roteia os fios na grade do interior do quadro (passo op.Passo), desviando das peças, das
        /// barras e dos obstáculos. Preenche Rota (mm), Falha, Apertado, ForaDaBoca, Grupo e as
        /// pontas. Devolve o resumo.
        /// </summary>
        public static string Rotear(LayoutQuadro L, List<FioQuadro> fios, OpcoesFiacao op, List<string> avisos)
        {
            double passo = op.Passo > 0 ? op.Passo : 6;
            var r = new Roteador(L.Min, L.Max, passo, L.Min, op.PelaFrente ? 0.0 : 0.05);
            foreach (var c in L.Componentes) r.Bloquear(c.Min, c.Max);
            foreach (var b in L.Barras) r.Bloquear(b.Min, b.Max);
            foreach (var o in L.Obstaculos) r.Bloquear(o.Min, o.Max);

            // as pontas dos fios que vão à mesma boca se espalham por ela, um passo cada
            var bocas = fios.Where(f => f.Boca != null).Select(f => f.Boca).Distinct().ToList();
            foreach (var grupo in fios.Where(f => f.Boca != null && f.B != null).GroupBy(f => f.Boca))
            {
                var lista = grupo.ToList();
                for (int k = 0; k < lista.Count; k++)
                {
                    double dx = (k - (lista.Count - 1) / 2.0) * passo;
                    var b = lista[k].B;
                    lista[k].B = new Borne { P = b.P.Com(0, b.P.X + dx), Normal = b.Normal, Y0 = b.Y0, Y1 = b.Y1, Nome = b.Nome };
                    lista[k].ForaDaBoca = Math.Abs(dx) > grupo.Key.Raio;
                    lista[k].Grupo = bocas.IndexOf(grupo.Key);
                    lista[k].SaidaX0 = grupo.Key.Centro.X - grupo.Key.Raio;
                    lista[k].SaidaX1 = grupo.Key.Centro.X + grupo.Key.Raio;
                }
            }
            int g = bocas.Count;
            foreach (var f in fios.Where(f => f.Boca == null && !double.IsNaN(f.SaidaX0)))
                f.Grupo = g++;

            // reserva as pontas de todos antes de rotear, para que um fio não tape a saída de outro
            for (int i = 0; i < fios.Count; i++)
            {
                var f = fios[i];
                f.Rota = null;
                if (f.A == null) { f.Falha = "sem borne de partida"; continue; }
                f.PA = new Ponta { P = f.A.P, Normal = f.A.Normal, Rabicho = passo };
                if (!r.Reservar(i, f.PA)) { f.Falha = $"o borne {f.A.Nome} não tem saída livre na grade"; continue; }
                if (f.B == null) continue;
                f.PB = new Ponta { P = f.B.P, Normal = f.B.Normal, Rabicho = passo / 2 };
                if (!r.Reservar(i, f.PB)) f.Falha = $"a chegada {f.B.Nome} não tem entrada livre na grade";
            }

            int ok = 0;
            foreach (int i in Enumerable.Range(0, fios.Count).OrderBy(i => fios[i].Prioridade)
                                        .ThenBy(i => fios[i].A == null || fios[i].B == null ? double.MaxValue : fios[i].A.P.Dist(fios[i].B.P)))
            {
                var f = fios[i];
                if (f.Falha.Length > 0 || f.PA == null) continue;
                List<P3> rota = f.PB != null
                    ? r.Rotear(i, f.PA, f.PB, 2)
                    : r.RotearAtePlano(i, f.PA, 2, f.ParaBaixo ? L.Min.Z : L.Max.Z, f.ParaBaixo ? -1 : 1, 2,
                                       new[] { f.SaidaX0, double.NaN, double.NaN }, new[] { f.SaidaX1, double.NaN, double.NaN });
                if (rota == null || rota.Count < 2)
                {
                    r.Soltar(i);
                    f.Falha = "sem caminho livre na grade";
                    continue;
                }
                f.Rota = Alinhar(rota);
                double minimo = Corte(f.Diametro) + 3.5;
                f.Apertado = Enumerable.Range(1, Math.Max(0, f.Rota.Count - 2)).Any(k => f.Rota[k].Dist(f.Rota[k + 1]) < minimo && k + 1 < f.Rota.Count - 1);
                ok++;
            }
            string res = $"{ok} de {fios.Count} fio(s) roteado(s) na grade de {r.Tamanho}";
            int falhas = fios.Count(f => f.Rota == null);
            if (falhas > 0) avisos.Add($"{falhas} fio(s) sem percurso: " + string.Join("; ", fios.Where(f => f.Rota == null).Take(6).Select(f => f.Nome + " (" + f.Falha + ")")));
            return res;
        }

        /// <summary>
        /// Deixa cada trecho num eixo só: as pontas fora da grade puxam a coordenada transversal dos
        /// cantos vizinhos até o primeiro trecho que corre naquele eixo.
        /// </summary>
        static List<P3> Alinhar(List<P3> rota)
        {
            var p = new List<P3>(rota);
            void Puxar(int de, int passo)
            {
                int n = p.Count;
                int viz = de + passo;
                if (viz < 0 || viz >= n) return;
                int eixoSeg = Roteador.Direcao(p[de], p[viz]) >> 1;
                for (int e = 0; e < 3; e++)
                {
                    if (e == eixoSeg) continue;
                    double v = p[de][e];
                    for (int k = viz; k >= 0 && k < n; k += passo)
                    {
                        p[k] = p[k].Com(e, v);
                        int prox = k + passo;
                        if (prox < 0 || prox >= n || (Roteador.Direcao(p[k], p[prox]) >> 1) == e) break;
                    }
                }
            }
            Puxar(0, 1);
            Puxar(p.Count - 1, -1);
            return p;
        }

        /// <summary>
        /// Grava o que o roteamento recebeu (caixa, peças, bornes, barras, obstáculos, bocas,
        /// circuitos e opções), uma linha por item, para refazer o caso fora do Revit.
        /// </summary>
        public static void GravarReplay(string caminho, LayoutQuadro L, Quadro q, Dictionary<string, Circuito> circuitos,
            OpcoesFiacao op, List<Boca> bocas)
        {
            string N(double v) => v.ToString("0.###", INV);
            string P(P3 p) => N(p.X) + "|" + N(p.Y) + "|" + N(p.Z);
            var sb = new StringBuilder();
            sb.AppendLine($"QUADRO|{P(L.Min)}|{P(L.Max)}|{(L.Trilhos ? 1 : 0)}|{q?.Aba}|{q?.Fases}");
            sb.AppendLine($"OPCOES|{N(op.Passo)}|{(op.PelaFrente ? 1 : 0)}|{(op.SaidaPorBaixo ? 1 : 0)}|{(op.EntradaPorBaixo ? 1 : 0)}|{N(op.FolgaTerminal)}|{N(op.TerminalAlemDoFio)}");
            foreach (var c in L.Componentes)
            {
                sb.AppendLine($"PECA|{c.Posicao}|{c.Tipo}|{c.Polos}|{c.Fileira}|{P(c.Min)}|{P(c.Max)}|{c.Pente}|{c.Fonte}");
                foreach (var b in c.Entrada.Concat(c.Saida)) sb.AppendLine($"BORNE|{c.Posicao}|{b.Nome}|{P(b.P)}|{b.Normal}|{N(b.Y0)}|{N(b.Y1)}");
            }
            foreach (var b in L.Barras)
            {
                sb.AppendLine($"BARRA|{b.Nome}|{b.Papel}|{P(b.Min)}|{P(b.Max)}");
                foreach (var f in b.Esq.Concat(b.Dir)) sb.AppendLine($"FURO|{b.Nome}|{f.Nome}|{P(f.P)}|{f.Normal}");
            }
            foreach (var o in L.Obstaculos) sb.AppendLine($"OBSTACULO|{P(o.Min)}|{P(o.Max)}");
            foreach (var bo in bocas ?? new List<Boca>())
                sb.AppendLine($"BOCA|{bo.Nome}|{P(bo.Centro)}|{N(bo.Raio)}|{(bo.Cima ? 1 : 0)}|{string.Join(",", bo.Circuitos)}");
            foreach (var kv in circuitos ?? new Dictionary<string, Circuito>())
                sb.AppendLine($"CIRCUITO|{kv.Key}|{kv.Value.Numero}|{kv.Value.Nome}|{kv.Value.NFases}|{kv.Value.Fase}|{kv.Value.Bitola}|{kv.Value.DR}");
            File.WriteAllText(caminho, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
