using System;
using Autodesk.Revit.DB;

namespace DalreTor.Services
{
    /// <summary>
    /// Vistas explodidas dos kits (tags, cores por DN, legenda). Só a forma que a janela e as
    /// pranchas chamam: o trabalho é da issue 15 e, até lá, cada chamada avisa que falta.
    /// </summary>
    public class HidExplodida
    {
        private readonly Document _doc;
        public HidExplodida(Document doc) { _doc = doc; }

        public ViewDetailLevel Detalhe { get; set; } = ViewDetailLevel.Fine;
        public int Escala { get; set; } = 25;
        public string Orientacao { get; set; } = "Iso NE";

        public int GerarTodas(out View3D aberta, out string msg, out string relRot) => throw Falta();
        public string CriarTagsPendentes(out int tags) => throw Falta();
        public static string AjustarColunas(Document doc, int escala, bool dryRun) => throw Falta();
        public static string CensoPosCommit(Document doc) => throw Falta();

        private static NotImplementedException Falta() =>
            new NotImplementedException("Vistas explodidas ainda não implementadas (issue 15).");
    }
}
