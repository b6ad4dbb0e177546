using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace DalreTor.Services
{
    /// <summary>
    /// Um parâmetro da planilha ZENMEVEX: o nome no Revit, o GUID do compartilhado, o tipo de valor e as categorias.
    /// </summary>
    public class ParamZenmevex
    {
        public const string Sup = "Sup", Texto = "Texto", Inteiro = "Inteiro", SimNao = "SimNao";

        /// <summary>O nome no Revit e o GUID de cada chave da planilha.</summary>
        private static readonly Dictionary<string, (string nome, string guid)> PLANILHA = new Dictionary<string, (string, string)>
        {
            ["SISTEMA"] = ("ZENMEVEX_Sistema", "9b564692-b061-4770-931a-dff4f499ff98"),
            ["CLASSIFICACAO"] = ("ZENMEVEX_Classificação", "261f0a07-1280-4a9c-87e7-a4c85dd40133"),
            ["BITOLA"] = ("ZENMEVEX_Bitola", "5778d6b1-b10e-4340-b66d-2aa87de08452"),
            ["DESCRICAO"] = ("ZENMEVEX_Descrição", "ffb10b9e-0201-411d-90ab-971ac3492503"),
            ["QUANTIDADE"] = ("ZENMEVEX_Quantidade", "5721db2f-d9b6-4ef9-800c-3ea76c2d4726"),
            ["UNIDADE"] = ("ZENMEVEX_Unidade", "57facfc3-29e6-44c9-b279-21a9c20a47ac"),
            ["MATERIAL"] = ("ZENMEVEX_Material", "94aa04e8-39f2-470d-8543-a13d53a05fed"),
            ["AMBIENTE"] = ("ZENMEVEX_Ambiente", "01dd0341-d179-4367-b32a-524927355fa9"),
            ["PAVIMENTO"] = ("ZENMEVEX_Pavimento", "201d1e89-f451-4ee8-ad9b-c9daaf2e93f5"),
            ["PECA"] = ("ZENMEVEX_Peça", "01514803-8804-4fa9-bf69-4b837e91c243"),
            ["SUB_PECA"] = ("ZENMEVEX_Sub Peça", "e6f3249f-4c93-415b-b8ef-6f8b96e0f2b9"),
            ["NAO_QUANTIFICAVEL"] = ("ZENMEVEX_Não Quantificável", "4555c611-ad88-41f0-a71a-f367092822f9"),
            ["CAIXA_EM_VIA"] = ("ZENMEVEX_Caixa em Via", "aea571ec-6b0b-4b85-8b18-bdee9d950cd5"),
            ["ENVELOPADA"] = ("ZENMEVEX_Envelopada", "59f3d73f-034d-4578-a7be-c864d1ea1e37"),
        };

        public Guid? Guid { get; }
        public string Nome { get; }
        public TipoValor Tipo { get; }
        public BuiltInCategory[] Categorias { get; }
        /// <summary>O grupo do parâmetro no projeto; null é Dados de identidade.</summary>
        public ForgeTypeId Grupo { get; }
        public bool VariaEntreGrupos { get; } = true;

        /// <summary>
        /// tipo: Sup, Texto, Inteiro ou SimNao. codigo, origem (BuiltInParameter, BuiltInParameter[] ou null), a e b
        /// ficam como a planilha os dá.
        /// </summary>
        public ParamZenmevex(string tipo, string codigo, string chave, object origem, BuiltInCategory[] categorias, int a, int b)
        {
            var (nome, guid) = PLANILHA[chave];
            Nome = nome;
            Guid = System.Guid.Parse(guid);
            Tipo = tipo == Inteiro ? TipoValor.Numero : tipo == SimNao ? TipoValor.SimNao : TipoValor.Texto;
            Categorias = categorias;
        }
    }
}
