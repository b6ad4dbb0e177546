using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using DalreTor;
using DalreTor.Services;
using Xunit;
using Xunit.Abstractions;

public class Quadro3DTests
{
    private readonly ITestOutputHelper saida;
    public Quadro3DTests(ITestOutputHelper s) { saida = s; }

    static FamilyInstance Painel(Autodesk.Revit.UI.UIApplication ui) => ui.Elemento<FamilyInstance>(ModeloQuadro.Painel);

    [Fact]
    public void Montar_PlanejaQuadroFixo_GravaAsPosicoes_EMarcaOsCircuitos()
    {
        var ui = Modelo.Abrir(ModeloQuadro.Json(false));
        var doc = ui.ActiveUIDocument.Document;
        string texto = Quadro3D.Montar(doc, Painel(ui), ModeloQuadro.Planilha(), new ParametrosDps(), out Plano plano);
        saida.WriteLine(texto);
    }

    [Fact]
    public void Fiar_Explorar()
    {
        var ui = Modelo.Abrir(ModeloQuadro.Json(true));
        var doc = ui.ActiveUIDocument.Document;
        Quadro3D.Montar(doc, Painel(ui), ModeloQuadro.Planilha(), new ParametrosDps(), out _);
        string r = Quadro3D.Fiar(doc, Painel(ui), ModeloQuadro.Planilha(), new ParametrosDps(), out string detalhe);
        saida.WriteLine(r); saida.WriteLine(detalhe);
        string r2 = Quadro3D.Fiar(doc, Painel(ui), ModeloQuadro.Planilha(), new ParametrosDps(), out _);
        saida.WriteLine(r2);
    }
}
