// Part of the stand-in for Revit's API (added for part 006): PDF and DWG export of sheets and views.
// No renderer is rebuilt: each export writes, under the name Revit would give, a small text file
// saying which sheet/view it holds and with which options.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public enum ColorDepthType { BlackLine = 0, GrayScale = 1, Color = 2 }
    public enum PDFExportQualityType { DPI72 = 72, DPI144 = 144, DPI300 = 300, DPI600 = 600, DPI1200 = 1200, DPI2400 = 2400, DPI4000 = 4000 }
    public enum RasterQualityType { Low = 0, Medium = 1, High = 2, Presentation = 3 }
    public enum ExportPaperFormat { Default = 0 }
    public enum PaperPlacementType { Center = 0, LowerLeft = 1 }
    public enum ZoomType { FitToPage = 0, Zoom = 1 }

    public abstract partial class BaseExportOptions
    {
        /// <summary>Names of the DWG export setups saved in the model.</summary>
        public static IList<string> GetPredefinedSetupNames(Document document) =>
            document.Elementos.OfType<ExportDWGSettings>().Select(s => s.Name).ToList();
    }

    public partial class PDFExportOptions : BaseExportOptions
    {
        public bool Combine { get; set; }
        public string FileName { get; set; }
        public ExportPaperFormat PaperFormat { get; set; }
        public PaperPlacementType PaperPlacement { get; set; }
        public ZoomType ZoomType { get; set; }
        public int ZoomPercentage { get; set; } = 100;
        public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
        public bool AlwaysUseRaster { get; set; }
        public PDFExportQualityType ExportQuality { get; set; } = PDFExportQualityType.DPI300;
        public RasterQualityType RasterQuality { get; set; } = RasterQualityType.High;
        public bool MaskCoincidentLines { get; set; }
        public bool ReplaceHalftoneWithThinLines { get; set; }
        public bool HideCropBoundaries { get; set; } = true;
        public bool HideReferencePlane { get; set; } = true;
        public bool HideScopeBoxes { get; set; } = true;
        public bool HideUnreferencedViewTags { get; set; }
        public bool ViewLinksInBlue { get; set; }
    }

    public partial class DWGExportOptions : BaseExportOptions
    {
        public DWGExportOptions() { }
        public bool MergedViews { get; set; }

        /// <summary>The options of a DWG setup saved in the model, or null when there is none by that name.</summary>
        public static DWGExportOptions GetPredefinedOptions(Document document, string setupName)
        {
            var s = document.Elementos.OfType<ExportDWGSettings>().FirstOrDefault(x => x.Name == setupName);
            return s == null ? null : new DWGExportOptions { MergedViews = s.Mesclar };
        }
    }

    /// <summary>A DWG export setup saved in the model ("mergedViews" in the model's JSON).</summary>
    public partial class ExportDWGSettings : Element
    {
        internal bool Mesclar;
        internal override void Ler(JsonObject o) { base.Ler(o); Mesclar = (bool?)o["mergedViews"] ?? false; }
        internal override void Gravar(JsonObject o) { base.Gravar(o); if (Mesclar) o["mergedViews"] = true; }
    }

    public partial class Document
    {
        public bool IsModelInCloud => false;

        private List<View> VistasExportaveis(ICollection<ElementId> ids, string pasta)
        {
            if (!Directory.Exists(pasta)) throw new Autodesk.Revit.Exceptions.ArgumentException($"A pasta '{pasta}' não existe.");
            if (ids == null || ids.Count == 0) throw new Autodesk.Revit.Exceptions.ArgumentException("Nenhuma vista para exportar.");
            return ids.Select(i => GetElement(i) is View v && v.CanBePrinted ? v
                : throw new Autodesk.Revit.Exceptions.ArgumentException($"{i} não é uma vista que se possa exportar.")).ToList();
        }

        private static string Descrever(View v) =>
            v is ViewSheet s ? $"folha {s.SheetNumber} - {s.Name}" : $"vista {v.ViewType} - {v.Name}";

        /// <summary>
        /// PDF of the views: with Combine one file "&lt;FileName&gt;.pdf" (the model's title when no
        /// name is given), else one file per view.
        /// </summary>
        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options)
        {
            var vistas = VistasExportaveis(viewIds, folder);
            string Opcoes() => $"cor {options.ColorDepth}, qualidade {options.ExportQuality}, raster {options.AlwaysUseRaster}";
            if (options.Combine)
            {
                string nome = string.IsNullOrEmpty(options.FileName) ? Title : options.FileName;
                File.WriteAllText(Path.Combine(folder, nome + ".pdf"),
                    "PDF (stand-in)\n" + string.Join("\n", vistas.Select(Descrever)) + "\n" + Opcoes() + "\n", Encoding.UTF8);
            }
            else
                foreach (var v in vistas)
                    File.WriteAllText(Path.Combine(folder, (options.FileName ?? Title) + " - " + Descrever(v).Replace(" - ", " ") + ".pdf"),
                        "PDF (stand-in)\n" + Descrever(v) + "\n" + Opcoes() + "\n", Encoding.UTF8);
            return true;
        }

        /// <summary>
        /// DWG of the views into "&lt;name&gt;.dwg": like Revit, an extension already in the name is
        /// replaced ("A.1" gives "A.dwg", "A.1.dwg" stays). With several views each file is
        /// "&lt;name&gt;-&lt;view&gt;.dwg"; without MergedViews each viewport of a sheet also goes to
        /// its own xref file "&lt;name&gt;-&lt;view&gt;.dwg".
        /// </summary>
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
        {
            var vistas = VistasExportaveis(views, folder);
            string baseNome = Path.GetExtension(name).Length > 0 ? Path.GetFileNameWithoutExtension(name) : name;
            foreach (var v in vistas)
            {
                string arq = vistas.Count == 1 ? baseNome : baseNome + "-" + Descrever(v);
                var xrefs = new List<View>();
                if (!options.MergedViews && v is ViewSheet)
                    xrefs = Elementos.OfType<Viewport>().Where(p => p.SheetId == v.Id).Select(p => GetElement(p.ViewId) as View).Where(x => x != null).ToList();
                foreach (var x in xrefs)
                    File.WriteAllText(Path.Combine(folder, arq + "-" + Descrever(x) + ".dwg"), "DWG (stand-in) xref\n" + Descrever(x) + "\n", Encoding.UTF8);
                File.WriteAllText(Path.Combine(folder, arq + ".dwg"), "DWG (stand-in)\n" + Descrever(v) + "\n"
                    + string.Concat(xrefs.Select(x => "xref: " + arq + "-" + Descrever(x) + ".dwg\n")), Encoding.UTF8);
            }
            return true;
        }
    }
}
