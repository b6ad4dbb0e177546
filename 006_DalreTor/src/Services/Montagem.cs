/*
 * Holds plain data types for placing views on sheets. VistaInfo describes one view and its
 * viewport, CarimboInfo a title block type and its miolo rectangle, and OpcoesMontagem the layout
 * settings. FolhaPlano, with its ItemPlano entries, records where views are planned to go on each
 * sheet. The only logic is CarimboInfo's width and height.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace DalreTor.Services
{
    // --- Montador de prancha (vistas -> folha) ----------------------------------------
    public class VistaInfo
    {
        public View Vista;
        public string Nome = "";
        public string Tipo = "";
        public bool Legenda;
        public bool Medida;
        public string Escala = "";
        public double LarguraMm, AlturaMm;     // da vista
        public double BoxW, BoxH;              // da viewport na folha
        public double Fx0, Fy0, Fx1, Fy1;      // miolo em coords do sheet
        public string Erro = "";
    }

    public class CarimboInfo
    {
        public FamilySymbol Tipo;
        public string Nome = "";
        public double Xmin, Ymin, Xmax, Ymax;  // miolo em coords da familia (mm)
        public bool Medido;
        /// <summary>
        /// Derived from the miolo bounds: Xmin 5 and Xmax 195 give a width of 190. Both stay 0
        /// until those bounds are set.
        /// </summary>
        public double Largura { get { return Xmax - Xmin; } }
        public double Altura { get { return Ymax - Ymin; } }
    }

    public class OpcoesMontagem
    {
        public double MargemEsq = 10, MargemDir = 10, MargemTopo = 10, MargemBase = 10, Espaco = 15;
        public bool Centralizar = true;
        public string Prefixo = ""; public int Inicio = 1, Digitos = 2;
        public bool PorTamanho;
        public string LadoCarimbo = "direita";
        public double TamanhoCarimbo = 185;
        public string Nome = "DETALHES";
        public bool NumerarNome = true;
        public string Sufixo = "";
    }

    // Posicao planejada de cada vista na folha
    public class ItemPlano { public VistaInfo Vista; public double Cx, Cy; }
    public class FolhaPlano
    {
        public string Numero = "", Nome = "";
        public bool Grande;
        public double AreaL, AreaB, AreaR, AreaT;  // area util na folha
        /// <summary>
        /// Starts empty, so items can be added without a null check.
        /// </summary>
        public List<ItemPlano> Itens = new List<ItemPlano>();
    }
}
