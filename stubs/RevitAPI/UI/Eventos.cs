// Part of the stand-in for Revit's API (added for part 006): the UI application's Idling and
// DialogBoxShowing events. Revit raises them; here the host (or a test) raises them with the
// stand-in-only methods below. Idling is one event for the session, whether subscribed through
// UIControlledApplication or UIApplication, as in Revit.
using System;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI
{
    public partial class UIControlledApplication
    {
        internal static EventHandler<IdlingEventArgs> ocioso;
        private EventHandler<DialogBoxShowingEventArgs> dialogo;

        public IntPtr MainWindowHandle => IntPtr.Zero;

        public event EventHandler<IdlingEventArgs> Idling { add => ocioso += value; remove => ocioso -= value; }
        public event EventHandler<DialogBoxShowingEventArgs> DialogBoxShowing { add => dialogo += value; remove => dialogo -= value; }

        /// <summary>Stand-in only: Revit is idle; the handlers get the session's UIApplication as sender.</summary>
        public void DispararOcioso(UIApplication uiapp) => ocioso?.Invoke(uiapp, new IdlingEventArgs());

        /// <summary>Stand-in only: a dialog is about to show; returns the answer a handler gave it (0 if none).</summary>
        public int MostrarDialogo(DialogBoxShowingEventArgs e)
        {
            dialogo?.Invoke(this, e);
            return e.Resposta;
        }
    }

    public partial class UIApplication
    {
        public event EventHandler<IdlingEventArgs> Idling
        {
            add => UIControlledApplication.ocioso += value;
            remove => UIControlledApplication.ocioso -= value;
        }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public partial class IdlingEventArgs : EventArgs
    {
    }

    public partial class DialogBoxShowingEventArgs : EventArgs
    {
        internal int Resposta;
        /// <summary>Stand-in only: the host makes one for the dialog it is about to show.</summary>
        public DialogBoxShowingEventArgs(string dialogId) { DialogId = dialogId; }
        public string DialogId { get; }
        public bool OverrideResult(int resultCode) { Resposta = resultCode; return true; }
    }

    public partial class TaskDialogShowingEventArgs : DialogBoxShowingEventArgs
    {
        public TaskDialogShowingEventArgs(string dialogId, string message) : base(dialogId) { Message = message; }
        public string Message { get; }
    }

    public partial class MessageBoxShowingEventArgs : DialogBoxShowingEventArgs
    {
        public MessageBoxShowingEventArgs(string dialogId, string message) : base(dialogId) { Message = message; }
        public string Message { get; }
    }
}
