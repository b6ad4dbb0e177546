using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace DalreTor.Services
{
    public static partial class FiacaoRevit
    {
        /// <summary>Peça que o próprio plugin modelou (tem a marca do esquema): fica fora da leitura das bocas.</summary>
        private static bool Ignorar(Document doc, Schema sch, Element e)
        {
            if (sch == null || e == null) return false;
            try { return e.GetEntity(sch).IsValid(); }
            catch { return false; }
        }

        /// <summary>
        /// Põe o terminal de cada ponta de fio que chega a um borne: WAGO nos furos de barra com fio
        /// fino, o terminal de neutro/terra nos outros furos e o de fase nos bornes das peças; liga o
        /// terminal ao trecho quando ele tem conector de eletroduto.
        /// </summary>
        private static void Terminais(Document doc, List<FioQuadro> fios, Colocador col, StringBuilder rel,
            Dictionary<FioQuadro, (Conduit, Conduit)> feitosDe, Dictionary<FioQuadro, bool[]> soldaDe,
            HashSet<(FioQuadro, bool)> soldaComRaio)
        {
            var est = new EstadoFiacao
            {
                semTerminal = new HashSet<(FioQuadro, bool)>(),
                pulados = new List<string>(),
                wago = Simbolo(doc, n => n.Contains("WAGO")),
                fase = Simbolo(doc, n => n.Contains("TERMINA FASE")),
                termN = Simbolo(doc, n => n.StartsWith("TERMINAL") && !n.Contains("TERRA")) ?? Simbolo(doc, n => n.StartsWith("TERMINAL")),
                termTerra = Simbolo(doc, n => n.StartsWith("TERMINAL") && n.Contains("TERRA")),
                col = col,
                postos = new List<(FamilyInstance, P3)>(),
                ligar = new List<(FamilyInstance, FioQuadro, bool, Ponta)>(),
                conta = new Dictionary<string, int>(),
            };
            if (est.wago == null && est.fase == null && est.termN == null && est.termTerra == null) return;
            foreach (var kv in feitosDe)
            {
                var fio = kv.Key;
                foreach (bool inicio in new[] { true, false })
                {
                    Borne b = inicio ? fio.A : fio.B;
                    // a ponta na boca do eletroduto não leva terminal
                    if (b == null || (fio.Boca != null && !inicio)) continue;
                    bool furo = b.Nome.Contains(" furo ");
                    FamilySymbol s = Fiacao.EhWago(b, fio.Bitola) ? est.wago
                        : furo ? (fio.Cor == "Verde" ? est.termTerra ?? est.termN : est.termN)
                        : est.fase;
                    if (s == null) { est.semTerminal.Add((fio, inicio)); est.pulados.Add(b.Nome); continue; }
                    try
                    {
                        var fi = col.Por(s, b.P, b.Normal, fio.Nome + " · terminal");
                        est.postos.Add((fi, b.P));
                        est.ligar.Add((fi, fio, inicio, inicio ? fio.PA : fio.PB));
                        est.conta[s.FamilyName] = (est.conta.TryGetValue(s.FamilyName, out int c) ? c : 0) + 1;
                    }
                    catch (Exception e) { est.erros++; est.ultimoErro = e.Message; }
                }
            }
            int ligados = 0;
            foreach (var (fi, fio, inicio, _) in est.ligar)
            {
                try
                {
                    var cd = inicio ? feitosDe[fio].Item1 : feitosDe[fio].Item2;
                    XYZ ponta = ((LocationCurve)cd.Location).Curve.GetEndPoint(inicio ? 0 : 1);
                    var meu = Conector(cd, ponta);
                    var dele = fi.MEPModel?.ConnectorManager?.Connectors.Cast<Connector>()
                                 .Where(c => c.Domain == Domain.DomainCableTrayConduit && !c.IsConnected)
                                 .OrderBy(c => c.Origin.DistanceTo(ponta)).FirstOrDefault();
                    if (meu != null && dele != null && !meu.IsConnected) { meu.ConnectTo(dele); ligados++; }
                }
                catch (Exception e) { est.erros++; est.ultimoErro = e.Message; }
            }
            rel.AppendLine("    terminais: " + (est.postos.Count == 0 ? "nenhum posto"
                    : string.Join(", ", est.conta.Select(kv => $"{kv.Value} '{kv.Key}'")) + $" · {ligados} ligado(s) ao fio")
                + (est.pulados.Count > 0 ? $" · {est.pulados.Count} ponta(s) sem família de terminal" : "")
                + (est.erros > 0 ? $" · {est.erros} erro(s): {est.ultimoErro}" : ""));
        }

        private sealed partial class ContextoQuadro
        {
            public FamilyInstance quadro;
            public Document doc;
            public Transform inv;
            public FamilySymbol livre;
            public Dictionary<string, ElementId> orig;
            public Dictionary<string, Parameter> pos;
            public MapaQuadro m;
            public string multiEm;
            public string kq;

            /// <summary>A peça aninhada medida no sistema local do quadro (mm): origem e caixa.</summary>
            internal (P3, P3, P3)? LimitesDaPeca(FamilyInstance sub)
            {
                if (!(sub.Location is LocationPoint lp)) return null;
                var bb = sub.get_BoundingBox(null);
                if (bb == null) return null;
                Local(bb, inv, out P3 min, out P3 max);
                return (Mm(inv.OfPoint(lp.Point)), min, max);
            }
        }

        private sealed partial class Colocador
        {
            /// <summary>
            /// Para onde apontam os pinos do pente, nos eixos do quadro: do centro do corpo (o maior
            /// sólido) para o centro dos outros sólidos (os dentes), no eixo dominante; null sem dentes.
            /// </summary>
            public P3? Pinos(FamilyInstance fi)
            {
                var caixas = Solidos(fi, _inv);
                if (caixas.Count < 2) return null;
                double Vol((P3, P3) c) => (c.Item2.X - c.Item1.X) * (c.Item2.Y - c.Item1.Y) * (c.Item2.Z - c.Item1.Z);
                var corpo = caixas.OrderByDescending(Vol).First();
                var dentes = caixas.Where(c => !c.Equals(corpo)).ToList();
                P3 Centro((P3, P3) c) => new P3((c.Item1.X + c.Item2.X) / 2, (c.Item1.Y + c.Item2.Y) / 2, (c.Item1.Z + c.Item2.Z) / 2);
                P3 cc = Centro(corpo);
                var d = new P3(dentes.Average(c => Centro(c).X) - cc.X, dentes.Average(c => Centro(c).Y) - cc.Y, dentes.Average(c => Centro(c).Z) - cc.Z);
                int eixo = Roteador.Direcao(new P3(0, 0, 0), d) >> 1;
                if (Math.Abs(d[eixo]) < 1e-6) return null;
                return new P3(0, 0, 0).Com(eixo, Math.Sign(d[eixo]));
            }

            /// <summary>Desloca a peça pelo vetor dado em mm nos eixos do quadro.</summary>
            public void Mover(FamilyInstance fi, P3 d)
            {
                ElementTransformUtils.MoveElement(_doc, fi.Id, _tf.OfVector(new XYZ(d.X / MM_PE, d.Y / MM_PE, d.Z / MM_PE)));
            }
        }
    }
}
