/*
 * Holds the fixed configuration for the HID tooling as static constants and arrays: parameter
 * names with GUIDs, Revit category sets, family-name lists, numeric thresholds and the SISTEMAS
 * table. Only the system-label helpers carry logic. RotuloDoSistema normalizes a system type with
 * Norm and returns the label of the first SISTEMAS entry whose alias it contains. NomeDoSistema
 * maps a label back to its full name, and Rotulos lists the labels in table order. The readonly
 * fields are built once, when the class is first touched.
 */
using Autodesk.Revit.DB;
using System;
using System.Globalization;

namespace DalreTor.Models
{
    public static class HidConfig
    {
        public const string PARAM_PECA = "RALNETIX_Peça HID";
        public const string PARAM_SUBPECA = "RALNETIX_Sub Peça HID";
        public const string PARAM_AMBIENTE = "RALNETIX_Ambiente HID";
        public const string PARAM_SISTEMA = "RALNETIX_Sistema HID";
        public const string PARAM_GABARITO = "RALNETIX_Gabarito HID";

        /// <summary>
        /// The GUIDs are parsed during type initialization, so a malformed string here would make
        /// the first use of any member of this class throw.
        /// </summary>
        public static readonly Guid GUID_PECA = new Guid("9a5091fa-0e29-49ab-a1dd-0ce9fe959bbc");
        public static readonly Guid GUID_SUBPECA = new Guid("46cd7f83-f084-41f3-aba9-bfb398bd60aa");
        public static readonly Guid GUID_AMBIENTE = new Guid("6dbb5df6-aac6-415d-975f-3f2f209ab8e3");
        public static readonly Guid GUID_SISTEMA = new Guid("ec840a19-dd65-40bf-9946-707849e9e5a7");
        public static readonly Guid GUID_GABARITO = new Guid("dcbaa53b-9f80-4c68-9e92-b84d7a382074");

        public const string ARQUIVO_SPF = "RalnetixKitHid_SharedParams.txt";

        public const string PARAM_DESCRICAO_TAG = "RALNETIX_Descrição";
        public static readonly Guid GUID_DESCRICAO_TAG = new Guid("1ed0b078-5a61-4c98-bb6e-7c9a66bfd0ba");

        /// <summary>
        /// Each entry pairs a value named mm with red, green and blue bytes (0–255). The nine
        /// entries run in ascending mm order from 25 to 200, and an entry added out of place would
        /// break that ordering.
        /// </summary>
        public static readonly (double mm, byte r, byte g, byte b)[] CORES_DN =
        {
            (25, 230, 190, 20),
            (32, 240, 120, 30),
            (40, 230, 60, 50),
            (50, 200, 40, 110),
            (60, 120, 50, 200),
            (75, 50, 90, 220),
            (100, 30, 170, 220),
            (150, 30, 180, 140),
            (200, 60, 190, 70)
        };

        public static readonly string[] FAMILIAS_SEM_TAG = { "valvula", "joelho", "luva", "tampao" };

        /// <summary>
        /// Entries are lowercase and keep underscores and one hyphen, both of which Norm drops, so
        /// Norm("galtalia_eqp_") gives "galtaliaeqp" rather than the entry itself.
        /// </summary>
        public static readonly string[] PREFIXOS_TECNICOS =
        {
            "galtalia_preco_instalacoes_hidraulicas",
            "galtalia_preco_instalacoes_sanitarias",
            "galtalia_preco_pecas_hidraulicas_agua",
            "galtalia_preco_pecas_sanitarias_esgoto",
            "galtalia_eqp_",
            "galtalia_acs_",
            "galtalia_det_",
            "galtalia_ann_",
            "galtalia_tag_",
            "galtalia_pav_",
            "galtalia-bmus",
            "ww_han_",
            "wv_grfsl",
            "wv_h_baco_",
            "wv_h_chu_",
            "wv_h_cub_",
            "wv_h_ert_",
            "wv_h_lav_",
            "wv_h_mic_",
            "wv_h_pia_",
            "wv_h_tan_",
            "wv_h_vas_",
            "wv_s_esg_dri"
        };

        /// <summary>
        /// Norm would turn "tipo 1.5" into "tipo 15", because it drops the dot.
        /// </summary>
        public static readonly string[] FAMILIAS_PONTO_UTILIZACAO =
        {
            "triturador",
            "lavadora",
            "ralo seco",
            "tanque",
            "gordura",
            "esgoto tipo 3",
            "tipo 1.5",
            "tipo 2"
        };

