using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace DalreTor.Services
{
    /// <summary>
    /// MOTOR DE ROTA: liga cada ponta de tubo à sua caixa.
    ///
    ///   CAMINHO HORIZONTAL (em planta) — só curvas de 45°:
    ///     reto, 45°, 2×45° (desvio) ou 2×45° (lateral).
    ///
    ///   INCLINAÇÃO NUNCA MUDA (fixa por tubo): depois do afastamento o tubo
    ///   desce num trecho de 45° até a cota de saída e segue inclinado.
    ///
    ///   ENTRADAS PRONTAS da caixa têm preferência e recebem um tubo cada.
    /// </summary>
    public static class Rota
    {
        const double FT = 0.3048;          // m por pé
        const double DENTRO = 0.03 / FT;   // da parede de dentro = 3 cm
        const double VAO = 0.05 / FT;      // folga entre tubos = 5 cm
        const double PASSO_FAIXA = 0.03 / FT; // passo lateral = 3 cm
        const double CUSTO_CURVA = 0.5 / FT;  // cada curva custa 50 cm

        static readonly CultureInfo PT = CultureInfo.GetCultureInfo("pt-BR");

        /// <summary>Inclinação padrão: Ø ≤ 75 mm → 2%, esgoto → 1%, demais → 0,5%.</summary>
        public static double InclinacaoPadrao(PontoLigacao p)
        {
            if (p.DiamMm <= 75) return 0.02;
            var s = Norm(p.Sistema);
            // Names are compared after Norm, so accents and case do not matter. Example: "Esgoto"
            // and "ESGOTO" match.
            bool esgoto = s.Contains("ESGOTO") || s.StartsWith("EP ") || s.StartsWith("ES ") || s.StartsWith("EG ")
                          || s.Contains("SANIT");
            return esgoto ? 0.01 : 0.005;
        }

        static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            var formD = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (var ch in formD)
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToUpperInvariant(ch));
            return sb.ToString();
        }

        // Perna mínima após uma curva = 15 cm ou 2,5 × Ø.
        static double PernaMin(double diam) => Math.Max(0.15 / FT, 2.5 * diam);
        // BÔNUS da entrada pronta da caixa (em comprimento virtual) = 20 cm.
        const double BONUS_ENTRADA = 0.2 / FT;
        // Metade da descida de 45°: o maior entre 20 cm e 2 × Ø, dividido por √2.
        static double MeiaDescida45(double diam)
            => Math.Max(BONUS_ENTRADA, 2 * diam) / Math.Sqrt(2);
        // PVC marrom (soldável): sem curva na descida.
        public static bool PvcMarrom(PontoLigacao p)
        {
            var t = Norm(p.TipoTubo);
            // A pipe with no type is treated as brown PVC only up to Ø32 mm.
            if (t.Length == 0) return p.DiamMm <= 32;  // tubo sem tipo: marrom só até Ø32
            return t.Contains("MARROM") || t.Contains("SOLDAVEL");
        }
        // Metade da descida de 45°: 0 só em PVC marrom (sem curva).
        static double Meia45(LinhaRota l) => PvcMarrom(l.Ponto) ? 0 : MeiaDescida45(l.Ponto.DiamFt);

        // Horizontal só em PLANTA (z = 0) para poder virar (X,Y).
        static XYZ Plano(XYZ v) => new XYZ(v.X, v.Y, 0);
        static XYZ Girar(XYZ v, double graus)
        {
            double r = graus * Math.PI / 180.0, c = Math.Cos(r), s = Math.Sin(r);
            return new XYZ(v.X * c - v.Y * s, v.X * s + v.Y * c, 0);
        }
        static string Cm(double ft) => Math.Round(ft * FT * 100).ToString(PT);

        /// <summary>
        /// Afastamento da ponta até a descida: o do parâmetro, nunca menos que a perna mínima.
        /// </summary>
        static double Afastamento(LinhaRota l, ParametrosRota par)
        {
            return Math.Max(par.AfastamentoFt, PernaMin(l.Ponto.DiamFt));
        }

        public static void Calcular(List<LinhaRota> linhas, ParametrosRota par)
        {
            foreach (var l in linhas) Limpar(l);
            foreach (var l in linhas.Where(x => x.Caixa == null)) l.Avisos.Add("escolha a caixa (etapa 2)");
            // Cada CAIXA é tratada à parte.
            foreach (var g in linhas.Where(x => x.Caixa != null).GroupBy(x => x.Caixa.Chave))
            {
                var grupo = g.ToList();
                var cx = grupo[0].Caixa;
                CalcularCaixa(grupo, cx, par, usarEntradas: true);
                // Chega abaixo do fundo e a caixa vai aprofundar: se alguma linha usou
                // uma entrada pronta, recalcula a caixa sem as entradas.
                if (par.AprofundarCaixa && grupo.Any(x => x.Ok && x.AbaixoDoFundo))
                {
                    if (grupo.Any(x => x.ConectorOrigem != null))
                    {
                        // Limpar must run again before the second pass, because Perfil appends
                        // warnings and Calcular reads Avisos afterwards.
                        foreach (var l in grupo) Limpar(l);
                        CalcularCaixa(grupo, cx, par, usarEntradas: false);
                    }
                }
            }
            // resumo
            foreach (var l in linhas)
                l.Situacao = l.Avisos.Count == 0 ? (l.Ok ? "OK" : "?") : string.Join("; ", l.Avisos);
        }

        static void Limpar(LinhaRota l)
        {
            l.Avisos.Clear(); l.Vertices.Clear(); l.Ok = false;
            l.Forma = ""; l.ConectorOrigem = null;
            l.AbaixoDoFundo = false; l.BaixarFundoFt = 0;
            l.DescidaFt = l.CompHorizFt = l.ZChegada = 0;
            // JÁ LIGADA antes: fica o aviso.
            if (l.Ponto.JaLigado) l.Avisos.Add("já ligada antes pelo plugin");
            var d = Plano(l.Ponto.Dir);
            // A vertical or zero direction has no heading in plan, so the code falls back to +X.
            // Otherwise Normalize of a zero vector would produce an invalid direction.
            l.D = d.GetLength() < 1e-6 ? XYZ.BasisX : d.Normalize();
        }

        /// <summary>Calcula todas as linhas de UMA caixa, da ponta mais próxima à mais distante.</summary>
        static void CalcularCaixa(List<LinhaRota> grupo, Pegada cx,
                                  ParametrosRota par, bool usarEntradas)
        {
            var colocados = new List<(LinhaRota, Candidato)>();
            var usouEntrada = new List<XYZ>();
            foreach (var l in grupo.OrderBy(x =>
                     Plano(x.Ponto.Pos).DistanceTo(cx.Centro)))   // mais próximo primeiro
            {
                var cs = Candidatos(l, cx, par, usarEntradas, usouEntrada)
                         .OrderBy(c => c.Custo).ToList();
                if (cs.Count == 0)
                {
                    // A box centre with a non-positive projection on the outlet direction lies
                    // behind the end or exactly beside it. That case gets a different warning from
                    // "too close / too far sideways".
                    bool atras = (cx.Centro - Plano(l.Ponto.Pos)).DotProduct(l.D) <= 0;
                    l.Avisos.Add(atras ? "a caixa está atrás da ponta: escolha outra caixa"
                                       : "sem caminho com curvas de 45° até esta caixa (muito perto ou muito ao lado da ponta)");
                    continue;
                }
                // Takes the cheapest candidate that conflicts with no pipe already placed for this
                // box. Placing the closest ends first gives them the first choice of inlets and
                // walls.
                var escolhido = cs.FirstOrDefault(c => !colocados.Any(o => Conflito(c, l.Ponto.DiamFt,
                                                                              o.Item2, o.Item1.Ponto.DiamFt)));
                if (escolhido == null)
                {
                    // When every candidate conflicts, the cheapest one is still used so the line
                    // gets a route, and a warning is added.
                    escolhido = cs[0];
                    l.Avisos.Add("não achei caminho sem cruzar com outro tubo desta caixa");
                }
                // Inlets are tracked by position, and Candidatos skips any inlet within 1 cm of
                // one already used. This is what limits each ready-made inlet to a single pipe.
                if (escolhido.Conector != null) usouEntrada.Add(escolhido.Conector);  // a entrada fica ocupada
                colocados.Add((l, escolhido));
                Perfil(l, escolhido, cx, par);
            }
        }

        /// <summary>Todos os caminhos possíveis (paredes da caixa OU entradas prontas dela).</summary>
        static List<Candidato> Candidatos(LinhaRota l, Pegada cx, ParametrosRota par,
                                          bool usarEntradas, List<XYZ> entradasUsadas)
        {
            var S = Plano(l.Ponto.Pos);
            var D = l.D; var N = Girar(D, 90);
            double d = l.Ponto.DiamFt;
            double af = Afastamento(l, par);              // afastamento desta perna

            double meia = Meia45(l);               // metade da descida de 45°
            double lmin = PernaMin(d);             // perna mínima
            double uDesce = af + meia;             // a partir daí é a descida de 45°
            double uB = uDesce + lmin;             // primeira curva possível

            var cands = new List<Candidato>();
            void Tentar(double ang, double lat, XYZ E, XYZ W)
            {
                var c = Caminho(S, D, N, ang, E, W, uB, uDesce, lmin);
                if (c == null) return;
                c.F = Girar(D, ang); c.W = W;
                // The cost is the length plus 50 cm per bend plus half the lateral offset, so
                // centred wall entries win over offset ones. Example: a 2 m straight run at lat 0
                // costs 2 m, while a 45° route of 2 m at lat 9 cm costs 2 + 0.5 + 0.045 m.
                c.Custo = c.Comp + CUSTO_CURVA * c.Curvas + 0.5 * Math.Abs(lat);
                cands.Add(c);
            }

            // PAREDES da caixa: reto na saída (também alinhado com a ponta), 45° e 90°,
            // com deslocamento lateral de 0 a ±20 passos.
            foreach (double ang in new double[] { 0, 45, -45, 90, -90 })
            {
                var F = Girar(D, ang);
                var WD = Girar(F, 90);
                var laterais = new List<double> { 0 };
                for (int k = 1; k <= 20; k++) { laterais.Add(k * PASSO_FAIXA); laterais.Add(-k * PASSO_FAIXA); }
                // For straight arrivals the lateral offset that puts the entry exactly on the
                // end's line is tried first. This allows a bend-free "reto" route even when it is
                // not a multiple of 3 cm.
                if (Math.Abs(ang) < 1) laterais.Insert(0, (S - cx.Centro).DotProduct(WD)); // alinha com a ponta
                foreach (var lat in laterais)
                    if (EntradaNaCaixa(cx, F, lat, d, out var E, out var W))
                        Tentar(ang, lat, E, W);
            }

            // ENTRADAS PRONTAS da caixa: o caminho vai da ponta até o ponto da entrada,
            // com o ângulo dado pela direção dela. Cada entrada recebe um só tubo e
            // tem bônus no custo, desde que a altura sirva.
            if (usarEntradas)
            foreach (var (ponto, entDir, entDiam) in cx.Entradas)
            {
                if (entradasUsadas.Any(u => u.DistanceTo(ponto) < 0.01 / FT)) continue; // esta já foi dada
                // An entDiam of 0 means the inlet's diameter is unknown, and it is accepted for
                // any pipe. Otherwise the diameters must match within 3 mm.
                if (entDiam > 0 && Math.Abs(entDiam - d) > 0.003 / FT) continue;         // entrada de outro Ø não encaixa neste tubo
                var egress = entDir.Negate(); // do vão para o interior da caixa
                double alvo = AnguloOctogonal(D, egress);
                if (double.IsNaN(alvo)) continue;   // direção fora de 0/±45/±90
                var E = Plano(ponto); var W = E;
                var c = Caminho(S, D, N, alvo, E, W, uB, uDesce, lmin);
                if (c == null) continue;
                c.F = egress; c.W = W; c.Conector = ponto;
                c.Forma = "entrada da caixa (" + c.Forma + ")";
                if (!AlturaDaEntradaServe(l, c, cx, par)) continue;     // a descida não cabe até esta entrada
                // The inlet bonus is subtracted instead of the lateral penalty. A 20 cm virtual
                // bonus can outweigh a slightly longer path, but not an extra bend (50 cm).
                c.Custo = c.Comp + CUSTO_CURVA * c.Curvas - BONUS_ENTRADA;
                cands.Add(c);
            }
            return cands;
        }

        /// <summary>Ângulo (graus) de f em relação a d, se for 0, ±45 ou ±90;
        /// NaN caso contrário.</summary>
        static double AnguloOctogonal(XYZ d, XYZ f)
        {
            // This is the signed angle from d to f in plan (atan2 of cross and dot), in degrees
            // within (−180, 180]. Only directions within 1° of 0/±45/±90 are accepted.
            double ang = Math.Atan2(d.X * f.Y - d.Y * f.X, d.X * f.X + d.Y * f.Y) * 180.0 / Math.PI;
            foreach (double padrao in new[] { 0.0, 45, -45, 90, -90 })
                if (Math.Abs(ang - padrao) < 1) return padrao;
            return double.NaN;
        }

        /// <summary>Entrada pela parede da caixa: ponto E (dentro) e chegada W (face de fora).</summary>
        static bool EntradaNaCaixa(Pegada cx, XYZ f, double lat, double phi,
                                   out XYZ E, out XYZ W)
        {
            E = W = null;
            var g = Girar(f, 90);                 // lado da entrada
            var b = cx.Centro + g * lat;
            if (cx.Redonda)
            {
                // The half chord must leave room for the pipe radius plus 2 cm to the wall, or the
                // pipe would not fit through the round wall at this offset.
                if (Math.Abs(lat) > cx.RaioDentro - phi / 2 - 0.02 / FT) return false;
                // E is set 3 cm inside the inner wall and W on the outer face, both measured back
                // along f from the chord point b.
                E = b - f * (Math.Sqrt(cx.RaioDentro * cx.RaioDentro - lat * lat) - DENTRO); // parede de dentro
                W = b - f * Math.Sqrt(cx.RaioFora * cx.RaioFora - lat * lat);                // face de fora
                return true;
            }
            for (int i = 0; i < 4; i++)
                if (cx.Normal(i).Negate().DotProduct(f) >= 0.9998) // face voltada para o tubo
                {
                    // For faces 0–1 the depth is HxDentro and the lateral half width is HyDentro.
                    // Faces 2–3 swap them.
                    double meia = cx.Meia(i), hx = i < 2 ? cx.HxDentro : cx.HyDentro, hy = i < 2 ? cx.HyDentro : cx.HxDentro;
                    if (Math.Abs(lat) > hy - phi / 2 - 0.02 / FT) return false;
                    E = b - f * (hx - DENTRO);   // parede de dentro
                    W = b - f * meia;            // face de fora
                    return true;
                }
            return false;
        }
        /// <summary>A entrada pronta serve se o tubo chega nela abaixo do recobrimento
        /// mínimo (tolerância de 5 mm) e sobra altura para a descida.</summary>
        static bool AlturaDaEntradaServe(LinhaRota l, Candidato c, Pegada cx, ParametrosRota par)
        {
            double d = l.Ponto.DiamFt;
            double af = Afastamento(l, par);
            double meia = Meia45(l);
            double zPonta = l.Ponto.Pos.Z - l.Inclinacao * af;
            double ztVao = double.IsNaN(par.CotaTerrenoFt) ? cx.ZTopo : par.CotaTerrenoFt;
            // cota do tubo após a descida, subindo da entrada pela inclinação
            double zc = c.Conector.Z + l.Inclinacao * (c.Comp - af - meia);
            bool boca = zc <= ztVao - par.RecobrimentoFt - d / 2 + 0.005 / FT;
            // The remaining height must hold at least a minimum leg plus the half drop, or the 45°
            // drop cannot be built.
            return boca && zPonta - zc >= PernaMin(d) + meia;
        }

        /// <summary>Caminho em planta da ponta S até o alvo E, chegando no ângulo dado.</summary>
        static Candidato Caminho(XYZ S, XYZ D, XYZ N, double ang, XYZ E, XYZ W,
                                 double u0, double uDesce, double lmin)
        {
            double Lmax = (E - S).DotProduct(D), lat = (E - S).DotProduct(N);
            double Wc = (W - S).DotProduct(D), Wlat = (W - S).DotProduct(N);
            const double TOL = 0.002 / FT;

            if (Math.Abs(ang) < 1) // chegada reta
            {
                if (Math.Abs(lat) < TOL)
                {
                    // A straight route still needs the outer face to lie beyond the drop start
                    // plus 5 cm of gap.
                    if (Wc < uDesce + VAO) return null;
                    return Novo(new List<XYZ> { S, E }, 0, "reto");
                }
                double a = Math.Abs(lat);
                // The diagonal leg of a 45° offset is a·√2. Example: with lmin 15 cm, any offset
                // under about 10.6 cm is rejected.
                if (a * Math.Sqrt(2) < lmin) return null;   // 45° precisa de perna mínima
                if (Wc - (u0 + a) < lmin) return null;
                var m = S + D * u0;
                var ch = m + D * a + N * lat;
                return Novo(new List<XYZ> { S, m, ch, E }, 2, "2×45° (desvio)");
            }
            double sinal = Math.Sign(ang);
            if (Math.Abs(Math.Abs(ang) - 45) < 1)
            {
                if (lat * sinal <= TOL) return null;                  // está do lado errado
                // Arriving at 45° covers as much lateral as forward distance, so the bend sits
                // |lat| before E along D.
                double chegada45 = Lmax - Math.Abs(lat);              // onde fica a curva
                if (chegada45 < u0) return null;                      // não cabe antes da curva
                var ch = S + D * chegada45;
                var Wd = Girar(D, ang);
                if ((W - ch).DotProduct(Wd) < lmin) return null;      // Wd = direção da chegada a 45°
                return Novo(new List<XYZ> { S, ch, E }, 1, "45°");
            }
            if (Math.Abs(Math.Abs(ang) - 90) < 1)
            {
                if (lat * sinal <= TOL || Wlat * sinal <= TOL) return null;
                // The diagonal length l1 is capped both by the forward room after u0 and by the
                // lateral room before the final leg of at least lmin.
                double l1 = Math.Min(Lmax - u0, Math.Abs(Wlat) - lmin);
                if (l1 * Math.Sqrt(2) < lmin) return null;
                double uCurva = Lmax - l1;
                if (uCurva < u0 - TOL) return null;                         // não cabe chegar em E perpendicular a D
                var t = S + D * uCurva;
                var u = S + D * Lmax + N * (sinal * l1);
                return Novo(new List<XYZ> { S, t, u, E }, 2, "2×45° (lateral)");
            }
            return null;
        }

        static Candidato Novo(List<XYZ> cam, int curvas, string forma)
        {
            double comp = 0;
            for (int i = 1; i < cam.Count; i++) comp += cam[i].DistanceTo(cam[i - 1]);
            return new Candidato { Cam = cam, Curvas = curvas, Comp = comp, Forma = forma };
        }

        // CONFLITO: chegadas próximas demais, primeiras pernas que se cruzam,
        // ou demais trechos mais perto que (Øa + Øb)/2 + 2 cm.
        static bool Conflito(Candidato a, double phiA, Candidato b, double phiB)
        {
            double soma = (phiA + phiB) / 2;
            if (a.W.DistanceTo(b.W) < soma + VAO) return true;     // chegadas colidem
            var va = AteAParede(a); var vb = AteAParede(b);
            for (int i = 0; i + 1 < va.Count; i++)
                for (int j = 0; j + 1 < vb.Count; j++)
                    if (i == 0 && j == 0) { if (Cruzam(va[0], va[1], vb[0], vb[1])) return true; } // as duas saídas: só cruzar
                    else if (DistSeg(va[i], va[i + 1], vb[j], vb[j + 1]) < soma + 0.02 / FT)
                        return true;
            return false;
        }

        // O caminho até a face de fora da caixa (W).
        static List<XYZ> AteAParede(Candidato c)
        {
            var v = new List<XYZ>(c.Cam);
            // Conflicts are measured up to the outer face W, not up to the inner point E, because
            // pipes converge inside the box.
            v[v.Count - 1] = c.W;
            return v;
        }
        static double Cruz(XYZ a, XYZ b, XYZ c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        static bool Cruzam(XYZ p1, XYZ p2, XYZ q1, XYZ q2)
        {
            double d1 = Cruz(q1, q2, p1), d2 = Cruz(q1, q2, p2), d3 = Cruz(p1, p2, q1), d4 = Cruz(p1, p2, q2);
            // Strict signs only count proper crossings. Touching or collinear segments do not
            // count, which lets routes share the starting end.
            return ((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0));
        }
        static double DistPontoSeg(XYZ p, XYZ a, XYZ b)
        {
            var ab = b - a; double l2 = ab.DotProduct(ab);
            double t = l2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, (p - a).DotProduct(ab) / l2));
            return (a + ab * t).DistanceTo(p);
        }
        static double DistSeg(XYZ p1, XYZ p2, XYZ q1, XYZ q2)
        {
            if (Cruzam(p1, p2, q1, q2)) return 0;
            return Math.Min(Math.Min(DistPontoSeg(p1, q1, q2), DistPontoSeg(p2, q1, q2)),
                            Math.Min(DistPontoSeg(q1, p1, p2), DistPontoSeg(q2, p1, p2)));
        }

        /// <summary>Monta o perfil vertical (planta + cotas) de uma ligação já encaixada.</summary>
        static void Perfil(LinhaRota l, Candidato c, Pegada cx, ParametrosRota par)
        {
            var p = l.Ponto;
            double d = p.DiamFt;
            double inclin = l.Inclinacao;
            double lmin = PernaMin(d);
            var cam = c.Cam;

            // distância acumulada ao longo do percurso em planta
            var dist = new List<double> { 0 };
            for (int i = 1; i < cam.Count; i++) dist.Add(dist[i - 1] + cam[i].DistanceTo(cam[i - 1]));
            double comp = dist[dist.Count - 1];

            double meia = Meia45(l);  // metade da descida de 45°
            double af = Afastamento(l, par);              // afastamento desta perna
            double zPonta = p.Pos.Z;
            double zPonto = zPonta - inclin * af;
            double ztVao = double.IsNaN(par.CotaTerrenoFt) ? cx.ZTopo : par.CotaTerrenoFt;
            // cota após a descida
            double zSaida = c.Conector != null
                ? c.Conector.Z + inclin * (comp - af - meia)                      // fixa pela entrada
                : (ztVao - par.RecobrimentoFt - p.DiamFt / 2 - l.DescidaExtraFt);  // pelo recobrimento

            var v = new List<XYZ>();
            // A difference of 3 mm or less counts as no drop, and the pipe follows its slope
            // straight from the end.
            if (zPonto - zSaida > 0.003 / FT)
            {
                if (zPonto - zSaida < lmin + meia)      // a descida precisa dessa altura mínima
                {
                    if (c.Conector != null) { l.Avisos.Add("a entrada da caixa fica alta demais para a descida"); return; }
                    // Without an inlet, a drop that is too short is made deeper to the minimum
                    // height, lowering the outlet level instead of failing.
                    zSaida = zPonto - (lmin + meia);
                }
                l.DescidaFt = zPonto - zSaida;

                for (int i = 0; i < cam.Count && dist[i] < af - 1e-6; i++)  // perna do afastamento
                    v.Add(new XYZ(cam[i].X, cam[i].Y, zPonta - inclin * dist[i]));
                var pa = PontoEm(cam, dist, af);                            // onde termina o afastamento
                v.Add(new XYZ(pa.X, pa.Y, zPonto));
                // The top of the 45° drop sits at the afastamento point in plan, and its bottom
                // sits meia further along the path. Each vertex is placed meia above the outlet
                // level.
                if (meia > 0) v.Add(new XYZ(pa.X, pa.Y, zSaida + meia));    // topo da descida de 45°
                var pm = PontoEm(cam, dist, af + meia);                     // fim da descida de 45°
                v.Add(new XYZ(pm.X, pm.Y, zSaida));
                for (int i = 0; i < cam.Count; i++)
                    if (dist[i] > af + meia + 1e-6)
                        v.Add(new XYZ(cam[i].X, cam[i].Y, zSaida - inclin * (dist[i] - af - meia)));

                l.ZChegada = zSaida - inclin * (comp - af - meia);
            }
            else
            {
                // An inlet whose level is at or above the pipe leaves no room for the drop, so the
                // line stays not Ok.
                if (c.Conector != null) { l.Avisos.Add("a entrada da caixa fica alta demais para a descida"); return; }
                l.DescidaFt = 0;
                for (int i = 0; i < cam.Count; i++)
                    v.Add(new XYZ(cam[i].X, cam[i].Y, zPonta - inclin * dist[i]));
                l.ZChegada = zPonta - inclin * comp;
            }
            l.CompHorizFt = comp;
            l.Vertices = Simplificar(v);
            l.Forma = c.Forma;
            l.ConectorOrigem = c.Conector;
            l.Ok = true;

            // chegada tem que ficar acima da entrada mais baixa (− 3 cm) ou,
            // sem conectores, acima do fundo + espessura + Ø/2.
            double zRef = cx.ZMinConector != null
                ? cx.ZMinConector.Value - 0.03 / FT
                : cx.ZFundo + cx.EspessuraFundoFt + d / 2;
            // A 1 mm tolerance keeps rounding from flagging a pipe that arrives exactly at the
            // reference.
            if (l.ZChegada < zRef - 0.001 / FT)                                 // chega abaixo do fundo
            {
                l.AbaixoDoFundo = true;
                l.BaixarFundoFt = zRef - l.ZChegada;
                if (par.AprofundarCaixa && cx.TemProfundidade)
                    l.Avisos.Add("a caixa vai aprofundar " + Cm(l.BaixarFundoFt) + " cm para receber este tubo");
                else
                {
                    l.Ok = false;
                    l.Avisos.Add(cx.TemProfundidade
                        ? "chega " + Cm(l.BaixarFundoFt) + " cm abaixo da entrada mais baixa da caixa — marque 'Aprofundar a caixa' ou escolha outra"
                        : "chega " + Cm(l.BaixarFundoFt) + " cm abaixo da entrada mais baixa e esta caixa não tem profundidade editável — escolha outra caixa");
                }
            }
            else if (l.ZChegada + d / 2 > cx.ZTopo)
                l.Avisos.Add("chega acima do topo da caixa");
        }

        static XYZ PontoEm(List<XYZ> cam, List<double> dist, double s)
        {
            for (int i = 1; i < cam.Count; i++)
                if (s <= dist[i] + 1e-9)
                {
                    // The divisor is clamped so zero-length segments (repeated points) do not
                    // divide by zero.
                    double f = (s - dist[i - 1]) / Math.Max(dist[i] - dist[i - 1], 1e-9);
                    return cam[i - 1] + (cam[i] - cam[i - 1]) * f;
                }
            // A distance past the end of the path returns the last point.
            return cam[cam.Count - 1];
        }

        static List<XYZ> Simplificar(List<XYZ> v)
        {
            var r = new List<XYZ>();
            foreach (var p in v)
            {
                // Points closer than 5 mm to the previous one are dropped.
                if (r.Count > 0 && r[r.Count - 1].DistanceTo(p) < 0.005 / FT) continue;
                if (r.Count >= 2)
                {
                    var d1 = (r[r.Count - 1] - r[r.Count - 2]).Normalize();
                    var d2 = (p - r[r.Count - 1]).Normalize();
                    // A point that continues nearly the same direction replaces the previous one,
                    // so collinear vertices merge into one segment.
                    if (d1.DotProduct(d2) > 0.99999) { r[r.Count - 1] = p; continue; }
                }
                r.Add(p);
            }
            return r;
        }

        class Candidato
        {
            public List<XYZ> Cam;
            public XYZ W;
            public XYZ F;
            public int Curvas;
            public double Comp;
            public double Custo;
            public XYZ Conector;
            public string Forma = "";
        }
    }
}
