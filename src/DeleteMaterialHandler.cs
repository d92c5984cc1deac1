/*
 * Deletes one material and the appearance asset that has the same name, in one transaction.
 * Constructor stores the element, and Execute deletes it when Revit invokes this handler.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;

namespace CyreTo
{
    public class DeleteMaterialHandler : IExternalEventHandler
    {
        private Element? material;
        public void Constructor(Element _material)
        {
            this.material = _material;
        }

        public void Execute(UIApplication app)
        {
            Document doc = app.ActiveUIDocument.Document;
            using (Transaction trans = new Transaction(doc, "Delete Valdalor Material"))
            {
                trans.Start();

                FilteredElementCollector assetCollector = new FilteredElementCollector(doc);
                assetCollector.OfClass(typeof(AppearanceAssetElement));
                // The asset is found before the material is deleted, because a deleted element can
                // no longer be read. Matching by name relies on CreateMaterialHandler giving the
                // asset and the material the same name.
                AppearanceAssetElement asset = assetCollector.Cast<AppearanceAssetElement>().FirstOrDefault(aae => aae.Name == material.Name);

                doc.Delete(material.Id);
                if (asset != null)
                {
                    // The asset is deleted after its edit scope is committed, since the scope cannot
                    // commit an asset that is gone; both deletions share one transaction.
                    using (AppearanceAssetEditScope assetScope = new AppearanceAssetEditScope(doc))
                    {
                        assetScope.Start(asset.Id);
                        assetScope.Commit(true);
                    }
                    doc.Delete(asset.Id);
                }

                // Nothing here catches exceptions. If a step throws, the transaction is disposed
                // without a commit, and neither deletion is kept.
                trans.Commit();
            }
        }

        public string GetName() => "Valdalor Material Deletion Handler";
    }
}
