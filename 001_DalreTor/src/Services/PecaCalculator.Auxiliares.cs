using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;

namespace DalreTor.Services
{
    public partial class PecaCalculator
    {
        /// <summary>Busca o parâmetro por nome: exato e, se acento/caixa/espaço não bater, normalizado.</summary>
        private static Parameter LookupFlex(Element e, string nome)
        {
            if (e == null) return null;
            try
            {
                Parameter p = e.LookupParameter(nome);
                if (p != null) return p;
                string alvo = Normalizar(nome);
                foreach (Parameter q in e.Parameters)
                {
                    string qn = q?.Definition?.Name;
                    if (!string.IsNullOrEmpty(qn) && Normalizar(qn) == alvo) return q;
                }
            }
            catch { }
            return null;
        }

        /// <summary>Texto do parâmetro (ou o valor exibido); "" quando não há parâmetro ou valor.</summary>
        private static string LerValor(Parameter p)
        {
            if (p == null) return string.Empty;
            try
            {
                string s = p.AsString();
                if (string.IsNullOrEmpty(s)) s = p.AsValueString();
                return s ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>Sem acento, só letras e dígitos, minúsculo: "Posição Livre" → "posicaolivre".</summary>
        private static string Normalizar(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            string norm = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(norm.Length);
            foreach (char c in norm)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>Caixa do dispositivo (null quando não há).</summary>
        private static BoundingBoxXYZ CaixaDispositivo(Element e)
        {
            try { return e?.get_BoundingBox(null); } catch { return null; }
        }

        /// <summary>Descrição de uma linha do quantitativo: a "Descrição do Material" (com o tipo, nas
        /// famílias de FAMILIAS_DESC_MAIS_TIPO); sem ela, o texto padrão.</summary>
        private string DescricaoLinha(Element e, string fallback)
        {
            string d = DescricaoMaterial(e);
            if (string.IsNullOrWhiteSpace(d)) return fallback;
            string tipo = NomeTipo(e);
            if (tipo.Length > 0 && CasaPadrao(NomeFamilia(e), FAMILIAS_DESC_MAIS_TIPO)) d += " " + tipo;
            return d;
        }

        /// <summary>Rótulo "categoria · tipo · família" para agrupar no relatório.</summary>
        private static string CatTipoFamiliaBandeja(Element e)
        {
            string cat = e.Category?.Name ?? "?";
            string tipo = NomeTipo(e);
            if (tipo.Length == 0) { try { tipo = e.Document?.GetElement(e.GetTypeId())?.Name ?? string.Empty; } catch { } }
            string fam = NomeFamilia(e);
            return cat + " · " + (tipo.Length > 0 ? tipo : "?") + " · " + (fam.Length > 0 ? fam : "?");
        }

        /// <summary>Ramal de comunicação: vira uma peça só.</summary>
        private static bool IsPecaUnica(Element e) => IsComunicacao(e);

        /// <summary>Divisor de subpeça: a junta no kit comum; a caixa de passagem no de comunicação.</summary>
        private static bool IsDivisor(Element e, bool ehComunicacao) => ehComunicacao ? IsCaixaPassagem(e) : IsJuntaFamilia(e);

        /// <summary>
        /// Elementos do kit (instâncias das CATEGORIAS_KIT). Num arquivo de HALL ou COBertura, o escopo é o
        /// que a vista ativa (3D ou planta) mostra, e ModoEscopo diz isso; nos demais, o modelo inteiro.
        /// </summary>
        private List<Element> CalcularEscopoKit()
        {
            List<Element> todos = ColetarTodosKit();
            ModoEscopo = string.Empty;
            string titulo = NormTxt(_doc.Title);
            View v = _doc.ActiveView;
            if ((titulo.Contains("HALL") || titulo.Contains("COB")) && v != null && !v.IsTemplate && (v is View3D || v is ViewPlan))
            {
                var visiveis = new HashSet<ElementId>(new FilteredElementCollector(_doc, v.Id).ToElementIds());
                ModoEscopo = "HALL/COB — vista '" + v.Name + "'";
                return todos.Where(e => visiveis.Contains(e.Id)).ToList();
            }
            return todos;
        }

        /// <summary>Relatório do modelo: elementos e famílias do kit (com a classificação de cada uma),
        /// parâmetros RALNETIX, tags de eletroduto e carimbos.</summary>
        public string DiagnosticoModelo()
        {
            var sb = new StringBuilder();
            sb.AppendLine("KIT ELÉTRICO — DIAGNÓSTICO DO MODELO");
            sb.AppendLine("Arquivo: " + _doc.Title);
            InvalidarIndice();
            List<Element> kit = GetElementosKit();
            sb.AppendLine("Escopo: " + (ModoEscopo.Length > 0 ? ModoEscopo : "modelo inteiro") + $" — {kit.Count} elemento(s)");
            sb.AppendLine();

            sb.AppendLine("--- elementos por categoria ---");
            foreach (var g in kit.GroupBy(e => e.Category?.Name ?? "?").OrderBy(g => g.Key))
                sb.AppendLine($"   {g.Count(),5}  {g.Key}");
            sb.AppendLine();

            sb.AppendLine("--- famílias do kit e como são lidas ---");
            foreach (var g in kit.Where(e => !IsConduit(e)).GroupBy(e => (e.Category?.Name ?? "?") + " · " + NomeFamilia(e)).OrderBy(g => g.Key))
            {
                Element e = g.First();
                var papeis = new List<string>();
                if (IsQDC(e)) papeis.Add("QDC");
                if (IsPassagemFamilia(e)) papeis.Add("passagem (semente)");
                if (IsPontoDedicado(e)) papeis.Add("ponto dedicado (semente)");
                if (IsSubpecaUnica(e)) papeis.Add("subpeça única");
                if (IsComunicacao(e)) papeis.Add("comunicação (peça única)");
                if (IsCaixaPassagem(e)) papeis.Add("caixa de passagem");
                if (IsJuntaFamilia(e)) papeis.Add("junta (divisor)");
                if (IsLuva(e)) papeis.Add("luva");
                if (EhNaoListar(e)) papeis.Add("não listar");
                sb.AppendLine($"   {g.Count(),5}  {g.Key}  →  {(papeis.Count > 0 ? string.Join(", ", papeis) : "dispositivo")}");
            }
            if (!kit.Any(IsQDC)) sb.AppendLine("   ATENÇÃO: nenhum QDC (equipamento elétrico com 'QUADRO' no nome da família).");
            sb.AppendLine();

            sb.AppendLine("--- parâmetros ---");
            foreach (string nome in new[] { PARAM_PECA, PARAM_SUBPECA, PARAM_AMBIENTE_CALC, PARAM_FIACAO_CALC })
            {
                var cats = CategoriasVinculadas(nome);
                int sem = kit.Count(e => LookupFlex(e, nome) == null && (nome != PARAM_FIACAO_CALC || IsConduit(e) || IsFitting(e)));
                sb.AppendLine($"   {nome}: " + (cats.Count > 0 ? "vinculado a " + string.Join(", ", cats) : "NÃO vinculado") + $" — {sem} elemento(s) sem ele");
            }
            sb.AppendLine();

            sb.AppendLine("--- tags de eletroduto ---");
            var tags = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_ConduitTags)
                .Cast<FamilySymbol>().Select(s => s.FamilyName + " : " + s.Name).Distinct().OrderBy(x => x).ToList();
            sb.AppendLine(tags.Count > 0 ? string.Join("\n", tags.Select(t => "   " + t)) : "   (nenhuma)");
            sb.AppendLine();

            sb.AppendLine("--- carimbos (folhas de título) ---");
            var carimbos = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .Cast<FamilySymbol>().Select(s => s.FamilyName + " : " + s.Name).Distinct().OrderBy(x => x).ToList();
            sb.AppendLine(carimbos.Count > 0 ? string.Join("\n", carimbos.Select(t => "   " + t)) : "   (nenhum)");
            return sb.ToString();
        }
    }
}
