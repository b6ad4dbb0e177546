using Autodesk.Revit.DB.Plumbing;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace DalreTor.Services
{
    /// <summary>Geometria de uma caixa de inspeção PRMD (comprimento x largura x altura, em pés).</summary>
    public class Pegada
    {
        const double FT = 0.3048; // 1 pé em metros

        public string Nome = "";
        public FamilyInstance Fi;
        /// <summary>Quantas caixas (ou divisões da caixa) formam este obstáculo.</summary>
        public List<FamilyInstance> Pecas = new List<FamilyInstance>();
        /// <summary>Conectores das tubulações que passam dentro da caixa, por dentro da alvenaria. Cada item traz a posição, o sentido (no plano) e o diâmetro, para a saída sair na direção do tubo da caixa.</summary>
        public List<(XYZ P, XYZ D, double Diam)> Entradas = new List<(XYZ, XYZ, double)>();
        /// <summary>
        /// 100 mm in feet, used unless the family gives a positive thickness.
        /// </summary>
        public double EspessuraFundoFt = 100.0 / 1000.0 / FT;
        public XYZ Centro;
        public XYZ Ex;
        public XYZ Ey;
        public double Hx;      // meio-comprimento local X (ao longo de Ex)
        public double Hy;      // meio-comprimento local Y (ao longo de Ey)
        public double ZTopo;
        public double ZFundo;
        public bool TemProfundidade;
        /// <summary>Cota do conector mais baixo dos tubos que chegam na caixa.</summary>
        public double? ZMinConector;
        public long Chave;
        public bool Redonda;
        public double RaioFora;
        public double RaioDentro;
        public double HxDentro;
        public double HyDentro;
        /// <summary>Parâmetros dela que regulam a profundidade de tudo conectado.</summary>
        public static List<Autodesk.Revit.DB.Parameter> ParametrosProfundidade(FamilyInstance fi)
        {
            var achados = new List<Autodesk.Revit.DB.Parameter>();
            foreach (Autodesk.Revit.DB.Parameter p in fi.Parameters)
            {
                try
                {
                    string nome = (p.Definition?.Name ?? "").ToUpperInvariant();
                    // Only writable Double or Integer parameters with "PROFUNDIDADE" in the name
                    // count; names that also hold "INTERNA" or "TUBO" are left out.
                    if (!nome.Contains("PROFUNDIDADE")) continue;   // a externa, não a tubo.D_INTERN nem a INTERNA DO TUBO
                    if (nome.Contains("INTERNA") || nome.Contains("TUBO")) continue;
                    if (p.IsReadOnly || (p.StorageType != StorageType.Double && p.StorageType != StorageType.Integer)) continue;
                    achados.Add(p);
                }
                catch { }
            }
            return achados;
        }

        /// <summary>Todas as caixas que se comportam como um só obstáculo: a escolhida e qualquer uma no mesmo lugar (p.ex.: uma caixa de passagem seca em cima e outra de gordura embaixo).</summary>
        public static List<FamilyInstance> PecasDaCaixa(FamilyInstance fi)
        {
            var pecas = new List<FamilyInstance> { fi };
            XYZ pos = (fi.Location as LocationPoint)?.Point;
            if (pos == null) return pecas;
            // This scans every family instance in the document on each call.
            foreach (FamilyInstance outra in new FilteredElementCollector(fi.Document).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
            {
                if (outra.Id == fi.Id) continue;
                XYZ p = (outra.Location as LocationPoint)?.Point;
                if (p == null) continue;
                // Boxes within 50 mm of the chosen one in X and Y count as stacked at the same
                // spot, whatever their height.
                if (Math.Abs(p.X - pos.X) > 50.0 / 304.8 || Math.Abs(p.Y - pos.Y) > 50.0 / 304.8) continue;
                string fam = "";
                try { fam = outra.Symbol.Family.Name.ToUpperInvariant(); } catch { }
                // Only families whose name contains "CAIXA" join; other instances at the same spot
                // are ignored.
                if (fam.Contains("CAIXA")) pecas.Add(outra);
            }
            return pecas;
        }

        public static Pegada De(FamilyInstance fi)
        {
            // eixos na horizontal (independem da altura da rampa, que é um parâmetro da família)
            var h = fi.HandOrientation;
            var Horiz = new XYZ(h.X, h.Y, 0);
            // If the hand orientation is vertical or zero, the plan X axis falls back to the
            // global X axis.
            Horiz = Horiz.GetLength() < 1e-6 ? XYZ.BasisX : Horiz.Normalize();
            // Verti is Horiz turned 90° counterclockwise in plan, giving a right-handed pair with
            // Z.
            var Verti = XYZ.BasisZ.CrossProduct(Horiz);

            var pecas = PecasDaCaixa(fi);

            // VARRE A GEOMETRIA REAL: a extents do symbol fica errada quando
            // a família tem forma de bisel ou conectores de profundidades diferentes nos lados (esquina)
            var pts = new List<XYZ>();
            double zMin = double.MaxValue, zMax = double.MinValue;
            double? zCon = null;
            double? espessura = null;
            var entradas = new List<(XYZ, XYZ, double)>();
            bool temProf = false;
            foreach (FamilyInstance peca in pecas)
            {
                try { Coletar(peca.get_Geometry(new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine }), pts); } catch { }
                var bb = peca.get_BoundingBox(null);
                if (bb != null) { zMin = Math.Min(zMin, bb.Min.Z); zMax = Math.Max(zMax, bb.Max.Z); }
                // Cota mais baixa entre os tubos que abrem nela.
                try
                {
                    var cons = peca.MEPModel?.ConnectorManager?.Connectors;
                    if (cons != null)
                        foreach (Connector cn in cons)
                        {
                            if (cn.Domain != Domain.DomainPiping) continue;
                            // The lowest level counts every piping connector, connected or not.
                            zCon = Math.Min(zCon ?? double.MaxValue, cn.Origin.Z);
                            // os conectores livres viram entradas, com o sentido no plano
                            bool livre = true; try { livre = !cn.IsConnected; } catch { }
                            if (livre)
                            {
                                var cd = cn.CoordinateSystem.BasisZ;
                                var dir = new XYZ(cd.X, cd.Y, 0);
                                // A connector whose direction has under 0.5 of its length in plan
                                // points mostly up or down and is not kept as a side inlet.
                                if (dir.GetLength() < 0.5) continue;           // vertical
                                double diam = 0; try { diam = cn.Radius * 2; } catch { }
                                entradas.Add((cn.Origin, dir.Normalize(), diam));
                            }
                        }
                }
                catch { }
                if (ParametrosProfundidade(peca).Count > 0) temProf = true;
                // The bottom thickness comes from the first stacked box that has it; later boxes
                // never override it.
                if (espessura == null) espessura = Comprimento(peca, "ESPESSURA DO FUNDO");
            }
            // When no solid or mesh geometry is read, four corners of the instance's bounding box
            // give the plan size and levels.
            if (pts.Count == 0)
            {
                // usa a caixa delimitadora da instância (família carregada)
                var bb = fi.get_BoundingBox(null);
                if (bb != null)
                {
                    pts.Add(bb.Min); pts.Add(bb.Max);
                    pts.Add(new XYZ(bb.Min.X, bb.Max.Y, bb.Min.Z));
                    pts.Add(new XYZ(bb.Max.X, bb.Min.Y, bb.Max.Z));
                }
            }
            double u0 = double.MaxValue, u1 = double.MinValue, v0 = double.MaxValue, v1 = double.MinValue;
            foreach (var q in pts)
            {
                // Points are projected onto the plan axes, so a rotated box gets its own width and
                // length rather than an axis-aligned envelope.
                double u = q.X * Horiz.X + q.Y * Horiz.Y;
                double v = q.X * Verti.X + q.Y * Verti.Y;
                u0 = Math.Min(u0, u); u1 = Math.Max(u1, u);
                v0 = Math.Min(v0, v); v1 = Math.Max(v1, v);
                // The levels take both the bounding boxes and the geometry points, so the lowest
                // and highest of all stacked boxes win.
                zMin = Math.Min(zMin, q.Z); zMax = Math.Max(zMax, q.Z);
            }

            string nome = "?";
            try { nome = fi.Symbol.Family.Name + " : " + fi.Symbol.Name; } catch { }

            var p = new Pegada
            {
                Fi = fi,
                Nome = nome,
                Ex = Horiz,
                Ey = Verti,
                TemProfundidade = temProf,
                Pecas = pecas,
                ZMinConector = zCon,
                Chave = pecas.Min(x => x.Id.Value),   // um id estável para estas caixas, qualquer que seja a ordem
                Entradas = entradas,
                Centro = Horiz * ((u0 + u1) / 2.0) + Verti * ((v0 + v1) / 2.0),
                Hx = (u1 - u0) / 2.0,
                Hy = (v1 - v0) / 2.0,
                ZTopo = zMax,
                ZFundo = zMin,
            };
            // A zero or negative bottom thickness read from the family is ignored, keeping the 100
            // mm default.
            if (espessura is { } es && es > 0) p.EspessuraFundoFt = es;

            // MEDIDA DECLARADA DA FAMÍLIA (nome vence a geometria, porque FORA pode ser uma casca e DENTRO dá as paredes internas)
            // FORA = medida externa; DENTRO = medida interna (face interna das paredes) quando estiver no nome
            var matchRedonda = Regex.Match(nome, @"[ØøΦφ]\s*(\d{2,4})");
            if (matchRedonda.Success)
            {
                p.Redonda = true;
                // For a round box the outer radius is the mean of the two half-sizes taken from
                // the geometry.
                p.RaioFora = (p.Hx + p.Hy) / 2.0;
                // The captured digits are millimetres of diameter; halving and converting gives
                // the radius in feet.
                double ri = int.Parse(matchRedonda.Groups[1].Value, CultureInfo.InvariantCulture) / 2.0 / 1000.0 / FT;
                // A "Ø" size in millimetres counts as the inner diameter only when it leaves at
                // least 5 mm of wall; otherwise the inner radius is the outer one minus 40 mm.
                p.RaioDentro = ri < p.RaioFora - 5.0 / 304.8 ? ri : p.RaioFora - 40.0 / 304.8;
            }
            // Inner half-sizes default to the outer ones minus 50 mm per side, so a box of 1.0 m
            // outer width starts at 0.9 m inside unless the name gives the inside size.
            double hxIn = p.Hx - 50.0 / 304.8, hyIn = p.Hy - 50.0 / 304.8;
            var matchRetangular = Regex.Match(nome, @"(\d{2,3})\s*[xX×]\s*(\d{2,3})");
            if (matchRetangular.Success)
            {
                double hxNome = int.Parse(matchRetangular.Groups[1].Value, CultureInfo.InvariantCulture) / 2.0 / 100.0 / FT;
                double hyNome = int.Parse(matchRetangular.Groups[2].Value, CultureInfo.InvariantCulture) / 2.0 / 100.0 / FT;
                // The name's "A x B" size in centimetres replaces the default only when both
                // halves fit inside the outer box; e.g. "60x80" gives half-sizes of 30 cm and 40
                // cm, in feet.
                if (hxNome < p.Hx && hyNome < p.Hy) { hxIn = hxNome; hyIn = hyNome; }
            }
            // Inner half-sizes are never allowed below half the outer ones, so an odd name or thin
            // geometry cannot collapse the inside to nothing.
            p.HxDentro = Math.Max(hxIn, p.Hx * 0.5);
            p.HyDentro = Math.Max(hyIn, p.Hy * 0.5);
            return p;
        }

        static double? Comprimento(FamilyInstance fi, string texto)
        {
            try
            {
                // Instance parameters are searched before type parameters; the first Double length
                // whose name contains the text is returned, in feet.
                foreach (ParameterSet set in new ParameterSet[] { fi.Parameters, fi.Symbol.Parameters })
                    foreach (Autodesk.Revit.DB.Parameter p in set)
                    {
                        string nome = (p.Definition?.Name ?? "").ToUpperInvariant();
                        if (!nome.Contains(texto)) continue;
                        if (p.StorageType != StorageType.Double) continue;
                        if (p.Definition.GetDataType() != SpecTypeId.Length) continue;
                        return p.AsDouble();
                    }
            }
            catch { }
            return null;
        }

        static void Coletar(GeometryElement ge, List<XYZ> pts)
        {
            if (ge == null) return;
            foreach (GeometryObject go in ge)
            {
                if (go is GeometryInstance gi) { Coletar(gi.GetInstanceGeometry(), pts); continue; }
                // Solids with volume near zero are skipped, since they add stray points.
                if (go is Solid s && s.Volume > 1e-9)
                {
                    // Tessellated edges are used so curved and bevelled faces give points along
                    // their real outline.
                    foreach (Edge e in s.Edges) pts.AddRange(e.Tessellate());
                    continue;
                }
                if (go is Mesh m) for (int i = 0; i < m.Vertices.Count; i++) pts.Add(m.Vertices[i]);
            }
        }

        /// <summary>Normal exterior na direção: 0=+Horiz 1=-Horiz 2=+Verti 3=-Verti</summary>
        public XYZ Normal(int k) => k == 0 ? Ex : k == 1 ? Ex.Negate() : k == 2 ? Ey : Ey.Negate();
        /// <summary>Meia-extensão de face ao longo da direção 0/1=Horiz 2/3=Verti</summary>
        public double Meia(int k) => k < 2 ? Hx : Hy;
    }

    public class LinhaRota
    {
        public PontoLigacao Ponto;
        public bool Gerar = true;
        public Pegada Caixa;
        public double Inclinacao;
        public double DescidaExtraFt;         // além da descida mínima, para passar por baixo das tubulações que chegam na caixa
        public double DescidaFt;              // profundidade pedida
        public double CompHorizFt;            // percurso horizontal pedido na caixa
        public double ZChegada;
        public List<XYZ> Vertices = new List<XYZ>();
        public string Forma = "";
        public string Situacao = "";
        public XYZ ConectorOrigem;
        public bool Ok;
        public bool AbaixoDoFundo;            // quer descer abaixo da base da caixa · a caixa vai aprofundar
        public double BaixarFundoFt;
        internal XYZ D;
        internal List<string> Avisos = new List<string>();
    }

    public class ParametrosRota
    {
        public double RecobrimentoFt;          // cota da coroa do tubo = terreno - recobrimento (de baixo pra cima)
        public double AfastamentoFt;           // afastamento horizontal da caixa, além da face
        public double CotaTerrenoFt = double.NaN;
        /// <summary>Quando a descida pedida fica abaixo do fundo da caixa, aprofunda a base dela (para a rampa entrar de lado, saindo pelo fundo, como se fosse cair no chão)</summary>
        public bool AprofundarCaixa = true;
    }
}
