/*
 * Collects the document's real sheets into FolhaInfo records, builds and de-duplicates their
 * output file names, and exports each sheet to PDF or DWG through the Revit API. Folhas fills in
 * the number, name, revision, title block type and paper size. Nome expands the naming pattern
 * into a string the caller assigns to NomeArquivo. Desempatar reads NomeArquivo, so the names must
 * be assigned before it runs. Pdf and Dwg both delete any earlier file of the same name, export,
 * check the disk for the result and move it to the final name. They report failures as text in
 * erro instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace DalreTor.Services
{
    // --- Seleccao e exportacao de pranchas PDF/DWG ------------------------------------
    public class FolhaInfo
    {
        public ViewSheet Folha;
        public string Numero = "", Nome = "", Revisao = "";
        public string Carimbo = "";            // nome do tipo do titleblock
        /// <summary>
        /// Either a standard A-series name or the rounded millimetre size, such as "900×600"; it
        /// stays empty when the sheet has no title block or its size parameters are missing or
        /// zero.
        /// </summary>
        public string Tamanho = "";           // A1, A0, ... pela largura/altura do carimbo
        /// <summary>
        /// Base name without extension: Pdf and Dwg append ".pdf" or ".dwg", and Desempatar may add
        /// a " (n)" suffix.
        /// </summary>
        public string NomeArquivo = "";        // preenchido pelo padrao de nome
        public bool NomeEditado;               // o usuario ja ajustou esse nome
        public bool Marcada = true;
        public string Situacao = "";
        public double SegPdf, SegDwg;
    }

    public class OpcoesExport
    {
        public bool Pdf = true, Dwg = true;
        public bool PdfVetor = true;                       // false = rasterizado
        public ColorDepthType Cor = ColorDepthType.Color;
        /// <summary>
        /// Also picks RasterQuality in Pdf, by the enum's underlying order: DPI600 and above maps
        /// to Presentation, DPI300 and above to High, and anything lower to Medium.
        /// </summary>
        public PDFExportQualityType Qualidade = PDFExportQualityType.DPI600;
        public bool Ocultar = true;                        // esconder referencias/recortes
        /// <summary>
        /// Dwg treats this label the same as a blank value, and either one makes it use a fresh
        /// DWGExportOptions.
        /// </summary>
        public string SetupDwg = "";                       // vazio = padrao do Revit
        /// <summary>
        /// Nome expands the keys {Número}, {Nome}, {Revisão}, {Projeto}, {NúmeroProjeto}, {Arquivo}
        /// and {Data}, matched without regard to case, plus {P:parameter}.
        /// </summary>
        public string Padrao = "{Número}-{Nome}";
        public string Pasta = "";
        public bool SubPastas = true;
        public bool DwgXref = false;    // vistas do DWG nao mescladas (xref)
        public int Sessoes = 0;
    }

    // Logica sem UI: coletar, nomear, exportar.
    public static class Exportador
    {
        /// <summary>
        /// Display label for the choice of no named setup; Dwg treats it like an empty SetupDwg.
        /// </summary>
        public const string SETUP_PADRAO = "(padrão do Revit)";

        /// <summary>
        /// Title blocks are indexed once by owner view, so each sheet costs a dictionary lookup
        /// rather than a new collector. When a sheet holds several title blocks, only the first one
        /// the collector returned is used. The list is sorted by ChaveNatural of the number, then
        /// by name, so "A-9" comes before "A-10" because their keys are "A-00000009" and
        /// "A-00000010".
        /// </summary>
        public static List<FolhaInfo> Folhas(Document doc)
        {
            // Carimbo por vista (prancha), feito uma vez
            var carimboPorVista = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_TitleBlocks)
                .WhereElementIsNotElementType().Cast<FamilyInstance>()
                .GroupBy(c => c.OwnerViewId).ToDictionary(g => g.Key, g => g.First());

            var lista = new List<FolhaInfo>();
            foreach (ViewSheet s in new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>())
            {
                if (s.IsPlaceholder || s.IsTemplate) continue;
                var f = new FolhaInfo
                {
                    Folha = s,
                    Numero = s.SheetNumber ?? "",
                    Nome = s.Name ?? "",
                    Revisao = s.get_Parameter(BuiltInParameter.SHEET_CURRENT_REVISION)?.AsString() ?? ""
                };
                if (carimboPorVista.TryGetValue(s.Id, out var cb))
                {
                    f.Carimbo = cb.Symbol?.Name ?? "";
                    // Tamanho pelos parametros de largura/altura da instancia do carimbo (pes -> mm)
                    double w = cb.get_Parameter(BuiltInParameter.SHEET_WIDTH)?.AsDouble() ?? 0;
                    double h = cb.get_Parameter(BuiltInParameter.SHEET_HEIGHT)?.AsDouble() ?? 0;
                    // SHEET_WIDTH and SHEET_HEIGHT come in feet, and 304.8 converts them to mm:
                    // for example, 2.7592 ft × 304.8 ≈ 841 mm.
                    f.Tamanho = Tamanho(w * 304.8, h * 304.8);
                }
                lista.Add(f);
            }
            // Numeracao natural: 0001 ... 0009 ... 0100 ... 0200 ... 0211
            return lista.OrderBy(i => ChaveNatural(i.Numero)).ThenBy(i => i.Nome).ToList();
        }

        // Numero ordenado pelo valor, nao pelo caractere: "0200" > "0100" > "0009" > "0001".
        // Digitos viram campo fixo de 8 chars
        static string ChaveNatural(string s) =>
            Regex.Replace(s ?? "", "\\d+", m => m.Value.PadLeft(8, '0'));

        static string Tamanho(double wmm, double hmm)
        {
            // Missing parameters arrive here as 0, so a sheet without a usable size gets an empty
            // label.
            if (wmm <= 0 || hmm <= 0) return "";
            // Comparing the longer side with the longer standard side lets portrait and landscape
            // both match: 594×841 gives lo 841 and sh 594, and so "A1".
            double lo = Math.Max(wmm, hmm), sh = Math.Min(wmm, hmm);
            // Each side may differ from the standard by up to 3 mm, so 1190×840 still counts as
            // A0.
            foreach (var (nome, bw, bh) in new[] { ("A0", 1189, 841), ("A1", 841, 594), ("A2", 594, 420), ("A3", 420, 297), ("A4", 297, 210) })
                if (Math.Abs(lo - bw) <= 3 && Math.Abs(sh - bh) <= 3) return nome;
            // Unmatched sizes keep the original width×height order, so 900×600 gives "900×600".
            return $"{Math.Round(wmm)}×{Math.Round(hmm)}";
        }

        /// <summary>
        /// Expands padrao in two passes: each {P:Parameter} is first replaced by the sheet
        /// parameter's text, then plain {Key} tokens come from campos. Unknown keys stay in the
        /// text as written, and the result goes through Limpar. Example: "{Número}-{Nome}" with
        /// 0101 and "Planta: Térreo" gives "0101-Planta_ Térreo", since ':' is not allowed in file
        /// names.
        /// </summary>
        public static string Nome(Document doc, FolhaInfo f, string padrao)
        {
            padrao = padrao ?? "";
            var pi = doc.ProjectInformation;
            // Accented and unaccented spellings map to the same value, and the comparer ignores
            // case, so {numero} also works. Data is today's date, not a sheet value.
            var campos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Número"] = f.Numero, ["Numero"] = f.Numero, ["Nome"] = f.Nome,
                ["Revisão"] = f.Revisao, ["Revisao"] = f.Revisao,
                ["Projeto"] = pi?.Name ?? "", ["NúmeroProjeto"] = pi?.Number ?? "", ["NumeroProjeto"] = pi?.Number ?? "",
                ["Arquivo"] = doc.Title ?? "", ["Data"] = DateTime.Now.ToString("yyyy-MM-dd")
            };
            // {P:NomeDoParametro} le parametro da prancha: texto direto, ou valor formatado nos outros tipos
            string nome = Regex.Replace(padrao, @"\{P:([^}]+)\}", m =>
            {
                var p = f.Folha.LookupParameter(m.Groups[1].Value.Trim());
                // A missing or empty parameter yields an empty string rather than leaving the raw
                // token.
                if (p == null || !p.HasValue) return "";
                // For storage types other than text, AsValueString gives the value as Revit
                // formats it for display, not the raw internal number.
                return p.StorageType == StorageType.String ? (p.AsString() ?? "") : (p.AsValueString() ?? "");
            });
            return Limpar(Regex.Replace(nome, @"\{([^}:]+)\}", m => campos.TryGetValue(m.Groups[1].Value.Trim(), out var v) ? v : m.Value));
        }

        /// <summary>
        /// Turns any text into a usable file name: invalid characters become '_', runs of
        /// whitespace collapse to one space, the ends are trimmed and trailing dots are dropped. If
        /// nothing remains, as with "  . ", it returns "prancha", so the result is never empty.
        /// </summary>
        public static string Limpar(string s)
        {
            var sb = new StringBuilder();
            var inval = new HashSet<char>(Path.GetInvalidFileNameChars());
            foreach (char ch in s ?? "") sb.Append(inval.Contains(ch) ? '_' : ch);
            s = Regex.Replace(sb.ToString(), @"\s+", " ").Trim().TrimEnd('.');
            return s.Length == 0 ? "prancha" : s;
        }

        /// <summary>
        /// Appends " (n)" to later repeats of a file name, compared without regard to case and in
        /// list order: A, A, a, B become A, A (2), a (3), B. The first occurrence keeps its name.
        /// </summary>
        public static void Desempatar(List<FolhaInfo> folhas)
        {
            var usados = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in folhas)
            {
                string b = f.NomeArquivo;
                if (usados.TryGetValue(b, out int n)) { usados[b] = n + 1; f.NomeArquivo = $"{b} ({n + 1})"; }
                else usados[b] = 1;
            }
        }

        /// <summary>
        /// Returns an empty list when Revit cannot supply the named DWG setups, so callers get
        /// neither an exception nor null.
        /// </summary>
        public static List<string> SetupsDwg(Document doc)
        {
            try { return BaseExportOptions.GetPredefinedSetupNames(doc).ToList(); }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// Maps each saved sheet set to the ids of its views, sorted by name without regard to
        /// case. An exception stops the scan and returns the sets read so far.
        /// </summary>
        public static List<(string nome, HashSet<ElementId> folhas)> Conjuntos(Document doc)
        {
            var r = new List<(string, HashSet<ElementId>)>();
            try
            {
                foreach (ViewSheetSet v in new FilteredElementCollector(doc).OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>())
                {
                    var ids = new HashSet<ElementId>();
                    foreach (View vw in v.Views) ids.Add(vw.Id);
                    r.Add((v.Name, ids));
                }
            }
            catch { }
            return r.OrderBy(x => x.Item1, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        // --- PDF pela API (sem dialogo, sem mexer na selecao do usuario) ---

        public static bool Pdf(Document doc, FolhaInfo f, string pasta, OpcoesExport o, out string erro)
        {
            // Revit writes under a random temporary name, and the file is moved to the final name
            // only after the export reports success and the file is found. It returns false with a
            // message in erro when the old file cannot be deleted, Revit reports failure, the
            // temporary file is missing, or any call throws.
            erro = "";
            try
            {
                string arquivo = Path.Combine(pasta, f.NomeArquivo + ".pdf");
                // Deleting first also matters for File.Move below, which fails when the
                // destination already exists.
                if (!ApagarAntigo(arquivo, out erro)) return false;
                // Grava com um nome de trabalho e renomeia para o nome final depois
                string orig = "ralnetix_tmp_" + Guid.NewGuid().ToString("N").Substring(0, 12);
                // Path where the combined PDF named by FileName is expected to appear.
                string tmp = Path.Combine(pasta, orig + ".pdf");
                // Combine puts the sheet into the single file named by FileName; zoom is fixed at
                // 100%, centred on the default paper.
                var po = new PDFExportOptions
                {
                    Combine = true, FileName = orig,
                    PaperFormat = ExportPaperFormat.Default, PaperPlacement = PaperPlacementType.Center, ZoomType = ZoomType.Zoom, ZoomPercentage = 100,
                    ColorDepth = o.Cor,
                    AlwaysUseRaster = !o.PdfVetor,
                    ExportQuality = o.Qualidade,
                    RasterQuality = o.Qualidade >= PDFExportQualityType.DPI600 ? RasterQualityType.Presentation
                                    : o.Qualidade >= PDFExportQualityType.DPI300 ? RasterQualityType.High : RasterQualityType.Medium,
                    MaskCoincidentLines = false, ReplaceHalftoneWithThinLines = false,
                    // Ocultar: esconde recortes, planos de referencia, caixas de escopo e etiquetas sem referencia
                    HideCropBoundaries = o.Ocultar, HideReferencePlane = o.Ocultar, HideScopeBoxes = o.Ocultar,
                    HideUnreferencedViewTags = o.Ocultar, ViewLinksInBlue = false
                };
                bool ok = doc.Export(pasta, new List<ElementId> { f.Folha.Id }, po);
                if (!ok) { erro = "o Revit não exportou o PDF"; return false; }
                // Novos lists the PDFs written in the last minute, so the message shows what Revit
                // produced instead.
                if (!File.Exists(tmp)) { erro = "o PDF não apareceu na pasta" + Novos(pasta, ".pdf"); return false; }
                File.Move(tmp, arquivo);
                return true;
            }
            catch (Exception x) { erro = x.Message; return false; }
        }

        // Lista ate 3 arquivos com essa extensao gravados na pasta no ultimo minuto
        static string Novos(string pasta, string ext)
        {
            try
            {
                // One-minute window back from now. The result looks like " (saiu: a.pdf, b.pdf)"
                // with the newest first, or is empty, and any I/O error also gives an empty string
                // so the caller's message still builds.
                var corte = DateTime.Now.AddMinutes(-1);
                var nomes = new DirectoryInfo(pasta).GetFiles("*" + ext)
                    .Where(a => a.LastWriteTime >= corte).OrderByDescending(a => a.LastWriteTime)
                    .Take(3).Select(a => a.Name).ToList();
                return nomes.Count == 0 ? "" : " (saiu: " + string.Join(", ", nomes) + ")";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Uses the chosen DWG setup, or default options when none is chosen or it cannot be
        /// loaded. After the export it accepts either the expected name or that name with a second
        /// ".dwg", renaming the latter.
        /// </summary>
        public static bool Dwg(Document doc, FolhaInfo f, string pasta, OpcoesExport o, out string erro)
        {
            erro = "";
            try
            {
                string arquivo = Path.Combine(pasta, f.NomeArquivo + ".dwg");
                if (!ApagarAntigo(arquivo, out erro)) return false;
                DWGExportOptions dopt = null;
                // A named setup that fails to load falls back silently to default options.
                if (!string.IsNullOrWhiteSpace(o.SetupDwg) && o.SetupDwg != SETUP_PADRAO)
                    try { dopt = DWGExportOptions.GetPredefinedOptions(doc, o.SetupDwg); } catch { dopt = null; }
                dopt = dopt ?? new DWGExportOptions();
                // Vistas nao mescladas: as referencias saem como xref em arquivos a parte
                dopt.MergedViews = !o.DwgXref;
                // Nome com ponto: acrescenta ".dwg" para o Revit nao tomar o resto como extensao
                string nomeExp = f.NomeArquivo.Contains(".") ? f.NomeArquivo + ".dwg" : f.NomeArquivo;
                // For "0101-Corte A.B" the name passed is "0101-Corte A.B.dwg", which matches the
                // expected file "0101-Corte A.B.dwg".
                bool ok = doc.Export(pasta, nomeExp, new List<ElementId> { f.Folha.Id }, dopt);
                if (!ok) { erro = "o Revit não exportou o DWG"; return false; }
                if (File.Exists(arquivo)) return true;
                // Covers an export that added .dwg to a name already ending in .dwg, giving
                // "x.dwg.dwg".
                if (File.Exists(arquivo + ".dwg")) { File.Move(arquivo + ".dwg", arquivo); return true; }
                erro = "o DWG não apareceu na pasta com o nome esperado" + Novos(pasta, ".dwg"); return false;
            }
            catch (Exception x) { erro = x.Message; return false; }
        }

        /// <summary>
        /// A missing file counts as success; any deletion failure gets the same message about the
        /// file being open in another program.
        /// </summary>
        static bool ApagarAntigo(string arquivo, out string erro)
        {
            erro = "";
            if (!File.Exists(arquivo)) return true;
            try { File.Delete(arquivo); return true; }
            catch { erro = "o arquivo antigo está aberto em outro programa (feche o leitor de PDF/CAD)"; return false; }
        }

        // Tempo legivel: segundos com uma casa, ou min/h
        readonly static System.Globalization.CultureInfo PT = System.Globalization.CultureInfo.GetCultureInfo("pt-BR");
        /// <summary>
        /// Formats with pt-BR, so the decimal separator is a comma: 42.36 gives "42,4 s", 125 gives
        /// "2 min 05 s" and 3725 gives "1 h 02 min".
        /// </summary>
        public static string Seg(double s) => s < 60 ? s.ToString("0.0", PT) + " s"
            : s < 3600 ? $"{(int)(s / 60)} min {(int)(s % 60):00} s" : $"{(int)(s / 3600)} h {(int)(s % 3600 / 60):00} min";
    }
}
