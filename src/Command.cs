/*
 * Runs when the ribbon button is pressed. It opens the palette form without waiting for it and
 * returns success at once.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace CyreTo
{
    [Regeneration(RegenerationOption.Manual)]
    [Transaction(TransactionMode.Manual)]
    [Journaling(JournalingMode.NoCommandData)]
    public class Command : IExternalCommand
    {
        private Form1 form;

        public Autodesk.Revit.UI.Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;

            // Show rather than ShowDialog keeps the form modeless, so Execute ends while the
            // palette stays open and usable.
            this.form = new Form1(uiApp);
            this.form.Show();

            return Result.Succeeded;
        }
    }
}
