/*
 * Lets the user pick a face in the active Revit view and passes it to the page in the WebView2
 * control. Execute waits for a face pick, converts the reference to a stable string and calls a
 * page script function with it. If the pick returns nothing or throws, as it does when the user
 * cancels, the painting-state callback receives false.
 */
using System;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Web.WebView2.WinForms;

namespace CyreTo
{
    public class PickFaceHandler : IExternalEventHandler
    {
        private WebView2? webView;
        private Action<bool>? onIsPaintingChanged;
        public void Constructor(WebView2 _webView, Action<bool> _onIsPaintingChanged)
        {
            this.webView = _webView;
            this.onIsPaintingChanged = _onIsPaintingChanged;
        }

        public void Execute(UIApplication app)
        {
            if (webView == null) return;

            try
            {
                Document doc = app.ActiveUIDocument.Document;
                var selection = app.ActiveUIDocument.Selection;
                Autodesk.Revit.DB.Reference faceReference = selection.PickObject(ObjectType.Face);
                if (faceReference == null)
                {
                    onIsPaintingChanged.Invoke(false);
                    return;
                }
                // A stable representation is a string form of the reference.
                // Reference.ParseFromStableRepresentation can turn it back into a Reference in the
                // same document.
                string faceRepresentation = faceReference.ConvertToStableRepresentation(doc);
                // JsonSerializer turns the string into a quoted, escaped literal, so quotes or
                // backslashes in it cannot break the script. The script call is not awaited.
                webView.CoreWebView2.ExecuteScriptAsync($"ValdalorEvents.onFaceRepresentationSelected({JsonSerializer.Serialize(faceRepresentation)})");
            }
            catch (Exception)
            {
                onIsPaintingChanged.Invoke(false);
                return;
            }
        }

        public string GetName() => "Valdalor Pick Face Handler";
    }
}
