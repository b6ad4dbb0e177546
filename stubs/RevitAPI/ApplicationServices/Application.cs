// Stand-in for Revit's API (Autodesk.Revit.ApplicationServices.Application): opens models from
// the JSON model form and keeps the open documents.
using System.Collections.Generic;
using System.IO;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        private readonly List<Document> abertos = new List<Document>();

        public Application() { }

        public string VersionNumber => "2024";
        public string VersionName => "Autodesk Revit 2024";
        public string Username { get; set; } = System.Environment.UserName;
        public DocumentSet Documents => new DocumentSet(abertos);

        public Document OpenDocumentFile(string modelPathName)
        {
            if (!File.Exists(modelPathName)) throw new Autodesk.Revit.Exceptions.ArgumentException($"O arquivo '{modelPathName}' não existe.");
            var d = Document.Ler(this, modelPathName);
            abertos.Add(d);
            return d;
        }

        /// <summary>A new, empty model (the stand-in's form of a new project).</summary>
        public Document NewProjectDocument(string templateFileName)
        {
            var d = new Document(this);
            abertos.Add(d);
            return d;
        }

        internal void Fechar(Document d) => abertos.Remove(d);
    }
}

namespace Autodesk.Revit.DB
{
    public partial class DocumentSet : System.Collections.IEnumerable
    {
        private readonly List<Document> docs;
        internal DocumentSet(IEnumerable<Document> d) { docs = new List<Document>(d); }
        public int Size => docs.Count;
        public bool IsEmpty => docs.Count == 0;
        public System.Collections.IEnumerator GetEnumerator() => docs.GetEnumerator();
    }
}
