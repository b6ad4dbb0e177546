// Part of the stand-in for Revit's API (Autodesk.Revit.UI.Selection picking, Autodesk.Revit.DB.
// Reference): picking answers with what the host or test set on the Selection.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection
{
    public partial class Selection
    {
        public IList<Reference> PickObjects(ObjectType objectType, string statusPrompt) =>
            GetElementIds().Select(i => new Reference(doc.GetElement(i))).ToList();
    }
}
