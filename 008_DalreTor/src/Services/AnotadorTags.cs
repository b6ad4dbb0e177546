using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace DalreTor.Services
{
    /// <summary>
    /// Anotação com as tags de fiação do projeto: famílias de etiqueta de eletroduto cujos tipos têm o
    /// nome da combinação de fios ("1. F+N+T", "2. 2F+N+R+T"…). Uma tag por circuito do trecho, do tipo
    /// da combinação dele. Sem tags de fiação no projeto, quem anota é o Anotador.
    /// </summary>
    public static class AnotadorTags
    {
        /// <summary>O que o projeto tem para anotar (linha "Anotação" da janela); temFamilia = há com o que anotar.</summary>
        public static string Descrever(Document doc, out bool temFamilia)
        {
            var molds = LerMoldes(doc, new StringBuilder());
            bool simbolo = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Any(s => { try { return s.Family.Name == Anotador.FAMILIA; } catch { return false; } });
            temFamilia = molds.Count > 0 || simbolo;
            if (molds.Count > 0)
                return string.Join(", ", molds.Select(m => "tags '" + m.Familia + "' (" + m.PorCombo.Count + " combinação(ões))"));
            return simbolo ? "símbolo '" + Anotador.FAMILIA + "' (sem tags de fiação)"
                           : "nenhuma tag de fiação nem o símbolo '" + Anotador.FAMILIA + "' no projeto";
        }

        /// <summary>As famílias de etiqueta de eletroduto com tipos nomeados pela combinação de fios; vazio = sem tags de fiação.</summary>
        public static List<MoldeTag> LerMoldes(Document doc, StringBuilder diag)
        {
            var molds = new List<MoldeTag>();
            var tipos = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(s => s.Category != null && s.Category.Id.Value == (long)BuiltInCategory.OST_ConduitTags);
            foreach (var fam in tipos.GroupBy(s => s.FamilyName))
            {
                var m = new MoldeTag { Familia = fam.Key };
                var fora = new List<string>();
                foreach (var s in fam)
                {
                    // Two types with the same combination: the first one is used.
                    if (Combo.TryParse(s.Name, out Combo c) && !m.PorCombo.ContainsKey(c)) m.PorCombo[c] = s;
                    else fora.Add(s.Name);
                }
                if (m.PorCombo.Count == 0)
                {
                    diag.AppendLine("  etiqueta '" + fam.Key + "': nenhum tipo com nome de combinação de fios — não é tag de fiação");
                    continue;
                }
                diag.AppendLine("  tag de fiação '" + fam.Key + "': " + string.Join(", ", m.PorCombo.Keys.Select(c => c.ToString()))
                    + (fora.Count > 0 ? " · tipos ignorados: " + string.Join(", ", fora) : ""));
                molds.Add(m);
            }
            return molds;
        }

        /// <summary>Como o Anotador.Gerar, com as tags: apaga a geração anterior da vista e põe, ao lado de cada trecho, uma tag por circuito.</summary>
        public static string Gerar(Document doc, View vista, List<Fonte> fontes, List<MoldeTag> molds,
            HashSet<string> somente, out int criadas)
        {
            criadas = 0;
            var sb = new StringBuilder();
            int apagados = Anotador.ApagarAnteriores(doc, vista, sb, somente);
            foreach (var s in molds.SelectMany(m => m.PorCombo.Values).Where(s => !s.IsActive)) s.Activate();
            var tela = new Tela(vista);
            double k = vista.Scale / 304.8;   // mm no papel → pés no modelo
            var avisos = new List<string>();
            int grupos = 0, emPe = 0;
            var ocupados = Anotador.Ocupados(doc, vista, k, tela);
            var segs = fontes.SelectMany(f => Anotador.Segmentos(f, tela)).ToList();
            foreach (var fonte in fontes)
            {
                var s0 = fonte.DaSelecao(somente);
                if (s0 != null && s0.Count == 0) continue;
                foreach (var grupo in Anotador.Grupos(fonte, fonte.Rede.Trechos(), s0, avisos))
                {
                    grupos++;
                    var p1 = Anotador.Escolher(fonte, grupo.Select(kv => kv.Key), tela);
                    if (p1.a == null) continue;
                    var d = p1.b - p1.a;
                    if (d.GetLength() < 50 / 304.8) { emPe++; continue; }   // de frente pra vista: nada pra anotar
                    string chave = fonte.Chave(p1.id);
                    // o tipo de cada circuito: a combinação exata; sem ela, a mesma sem o terra
                    var tags = new List<(FamilySymbol Tipo, Desenho D, Fios F)>();
                    foreach (var f in grupo.First().Value)
                    {
                        var c = new Combo(f.Fases, f.Neutro, f.Retornos, f.Terra);
                        var achado = Tipo(molds, c);
                        if (achado.Tipo == null && f.Terra)
                        {
                            achado = Tipo(molds, new Combo(f.Fases, f.Neutro, f.Retornos, false));
                            if (achado.Tipo != null) avisos.Add("eletroduto " + chave + ", circuito " + f.Circuito + ": terra fora da tag (não há tipo " + c + ")");
                        }
                        if (achado.Tipo == null) { avisos.Add("eletroduto " + chave + ", circuito " + f.Circuito + ": trecho sem tipo de tag para " + c); continue; }
                        tags.Add((achado.Tipo, achado.Molde.DesenhoDe(achado.Tipo), f));
                    }
                    if (tags.Count == 0) continue;
                    // o desenho do tipo está em pés no papel: vezes a escala dá o tamanho no modelo; 1 mm entre as tags
                    var larg = tags.Select(t => (t.D.X1 - t.D.X0) * vista.Scale + 1 * k).ToList();
                    double total = larg.Sum();
                    double acima = tags.Max(t => t.D.TY1) * vista.Scale, abaixo = -tags.Min(t => t.D.TY0) * vista.Scale;
                    bool horizontal = System.Math.Abs(d.X) >= System.Math.Abs(d.Y);
                    Anotador.Lugar(p1.a, p1.b, horizontal, total, acima, abaixo, 5 * k, 7 * k, k, ocupados, segs,
                        out XYZ m, out XYZ fim, out var cx);
                    ocupados.Add(cx);   // o próximo colar não vai em cima deste
                    double x = fim.X - total;
                    // a chamada sai da tag mais perto do meio da linha
                    var centros = larg.Select((l, i) => x + larg.Take(i).Sum() + l / 2).ToList();
                    int chamada = centros.IndexOf(centros.OrderBy(c => System.Math.Abs(c - m.X)).First());
                    var eletroduto = fonte.Rede.Nos[p1.id];
                    for (int i = 0; i < tags.Count; i++)
                    {
                        var cabeca = tela.P3(new XYZ(x - tags[i].D.X0 * vista.Scale, fim.Y, 0));
                        var tag = IndependentTag.Create(doc, tags[i].Tipo.Id, vista.Id, fonte.Ref(eletroduto), i == chamada,
                            TagOrientation.Horizontal, cabeca);
                        Anotador.Marcar(tag, chave);
                        criadas++;
                        x += larg[i];
                    }
                    sb.AppendLine("  eletroduto " + chave + (fonte.Link != null ? " (" + fonte.Nome + ")" : "") + ": " +
                        string.Join(" | ", tags.Select(t => "circ " + t.F.Circuito + ": tag '" + t.Tipo.Name + "'")));
                }
            }
            if (avisos.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("  Avisos:");
                foreach (var a in avisos.Distinct()) sb.AppendLine("    · " + a);
            }
            return criadas + " tag(s) em " + grupos + (somente != null ? " eletroduto(s) selecionado(s)" : " trecho(s)") + " · " + apagados + " elemento(s) da geração anterior apagado(s)"
                + (emPe > 0 ? " · " + emPe + " trecho(s) de frente para a vista (sem anotação: " + (tela.Planta ? "eletroduto vertical na planta" : "eletroduto atravessando o corte") + ")" : "")
                + System.Environment.NewLine + sb;
        }

        /// <summary>O tipo de tag (e a família dele) para a combinação; (null, null) se nenhuma tag de fiação a tem.</summary>
        static (FamilySymbol Tipo, MoldeTag Molde) Tipo(List<MoldeTag> molds, Combo c)
        {
            foreach (var m in molds)
                if (m.PorCombo.TryGetValue(c, out FamilySymbol s)) return (s, m);
            return (null, null);
        }
    }
}
