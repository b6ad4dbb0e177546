// Stand-in for Revit's API (Autodesk.Revit.DB.Document and transactions): the in-memory model.
// Every change needs an open transaction and registers its undo, so RollBack really restores.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        private readonly SortedDictionary<long, Element> elementos = new SortedDictionary<long, Element>();
        private readonly List<List<Action>> pilhaDesfazer = new List<List<Action>>();
        private long proximoId = 1;
        private bool carregando;
        private static int contador;

        internal Document(Autodesk.Revit.ApplicationServices.Application app)
        {
            Application = app;
            Identificador = Guid.NewGuid().ToString("N").Substring(0, 8) + "-" + System.Threading.Interlocked.Increment(ref contador);
        }

        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public string Title { get; internal set; } = "Projeto1";
        public string PathName { get; internal set; } = "";
        public bool IsLinked { get; internal set; }
        public bool IsModified { get; private set; }
        public bool IsModifiable => transacaoAberta != null;
        internal string Identificador { get; private set; }
        internal Transaction transacaoAberta;

        public View ActiveView => GetElement(VistaAtivaId) as View;
        internal ElementId VistaAtivaId { get; set; } = ElementId.InvalidElementId;

        internal IEnumerable<Element> Elementos => elementos.Values.Where(e => e.IsValidObject).ToList();

        public Element GetElement(ElementId id) =>
            id != null && elementos.TryGetValue(id.Value, out var e) && e.IsValidObject ? e : null;
        public Element GetElement(string uniqueId) => Elementos.FirstOrDefault(e => e.UniqueId == uniqueId);

        public void Regenerate() => Regenerar();
        partial void Regenerar();

        public ICollection<ElementId> Delete(ElementId id)
        {
            ExigirTransacao();
            var e = GetElement(id) ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"O elemento {id} não existe no documento.");
            var apagados = new List<ElementId>();
            Apagar(e, apagados);
            return apagados;
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> ids)
        {
            var todos = new List<ElementId>();
            foreach (var id in ids.ToList()) if (GetElement(id) != null) todos.AddRange(Delete(id));
            return todos;
        }

        private void Apagar(Element e, List<ElementId> apagados)
        {
            if (!e.IsValidObject) return;
            e.IsValidObject = false;
            apagados.Add(e.Id);
            RegistrarDesfazer(() => e.IsValidObject = true);
            // Elements that depend on this one go with it: what a view owns, the types of a family,
            // the instances of a type.
            foreach (var d in Elementos.Where(x => x.OwnerViewId == e.Id || x.GetTypeId() == e.Id
                         || (x is FamilySymbol s && s.FamiliaId == e.Id) || (x is Viewport p && p.ViewId == e.Id)))
                Apagar(d, apagados);
        }

        // ----- stand-in internals -----

        internal void ExigirTransacao()
        {
            if (carregando) return;
            if (transacaoAberta == null)
                throw new Autodesk.Revit.Exceptions.ModificationOutsideTransactionException(
                    "Tentativa de modificar o modelo fora de uma transação.");
        }

        internal void RegistrarDesfazer(Action a)
        {
            if (carregando || pilhaDesfazer.Count == 0) return;
            IsModified = true;
            pilhaDesfazer[pilhaDesfazer.Count - 1].Add(a);
        }

        internal void AbrirNivel() => pilhaDesfazer.Add(new List<Action>());

        internal void FecharNivel(bool confirmar)
        {
            var nivel = pilhaDesfazer[pilhaDesfazer.Count - 1];
            pilhaDesfazer.RemoveAt(pilhaDesfazer.Count - 1);
            if (!confirmar) { for (int i = nivel.Count - 1; i >= 0; i--) nivel[i](); }
            else if (pilhaDesfazer.Count > 0) pilhaDesfazer[pilhaDesfazer.Count - 1].AddRange(nivel);
        }

        /// <summary>Adds a new element to the model (needs an open transaction, undone by rollback).</summary>
        internal T Adicionar<T>(T e) where T : Element
        {
            ExigirTransacao();
            e.Document = this;
            if (e.Id == ElementId.InvalidElementId) e.Id = new ElementId(proximoId++);
            else proximoId = Math.Max(proximoId, e.Id.Value + 1);
            elementos[e.Id.Value] = e;
            RegistrarDesfazer(() => { e.IsValidObject = false; elementos.Remove(e.Id.Value); });
            return e;
        }

        /// <summary>Adds an element while the model is being read (no transaction needed).</summary>
        internal T AdicionarCarregando<T>(T e) where T : Element
        {
            bool antes = carregando;
            carregando = true;
            try { return Adicionar(e); } finally { carregando = antes; }
        }

        /// <summary>A copy of an element (through its JSON form), with a new id.</summary>
        internal Element Copiar(Element e, Action<JsonObject> ajustar = null)
        {
            var o = new JsonObject();
            e.Gravar(o);
            ajustar?.Invoke(o);
            var c = (Element)Activator.CreateInstance(e.GetType(), true);
            c.Document = this;
            bool antes = carregando;
            carregando = true;
            try { c.Ler(o); } finally { carregando = antes; }
            return Adicionar(c);
        }

        // ----- JSON model form -----

        internal static Document Ler(Autodesk.Revit.ApplicationServices.Application app, string caminho)
        {
            var raiz = JsonNode.Parse(File.ReadAllText(caminho)).AsObject();
            var doc = new Document(app) { PathName = Path.GetFullPath(caminho), Title = (string)raiz["title"] ?? Path.GetFileNameWithoutExtension(caminho) };
            // UniqueIds stay the same each time the same model is opened (in any process), as in Revit.
            doc.Identificador = (string)raiz["uniqueId"] ?? Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
                System.Text.Encoding.UTF8.GetBytes(doc.PathName))).Substring(0, 8).ToLowerInvariant();
            doc.carregando = true;
            try
            {
                foreach (JsonObject o in raiz["elements"]?.AsArray() ?? new JsonArray())
                {
                    string classe = (string)o["class"] ?? "Element";
                    Type t = TipoDe(classe) ?? throw new InvalidDataException($"Classe de elemento desconhecida no modelo: {classe}");
                    var e = (Element)Activator.CreateInstance(t, true);
                    e.Document = doc;
                    if (o["id"] != null) e.Id = new ElementId((long)o["id"]);
                    e.Ler(o);
                    doc.Adicionar(e);
                }
                foreach (var e in doc.Elementos.ToList()) e.Resolver();
                doc.LerDocumento(raiz);
                if (raiz["activeView"] != null) doc.VistaAtivaId = Json.Id(raiz["activeView"]);
            }
            finally { doc.carregando = false; }
            return doc;
        }

        /// <summary>The stand-in's types; those deriving from WPF types are left out where WPF cannot load.</summary>
        private static IEnumerable<Type> TiposCarregaveis()
        {
            try { return typeof(Element).Assembly.GetTypes(); }
            catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        partial void LerDocumento(JsonObject raiz);
        partial void GravarDocumento(JsonObject raiz);

        internal static Type TipoDe(string classe) =>
            TiposCarregaveis().FirstOrDefault(t => t.Name == classe && typeof(Element).IsAssignableFrom(t) && !t.IsAbstract);

        public void SaveAs(string filepath) => SaveAs(filepath, null);

        /// <summary>
        /// The options argument is never read: an existing file at the path is always overwritten,
        /// while Revit throws when the file already exists and OverwriteExistingFile is not set.
        /// </summary>
        public void SaveAs(string filepath, SaveAsOptions options)
        {
            if (transacaoAberta != null)
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("Não é possível salvar com uma transação aberta.");
            var raiz = new JsonObject { ["title"] = Title, ["uniqueId"] = Identificador };
            if (VistaAtivaId != ElementId.InvalidElementId) raiz["activeView"] = VistaAtivaId.Value;
            GravarDocumento(raiz);
            var lista = new JsonArray();
            foreach (var e in Elementos)
            {
                var o = new JsonObject { ["id"] = e.Id.Value, ["class"] = e.GetType().Name };
                e.Gravar(o);
                lista.Add(o);
            }
            raiz["elements"] = lista;
            File.WriteAllText(filepath, raiz.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }));
            PathName = Path.GetFullPath(filepath);
            IsModified = false;
        }

        public void Save()
        {
            if (string.IsNullOrEmpty(PathName)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("O documento nunca foi salvo.");
            SaveAs(PathName);
        }

        public bool Close() => Close(true);
        /// <summary>
        /// Nothing here stops closing the document that is active in the user interface, which
        /// Revit refuses with an exception.
        /// </summary>
        public bool Close(bool saveModified)
        {
            if (saveModified && IsModified && !string.IsNullOrEmpty(PathName)) Save();
            Application?.Fechar(this);
            return true;
        }
    }

    public partial class SaveAsOptions
    {
        public bool OverwriteExistingFile { get; set; }
    }

    public partial class Transaction : IDisposable
    {
        private readonly Document doc;
        private string nome;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public Transaction(Document document) : this(document, null) { }
        public Transaction(Document document, string name) { doc = document; nome = name; }

        public TransactionStatus Start() => Start(nome);
        public TransactionStatus Start(string name)
        {
            nome = name ?? nome;
            if (string.IsNullOrEmpty(nome)) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transação precisa de um nome.");
            if (doc.transacaoAberta != null) throw new Autodesk.Revit.Exceptions.InvalidOperationException("Já há uma transação aberta neste documento.");
            doc.AbrirNivel();
            doc.transacaoAberta = this;
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => Fechar(true);
        public TransactionStatus RollBack() => Fechar(false);

        private TransactionStatus Fechar(bool confirmar)
        {
            if (status != TransactionStatus.Started) throw new Autodesk.Revit.Exceptions.InvalidOperationException("A transação não foi iniciada.");
            doc.transacaoAberta = null;
            doc.FecharNivel(confirmar);
            return status = confirmar ? TransactionStatus.Committed : TransactionStatus.RolledBack;
        }

        public TransactionStatus GetStatus() => status;
        public bool HasStarted() => status != TransactionStatus.Uninitialized;
        public bool HasEnded() => status == TransactionStatus.Committed || status == TransactionStatus.RolledBack;
        public string GetName() => nome;
        public void SetName(string name) => nome = name;
        public bool IsValidObject => true;

        public void Dispose()
        {
            if (status == TransactionStatus.Started) RollBack();
        }
    }
}
