/*
 * Paints one face of an element with a material, in a transaction of its own. Constructor stores
 * the face reference, the face geometry and the material id. Execute does nothing until all three
 * are set.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace CyreTo
{
    public class PaintFaceHandler : IExternalEventHandler
    {
        private Autodesk.Revit.DB.Reference? faceReference;
        private Autodesk.Revit.DB.Face? face;
        private ElementId? materialId;

        public void Constructor(Autodesk.Revit.DB.Reference _faceReference, Autodesk.Revit.DB.Face _face, ElementId _materialId)
        {
            this.faceReference = _faceReference;
            this.face = _face;
            this.materialId = _materialId;
        }

        public void Execute(UIApplication app)
        {
            if (faceReference == null || face == null || materialId == null) return;
            Document doc = app.ActiveUIDocument.Document;
            using (Transaction trans = new Transaction(doc, "Paint Surface"))
            {
                trans.Start();
                // Paint takes the element id from the reference and the face geometry separately,
                // so the stored face must belong to that referenced element.
                doc.Paint(faceReference.ElementId, face, materialId);
                trans.Commit();
            }
        }

        public string GetName() => "Valdalor Paint Handler";
    }
}
