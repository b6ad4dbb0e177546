/*
 * Plain data holders for a job, a sheet entry and a timed result. Their string and list fields
 * start empty, so they are never null after construction.
 */
using System.Collections.Generic;

namespace DalreTor.Services
{
    public class TurboJob
    {
        public bool   Compartilhado;
        public string Pasta = "";
        public string Modelo = "";
        /// <summary>
        /// Workset ids are held as int and link ids as long.
        /// </summary>
        public List<int> WorksetsAbertos = new List<int>();
        public List<long> VinculosDescarregados = new List<long>();
        public OpcoesExport Opcoes = new OpcoesExport();
        public string PastaPdf = "", PastaDwg = "";
    }

    public class TurboFolha
    {
        public string Chave = "";
        public string Uid = "";
        public string Numero = "", Nome = "", Arquivo = "";
    }

    public class TurboResultado
    {
        public int    Pid;
        /// <summary>
        /// Separate timings for PDF and DWG output.
        /// </summary>
        public double SegPdf;
        public double SegDwg;
        public string Chave = "";
        public string Erro = "";
    }
}
