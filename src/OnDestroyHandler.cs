/*
 * Removes a DocumentChanged handler from the Revit application when Revit invokes this handler.
 * The delegate passed to the constructor must be the same one that was subscribed; otherwise the
 * removal has no effect.
 */
using System;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace CyreTo
{
    internal class OnDestroyHandler : IExternalEventHandler
    {
        EventHandler<DocumentChangedEventArgs> application_DocumentChanged = null;
        public OnDestroyHandler(EventHandler<DocumentChangedEventArgs> application_DocumentChanged)
        {
            this.application_DocumentChanged = application_DocumentChanged;
        }

        public void Execute(UIApplication app)
        {
            app.Application.DocumentChanged -= application_DocumentChanged;
        }

        public string GetName() => "Valdalor Destroy Handler";
    }
}
