// Part of the stand-in for Revit's API (added for part 007, beside 008's PickObjects): picking one
// element answers with the first element set on the Selection that the filter allows; with none,
// the pick is cancelled (Esc).
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public partial class Selection
    {
        public Reference PickObject(ObjectType objectType, ISelectionFilter selectionFilter, string statusPrompt) =>
            GetElementIds().Select(id => doc.GetElement(id)).Where(e => selectionFilter?.AllowElement(e) ?? true)
                .Select(e => new Reference(e)).FirstOrDefault()
            ?? throw new Autodesk.Revit.Exceptions.OperationCanceledException("A seleção foi cancelada.");
    }
}
