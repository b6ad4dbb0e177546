// Part of the stand-in for Revit's API (RevitAPIUI): the preview of a view embedded in a WPF window.
namespace Autodesk.Revit.UI
{
    /// <summary>Revit's preview of a view inside a WPF window; here it holds its document and view.</summary>
    public partial class PreviewControl : System.Windows.Controls.Grid, System.IDisposable
    {
        public PreviewControl(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.ElementId viewId)
        {
            if (!(document?.GetElement(viewId) is Autodesk.Revit.DB.View))
                throw new Autodesk.Revit.Exceptions.ArgumentException("O id não é de uma vista do documento.");
            Document = document;
            ViewId = viewId;
        }
        public Autodesk.Revit.DB.Document Document { get; }
        public Autodesk.Revit.DB.ElementId ViewId { get; }
        public void Dispose() { }
    }
}
