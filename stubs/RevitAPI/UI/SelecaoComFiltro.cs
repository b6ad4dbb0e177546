// Stand-in for Revit's API (picking): what the host or a test set on the Selection (element ids
// and references) is what the user "picks"; with nothing set, picking is cancelled (Esc).
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public interface ISelectionFilter
    {
        bool AllowElement(Element elem);
        bool AllowReference(Reference reference, XYZ position);
    }

    public partial class Selection
    {
        private List<Reference> referencias = new List<Reference>();

        public IList<Reference> GetReferences() => referencias.Where(r => doc.GetElement(r.ElementId) != null).ToList();
        public void SetReferences(IList<Reference> references) => referencias = references.ToList();

        /// <summary>The set references and elements that the filter lets through; Esc when nothing is set.</summary>
        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt)
        {
            var postos = GetReferences().Concat(GetElementIds().Select(id => new Reference(doc.GetElement(id)))).ToList();
            if (postos.Count == 0) throw new Autodesk.Revit.Exceptions.OperationCanceledException("A seleção foi cancelada.");
            return postos.Where(r =>
            {
                var e = doc.GetElement(r.ElementId);
                bool vinculado = r.LinkedElementId != ElementId.InvalidElementId;
                if (objectType == ObjectType.LinkedElement)
                    return vinculado && (selectionFilter?.AllowElement(e) ?? true) && (selectionFilter?.AllowReference(r, XYZ.Zero) ?? true);
                return !vinculado && (selectionFilter?.AllowElement(e) ?? true);
            }).ToList();
        }
    }
}

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        /// <summary>There is no Revit main window here.</summary>
        public System.IntPtr MainWindowHandle => System.IntPtr.Zero;
    }
}