        /// <summary>
        /// Some of these also appear in SISTEMAS: "AF" and "AQ" as labels, and "DRG" as an alias
        /// under label RG.
        /// </summary>
        public static readonly string[] SIGLAS = { "ES", "VT", "RO", "RA", "AF", "AQ", "DRG", "DRU", "DRP" };
        public static readonly string[] FAMILIAS_SEM_DN = { "boia" };

        public const string PARAM_TIPO_SISTEMA = "Tipo de sistema";
        public const string PARAM_ABREVIATURA = "Abreviatura do sistema";
        public const string PARAM_ENCAMINHAMENTO = "Encaminhamento (Construção)";
        public const string PARAM_DESCRICAO_MATERIAL = "Descrição do Material";

        /// <summary>
        /// CATEGORIAS_KIT and CATEGORIAS_FUNDO share no category, so an element's category can fall
        /// in at most one of the two sets.
        /// </summary>
        public static readonly BuiltInCategory[] CATEGORIAS_KIT = {
            BuiltInCategory.OST_PipeCurves, BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory, BuiltInCategory.OST_FabricationHangers,
            BuiltInCategory.OST_PlumbingFixtures
        };
        public static readonly BuiltInCategory[] CATEGORIAS_FUNDO = {
            BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_Windows, BuiltInCategory.OST_Doors, BuiltInCategory.OST_StairsRailing,
            BuiltInCategory.OST_Ramps, BuiltInCategory.OST_Furniture, BuiltInCategory.OST_FurnitureSystems
        };
        /// <summary>
        /// Numeric const values are copied into each call site at compile time, so changing one
        /// needs a rebuild of every assembly that reads it.
        /// </summary>
        public const int TRANSPARENCIA_FUNDO = 80;

        public static readonly ViewDiscipline DISCIPLINA_PLANTA = ViewDiscipline.Coordination;

        /// <summary>
        /// The list mixes spaced, underscored and accented spellings of the same family, such as
        /// "reducao", "redução" and "redution". Norm maps "redução" to "reducao" but turns
        /// "caixa_sifonada" into "caixasifonada", so most variants stay distinct even after
        /// normalization.
        /// </summary>
        public static readonly string[] FAMILIAS_UNIAO =
        {
            "valvula", "valvula_gaveta", "valvula_alivio", "valvula_alivio_pressao", "valvula_esfera", "valvula_retencao",
            "registro_agua", "registro_gaveta", "registro_pressao",
            "medidor", "hidrometro", "ralo", "caixa sifonada", "caixa_sifonada", "caixa passagem",
            "tampao", "boca", "boca de lobo", "grelha", "grelha linear",
            "reducao", "redução", "redution", "bucha", "niple duplo", "niple_duplo", "união", "uniao", "tampa",
            "kit mictorio", "kit_mictorio", "boia", "boia registro", "boia_registro",
            "luva de correr", "luva de correr cpvc", "luva_corrida", "niple_cpvc", "niple_correr",
            "globo", "luva", "cap", "bujao", "filtro", "bidirecional",
            "lavabo suspenso", "lavatorio suspenso", "lavatorio_suspenso", "lavatorio suspenso antigo",
            "lavatorio monocomando mesa", "lavatorio_monocomando", "lavatorio luxo monocomando", "pia_monocomando",
            "cuba de banheiro dupla", "pia de cozinha duas cubas",
            "gel combo series 81xx", "gel combo series 81xx energy", "pia_combo_baia_serie_81",
            "tanque retangular", "tanque_retangular", "pia industrial ge-al",
            "mictorio hidraulico", "mictorio_hidr", "mictorio_sifao",
            "terminal de ventilação", "termtop_alivio",
            "ponto de venting", "ponto de venting cpvc", "ponto_venting", "ponto de venting pvc",
            "tigre_borboleta", "sifao sanfonado", "terminal_ventilacao",
            "bacia_convencional", "bacia_acoplada", "bacia_acoplada_ecomax", "bacia privativa",
            "sifao_alta_coluna", "sifao convencional", "sifao_tubo_flexivel", "sifao cromado",
            "pia_luxo_vitrificada", "pia_coz_chaminé", "pia chaminé",
            "buzina", "chuveiro eletrico", "ducha multito", "ducha_eletronica", "ducha_multito",
            "saida_agua", "ramal_piso", "gas_ramal", "queimador_cozinha_4boca",
            "economax", "top button", "hydra t6", "hydra_t6", "torneira_jet",
            "filtro de linha", "victory pequeno", "pontoinspecao"
        };

