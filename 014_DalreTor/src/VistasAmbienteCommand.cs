using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DalreTor.Models;
using DalreTor.Services;
using DalreTor.Views;

namespace DalreTor
{
    /// <summary>
    /// Vistas por ambiente: detecta os ambientes e seus elementos HID / SAN, deixa escolher os
    /// ambientes e a configuração na janela e gera as plantas e isométricos de cada um.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class VistasAmbienteCommand : IExternalCommand
    {
        internal const string TITULO = "Vistas por ambiente";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            // Without an active document there is no model to read, so the command stops before
            // building any config or detector.
            if (uiDoc == null) { TaskDialog.Show(TITULO, "Abra o projeto antes de rodar."); return Result.Cancelled; }
            Document doc = uiDoc.Document;

            var cfg = new DisciplinaConfig();
            var ambientes = new AmbienteDetector(doc, cfg).Detectar();
            if (ambientes.Count == 0)
            {
                TaskDialog.Show(TITULO, "Nenhum ambiente (Room ou Space) encontrado no modelo.");
                return Result.Cancelled;
            }

            // Escolher may replace the list, because the window can detect again with an edited
            // config. A false result means the dialog was not accepted, and then nothing is
            // generated.
            if (!Escolher(doc, cfg, ref ambientes, out bool planta, out bool iso)) return Result.Cancelled;

            // Only generation is wrapped here. Its exceptions set message, which Revit reports,
            // and end as Failed.
            try
            {
                return Gerar(doc, cfg, ambientes, planta, iso);
            }
            catch (Exception ex)
            {
                message = ex.Message;
                TaskDialog.Show(TITULO, $"Erro: {ex.Message}");
                return Result.Failed;
            }
        }

        /// <summary>
        /// Abre a janela (modal). Fica num método à parte, de modo que o resto do comando não
        /// dependa do WPF.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool Escolher(Document doc, DisciplinaConfig cfg, ref List<AmbienteInfo> ambientes, out bool planta, out bool iso)
        {
            // NoInlining keeps this body, and with it the window type, out of Execute when the JIT
            // compiles it. The callback detects again against the same document with whatever
            // config the window passes.
            var janela = new VistasAmbienteWindow(ambientes, cfg, c => new AmbienteDetector(doc, c).Detectar());
            bool ok = janela.ShowDialog() == true;
            // These are copied back even when the dialog is cancelled. Execute ignores them in
            // that case.
            ambientes = janela.Ambientes;
            planta = janela.GerarPlanta;
            iso = janela.GerarIso;
            return ok;
        }

        /// <summary>O que o botão Gerar da janela dispara: as vistas dos ambientes marcados e o relatório.</summary>
        internal static Result Gerar(Document doc, DisciplinaConfig cfg, IEnumerable<AmbienteInfo> ambientes, bool planta, bool iso)
        {
            var escolhidos = ambientes.Where(a => a.Selecionado).ToList();
            // If no ambiente is marked, the user is told, and no view or transaction is started.
            if (escolhidos.Count == 0)
            {
                TaskDialog.Show(TITULO, "Nenhum ambiente selecionado.");
                return Result.Cancelled;
            }

            var r = new ViewGenerator(doc, cfg).Gerar(escolhidos, planta, iso);
            TaskDialog.Show(TITULO, Relatorio(r));
            return Result.Succeeded;
        }

        private static string Relatorio(ViewGenerator.Resultado r)
        {
            var sb = new StringBuilder();
            sb.AppendLine($"Ambientes processados: {r.AmbientesProcessados}");
            sb.AppendLine($"Vistas criadas: {r.TotalVistas}  (plantas HID {r.PlantasHid}, SAN {r.PlantasSan}; isométricos HID {r.IsoHid}, SAN {r.IsoSan})");
            foreach (var v in r.VistasCriadas) sb.AppendLine("  • " + v);
            if (r.Avisos.Count > 0)
            {
                sb.AppendLine($"Avisos ({r.Avisos.Count}):");
                foreach (var a in r.Avisos) sb.AppendLine("  • " + a);
            }
            if (r.Erros.Count > 0)
            {
                sb.AppendLine($"Erros ({r.Erros.Count}):");
                foreach (var e in r.Erros) sb.AppendLine("  • " + e);
            }
            // TrimEnd drops the newline left by the last AppendLine, so the dialog ends without a
            // blank line.
            return sb.ToString().TrimEnd();
        }
    }
}
