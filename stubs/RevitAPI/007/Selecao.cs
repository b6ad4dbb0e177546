// Part of the stand-in for Revit's API (Autodesk.Revit.UI.Selection: ISelectionFilter, PickObject,
// PickObjects). Picking is answered from what the host or a test set on the Selection: the set
// elements that the filter allows. Picking one element with none allowed is the user pressing Esc.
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
        private List<Reference> Permitidos(ISelectionFilter filtro) =>
            GetElementIds().Select(i => doc.GetElement(i)).Where(e => filtro == null || filtro.AllowElement(e))
                .Select(e => new Reference(e)).ToList();

        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) =>
            Permitidos(selectionFilter).FirstOrDefault()
            ?? throw new Autodesk.Revit.Exceptions.OperationCanceledException("A escolha foi cancelada.");

        public IList<Reference> PickObjects(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) =>
            Permitidos(selectionFilter);
    }
}