        public static readonly string[] FAMILIAS_FRONTEIRA =
        {
            "pia", "cuba", "cubas", "rodobanco", "rodobanca",
            "tanque", "ralo", "caixa sifonada", "caixa_sifonada", "victory pequeno",
            "redu", "bucha", "boia"
        };

        /// <summary>
        /// Norm would reduce "poço" to "poco", the next entry.
        /// </summary>
        public static readonly string[] FRONTEIRA_AMBIENTES =
        {
            "shaft", "poço", "poco", "in loco"
        };

        /// <summary>
        /// "Descrição do Material" and "Descrição do material" differ only in case, and the first
        /// also equals PARAM_DESCRICAO_MATERIAL.
        /// </summary>
        public static readonly string[] PARAMS_DESCRICAO_FABRICANTE =
        {
            "Descrição para orçamento", "Descrição do Material", "Descrição do material",
            "Description", "Descrição", "Manufacturer"
        };

        public static readonly string[] FAMILIAS_COIFA =
        {
            "bacia_convencional", "bacia_acoplada", "bacia_acoplada_ecomax", "bacia privativa",
            "mictorio", "mictorio_hidr", "mictorio_sifao", "kit mictorio"
        };

        /// <summary>
        /// These flags are static readonly rather than const, so callers read them from this class
        /// at run time instead of having them folded in at compile time.
        /// </summary>
        public static readonly bool COIFA_KIT_PROPRIO = true;

        public static readonly bool USAR_SINAL_TERMINAL = true;

        /// <summary>
        /// OpcoesRegra has its own TeAscendente field, which also defaults to false.
        /// </summary>
        public static readonly bool REGRA_TE_ASCENDENTE_OBSOLETA_VER_OPCOESREGRA = false;
        public const double SUBIDA_MIN_FT = 0.5;

        public static readonly bool REGRA_ENTREFORRO = true;

        public static readonly bool REGRA_PRUMADA = true;

        public const double PRUMADA_VERTICALIDADE = 0.95;

        public const double PRUMADA_MIN_M = 0.9;

        public const double PRUMADA_DESVIO_MAX_M = 0.5;

        /// <summary>
        /// The three names match the nome values of the AF, RG and RE entries in SISTEMAS.
        /// </summary>
        public static readonly string[] PRUMADA_SISTEMAS = { "Água Fria", "Drenagem", "Esgoto" };

        public const double JUNTA_ORFA_MAX_M = 0.2;

        public const double RAMO_TERMINAL_MAX_M = 0.9;
        public static readonly bool TERREO_RAMAL_COMPLETO = true;
        public const int COIFA_ACIMA_SEG_MAX = 8;

        public static readonly bool COIFA_AGUA_ATE_REGISTRO = false;
        public const int COIFA_AGUA_MAX_PECAS = 12;
        public const double COIFA_AGUA_PONTE_FT = 0.26;

        public static readonly bool REGISTRO_INTEIRO = true;
        public static readonly bool COTOCO_DO_REGISTRO = true;
        public const double COTOCO_MAX_M = 1.2;
        public static readonly string[] FAMILIAS_REGISTRO = {
            "registro embutido", "registroembutido", "registro inflex" };

        /// <summary>
        /// Entries are kept verbatim, including one with a trailing space and several that differ
        /// only in accents or separators.
        /// </summary>
        public static readonly string[] PRUMADA_MARCAS =
        {
            "tronco_vertical::",
            "Tipo:T2", "Tipo:T3", "Tipo:T4", "tronco", "Tubo do Trecho", "Curva",
            "#t1 regvert fd map", "# [6]: Tubo do Trecho",
            "MPV022b_Ramal excêntrico", "MPV022a_Ramal excentrico", "MPV022a - Ramal Excentrico",
            "MPV022b_Ramal excêntrico ", "MPV-DOT-023-r13"
        };
        /// <summary>
        /// The first two entries repeat the literal values of PARAM_SISTEMA and PARAM_SUBPECA, so
        /// editing those constants does not change this array.
        /// </summary>
        public static readonly string[] PRUMADA_PARAMS_MARCA =
        {
            "RALNETIX_Sistema HID", "RALNETIX_Sub Peça HID", "RALNETIX_Pré-Fabricação"
        };

