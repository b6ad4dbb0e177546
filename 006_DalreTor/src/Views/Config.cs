/*
 * Loads and saves OpcoesExport as key=value lines in a UTF-8 file under the user's roaming
 * application-data folder. Ler starts from the OpcoesExport defaults and overrides only the keys
 * that are present and parse. Gravar re-reads the file, replaces its own keys and writes
 * everything back, so keys it does not set, including other projects' output folders, survive.
 * Both swallow I/O errors: a broken file reads as defaults and a failed save is silent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using DalreTor.Services;

namespace DalreTor.Views
{
    static class Config
    {
        // Guardado em "C:\Users\<usuario>\AppData\Roaming\WelvoNix\pranchas.ini"
        static string Arquivo => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "WelvoNix", "pranchas.ini");

        public static OpcoesExport Ler(Document doc)
        {
            var o = new OpcoesExport();
            var arq = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(Arquivo))
                    foreach (var l in File.ReadAllLines(Arquivo, Encoding.UTF8))
                    {
                        // Each line is split at the first '=', so values may contain '='. Lines
                        // without one, or starting with it, are skipped, and a repeated key keeps
                        // its last value.
                        var i = l.IndexOf('=');
                        if (i > 0) arq[l.Substring(0, i)] = l.Substring(i + 1);
                    }
            }
            catch { }
            // Only "1" means true: any other stored value, such as "true", reads as false, while a
            // missing key gives the default.
            bool Bl(string k, bool padrao) => arq.TryGetValue(k, out var v) ? v == "1" : padrao;
            o.Pdf = Bl("Pdf", true);
            o.Dwg = Bl("Dwg", true);
            o.PdfVetor = Bl("Vetor", true);
            o.Ocultar = Bl("Ocultar", true);
            o.DwgXref = Bl("DwgXref", false);
            o.SubPastas = Bl("SubPastas", true);
            // Enum names are parsed as Gravar writes them; an unknown name keeps the default.
            if (arq.TryGetValue("Cor", out var c) && Enum.TryParse(c, out ColorDepthType cd)) o.Cor = cd;
            if (arq.TryGetValue("Qualidade", out var q) && Enum.TryParse(q, out PDFExportQualityType qu)) o.Qualidade = qu;
            if (arq.TryGetValue("SetupDwg", out var s)) o.SetupDwg = s;
            // An empty stored pattern is ignored, so the name pattern never becomes blank. An
            // empty SetupDwg is kept and means the Revit default.
            if (arq.TryGetValue("Padrao", out var p) && p.Length > 0) o.Padrao = p;
            if (arq.TryGetValue("Sessoes", out var se) && int.TryParse(se, out int nse)) o.Sessoes = nse;
            // A pasta tambem e por projeto (chave "Pasta|<arquivo>"): a de um modelo nao
            // vale para outro. Se nao houver, propoe ~\Ralnetix Pranchas\<nome do arquivo>
            o.Pasta = arq.TryGetValue("Pasta|" + doc.Title, out var pa) && pa.Length > 0
                ? pa
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Ralnetix Pranchas", Exportador.Limpar(doc.Title));
            return o;
        }

        public static void Gravar(Document doc, OpcoesExport o)
        {
            try
            {
                // Preserva as outras chaves do arquivo: le o que esta gravado e so troca
                // as chaves destas opcoes
                var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (File.Exists(Arquivo))
                    foreach (var l in File.ReadAllLines(Arquivo, Encoding.UTF8))
                    {
                        var i = l.IndexOf('=');
                        if (i > 0) d[l.Substring(0, i)] = l.Substring(i + 1);
                    }
                d["Pdf"] = o.Pdf ? "1" : "0";
                d["Dwg"] = o.Dwg ? "1" : "0";
                d["Vetor"] = o.PdfVetor ? "1" : "0";
                d["Ocultar"] = o.Ocultar ? "1" : "0";
                d["DwgXref"] = o.DwgXref ? "1" : "0";
                d.Remove("Xref"); // chave antiga, substituida por DwgXref
                d["SubPastas"] = o.SubPastas ? "1" : "0";
                d["Cor"] = o.Cor.ToString();
                d["Qualidade"] = o.Qualidade.ToString();
                d["SetupDwg"] = o.SetupDwg;
                d["Padrao"] = o.Padrao;
                d["Sessoes"] = o.Sessoes.ToString();
                d["Pasta|" + doc.Title] = o.Pasta;
                // Creates the settings folder on the first save; an existing folder is not an
                // error.
                Directory.CreateDirectory(Path.GetDirectoryName(Arquivo));
                // Written without a byte-order mark; Ler's UTF-8 decoding reads it either way.
                File.WriteAllLines(Arquivo, d.Select(kv => kv.Key + "=" + kv.Value), new UTF8Encoding(false));
            }
            catch { }
        }
    }
}
