/*
 * Defines the piping categories, the parameter definitions and the lists that group them, plus two
 * helpers for reading elements. Each ParamZenmevex definition is tied to one of the category
 * arrays declared above it, so those arrays must be set up before the definitions. Norm produces
 * an accent-free, uppercase, trimmed string, and Cat and Linear classify an element by its Revit
 * category.
 */
using System.Collections.Generic; using System.Globalization; using System.Linq;
using System.Text; using Autodesk.Revit.DB;
namespace DalreTor.Services {
public static class Catalogo {
  /// <summary>
  /// Short aliases for Revit categories, combined into the category sets below; two of them are
  /// cast from raw category numbers.
  /// </summary>
  public const BuiltInCategory TUBO=BuiltInCategory.OST_PipeCurves, FLEX=BuiltInCategory.OST_FlexPipeCurves,
    CONEXAO=BuiltInCategory.OST_PipeFitting, ACESSORIO=BuiltInCategory.OST_PipeAccessory,
    PECA=BuiltInCategory.OST_PlumbingFixtures, EQUIP=BuiltInCategory.OST_MechanicalEquipment,
    CONJ=(BuiltInCategory)(-2000985), ISOL=BuiltInCategory.OST_PipeInsulations,
    MARCADOR=(BuiltInCategory)(-2008161), SISTEMA=BuiltInCategory.OST_PipingSystem;
  /// <summary>
  /// HIDRO has the piping system category but not CONJ, ISOL or MARCADOR.
  /// </summary>
  public static readonly BuiltInCategory[] HIDRO={TUBO,FLEX,CONEXAO,ACESSORIO,PECA,EQUIP,SISTEMA};
  public static readonly BuiltInCategory[] LINEARES={TUBO,FLEX};
  /// <summary>
  /// QUASE_TODAS swaps SISTEMA for CONJ and MARCADOR, and only Descricao uses it.
  /// </summary>
  static readonly BuiltInCategory[] QUASE_TODAS={TUBO,FLEX,CONEXAO,ACESSORIO,PECA,EQUIP,CONJ,MARCADOR};
  static readonly BuiltInCategory[] COM_SISTEMA={TUBO,FLEX,PECA,EQUIP};
  public static readonly ParamZenmevex Sistema=new ParamZenmevex(ParamZenmevex.Sup,"PIPE.SYSTEM","SISTEMA",BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM,HIDRO,0,15);
  public static readonly ParamZenmevex Classificacao=new ParamZenmevex(ParamZenmevex.Sup,"PIPE.CLASS","CLASSIFICACAO",null,HIDRO,0,12);
  public static readonly ParamZenmevex Bitola=new ParamZenmevex(ParamZenmevex.Sup,"PIPE.SIZE","BITOLA",BuiltInParameter.RBS_PIPE_DIAMETER_PARAM,HIDRO,0,30);
  /// <summary>
  /// Descricao passes an array of two built-in parameters, where the other definitions pass a
  /// single one or null.
  /// </summary>
  public static readonly ParamZenmevex Descricao=new ParamZenmevex("Texto","ZENMEVEX.DESC","DESCRICAO",new BuiltInParameter[]{BuiltInParameter.ELEM_TYPE_PARAM,BuiltInParameter.UNIFORMAT_DESCRIPTION},QUASE_TODAS,1,20);
  public static readonly ParamZenmevex Quantidade=new ParamZenmevex(ParamZenmevex.Inteiro,"ZENMEVEX.QTD","QUANTIDADE",null,HIDRO,0,12);
  public static readonly ParamZenmevex Unidade=new ParamZenmevex(ParamZenmevex.Texto,"ZENMEVEX.UNIDADE","UNIDADE",null,HIDRO,1,12);
  public static readonly ParamZenmevex Material=new ParamZenmevex(ParamZenmevex.Texto,"ZENMEVEX.MATERIAL","MATERIAL",BuiltInParameter.RBS_PIPE_MATERIAL_PARAM,new[]{TUBO,FLEX,CONEXAO,ACESSORIO,PECA,EQUIP},2,15);
  public static readonly ParamZenmevex Ambiente=new ParamZenmevex(ParamZenmevex.Texto,"ZENMEVEX.AMBIENTE","AMBIENTE",null,HIDRO,1,16);
  public static readonly ParamZenmevex Pavimento=new ParamZenmevex(ParamZenmevex.Texto,"ZENMEVEX.PAVIMENTO","PAVIMENTO",null,HIDRO,1,15);
  public static readonly ParamZenmevex Peca=new ParamZenmevex(ParamZenmevex.Sup,"ZENMEVEX.PECA","PECA",null,HIDRO,2,12);
  public static readonly ParamZenmevex SubPeca=new ParamZenmevex(ParamZenmevex.Texto,"ZENMEVEX.SUBPECA","SUB_PECA",null,HIDRO,2,14);
  public static readonly ParamZenmevex NaoQuantificavel=new ParamZenmevex(ParamZenmevex.SimNao,"ZENMEVEX.NAOQUANT","NAO_QUANTIFICAVEL",null,HIDRO,2,18);
  public static readonly ParamZenmevex CaixaEmVia=new ParamZenmevex(ParamZenmevex.Texto,"ZENMEVEX.CXPASSO","CAIXA_EM_VIA",null,new[]{TUBO,FLEX},2,13);
  public static readonly ParamZenmevex Envelopada=new ParamZenmevex(ParamZenmevex.Texto,"ZENMEVEX.ENVELOP","ENVELOPADA",null,new[]{TUBO},2,13);
  public static readonly List<ParamZenmevex> Todos=new List<ParamZenmevex>{Sistema,Classificacao,Bitola,Descricao,Quantidade,Unidade,Material,Ambiente,Pavimento,Peca,SubPeca,NaoQuantificavel,CaixaEmVia,Envelopada};
  /// <summary>
  /// Manuais and Usados hold the first twelve, leaving out CaixaEmVia and Envelopada.
  /// </summary>
  public static readonly List<ParamZenmevex> Manuais=new List<ParamZenmevex>{Sistema,Classificacao,Bitola,Descricao,Quantidade,Unidade,Material,Ambiente,Pavimento,Peca,SubPeca,NaoQuantificavel};
  public static readonly List<ParamZenmevex> Usados=new List<ParamZenmevex>{Sistema,Classificacao,Bitola,Descricao,Quantidade,Unidade,Material,Ambiente,Pavimento,Peca,SubPeca,NaoQuantificavel};
  /// <summary>
  /// Null or empty input returns "" rather than throwing.
  /// </summary>
  public static string Norm(string s){ if(string.IsNullOrEmpty(s))return "";
    // FormD splits accented letters into a base letter plus combining marks, so the loop can drop
    // the marks: " ação " becomes "ACAO".
    string n=s.Normalize(NormalizationForm.FormD); var sb=new StringBuilder();
    foreach(char c in n) if(CharUnicodeInfo.GetUnicodeCategory(c)!=UnicodeCategory.NonSpacingMark) sb.Append(char.ToUpperInvariant(c));
    // Trimming comes last, so input made only of whitespace also yields "".
    return sb.ToString().Trim(); }
  /// <summary>
  /// A null Category throws, and the catch turns that into -1, which matches none of the constants
  /// above.
  /// </summary>
  public static BuiltInCategory Cat(Element e){ try{ return (BuiltInCategory)e.Category.Id.Value; }catch{ return (BuiltInCategory)(-1);} }
  /// <summary>
  /// True only for straight and flexible pipes; elements with no category give -1 and return false.
  /// </summary>
  public static bool Linear(Element e){ return LINEARES.Contains(Cat(e)); }
}
}
