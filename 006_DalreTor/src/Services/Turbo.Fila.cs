/*
 * Coordinates a sheet export split across several Revit processes, using plain files in one folder
 * per job. CriarJob captures the open document's state and the export options into job.txt. It
 * also writes one numbered queue file per sheet under fila. AbrirRevits launches extra Revit
 * processes, which read the job back through LerJob. Each worker claims a sheet in Pegar by
 * creating its .lock file exclusively, and Exportar finishes the sheet by writing a .ok file with
 * timings and errors. The launching session follows progress through LerResultados, EmAndamento
 * and Estados, can release a claim with Devolver, and stops workers by creating the cancelar
 * marker.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
namespace DalreTor.Services
{
    public static class Turbo
    {
        /// <summary>
        /// Invariant culture keeps numbers written to and parsed from the queue files independent
        /// of regional settings, e.g. 2.5 seconds is stored as "2.5" and never "2,5".
        /// </summary>
        static readonly CultureInfo INV = CultureInfo.InvariantCulture;
        /// <summary>
        /// Root folder under the user's local application data that holds one subfolder per job;
        /// LimparAntigos prunes it.
        /// </summary>
        public static string Raiz => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WelvoNix", "pranchas", "turbo");
        /// <summary>
        /// Writes one key=value per line, with LF endings and UTF-8 without BOM. CR and LF inside a
        /// value become spaces so each value stays on its own line, and a null value is written as
        /// empty. The text goes to arq.tmp first and takes the final name only after it has been
        /// fully written.
        /// </summary>
        static void GravarKv(string arq, IEnumerable<KeyValuePair<string, string>> kv)
        {
            var sb = new StringBuilder();
            foreach (var p in kv)
                sb.Append(p.Key).Append('=').Append((p.Value ?? "").Replace("\r", " ").Replace("\n", " ")).Append('\n');
            var tmp = arq + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            if (File.Exists(arq)) File.Delete(arq);
            File.Move(tmp, arq);
        }
        /// <summary>
        /// Reads the format GravarKv writes. A line splits at its first '=', so values may contain
        /// '='. Lines with no '=', or starting with '=', are skipped. Keys match regardless of
        /// case, and a repeated key keeps its last value.
        /// </summary>
        static Dictionary<string, string> LerKv(string arq)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var linha in File.ReadAllLines(arq, Encoding.UTF8))
            {
                int i = linha.IndexOf('=');
                if (i > 0) d[linha.Substring(0, i)] = linha.Substring(i + 1);
            }
            return d;
        }
        /// <summary>
        /// A missing key reads as empty string, which callers turn into false, empty text or an
        /// empty list.
        /// </summary>
        static string V(Dictionary<string, string> d, string k) => d.TryGetValue(k, out var v) ? v : "";
        static string B(bool b) => b ? "1" : "0";
        static KeyValuePair<string, string> P(string k, string v) => new KeyValuePair<string, string>(k, v);
        /// <summary>
        /// Clears week-old jobs, then creates a folder named after the current local time to the
        /// second. It records what a worker needs to reproduce this session: the model path, which
        /// user worksets are open, and which top-level links are unloaded. Options go to job.txt
        /// and each sheet to its own queue file.
        /// </summary>
        public static TurboJob CriarJob(Document doc, OpcoesExport o, string pastaPdf, string pastaDwg, List<FolhaInfo> folhas)
        {
            LimparAntigos();
            var job = new TurboJob
            {
                Pasta = Path.Combine(Raiz, DateTime.Now.ToString("yyyyMMdd-HHmmss")),
                Modelo = doc.PathName,
                Compartilhado = doc.IsWorkshared,
                Opcoes = o, PastaPdf = pastaPdf, PastaDwg = pastaDwg,
            };
            // Only the IDs of open user worksets are stored; a worker opens exactly these when it
            // loads the model.
            if (doc.IsWorkshared)
                job.WorksetsAbertos = new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset)
                    .Where(w => w.IsOpen).Select(w => w.Id.IntegerValue).ToList();
            foreach (RevitLinkType t in new FilteredElementCollector(doc).OfClass(typeof(RevitLinkType)))
            {
                // Nested links are skipped, and a link type whose load check throws is simply not
                // recorded.
                try { if (!t.IsNestedLink && !RevitLinkType.IsLoaded(doc, t.Id)) job.VinculosDescarregados.Add(t.Id.Value); }
                catch { }
            }
            Directory.CreateDirectory(Path.Combine(job.Pasta, "fila"));
            GravarKv(Path.Combine(job.Pasta, "job.txt"), new[]
            {
                P("Modelo", job.Modelo), P("Compartilhado", B(job.Compartilhado)),
                P("WorksetsAbertos", string.Join(",", job.WorksetsAbertos)),
                P("VinculosDescarregados", string.Join(",", job.VinculosDescarregados)),
                P("Pdf", B(o.Pdf)), P("Dwg", B(o.Dwg)), P("Vetor", B(o.PdfVetor)),
                P("Cor", o.Cor.ToString()), P("Qualidade", o.Qualidade.ToString()),
                P("Ocultar", B(o.Ocultar)), P("SetupDwg", o.SetupDwg), P("DwgXref", B(o.DwgXref)),
                P("PastaPdf", pastaPdf), P("PastaDwg", pastaDwg),
            });
            // Queue files are numbered from 0001 in list order; the four-digit padding keeps
            // Pegar's ordinal name sort equal to list order for up to 9999 sheets.
            int n = 0;
            foreach (FolhaInfo f in folhas)
            {
                n++;
                GravarKv(Path.Combine(job.Pasta, "fila", n.ToString("0000") + ".txt"), new[]
                {
                    P("Uid", f.Folha.UniqueId), P("Numero", f.Numero), P("Nome", f.Nome), P("Arquivo", f.NomeArquivo),
                });
            }
            return job;
        }
        /// <summary>
        /// Deletes job folders created more than seven days before now. Any folder or listing that
        /// fails is left in place, so starting a new job never fails here.
        /// </summary>
        static void LimparAntigos()
        {
            try
            {
                if (!Directory.Exists(Raiz)) return;
                foreach (var d in new DirectoryInfo(Raiz).GetDirectories())
                    if (d.CreationTime < DateTime.Now.AddDays(-7)) { try { d.Delete(true); } catch { } }
            }
            catch { }
        }
        /// <summary>
        /// Inverse of the job.txt written by CriarJob; flags are true only for the exact text "1".
        /// Cor and Qualidade change only if the stored enum name parses; otherwise they keep
        /// whatever OpcoesExport starts with. The ID lists drop empty entries, so an empty value
        /// gives an empty list, while a malformed number makes the parse throw.
        /// </summary>
        public static TurboJob LerJob(string pasta)
        {
            var d = LerKv(Path.Combine(pasta, "job.txt"));
            var o = new OpcoesExport
            {
                Pdf = V(d, "Pdf") == "1", Dwg = V(d, "Dwg") == "1", PdfVetor = V(d, "Vetor") == "1",
                Ocultar = V(d, "Ocultar") == "1", SetupDwg = V(d, "SetupDwg"), DwgXref = V(d, "DwgXref") == "1",
            };
            if (Enum.TryParse(V(d, "Cor"), out ColorDepthType c)) o.Cor = c;
            if (Enum.TryParse(V(d, "Qualidade"), out PDFExportQualityType q)) o.Qualidade = q;
            return new TurboJob
            {
                Pasta = pasta, Modelo = V(d, "Modelo"), Compartilhado = V(d, "Compartilhado") == "1", Opcoes = o,
                PastaPdf = V(d, "PastaPdf"), PastaDwg = V(d, "PastaDwg"),
                WorksetsAbertos = V(d, "WorksetsAbertos").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => int.Parse(s, INV)).ToList(),
                VinculosDescarregados = V(d, "VinculosDescarregados").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => long.Parse(s, INV)).ToList(),
            };
        }
        static string Fila(TurboJob job) => Path.Combine(job.Pasta, "fila");
        /// <summary>
        /// Claims the first unfinished sheet in queue order for process pid, or returns null when
        /// none is left. The existence checks only skip known work; the actual claim is the
        /// FileMode.CreateNew lock. That lock throws IOException when another process created the
        /// same file first, so among racing workers only one obtains the sheet. The lock holds the
        /// claimant's PID, which EmAndamento reads back.
        /// </summary>
        public static TurboFolha Pegar(TurboJob job, int pid)
        {
            foreach (string arq in Directory.GetFiles(Fila(job), "*.txt").OrderBy(a => a, StringComparer.Ordinal))
            {
                string chave = Path.GetFileNameWithoutExtension(arq), lock_ = Path.Combine(Fila(job), chave + ".lock");
                string ok = Path.Combine(Fila(job), chave + ".ok");
                if (File.Exists(ok) || File.Exists(lock_)) continue;
                try
                {
                    using (var fs = new FileStream(lock_, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        var bytes = Encoding.ASCII.GetBytes(pid.ToString(INV));
                        fs.Write(bytes, 0, bytes.Length);
                    }
                }
                catch (IOException) { continue; }
                var d = LerKv(arq);
                return new TurboFolha { Chave = chave, Uid = V(d, "Uid"), Numero = V(d, "Numero"), Nome = V(d, "Nome"), Arquivo = V(d, "Arquivo") };
            }
            return null;
        }
        /// <summary>
        /// Exports one claimed sheet to PDF and/or DWG as the job options request, collecting every
        /// failure message instead of stopping. The sheet is found by UniqueId in the document this
        /// worker opened. The result goes to the sheet's .ok file, which marks it done for Pegar
        /// and EmAndamento even when Erro is not empty.
        /// </summary>
        public static TurboResultado Exportar(Document doc, TurboJob job, TurboFolha t, int pid)
        {
            var r = new TurboResultado { Chave = t.Chave, Pid = pid };
            var erros = new List<string>();
            try
            {
                var folha = doc.GetElement(t.Uid) as ViewSheet;
                if (folha == null) erros.Add("a folha não existe no arquivo salvo");
                else
                {
                    var info = new FolhaInfo { Folha = folha, Numero = t.Numero, Nome = t.Nome, NomeArquivo = t.Arquivo };
                    if (job.Opcoes.Pdf)
                    {
                        var sw = Stopwatch.StartNew();
                        if (!Exportador.Pdf(doc, info, job.PastaPdf, job.Opcoes, out var m)) erros.Add("PDF: " + m);
                        r.SegPdf = sw.Elapsed.TotalSeconds;
                    }
                    if (job.Opcoes.Dwg)
                    {
                        var sw = Stopwatch.StartNew();
                        // A failed DWG export is tried once more after a three-second pause;
                        // SegDwg covers both attempts and the pause.
                        if (!Exportador.Dwg(doc, info, job.PastaDwg, job.Opcoes, out var m))
                        {
                            System.Threading.Thread.Sleep(3000);
                            if (!Exportador.Dwg(doc, info, job.PastaDwg, job.Opcoes, out m)) erros.Add("DWG: " + m);
                        }
                        r.SegDwg = sw.Elapsed.TotalSeconds;
                    }
                }
            }
            catch (Exception ex) { erros.Add(ex.Message); }
            // Errors are joined with " | "; an empty Erro means every requested format succeeded.
            r.Erro = string.Join(" | ", erros);
            GravarKv(Path.Combine(Fila(job), t.Chave + ".ok"), new[]
            {
                P("Pid", r.Pid.ToString(INV)), P("SegPdf", r.SegPdf.ToString("0.0", INV)),
                P("SegDwg", r.SegDwg.ToString("0.0", INV)), P("Erro", r.Erro),
            });
            return r;
        }
        /// <summary>
        /// Collects every .ok file keyed by its queue key, e.g. "0003". Numbers that don't parse
        /// become 0, and a file that throws while being read is left out.
        /// </summary>
        public static Dictionary<string, TurboResultado> LerResultados(TurboJob job)
        {
            var r = new Dictionary<string, TurboResultado>();
            foreach (string arq in Directory.GetFiles(Fila(job), "*.ok"))
            {
                try
                {
                    var d = LerKv(arq);
                    string chave = Path.GetFileNameWithoutExtension(arq);
                    r[chave] = new TurboResultado
                    {
                        Chave = chave, Pid = int.TryParse(V(d, "Pid"), out var pid) ? pid : 0,
                        SegPdf = double.TryParse(V(d, "SegPdf"), NumberStyles.Float, INV, out var p) ? p : 0,
                        SegDwg = double.TryParse(V(d, "SegDwg"), NumberStyles.Float, INV, out var g) ? g : 0,
                        Erro = V(d, "Erro"),
                    };
                }
                catch { }
            }
            return r;
        }
        /// <summary>
        /// Lists sheets that are claimed but have no .ok yet, with the PID stored in the lock and
        /// the lock's creation time as the start. A lock that can't be read or parsed is skipped,
        /// e.g. one still held open by its creator.
        /// </summary>
        public static Dictionary<string, (int Pid, DateTime Desde)> EmAndamento(TurboJob job)
        {
            var r = new Dictionary<string, (int, DateTime)>();
            foreach (string arq in Directory.GetFiles(Fila(job), "*.lock"))
            {
                string chave = Path.GetFileNameWithoutExtension(arq);
                if (File.Exists(Path.Combine(Fila(job), chave + ".ok"))) continue;
                try { r[chave] = (int.Parse(File.ReadAllText(arq).Trim(), INV), File.GetCreationTime(arq)); } catch { }
            }
            return r;
        }
        /// <summary>
        /// Deleting the lock lets Pegar hand the sheet out again, unless its .ok already exists.
        /// </summary>
        public static void Devolver(TurboJob job, string chave)
        {
            try { File.Delete(Path.Combine(Fila(job), chave + ".lock")); } catch { }
        }
        /// <summary>
        /// Workers check Cancelado before opening the model and before each claim, so a sheet
        /// already being exported still finishes.
        /// </summary>
        public static void PedirCancelamento(TurboJob job)
        {
            try { File.WriteAllText(Path.Combine(job.Pasta, "cancelar"), DateTime.Now.ToString("s")); } catch { }
        }
        public static bool Cancelado(string pasta) => File.Exists(Path.Combine(pasta, "cancelar"));
        /// <summary>
        /// Maps each worker PID, taken from the text after the first '-' in names like
        /// trabalhador-1234.estado, to the last state that worker wrote.
        /// </summary>
        public static Dictionary<int, string> Estados(TurboJob job)
        {
            var r = new Dictionary<int, string>();
            foreach (string arq in Directory.GetFiles(job.Pasta, "trabalhador-*.estado"))
            {
                try
                {
                    var nome = Path.GetFileNameWithoutExtension(arq);
                    r[int.Parse(nome.Substring(nome.IndexOf('-') + 1), INV)] = File.ReadAllText(arq).Trim();
                }
                catch { }
            }
            return r;
        }
        /// <summary>
        /// Starts quantos new instances of the running executable, passing the current language
        /// switch. Each instance learns its job folder from an environment variable. Both variables
        /// are removed first, so only the one chosen here reaches the child. On the first start
        /// failure the loop stops, and the processes already started are returned with the message
        /// in erro.
        /// </summary>
        public static List<Process> AbrirRevits(TurboJob job, int quantos, out string erro)
        {
            erro = ""; var procs = new List<Process>();
            string exe = Process.GetCurrentProcess().MainModule.FileName;
            string args = ArgumentosRevit();
            // An empty Assembly.Location means the assembly was loaded from bytes; the worker is
            // then pointed through SOLVANIA_WORKER at the DLL file found in the loader's config.
            string dllDev = string.IsNullOrEmpty(typeof(Turbo).Assembly.Location) ? DllDev() : null;
            if (string.IsNullOrEmpty(typeof(Turbo).Assembly.Location) && dllDev == null)
            { erro = "não achei a DLL das Pranchas no solvania.txt"; return procs; }
            for (int i = 0; i < quantos; i++)
            {
                try
                {
                    var psi = new ProcessStartInfo(exe, args)
                    {
                        UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
                        WindowStyle = ProcessWindowStyle.Minimized,
                    };
                    psi.EnvironmentVariables.Remove("SOLVANIA_WORKER");
                    psi.EnvironmentVariables.Remove("RALNETIX_PRANCHAS_TURBO");
                    // The SOLVANIA_WORKER value packs DLL path, worker type, method name and job
                    // folder, separated by '|'.
                    if (dllDev != null)
                        psi.EnvironmentVariables["SOLVANIA_WORKER"] =
                            dllDev + "|" + typeof(TurboTrabalhador).FullName + "|Rodar|" + job.Pasta;
                    else
                        psi.EnvironmentVariables["RALNETIX_PRANCHAS_TURBO"] = job.Pasta;
                    procs.Add(Process.Start(psi));
                }
                catch (Exception ex) { erro = ex.Message; break; }
            }
            return procs;
        }
        /// <summary>
        /// Copies a /language switch and its value from this process's command line, e.g.
        /// "/language ENU" yields "/language ENU /nosplash". The loop stops one short of the end so
        /// args[i+1] always exists, and if the switch repeats, the last one wins.
        /// </summary>
        static string ArgumentosRevit()
        {
            var args = Environment.GetCommandLineArgs();
            string idioma = "";
            for (int i = 1; i < args.Length - 1; i++)
                if (args[i].Equals("/language", StringComparison.OrdinalIgnoreCase)) idioma = "/language " + args[i + 1] + " ";
            return idioma + "/nosplash";
        }
        /// <summary>
        /// Finds the loaded SolvaNiaLoader assembly by name and, through reflection, calls the
        /// static Load of its SolvaNia.DevConfig type. The entry whose Comando equals
        /// PranchasCommand's full name supplies the DLL path, returned only if that file exists.
        /// Any missing piece or exception yields null.
        /// </summary>
        static string DllDev()
        {
            try
            {
                var ass = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "SolvaNiaLoader");
                var cfgs = ass?.GetType("SolvaNia.DevConfig")?.GetMethod("Load")?.Invoke(null, null) as System.Collections.IEnumerable;
                if (cfgs == null) return null;
                foreach (object c in cfgs)
                {
                    var t = c.GetType();
                    if (t.GetProperty("Comando")?.GetValue(c) as string == typeof(DalreTor.PranchasCommand).FullName)
                    {
                        string dll = t.GetProperty("Dll")?.GetValue(c) as string;
                        return File.Exists(dll) ? dll : null;
                    }
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Managed layout of the Win32 MEMORYSTATUSEX structure; dwLength is preset to the
        /// structure's size, which GlobalMemoryStatusEx requires before filling the fields.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        class MEMORYSTATUSEX
        {
            public uint dwLength = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }
        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        static extern bool GlobalMemoryStatusEx([System.Runtime.InteropServices.In, System.Runtime.InteropServices.Out] MEMORYSTATUSEX m);
        /// <summary>
        /// Suggests how many extra Revit processes to start. Each is budgeted 1.6 times this
        /// process's working set, at least 4 GB, and 4 GB of free memory is held back. The count is
        /// capped at 4 and at a third of the logical processors, with a floor of 1. Example: 20 GB
        /// free, 3 GB working set and 12 processors give porRevit 4.8, floor(16/4.8)=3, min(4, 4,
        /// 1+3)=4. If the memory query fails, disponiveis stays 0 and the result is 1.
        /// </summary>
        public static (double DisponivelGb, double PorRevitGb, int Sugerido) Memoria()
        {
            double disponiveis = 0;
            try
            {
                var m = new MEMORYSTATUSEX();
                if (GlobalMemoryStatusEx(m)) disponiveis = m.ullAvailPhys / 1073741824.0;
            }
            catch { }
            double porRevit = Math.Max(4, Process.GetCurrentProcess().WorkingSet64 / 1073741824.0 * 1.6);
            double com_teto = Math.Floor((disponiveis - 4.0) / porRevit);
            int sugerido = (int)Math.Max(1, Math.Min(Math.Min(4, Environment.ProcessorCount / 3), 1 + (int)com_teto));
            return (disponiveis, porRevit, sugerido);
        }
    }
}
