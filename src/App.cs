/*
 * Adds the add-in to the Revit ribbon at startup: one panel with one push button that runs Command
 * from this same assembly. Shutdown does no cleanup.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Exceptions;

namespace CyreTo
{
    public class App : IExternalApplication
    {
        /// <summary>
        /// One ribbon button that runs Command, which opens the palette.
        /// </summary>
        public Result OnStartup(UIControlledApplication application)
        {
            RibbonPanel panel = application.CreateRibbonPanel("CyreTo");
            // The last argument must be the full name of the command class. The assembly path is
            // read at runtime, so the button points at whichever file Revit loaded.
            panel.AddItem(new PushButtonData("CyreTo", "Colour Palette", System.Reflection.Assembly.GetExecutingAssembly().Location, "CyreTo.Command"));
            return Result.Succeeded;
        }

        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }
    }
}