        public const double ENTREFORRO_COTA_FT = 4.43;
        public const double FOLGA_COIFA_FT = 0.1;

        public static readonly string[] FAMILIAS_PASSANTE =
        {
            "valvula", "registro", "medidor", "hidrometro", "bifurcacao", "bifurcação",
            "caixa sifonada", "caixa_sifonada", "caixa passagem",
            "boca", "boca de lobo", "grelha", "grelha linear", "gordura",
            "buzina", "boia", "boia registro", "boia_registro",
            "lavadora_de_roupas", "filtro", "saida_agua"
        };

        public const double RAIO_COIFA_FT = 5.0;

        /// <summary>
        /// Each entry holds a short label, a display name and its aliases. RotuloDoSistema scans
        /// entries and aliases in this order and stops at the first alias found inside the input,
        /// so earlier entries win. Short aliases such as "AF" or "GN" can match anywhere in the
        /// normalized text.
        /// </summary>
        public static readonly (string rotulo, string nome, string[] aliases)[] SISTEMAS =
        {
            ("AF", "Água Fria", new[] { "Água Fria", "Agua Fria", "AF" }),
            ("AQ", "Água Quente", new[] { "Água Quente", "Agua Quente", "AQ" }),
            ("RG", "Drenagem", new[] { "Drenagem", "Dren.", "DRG" }),
            ("GORD", "Gordura", new[] { "Gordura" }),
            ("SAB", "Sabão", new[] { "Sabão" }),
            ("VENT", "Ventilação", new[] { "Ventil" }),
            ("RE", "Esgoto", new[] { "Esgoto", "ESG", "Águas Negras" }),
            ("RP", "Águas Pluviais", new[] { "Águas Pluviais", "Aguas Pluviais", "Pluvial", "APL" }),
            ("GN", "Gás", new[] { "Gás Natural", "Gas Natural", "Gás", "Gas", "GN" })
        };

        /// <summary>
        /// Returns "" for null or blank input. Example: "Esgoto Sanitário" normalizes to "esgoto
        /// sanitario". No alias of AF, AQ, RG, GORD, SAB or VENT occurs in it, but "esgoto" under
        /// RE does, so the result is "RE".
        /// </summary>
        public static string RotuloDoSistema(string tipoSistema)
        {
            if (string.IsNullOrWhiteSpace(tipoSistema)) return "";
            string n = Norm(tipoSistema);
            // Input made only of punctuation normalizes to empty, and any text containing "nao
            // definido" counts as having no system; both return "" before the alias scan starts.
            if (n.Length == 0 || n.Contains(Norm("Não definido"))) return "";
            foreach (var s in SISTEMAS)
                foreach (string a in s.aliases)
                    if (n.Contains(Norm(a))) return s.rotulo;
            return "";
        }

        /// <summary>
        /// Looks the label up case-insensitively, so "re" gives "Esgoto". An unknown label comes
        /// back unchanged and null becomes "", so the result is never null.
        /// </summary>
        public static string NomeDoSistema(string rotulo)
        {
            foreach (var s in SISTEMAS)
                if (string.Equals(s.rotulo, rotulo, StringComparison.OrdinalIgnoreCase)) return s.nome;
            return rotulo ?? "";
        }

        /// <summary>
        /// Yields the labels lazily in table order: AF, AQ, RG, GORD, SAB, VENT, RE, RP, GN.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<string> Rotulos()
        {
            foreach (var s in SISTEMAS) yield return s.rotulo;
        }

        /// <summary>
        /// Lowercases with the invariant culture and keeps only letters, digits and plain spaces.
        /// Tabs and other whitespace are dropped, and spaces are neither trimmed nor collapsed.
        /// </summary>
        public static string Norm(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // sem acentos e sem pontuação
            var t = s.Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder();
            foreach (char c in t)
            {
                var uc = CharUnicodeInfo.GetUnicodeCategory(c);
                if (uc == UnicodeCategory.NonSpacingMark) continue;
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
                else if (c == ' ') sb.Append(' ');
            }
            return sb.ToString();
        }
    }
}
