using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace DalreTor.Services
{
    /// <summary>
    /// Leitor de Excel (.xlsx) sem depender do Excel nem de bibliotecas externas.
    /// Um .xlsx é um ZIP de XML; esta classe lê só o essencial:
    ///   - os textos (xl/sharedStrings.xml)
    ///   - a lista de abas e o caminho de cada XML (xl/workbook.xml + relacionamentos)
    ///   - as células de uma aba (suas /xl/worksheets/sheetN.xml)
    /// Cria-se uma instância, lê o que precisa e descarta-se, para não deixar o arquivo travado.
    /// </summary>
    public class Xlsx : System.IDisposable
    {
        private readonly ZipArchive _zip;
        private readonly System.Collections.Generic.List<string> _textos =
            new System.Collections.Generic.List<string>();

        public class Aba
        {
            public string Nome;
            public string Caminho;   // caminho interno ao zip, ex.: "xl/worksheets/sheet1.xml"
            public bool Visivel;
        }

        // Público e de campo, para o resto do programa ler: a lista de abas (inicializada inline).
        public readonly System.Collections.Generic.List<Aba> Abas = new System.Collections.Generic.List<Aba>();

        public Xlsx(string caminho)
        {
            // FileShare amplo: outro Revit mantém o .xlsx aberto e nós lemos ao mesmo tempo.
            var fs = new FileStream(caminho, FileMode.Open, FileAccess.Read,
                                    FileShare.ReadWrite | FileShare.Delete);
            _zip = new ZipArchive(fs, ZipArchiveMode.Read);

            // --- Textos compartilhados: a maior parte dos textos do arquivo vem daqui. ---
            var es = _zip.GetEntry("xl/sharedStrings.xml");
            if (es != null)
                using (var s = es.Open())
                    foreach (var si in XDocument.Load(s).Root.Elements().Where(e => e.Name.LocalName == "si"))
                        // Um texto pode vir em vários pedaços (<t>); junta tudo.
                        _textos.Add(string.Concat(si.Descendants()
                             .Where(e => e.Name.LocalName == "t").Select(t => t.Value)));

            // --- Relacionamentos: de cada rId para o arquivo de cada aba. ---
            var rels = new System.Collections.Generic.Dictionary<string, string>();
            using (var s = _zip.GetEntry("xl/_rels/workbook.xml.rels").Open())
                foreach (var r in XDocument.Load(s).Root.Elements()
                         .Where(e => e.Name.LocalName == "Relationship"))
                    rels[(string)r.Attribute("Id")] = (string)r.Attribute("Target");

            // --- Lista de abas, na ordem em que aparecem no arquivo. ---
            using (var s = _zip.GetEntry("xl/workbook.xml").Open())
                foreach (var sh in XDocument.Load(s).Root.Descendants()
                         .Where(e => e.Name.LocalName == "sheet"))
                {
                    // The id attribute is matched by local name because it carries a namespace
                    // prefix.
                    string rid = sh.Attributes().FirstOrDefault(a => a.Name.LocalName == "id")?.Value;
                    // Sheets whose rId has no relationship are left out of Abas.
                    if (rid != null && rels.TryGetValue(rid, out var alvo))
                        Abas.Add(new Aba
                        {
                            Nome = (string)sh.Attribute("name"),
                            Caminho = alvo.StartsWith("/") ? alvo.TrimStart('/') : "xl/" + alvo,
                            Visivel = ((string)sh.Attribute("state") ?? "visible") == "visible"
                        });
                }
        }

        /// <summary>Lê as células de uma aba: ("A5","TEXTO") para as de texto; valores como vêm. Sem
        /// processar estilos nem formatação.</summary>
        public System.Collections.Generic.Dictionary<string, string> Ler(Aba aba)
        {
            // Case-insensitive keys, so "a5" finds "A5".
            var e = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            var ez = _zip.GetEntry(aba.Caminho);
            if (ez == null) return e;

            using (var s = ez.Open())
            {
                // Aba grande demais para carregar de uma vez: lê por partes com um leitor de avanço único.
                var cfg = new XmlReaderSettings { IgnoreWhitespace = true, DtdProcessing = DtdProcessing.Ignore };
                using (var r = XmlReader.Create(s, cfg))
                {
                    r.MoveToContent();
                    while (!r.EOF)
                    {
                        if (r.NodeType == XmlNodeType.Element && r.LocalName == "c")
                        {
                            // Lê um trecho só (a célula) e segue adiante.
                            var c = (XElement)XNode.ReadFrom(r);
                            string celula = (string)c.Attribute("r");
                            string tipo = (string)c.Attribute("t") ?? "n";
                            string texto = null;
                            var v = c.Elements().FirstOrDefault(x => x.Name.LocalName == "v");
                            if (tipo == "s")
                            {
                                // Texto: o <v> é um número que aponta para um item da tabela de textos.
                                if (v != null && int.TryParse(v.Value, out int i)
                                    && i >= 0 && i < _textos.Count) texto = _textos[i];
                            }
                            else if (tipo == "inlineStr")
                            {
                                var isEl = c.Elements().FirstOrDefault(x => x.Name.LocalName == "is");
                                if (isEl != null)
                                    texto = string.Concat(isEl.Descendants()
                                         .Where(x => x.Name.LocalName == "t").Select(t => t.Value));
                            }
                            else if (v != null) texto = v.Value;   // número, booleano, fórmula...

                            // Empty cells are not stored. A repeated reference keeps the last
                            // value.
                            if (celula != null && !string.IsNullOrEmpty(texto)) e[celula] = texto;
                        }
                        else r.Read();
                    }
                }
            }
            return e;
        }

        /// <summary>
        /// The archive was opened without leaveOpen, so disposing it also closes the file stream.
        /// </summary>
        public void Dispose() => _zip.Dispose();

        // ---- Auxiliares de coordenada: "C17" <-> coluna 3 / linha 17 ----

        public static string Coluna(int indice)
        {
            string col = "";
            // Bijective base 26 with no zero digit, hence the minus one. Example: 28 gives (27 %
            // 26) = 1, so "B", then 27 / 26 = 1 gives "A", for "AB". Zero or negative gives "".
            while (indice > 0) { int r = (indice - 1) % 26; col = (char)('A' + r) + col; indice = (indice - 1) / 26; }
            return col;
        }

        public static int Indice(string coluna)
        {
            int i = 0;
            foreach (char ch in coluna.ToUpperInvariant())
                if (ch >= 'A' && ch <= 'Z') i = i * 26 + (ch - 'A' + 1);
            return i;
        }

        /// <summary>Separa "C17" em coluna "C" (letras iniciais) e linha 17 (números restantes).</summary>
        public static bool Separar(string celula, out string coluna, out int linha)
        {
            int k = 0;
            while (k < celula.Length && char.IsLetter(celula[k])) k++;
            coluna = celula.Substring(0, k);
            // Requires at least one leading letter; "17" returns false. An empty or non-numeric
            // remainder also returns false.
            return int.TryParse(celula.Substring(k), out linha) && k > 0;
        }
    }
}
