using System;
using Autodesk.Revit.DB;

namespace DalreTor.Services
{
    /// <summary>
    /// Plantas dos kits e plantas gerais. Só a forma que a janela chama: o trabalho é da issue 15
    /// e, até lá, cada chamada avisa que falta.
    /// </summary>
    public class HidPlantas
    {
        private readonly Document _doc;
        public HidPlantas(Document doc) { _doc = doc; }

        public int Escala { get; set; } = 25;

        public ViewPlan GerarPlantaGeral(bool porSubpeca, out string msg) => throw Falta();
        public int GerarPlantasPorKit(out ViewPlan aberta, out string msg) => throw Falta();

        private static NotImplementedException Falta() =>
            new NotImplementedException("Plantas de kit e plantas gerais ainda não implementadas (issue 15).");
    }
}
