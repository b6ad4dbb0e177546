// Part of the stand-in for Revit's API (worksharing, added for 001_DalreTor): a model is workshared
// when it holds worksets (JSON elements {"class": "WorksetDoModelo", "name": ...}, as 006's form), and
// an element is borrowed by the user named in its "Editado por" (EDITED_BY) parameter.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum CheckoutStatus { OwnedByOtherUser = 0, OwnedByCurrentUser = 1, NotOwned = 2 }

    /// <summary>Stand-in only: how the in-memory model holds one workset (Revit keeps them in the file).</summary>
    internal partial class WorksetDoModelo : Element { }

    public partial class Document
    {
        public bool IsWorkshared => Elementos.OfType<WorksetDoModelo>().Any();
    }

    public static partial class WorksharingUtils
    {
        public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId)
        {
            var e = document.GetElement(elementId) ?? throw new Autodesk.Revit.Exceptions.ArgumentException($"O elemento {elementId} não existe.");
            string dono = e.get_Parameter(BuiltInParameter.EDITED_BY)?.AsString() ?? "";
            if (!document.IsWorkshared || dono.Length == 0) return CheckoutStatus.NotOwned;
            return dono == document.Application.Username ? CheckoutStatus.OwnedByCurrentUser : CheckoutStatus.OwnedByOtherUser;
        }
    }
}
