using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace DalreTor.Services
{
    public partial class PecaCalculator
    {
        // ---------- Coleta os cômodos e retorna seus loops, rótulos e segmentos por Sub Peça
        // Retorna: lista de loops (cada loop = lista de XYZ do perímetro do cômodo)
        //          lista de rótulos (ambiente e ponto guia de cada cômodo)
        //          segmentos por Sub Peça
        public (List<List<XYZ>>, List<(string ambiente, XYZ rotulo)>, Dictionary<string, (List<List<List<XYZ>>> segsPasse, List<List<XYZ>> todosSegs)>)
            MapaChave()
        {
            var dados = ColetarComodos();   // lista de (Room, loops, todasCurvas)

            // Loops de todos os cômodos
            var loops = dados.SelectMany(c => c.loops).ToList();

            // TODAS as curvas dos cômodos juntas
            var todosSegs = dados.SelectMany(c => c.todasCurvas).ToList();

            // Rótulos por cômodo — mesma ordem de 'dados'
            var rot = new List<(string ambiente, XYZ rotulo)>();
            foreach (var d in dados)
            {
                XYZ r = PontoRotuloComodo(d.room, d.loops);
                if (r != null) rot.Add((NomeAmbiente(d.room), r));
            }

            // Agrupa Peças por Sub Peça e atribui cada grupo ao cômodo onde geometricamente cai.
            var segsPasse = new Dictionary<string, (List<List<List<XYZ>>> segsPasse, List<List<XYZ>> todosSegs)>(StringComparer.OrdinalIgnoreCase);
            var grupos = GetElementosKit()
                         .Where(e => !IsConduit(e) && !IsFitting(e) && !IsQDC(e))
                         .GroupBy(e => (LerValor(LookupFlex(e, PARAM_SUBPECA)) ?? "").Trim());
            foreach (var grupo in grupos)
            {
                if (grupo.Key.Length == 0) continue;
                var porCom        = new List<List<List<XYZ>>>(); // loops dos cômodos de referência
                var segsPasseExtra = new List<List<XYZ>>();      // segmento mais próximo de cada elemento

                // Elementos de família de passagem: o grupo é ligado aos cômodos onde
                // esses elementos caem. Se não houver nenhum nesse grupo, cai na
                // detecção por geometria abaixo.
                var comPasseFamilia = grupo.Where(IsPassagemFamilia).ToList();
                if (comPasseFamilia.Count > 0)
                {
                    var visitados = new HashSet<ElementId>();
                    foreach (var e in comPasseFamilia)
                    {
                        XYZ tp = PontoElemento(e); if (tp == null) continue;
                        var r = ComodoDoPonto(tp, dados);
                        if (r.room != null && visitados.Add(r.room.Id)) porCom.Add(r.loops);
                    }
                }
                else
                {
                    foreach (var e in grupo)
                    {
                        XYZ tp = PontoElemento(e); if (tp == null) continue;
                        var z0 = new XYZ(tp.X, tp.Y, 0);
                        var seg = SegmentoMaisProximo(z0, todosSegs);
                        if (seg != null) segsPasseExtra.Add(seg);
                    }
                }
                segsPasse[grupo.Key] = (porCom, segsPasseExtra);
            }
            return (loops, rot, segsPasse);
        }

        // Ponto guia para o rótulo: centro da caixa envolvente do loop com mais pontos,
        // se estiver dentro dele. Fallback: LocationPoint do cômodo; último recurso é o
        // primeiro ponto desse loop.
        private static XYZ PontoRotuloComodo(Room r, List<List<XYZ>> loops)
        {
            var maiorLoop = loops.OrderByDescending(l => l.Count).FirstOrDefault();
            if (maiorLoop != null && maiorLoop.Count > 0)
            {
                double mnX = double.MaxValue, mnY = double.MaxValue, mxX = double.MinValue, mxY = double.MinValue;
                foreach (var p in maiorLoop)
                {
                    if (p.X < mnX) mnX = p.X; if (p.X > mxX) mxX = p.X;
                    if (p.Y < mnY) mnY = p.Y; if (p.Y > mxY) mxY = p.Y;
                }
                var c = new XYZ((mnX + mxX) / 2.0, (mnY + mxY) / 2.0, 0);
                if (PontoDentroPoligono(c, maiorLoop)) return c;
            }
            try
            {
                if (r.Location is LocationPoint lp && lp.Point != null)
                    return new XYZ(lp.Point.X, lp.Point.Y, 0);
            }
            catch { }
            return (maiorLoop != null && maiorLoop.Count > 0) ? maiorLoop[0] : null;
        }

        // ---------- Coleta os cômodos e seus contornos ----------
        // Retorna lista de (Room, loops, todasAsCurvas)
        // loops         = polígonos de borda (externo + internos) para testes de ponto-dentro
        // todasAsCurvas = cada curva de borda como polilinha separada (scoring por segmento)
        private List<(Room room,
                      List<List<XYZ>> loops,
                      List<List<XYZ>> todasCurvas)> ColetarComodos()
        {
            var result = new List<(Room, List<List<XYZ>>, List<List<XYZ>>)>();

            var comodos = new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .Cast<SpatialElement>()
                .Where(r => r is Room)
                .Cast<Room>()
                .ToList();

            var opt = new SpatialElementBoundaryOptions();

            foreach (var room in comodos)
            {
                var loops     = new List<List<XYZ>>();   // todos os loops (externo + internos)
                var todasCrvs = new List<List<XYZ>>();   // cada segmento de curva separado

                IList<IList<BoundarySegment>> bseg = null;
                try { bseg = room.GetBoundarySegments(opt); }
                catch { continue; }

                if (bseg == null) continue;

                foreach (var loopBseg in bseg)
                {
                    var loop = new List<XYZ>();
                    foreach (var seg in loopBseg)
                    {
                        Curve crv = null;
                        try { crv = seg.GetCurve(); } catch { }
                        if (crv == null) continue;

                        var poly = AchatarCurva(crv);
                        if (poly.Count >= 2) todasCrvs.Add(poly);   // curva individual

                        if (loop.Count == 0) loop.AddRange(poly);
                        else                 loop.AddRange(poly.Skip(1));
                    }
                    if (loop.Count >= 3) loops.Add(loop);
                }

                result.Add((room, loops, todasCrvs));
            }

            return result;
        }

        private static List<XYZ> AchatarCurva(Curve c)
        {
            var pts = new List<XYZ>();
            try
            {
                foreach (var p in c.Tessellate()) pts.Add(new XYZ(p.X, p.Y, 0));
            }
            catch { }
            return pts;
        }
        // ---------- Encontra o cômodo onde o ponto está ----------
        private static (Room room, List<List<XYZ>> loops) ComodoDoPonto(
            XYZ pt,
            List<(Room r, List<List<XYZ>> loops, List<List<XYZ>> rot)> comodos)
        {
            // Primeiro: contido dentro de algum loop
            foreach (var (r, loops, _) in comodos)
                foreach (var l in loops)
                    if (PontoDentroPoligono(pt, l)) return (r, loops);

            // Fallback: mais próximo do perímetro se <= 3.3 pés
            (Room, List<List<XYZ>>) best = (null, null);
            double bestD = double.MaxValue;
            foreach (var (r, loops, _) in comodos)
                foreach (var l in loops)
                {
                    double d = DistPontoPolyline(pt, l);
                    if (d < bestD) { bestD = d; best = (r, loops); }
                }

            return bestD <= 3.3 ? best : (null, null);
        }

        // ---------- Ray-casting point-in-polygon em XY ----------
        private static bool PontoDentroPoligono(XYZ p, List<XYZ> poly)
        {
            bool ins = false; int n = poly.Count;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                double xi = poly[i].X, yi = poly[i].Y, xj = poly[j].X, yj = poly[j].Y;
                if (((yi > p.Y) != (yj > p.Y)) &&
                    (p.X < (xj - xi) * (p.Y - yi) / (yj - yi + 1e-12) + xi))
                    ins = !ins;
            }
            return ins;
        }

        private static List<XYZ> SegmentoMaisProximo(XYZ pt, List<List<XYZ>> segs)
        {
            List<XYZ> best = null; double bd = double.MaxValue;
            foreach (var s in segs)
            {
                double d = DistPontoPolyline(pt, s);
                if (d < bd) { bd = d; best = s; }
            }
            return best;
        }

        // Menor distância de um ponto até segmentos de reta XY (ignora Z).
        private static double DistPontoPolyline(XYZ p, List<XYZ> poly)
        {
            double best = double.MaxValue;
            for (int i = 0; i + 1 < poly.Count; i++)
                best = Math.Min(best, DistPontoSeg(p, poly[i], poly[i + 1]));
            return best;
        }

        private static double DistPontoSeg(XYZ p, XYZ a, XYZ b)
        {
            double ax = b.X - a.X, ay = b.Y - a.Y, len2 = ax * ax + ay * ay;
            if (len2 < 1e-9)
                return Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));
            double t = ((p.X - a.X) * ax + (p.Y - a.Y) * ay) / len2;
            if (t < 0) t = 0; else if (t > 1) t = 1;
            double cx = a.X + t * ax, cy = a.Y + t * ay;
            return Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy));
        }
        #region Kit Elétrico — Ambientes e Material

        private static string Dominante(List<string> vals)
        {
            if (vals == null || vals.Count == 0) return string.Empty;
            return vals.GroupBy(v => v).OrderByDescending(gr => gr.Count()).ThenBy(gr => gr.Key).First().Key;
        }

        // Junta os ambientes únicos dos elementos do ramal: "COZINHA - SALA DE JANTAR".
        private static string JuntarAmbientes(List<string> vals)
        {
            if (vals == null || vals.Count == 0) return string.Empty;
            return string.Join(" - ", vals.GroupBy(v => v, StringComparer.OrdinalIgnoreCase)
                                          .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                                          .Select(g => g.First()));
        }

        // Material curto de um eletroduto: 1º pelo NOME do tipo; senão pela DESCRIÇÃO ("Descrição").
        private string MaterialDoEletroduto(Element cond)
        {
            const BuiltInParameter BIP_DESCRICAO = BuiltInParameter.ALL_MODEL_DESCRIPTION;
            var et = _doc.GetElement(cond.GetTypeId());
            string tn = Normalizar(et?.Name ?? string.Empty);
            foreach (var (chave, curto) in MATERIAIS_CURTOS)
                if (tn.Length > 0 && tn.Contains(Normalizar(chave))) return curto;
            string desc = LerValor(LookupFlex(cond, "Descrição"));
            if (string.IsNullOrWhiteSpace(desc) && et != null)
            {
                desc = LerValor(LookupFlex(et, "Descrição"));
                if (string.IsNullOrWhiteSpace(desc)) desc = LerValor(et.get_Parameter(BIP_DESCRICAO));
            }
            desc = (desc ?? string.Empty).Trim();
            string td = Normalizar(desc);
            foreach (var (chave, curto) in MATERIAIS_CURTOS)
                if (td.Length > 0 && td.Contains(Normalizar(chave))) return curto;
            return desc; // descrição já vem no padrão (ex.: "FLG 25MM")
        }

        #endregion
        private static double? ValorNum(Parameter p)
        {
            if (p == null) return null;
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.Integer: return p.AsInteger();
                    case StorageType.Double:
                        string vs = p.AsValueString();
                        if (!string.IsNullOrWhiteSpace(vs))
                        {
                            var num = System.Text.RegularExpressions.Regex.Replace(vs, @"[^0-9,.-]", "").Replace(",", ".");
                            if (double.TryParse(num, System.Globalization.NumberStyles.Any,
                                System.Globalization.CultureInfo.InvariantCulture, out double v)) return v;
                        }
                        return p.AsDouble();
                    case StorageType.String:
                        return double.TryParse((p.AsString() ?? "").Replace(",", ".").Trim(),
                            System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out double v2) ? v2 : (double?)null;
                }
            }
            catch { }
            return null;
        }

        // ================== Parâmetros compartilhados do kit ==================
        // Define RALNETIX_Peça, RALNETIX_Sub Peça, RALNETIX_Ambiente e RALNETIX_Fiação como
        // compartilhados e os vincula como parâmetro de instância nas categorias do kit.
        // É o que habilita exibi-los em etiquetas (Multi-Category).
        public string GarantirParametrosKit()
        {
            var log = new StringBuilder();
            var app = _doc.Application;
            string origem = app.SharedParametersFilename;
            try
            {
                string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "WelvoNix");
                Directory.CreateDirectory(pasta);
                string file = Path.Combine(pasta, "CalvoFen_SharedParams.txt");
                if (!File.Exists(file))
                    File.WriteAllText(file, "# This is a Revit shared parameter file.\n# Do not edit manually.\n*META\tVERSION\tMINVERSION\nMETA\t2\t1\n");
                app.SharedParametersFilename = file;
                var def = app.OpenSharedParameterFile();
                if (def == null) return "Não foi possível abrir/criar o arquivo de parâmetros compartilhados.";

                var group = def.Groups["Ralnetix"] ?? def.Groups.Create("Ralnetix");

                // Categorias onde expor (instância) — criadas uma vez, reusadas.
                var catsConexao = app.Create.NewCategorySet();
                foreach (var bic in CATEGORIAS_KIT)
                {
                    try { var c = Category.GetCategory(_doc, bic); if (c != null) catsConexao.Insert(c); } catch { }
                }

                log.AppendLine("• " + CriarBindParam(app, group, catsConexao, PARAM_PECA,    GUID_PECA));
                log.AppendLine("• " + CriarBindParam(app, group, catsConexao, PARAM_SUBPECA, GUID_SUBPECA));
                log.AppendLine("• " + CriarBindParam(app, group, catsConexao, PARAM_AMBIENTE_CALC, GUID_AMBIENTE));

                // Parâmetro calculado dos eletrodutos e conexões.
                var catsFlex = app.Create.NewCategorySet();
                foreach (var bic in new[] {
                    BuiltInCategory.OST_Conduit,
                    BuiltInCategory.OST_ConduitFitting })
                {
                    try { var c = Category.GetCategory(_doc, bic); if (c != null) catsFlex.Insert(c); } catch { }
                }
                log.AppendLine("• " + CriarBindParam(app, group, catsFlex, PARAM_FIACAO_CALC, GUID_FIACAO));

                // Confirma que as categorias foram de fato vinculadas.
                var vinculadas = CategoriasVinculadas(PARAM_PECA);
                log.AppendLine();
                log.AppendLine($"{PARAM_PECA} vinculado a {vinculadas.Count} categoria(s):");
                log.AppendLine(vinculadas.Count > 0 ? string.Join(", ", vinculadas) : "(nenhuma — verifique)");
                log.AppendLine();
                log.AppendLine("Arquivo de parâmetros compartilhados (p/ label de tag):");
                log.AppendLine(file);
            }
            catch (Exception ex) { log.AppendLine("Erro: " + ex.Message); }
            finally { try { app.SharedParametersFilename = origem; } catch { } }
            return log.ToString();
        }
    }
}
