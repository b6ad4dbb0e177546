// Part of the stand-in for Revit's API (worksharing, added for 001_DalreTor): in a workshared model
// (006's worksets), an element is borrowed by the user named in its "Editado por" (EDITED_BY) parameter.
namespace Autodesk.Revit.DB
{
    public enum CheckoutStatus { OwnedByOtherUser = 0, OwnedByCurrentUser = 1, NotOwned = 2 }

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
