// Stand-in for Revit's API (Autodesk.Revit.UI: the external command/application contract, the
// UI application and document, the selection). The host (stubs/RevitHost) and the tests build
// these to run a command on a JSON model.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public partial class ExternalCommandData
    {
        /// <summary>Stand-in only: Revit makes this for a command; the host and tests do here.</summary>
        public ExternalCommandData(UIApplication application) { Application = application; }
        public UIApplication Application { get; }
        public View View => Application.ActiveUIDocument?.ActiveView;
        public IDictionary<string, string> JournalData { get; } = new Dictionary<string, string>();
    }

    public partial class ElementSet : IEnumerable
    {
        private readonly List<Element> lista = new List<Element>();
        public ElementSet() { }
        /// <summary>
        /// Returns nothing in this stub; Revit's Insert returns a bool telling whether the element
        /// was added.
        /// </summary>
        public void Insert(Element e) { if (!lista.Contains(e)) lista.Add(e); }
        public int Size => lista.Count;
        public bool IsEmpty => lista.Count == 0;
        public IEnumerator GetEnumerator() => lista.GetEnumerator();
    }

    public partial class UIApplication
    {
        public UIApplication(Autodesk.Revit.ApplicationServices.Application application) { Application = application; }
        public Autodesk.Revit.ApplicationServices.Application Application { get; }
        public UIDocument ActiveUIDocument { get; private set; }

        public UIDocument OpenAndActivateDocument(string fileName)
        {
            var doc = Application.OpenDocumentFile(fileName);
            return ActiveUIDocument = new UIDocument(doc);
        }

        /// <summary>Stand-in only: makes an open document the active one.</summary>
        public UIDocument Ativar(Document doc) => ActiveUIDocument = new UIDocument(doc);
    }

    public partial class UIDocument
    {
        public UIDocument(Document document) { Document = document; Selection = new Selection.Selection(document); }
        public Document Document { get; }
        public Selection.Selection Selection { get; }

        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value == null || value.Document != Document) throw new Autodesk.Revit.Exceptions.ArgumentException("A vista não é deste documento.");
                Document.VistaAtivaId = value.Id;
            }
        }

        /// <summary>
        /// Switches the view at once here; Revit makes the change only after the current command or
        /// event handler returns.
        /// </summary>
        public void RequestViewChange(View view) => ActiveView = view;
        /// <summary>
        /// Empty bodies in this stub: Revit redraws the active view, and ShowElements brings the
        /// given elements into view.
        /// </summary>
        public void RefreshActiveView() { }
        public void ShowElements(ElementId elementId) { }
        public void ShowElements(ICollection<ElementId> elementIds) { }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public enum ObjectType { Nothing = 0, Element = 1, PointOnElement = 2, Edge = 3, Face = 4, LinkedElement = 5 }

    /// <summary>The user's selection: what the host or a test set is what "picking" answers.</summary>
    public partial class Selection
    {
        private readonly Document doc;
        private List<ElementId> ids = new List<ElementId>();
        internal Selection(Document d) { doc = d; }

        public ICollection<ElementId> GetElementIds() => ids.Where(i => doc.GetElement(i) != null).ToList();
        public void SetElementIds(ICollection<ElementId> elementIds) => ids = elementIds.ToList();
    }
}
