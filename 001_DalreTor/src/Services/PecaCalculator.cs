/*
 * Holds part of a partial class that works on a Revit document: it checks that kit elements have
 * filled 'Encaminhamento' and 'Local' parameters, builds and parses piece and sub-piece codes, and
 * reads a floor name from an element's comment. Shared parameters are named here both by name and
 * by GUID. Family and type keywords are kept in fixed lists. Text matching against these lists
 * goes through NormTxt, so it ignores case and accents. Instance fields hold indexes and a cached
 * element scope.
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
    public partial class PecaCalculator
    {
        /// <summary>
        /// Set once in the constructor, which rejects null, so the other members can use it without
        /// checking.
        /// </summary>
        private readonly Document _doc;
        private const string PARAM_PECA = "RALNETIX_Peça";
        private const string PARAM_SUBPECA = "RALNETIX_Sub Peça";
        private static readonly Guid GUID_PECA = new Guid("1762e49b-6054-4ef7-ace2-7d74e3f046df");
        private static readonly Guid GUID_SUBPECA = new Guid("afea3d95-d542-4fc9-93c7-a74481af653f");

        public const string PARAM_FIACAO_CALC = "RALNETIX_Fiação";
        private static readonly Guid GUID_FIACAO = new Guid("0fc82acb-462d-4bed-adc3-e9bf5690bfc9");

        public const string PARAM_AMBIENTE_CALC = "RALNETIX_Ambiente";

        public static readonly string[] AMBIENTES_MANUAIS = { "HALL", "COBERTURA" };

        /// <summary>Pavimentos que a classificação extrai do texto do comentário.</summary>
        public static readonly string[] PAVIMENTOS_COMENTARIO = { "TÉRREO", "TIPO", "COBERTURA", "SUBSOLO" };
        private static readonly Guid GUID_AMBIENTE = new Guid("5c67c76f-7cc9-4304-be0c-bdf11d892463");

        private const string PARAM_ENCAMINHAMENTO = "Encaminhamento";
        private const string PARAM_LOCAL = "Local";
        private const string PARAM_FIACAO = "Fiação";

        private static readonly string[] FAMILIAS_PASSAGEM = { "OCTOGONAL" };
        private static readonly string[] FAMILIAS_PONTO_DEDICADO = { "CHUVEIRO", "PONTO-DE-AR-CONDICIONADO" };
        private static readonly string[] FAMILIAS_SUBPECA_UNICA = { "CHUVEIRO", "PONTO-DE-AR-CONDICIONADO" };
        private static readonly string[] FAMILIAS_COMUNICACAO = { "COMUNICACAO", "INTERFONE", "TELEFONE" };
        private static readonly string[] FAMILIAS_CAIXA_PASSAGEM = { "CAIXA DE PASSAGEM" };
        private static readonly string[] FAMILIAS_JUNTA = { "JUNTA" };
        private static readonly string[] TIPOS_JUNTA = { "BARRINHA" };
        private static readonly string[] PADROES_LUVA = { "LUVA" };
        private static readonly string[] FAMILIAS_JUNTA_DIRETA = { "JUNTA DE EMENDA" };
        private static readonly (string Familia, string Peca)[] DESCRICAO_JUNTA = { };
        private static readonly string[] FAMILIAS_QDC = { "QUADRO" };
        private System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ElementId>> _idxPeca;
        private System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<ElementId>> _idxSubpeca;
        private string _nomeRealPeca;
        private string _nomeRealSubpeca;
        private List<Element> _escopoCache;
        private string _modoEscopoCache = string.Empty;
        public string ModoEscopo { get; private set; } = string.Empty;
        private static readonly string[] FAMILIAS_DESC_MAIS_TIPO = { "QUADRO" };
        private static readonly string[] TIPOS_ELETRODUTO_IGNORAR = { "ELETRODUTO" };
        private static readonly string[] BITOLAS_CABO = { "1,5", "2,5", "4,0", "6,0", "10,0" };
        /// <summary>
        /// The three phases share the code "FASE" but have separate indexes, so Idx runs from 0 to
        /// 5 with no repeats.
        /// </summary>
        private static readonly (string Nome, string Sigla, int Idx)[] TIPOS_CABO =
        {
            ("Fase A", "FASE", 0), ("Fase B", "FASE", 1), ("Fase C", "FASE", 2),
            ("Neutro", "NEUTRO", 3), ("Retorno", "RETORNO", 4), ("Terra", "TERRA", 5),
        };
        private static string[,] _chavesCabo;
        private static readonly Autodesk.Revit.DB.BuiltInCategory[] CATEGORIAS_KIT =
        {
            BuiltInCategory.OST_Conduit, BuiltInCategory.OST_ConduitFitting, BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_LightingFixtures, BuiltInCategory.OST_LightingDevices,
            BuiltInCategory.OST_TelephoneDevices, BuiltInCategory.OST_NurseCallDevices, BuiltInCategory.OST_CommunicationDevices,
        };
        private const double OFFSET_Z_FT = 3.2808;
        private static readonly (string Local, string Encaminhamento)[] MATERIAIS_CURTOS = { };

        public PecaCalculator(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        /// <summary>
        /// Gathers every problem found before returning instead of stopping at the first one. It
        /// returns true only when no message was added, so the 'banheiro' warning alone also makes
        /// validation fail. An empty element set returns at once with a single message.
        /// </summary>
        public bool ValidarPremissas(out List<string> mensagensErro)
        {
            mensagensErro = new List<string>();
            List<Element> elementos = GetElementosKit();
            if (!elementos.Any())
            {
                mensagensErro.Add("Nenhum conduíte (eletroduto) encontrado no modelo ativo. Verifique se os eletrodutos não estão em um modelo vinculado (link).");
                return false;
            }

            int semEncaminhamento = 0;
            int semLocal = 0;
            int comBanheiro = 0;
            bool existeEncaminhamento = false;
            bool existeLocal = false;
            foreach (Element el in elementos)
            {
                Parameter pEnc = LookupFlex(el, PARAM_ENCAMINHAMENTO);
                if (pEnc != null) existeEncaminhamento = true;
                // An element without the parameter counts as unfilled. The existence flag only
                // records whether any element has it, so a parameter missing everywhere gives the
                // "does not exist" message instead of a count.
                if (pEnc == null || string.IsNullOrWhiteSpace(LerValor(pEnc))) semEncaminhamento++;

                Parameter pLocal = LookupFlex(el, PARAM_LOCAL);
                if (pLocal != null) existeLocal = true;
                string local = LerValor(pLocal);
                if (pLocal == null || string.IsNullOrWhiteSpace(local)) semLocal++;
                else if (local.Trim().Equals("banheiro", StringComparison.OrdinalIgnoreCase)) comBanheiro++;
            }

            // The existence check comes first, and the count message is reported only when the
            // parameter exists on at least one element.
            if (!existeEncaminhamento)
                mensagensErro.Add("O parâmetro 'Encaminhamento' não existe nos conduítes deste modelo.");
            else if (semEncaminhamento > 0)
                mensagensErro.Add(string.Format("Existem {0} conduíte(s) sem '{1}' preenchido.", semEncaminhamento, PARAM_ENCAMINHAMENTO));

            if (!existeLocal)
                mensagensErro.Add("O parâmetro 'Local' não existe nos conduítes deste modelo.");
            else if (semLocal > 0)
                mensagensErro.Add(string.Format("Existem {0} elemento(s) sem '{1}' preenchido.", semLocal, PARAM_LOCAL));

            if (comBanheiro > 0)
                mensagensErro.Add(string.Format("Atenção: {0} elemento(s) marcados como 'banheiro'. Pelo manual, use 'banho'.", comBanheiro));

            return !mensagensErro.Any();
        }

        private static string FormatarPeca(int pecaIndex)
        {
            // The 00 format pads to at least two digits: 3 gives "PEÇA-03.0" and 123 gives
            // "PEÇA-123.0".
            return string.Format("PEÇA-{0:00}.0", pecaIndex);
        }

        private static string FormatarSubpeca(int pecaIndex, int subIndex)
        {
            // For example, (3, 2) gives "SUB PEÇA-03.2". The sub index is not padded.
            return string.Format("SUB PEÇA-{0:00}.{1}", pecaIndex, subIndex);
        }

        private static int ExtrairNumero(string codigo)
        {
            if (string.IsNullOrEmpty(codigo)) return 0;
            // Only the first run of digits is read, so "SUB PEÇA-03.2" gives 3. It returns 0 for
            // null or empty input, for text with no digits, or for a run too long to fit in an
            // int.
            Match m = Regex.Match(codigo, "\\d+");
            if (!m.Success || !int.TryParse(m.Value, out int numero)) return 0;
            return numero;
        }

        // Normaliza texto para chave de matching:
        // maiúsculas + sem diacríticos.
        private static string NormTxt(string t)
        {
            if (string.IsNullOrWhiteSpace(t)) return string.Empty;
            // FormD splits each accented letter into a base letter plus a combining mark. The loop
            // drops the marks, so "Térreo" becomes "TERREO" and "Peça" becomes "PECA".
            string f = t.Trim().Normalize(System.Text.NormalizationForm.FormD);
            var b = new System.Text.StringBuilder();
            foreach (char c in f)
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    b.Append(char.ToUpperInvariant(c));
            return b.ToString();
        }

        /// <summary>Ambiente manual? (case/acento-insensível.)</summary>
        private static bool EhAmbienteManual(string valor)
        {
            string v = NormTxt(valor);
            // Blank input returns false here, so it never matches a list entry.
            if (v.Length == 0) return false;
            return AMBIENTES_MANUAIS.Any(a => NormTxt(a) == v);
        }

        /// <summary>Lê o pavimento do texto do comentário do elemento: procura um dos pavimentos conhecidos.
        /// Devolve string vazia se não casar. (case/acento-insensível)</summary>
        private static string PavimentoDoComentario(Element e)
        {
            string c = string.Empty;
            // The built-in comment is tried first. Any exception leaves c empty instead of
            // stopping the caller.
            try { c = e.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? string.Empty; } catch { }
            // The parameter named "Comentários" is read only when the built-in comment is empty.
            if (c.Length == 0) { try { c = LerValor(LookupFlex(e, "Comentários")); } catch { } }
            string cn = NormTxt(c);
            if (cn.Length == 0) return string.Empty;
            // The match is a substring test taken in list order, so a comment with both "tipo" and
            // "cobertura" returns "TIPO". The result is the list entry as written, accent
            // included, not the comment text.
            foreach (string pav in PAVIMENTOS_COMENTARIO)
                if (cn.Contains(NormTxt(pav))) return pav;
            return string.Empty;
        }
    }
}
