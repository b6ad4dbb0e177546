/*
 * Reads .xlsx workbooks without writing: the file is opened as a zip archive, the shared-string
 * table is loaded once, relationship ids are mapped to part paths, and each sheet listed in the
 * workbook becomes an Aba. Ler then streams one sheet part cell by cell, resolving shared and
 * inline strings, and returns a map from cell reference to text. The static helpers convert
 * between column letters and 1-based indices and split a reference such as "BC12". Ler needs the
 * archive, which stays open until Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace DalreTor.Services
{
    /// <summary>Leitor somente-leitura de .xlsx: ZipArchive + XmlReader.</summary>
    public class Xlsx : IDisposable
    {
        readonly ZipArchive _zip;
        /// <summary>
        /// Shared strings in file order; a cell of type "s" stores an index into this list.
        /// </summary>
        readonly List<string> _textos = new List<string>();
        public readonly List<Aba> Abas = new List<Aba>();

        public Xlsx(string caminho)
        {
            // The sharing flags let another process read, write or delete the file while it is
            // open here. The archive owns the stream, which is closed when the archive is
            // disposed.
            var fs = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            _zip = new ZipArchive(fs, ZipArchiveMode.Read);

            ZipArchiveEntry e = _zip.GetEntry("xl/sharedStrings.xml");
            if (e != null)
                using (Stream s = e.Open())
                {
                    // Each si entry becomes one string made by concatenating all t elements below
                    // it, which joins rich-text runs; matching on local names ignores the XML
                    // namespaces.
                    foreach (XElement si in XDocument.Load(s).Root.Elements().Where(x => x.Name.LocalName == "si"))
                        _textos.Add(string.Concat(si.Descendants().Where(x => x.Name.LocalName == "t").Select(t => t.Value)));
                }

            var rels = new Dictionary<string, string>();
            using (Stream s = _zip.GetEntry("xl/_rels/workbook.xml.rels").Open())
                foreach (XElement r in XDocument.Load(s).Root.Elements().Where(x => x.Name.LocalName == "Relationship"))
                    rels[(string)r.Attribute("Id")] = (string)r.Attribute("Target");

            using (Stream s = _zip.GetEntry("xl/workbook.xml").Open())
                foreach (XElement sh in XDocument.Load(s).Root.Descendants().Where(x => x.Name.LocalName == "sheet"))
                {
                    // The relationship id attribute is namespaced, so it is found by its local
                    // name.
                    string rid = sh.Attributes().FirstOrDefault(a => a.Name.LocalName == "id")?.Value;
                    if (rid == null || !rels.TryGetValue(rid, out string target)) continue;
                    // An absent state counts as visible; any other value makes Visivel false.
                    string state = (string)sh.Attribute("state") ?? "visible";
                    Abas.Add(new Aba
                    {
                        Nome = (string)sh.Attribute("name"),
                        Caminho = target.StartsWith("/") ? target.TrimStart('/') : "xl/" + target,
                        Visivel = state == "visible"
                    });
                }
        }

        /// <summary>Células da aba como "A1" → valor (já resolvendo sharedStrings).</summary>
        public Dictionary<string, string> Ler(Aba aba)
        {
            // Keys compare case-insensitively; a missing part yields an empty map.
            var cel = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ZipArchiveEntry e = _zip.GetEntry(aba.Caminho);
            if (e == null) return cel;
            using (Stream s = e.Open())
            using (XmlReader r = XmlReader.Create(s, new XmlReaderSettings { IgnoreWhitespace = true, DtdProcessing = DtdProcessing.Ignore }))
            {
                r.MoveToContent();
                while (!r.EOF)
                {
                    // Skips ahead to each c element; XNode.ReadFrom loads the whole element and
                    // moves the reader past it, so no extra Read is needed.
                    if (r.NodeType != XmlNodeType.Element || r.LocalName != "c") { r.Read(); continue; }
                    XElement c = (XElement)XNode.ReadFrom(r);
                    string refe = (string)c.Attribute("r");
                    // No t attribute means a number; numeric, boolean and formula cells keep the
                    // raw v text, so dates stay as serial numbers.
                    string t = (string)c.Attribute("t") ?? "n";
                    XElement v = c.Elements().FirstOrDefault(x => x.Name.LocalName == "v");
                    string val = null;
                    if (t == "s")
                    {
                        int i;
                        // An unparsable or out-of-range shared-string index leaves the cell empty.
                        if (v != null && int.TryParse(v.Value, out i) && i >= 0 && i < _textos.Count) val = _textos[i];
                    }
                    else if (t == "inlineStr")
                    {
                        XElement is_ = c.Elements().FirstOrDefault(x => x.Name.LocalName == "is");
                        if (is_ != null) val = string.Concat(is_.Descendants().Where(x => x.Name.LocalName == "t").Select(x => x.Value));
                    }
                    else if (v != null) val = v.Value;
                    // Cells without a reference or with empty text are left out.
                    if (refe != null && !string.IsNullOrEmpty(val)) cel[refe] = val;
                }
            }
            return cel;
        }

        public class Aba
        {
            public string Nome;
            public string Caminho;
            public bool Visivel;
        }

        public void Dispose() { _zip.Dispose(); }

        // índice de coluna (1 = "A") → letras da coluna
        public static string Coluna(int indice)
        {
            string s = "";
            // Bijective base 26: 28 gives m = 1 and 'B', then 1 gives 'A', so the result is "AB";
            // zero or a negative index gives an empty string.
            while (indice > 0) { int m = (indice - 1) % 26; s = ((char)('A' + m)) + s; indice = (indice - 1) / 26; }
            return s;
        }

        public static int Indice(string coluna)
        {
            int n = 0;
            // Inverse of Coluna, ignoring case; characters outside A–Z are skipped, so "ab12"
            // gives 28.
            string s = coluna.ToUpperInvariant();
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch >= 'A' && ch <= 'Z') n = n * 26 + (ch - 'A' + 1);
            }
            return n;
        }

        // "BC12" → coluna "BC", linha 12
        public static bool Separar(string celula, out string coluna, out int linha)
        {
            // Leading letters form the column and the rest must parse as the row number; the
            // result is false when there is no letter or the rest is not an integer, as with "12"
            // or "A1B".
            int i = 0;
            while (i < celula.Length && char.IsLetter(celula[i])) i++;
            coluna = celula.Substring(0, i);
            return int.TryParse(celula.Substring(i), out linha) && i > 0;
        }
    }
}
