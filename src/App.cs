using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Exceptions;

namespace CyreTo
{
    /// <summary>
    /// Revit add-in entry point; shutdown needs no cleanup here.
    /// </summary>
    public class App : IExternalApplication
    {
        public Result OnShutdown(UIControlledApplication application)
        {
            return Result.Succeeded;
        }
    }
}
