/*
 * Runs inside each extra Revit process started by Turbo.AbrirRevits and drains the shared job
 * queue. Rodar stores the job folder and hooks dialog and idle events. On the first idle, AoOcioso
 * opens the model the way the main session had it. Trabalhar then claims sheets with Turbo.Pegar
 * and exports them with Turbo.Exportar until the queue is empty or cancellation is requested.
 * Progress goes to a per-PID log and state file in the job folder, and the process is killed when
 * the work ends or fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
namespace DalreTor.Services
{
    public static class TurboTrabalhador
    {
        /// <summary>
        /// This process's ID, which is written into its locks and names its log and state files.
        /// </summary>
        static readonly int PID = Process.GetCurrentProcess().Id;
        /// <summary>
        /// Makes Rodar run once per process, so the events are never subscribed twice.
        /// </summary>
        static bool _iniciado;
        static string _pasta = "";
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        public static void Rodar(UIControlledApplication uiapp, Autodesk.Revit.ApplicationServices.Application app, string pastaJob)
        {
            if (_iniciado) return;
            _iniciado = true;
            _pasta = pastaJob;
            Log("Revit extra iniciado (PID " + PID + ")");
            Estado("iniciando");
            try { ShowWindow(uiapp.MainWindowHandle, 6); } catch { }
            uiapp.DialogBoxShowing += AoMostrarDialogo;
            uiapp.Idling += AoOcioso;
        }
        /// <summary>
        /// The handler detaches itself first, so the whole job runs in a single idle call. The
        /// finally kills the process whether the work returned or threw, so a worker never stays
        /// open afterwards.
        /// </summary>
        static void AoOcioso(object sender, IdlingEventArgs e)
        {
            var uiapp = (UIApplication)sender;
            uiapp.Idling -= AoOcioso;
            try
            {
                uiapp.Application.FailuresProcessing += AoProcessarFalhas;
                Trabalhar(uiapp.Application);
            }
            catch (Exception ex) { Log("ERRO: " + ex); Estado("erro: " + ex.Message); }
            finally
            {
                Log("fechando este Revit");
                Process.GetCurrentProcess().Kill();
            }
        }
        static void Trabalhar(Autodesk.Revit.ApplicationServices.Application app)
        {
            var job = Turbo.LerJob(_pasta);
            if (Turbo.Cancelado(_pasta)) { Estado("cancelado antes de abrir"); return; }
            Estado("abrindo o modelo");
            var sw = Stopwatch.StartNew();
            Document doc = Abrir(app, job);
            Log(string.Format("modelo aberto em {0:0} s: {1}", sw.Elapsed.TotalSeconds, doc.Title));
            int feitas = 0;
            // Cancellation is checked before each claim, so the sheet in progress completes and
            // gets its .ok file.
            while (!Turbo.Cancelado(_pasta))
            {
                var t = Turbo.Pegar(job, PID);
                if (t == null) break;
                Estado("exportando " + t.Numero);
                var r = Turbo.Exportar(doc, job, t, PID);
                feitas++;
                Log(string.Format("folha {0} {1}: PDF {2:0.0} s, DWG {3:0.0} s{4}",
                    t.Chave, t.Numero, r.SegPdf, r.SegDwg, r.Erro.Length > 0 ? " · ERRO " + r.Erro : ""));
            }
            Estado(string.Format("terminou ({0} folha(s))", feitas));
            try { doc.Close(false); } catch { }
        }
        /// <summary>
        /// Opens the saved model detached from central with worksets preserved, opening only the
        /// workset IDs recorded by CriarJob. It then unloads each recorded link that loaded here; a
        /// link that fails is logged and skipped.
        /// </summary>
        static Document Abrir(Autodesk.Revit.ApplicationServices.Application app, TurboJob job)
        {
            var mp = ModelPathUtils.ConvertUserVisiblePathToModelPath(job.Modelo);
            var o = new OpenOptions { Audit = false, AllowOpeningLocalByWrongUser = true };
            Document doc;
            if (job.Compartilhado)
            {
                o.DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets;
                var cfg = new WorksetConfiguration(WorksetConfigurationOption.CloseAllWorksets);
                cfg.Open(job.WorksetsAbertos.Select(i => new WorksetId(i)).ToList());
                o.SetOpenWorksetsConfiguration(cfg);
            }
            doc = app.OpenDocumentFile(mp, o);
            foreach (long id in job.VinculosDescarregados)
            {
                try
                {
                    if (doc.GetElement(new ElementId(id)) is RevitLinkType t && RevitLinkType.IsLoaded(doc, t.Id))
                    {
                        t.Unload(null);
                        Log("vínculo descarregado como na sessão principal: " + t.Name);
                    }
                }
                catch (Exception ex) { Log("não consegui descarregar o vínculo " + id + ": " + ex.Message); }
            }
            return doc;
        }
        static void AoMostrarDialogo(object sender, DialogBoxShowingEventArgs e)
        {
            string id = e.DialogId ?? "";
            string msg = (e as TaskDialogShowingEventArgs)?.Message ?? (e as MessageBoxShowingEventArgs)?.Message ?? "";
            // Dialogs whose ID mentions Unresolved_References are answered Yes and all others OK,
            // so none waits for input in the minimized worker; each answer is logged.
            int resposta = id.IndexOf("Unresolved_References", StringComparison.OrdinalIgnoreCase) >= 0
                ? (int)TaskDialogResult.Yes : (int)TaskDialogResult.Ok;
            Log(string.Format("diálogo '{0}': {1} → resposta {2}", id, msg, resposta));
            try { e.OverrideResult(resposta); } catch (Exception ex) { Log("não consegui responder o diálogo: " + ex.Message); }
        }
        /// <summary>
        /// Deletes every warning during failure processing so warnings raised while exporting are
        /// dismissed without input.
        /// </summary>
        static void AoProcessarFalhas(object sender, FailuresProcessingEventArgs e)
        {
            try { e.GetFailuresAccessor().DeleteAllWarnings(); } catch { }
        }
        /// <summary>
        /// Appends timestamped lines to trabalhador-PID.log; write failures are ignored so logging
        /// never stops the export.
        /// </summary>
        static void Log(string t)
        {
            try { File.AppendAllText(Path.Combine(_pasta, "trabalhador-" + PID + ".log"), DateTime.Now.ToString("HH:mm:ss") + " " + t + Environment.NewLine, Encoding.UTF8); } catch { }
        }
        /// <summary>
        /// Overwrites the state file, so it holds only the latest state, which Turbo.Estados reads.
        /// </summary>
        static void Estado(string t)
        {
            try { File.WriteAllText(Path.Combine(_pasta, "trabalhador-" + PID + ".estado"), t, Encoding.UTF8); } catch { }
        }
    }
}
