/*
 * Bundles option flags, numeric settings and two lookup tables as public fields, with no methods.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace DalreTor.Services
{
    /// <summary>
    /// Opções da fiação.
    /// </summary>
    public sealed class OpcoesFiacao
    {
        public bool PelaFrente, PenteDps, PenteDpsSoEmbaixo, SemPenteDpsBaixo, SoInternas;
        /// <summary>
        /// These two start true, while the flags above start false.
        /// </summary>
        public bool SaidaPorBaixo = true, EntradaPorBaixo = true;
        /// <summary>
        /// Passo starts at 6, the other two at 0.
        /// </summary>
        public double Passo = 6, FolgaTerminal, TerminalAlemDoFio;

        /// <summary>
        /// Readonly fixes only the reference, so entries can still be added or removed.
        /// </summary>
        public readonly Dictionary<(string, int), int> Proibidos = new Dictionary<(string, int), int>();
        public readonly Dictionary<long, (string P0, int Nivel)> Trechos = new Dictionary<long, (string, int)>();
    }
}
