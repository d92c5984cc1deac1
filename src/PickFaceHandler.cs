using System;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Web.WebView2.WinForms;
using System.Threading.Tasks;

namespace CyreTo
{
    /// <summary>
    /// Lets the user pick one face and hands its stable reference string to the web page.
    /// </summary>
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
                // PickObject throws when the user cancels, which lands in the catch and clears
                // painting mode.
                Autodesk.Revit.DB.Reference fRep = selection.PickObject(ObjectType.Face);
                if (fRep == null)
                {
                    onIsPaintingChanged.Invoke(false);
                    return;
                }
                // A stable representation is a string, so the face can round-trip through the page
                // and be resolved later.
                string faceJson = fRep.ConvertToStableRepresentation(doc);
                // The string is JSON-serialised so quotes inside it cannot break the script call.
                Task result2 = webView.CoreWebView2.ExecuteScriptAsync($"ValdalorEvents.onFaceRepresentationSelected({JsonSerializer.Serialize(faceJson)})");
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
