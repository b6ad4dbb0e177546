/*
 * Builds a minimal .xlsx workbook by hand. Each piece's materials become one row each, and the
 * package parts (content types, root relationships, workbook, workbook relationships and one
 * worksheet) are written into a new zip file on the Desktop, whose path is returned. Every part
 * goes through Escrever, which adds the XML declaration and writes UTF-8 without a byte-order
 * mark. Text cells are inline strings, so the package needs no shared-strings part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using DalreTor.Models;

namespace DalreTor.Services
{
    /// <summary>
    /// Planilha (.xlsx) dos kits: uma linha por material, com a peça e a subpeça. Escrita à mão com
    /// ZipArchive (sem assembly extra), na Área de Trabalho; devolve o caminho.
    /// </summary>
    public static class ExcelExporter
    {
        /// <summary>
        /// There are seven headers, so cell letters run only from A to G. Every row array built
        /// below must keep this order and length.
        /// </summary>
        private static readonly string[] CABECALHO = { "Peça", "Subpeça", "Categoria", "Descrição", "Quantidade", "Comprimento (m)", "Fiação" };

        public static string ExportarKitsParaExcel(List<PecaModel> pecas, string nomeProjeto)
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // A null or blank project name falls back to a fixed name. Characters that are invalid
            // in file names are then replaced by underscores, e.g. "Obra:A/1" becomes "Obra_A_1".
            string nome = string.IsNullOrWhiteSpace(nomeProjeto) ? "Projeto_Sem_Nome" : nomeProjeto;
            string safe = string.Join("_", nome.Split(Path.GetInvalidFileNameChars()));
            // The timestamp includes seconds, so repeated exports get distinct names. This matters
            // because ZipArchiveMode.Create fails if the file already exists.
            string path = Path.Combine(desktop, string.Format("Kit_Eletrico_{0}_{1:yyyyMMdd_HHmmss}.xlsx", safe, DateTime.Now));

            var linhas = new List<object[]> { CABECALHO };
            foreach (var p in pecas)
                foreach (var m in p.Materiais)
                {
                    // A material goes to the first subpiece whose list contains it. A material in
                    // no subpiece gets an empty subpiece cell.
                    string sub = p.SubPecas.FirstOrDefault(s => s.Materiais.Contains(m))?.Id ?? string.Empty;
                    // Length is rounded to two decimals, so the sheet shows at most centimetres.
                    linhas.Add(new object[] { p.Id, sub, m.Categoria, m.Descricao, m.Quantidade, Math.Round(m.Comprimento, 2), m.Fiacao });
                }

            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                Escrever(zip, "[Content_Types].xml",
                    "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                    "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                    "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                    "<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>" +
                    "<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>" +
                    "</Types>");
                Escrever(zip, "_rels/.rels",
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>" +
                    "</Relationships>");
                Escrever(zip, "xl/workbook.xml",
                    "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">" +
                    "<sheets><sheet name=\"Kits\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                Escrever(zip, "xl/_rels/workbook.xml.rels",
                    "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                    "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>" +
                    "</Relationships>");

                var sb = new StringBuilder("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
                // Row numbers are 1-based: the header is row 1 and the first material is row 2.
                for (int i = 0; i < linhas.Count; i++)
                {
                    sb.Append("<row r=\"").Append(i + 1).Append("\">");
                    for (int j = 0; j < linhas[i].Length; j++)
                    {
                        // The cell reference comes from the column index and row, e.g. j = 4 and i
                        // = 2 give "E3".
                        string refe = (char)('A' + j) + (i + 1).ToString(CultureInfo.InvariantCulture);
                        object v = linhas[i][j];
                        // int and double values become numeric cells formatted with the invariant
                        // culture, so a pt-BR decimal comma never reaches the XML; e.g. 12.35 is
                        // written as "12.35".
                        if (v is int || v is double)
                            sb.Append("<c r=\"").Append(refe).Append("\"><v>").Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append("</v></c>");
                        else
                            sb.Append("<c r=\"").Append(refe).Append("\" t=\"inlineStr\"><is><t xml:space=\"preserve\">")
                              .Append(SecurityElement.Escape(v as string ?? string.Empty)).Append("</t></is></c>");
                    }
                    sb.Append("</row>");
                }
                sb.Append("</sheetData></worksheet>");
                Escrever(zip, "xl/worksheets/sheet1.xml", sb.ToString());
            }
            return path;
        }

        private static void Escrever(ZipArchive zip, string nome, string xml)
        {
            // Disposing the writer closes the entry stream. This must happen before the next entry
            // is created in Create mode.
            using (var w = new StreamWriter(zip.CreateEntry(nome).Open(), new UTF8Encoding(false)))
                w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
        }
    }
}
