/*
 * Creates one Revit material per surface in a stored message, all in one transaction, and gives
 * each its own appearance asset. Constructor stores the message, and the next Execute reads it
 * when Revit invokes this handler. For each surface, Execute picks a name no material has yet. It
 * then finds an appearance asset by that name, or copies Revit's Generic asset and edits it. Last
 * it fills in the material's colour, shininess, class and identity parameters. Any exception shows
 * a dialog instead of committing.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Visual;

namespace CyreTo
{
    public class CreateMaterialHandler : IExternalEventHandler
    {
        /// <summary>
        /// While this is null, Execute does nothing. It is not cleared after a run, so another
        /// Execute without a new message creates the same batch again.
        /// </summary>
        private CreateMaterialsMessage? materialMessage;

        public void Constructor(CreateMaterialsMessage _materialMessage)
        {
            this.materialMessage = _materialMessage;
        }

        public void Execute(UIApplication app)
        {
            if (materialMessage == null) return;

            try
            {
                Document doc = app.ActiveUIDocument.Document;

                using (Transaction trans = new Transaction(doc, "Create Valdalor Materials"))
                {
                    trans.Start();

                    foreach (Surface data in materialMessage.createMaterials.surfaces)
                    {
                        string name = data.Name.RemoveIllegalLetters();
                        Color color = data.Color;
                        // Counts every material whose name contains the cleaned name as a
                        // substring. With "Blue" and "Blue (2)" present the count is 2, so the
                        // first try is "Blue (3)".
                        int dupeCount = new FilteredElementCollector(doc)
                            .OfClass(typeof(Material))
                            .Where(m => m.Name.Contains(name))
                            .Count();
                        string baseName = name;
                        if (dupeCount > 0) name += $" ({dupeCount + 1})";
                        // A number still taken, as when "Blue" was deleted but "Blue (2)" is left,
                        // moves on to the next free one.
                        while (new FilteredElementCollector(doc).OfClass(typeof(Material)).Any(m => m.Name == name)) name = $"{baseName} ({++dupeCount + 1})";
                        // The asset is looked up by the final unique name, so an existing asset
                        // that already has that name is reused as it is.
                        AppearanceAssetElement assetElement = CreateOrGetAppearanceAsset(doc, name, data);
                        // Material.Create returns only an id, so the element is fetched to set its
                        // properties.
                        Material material = (Material)doc.GetElement(Material.Create(doc, name));
                        material.AppearanceAssetId = assetElement.Id;
                        material.Color = new Autodesk.Revit.DB.Color((byte)color.Red, (byte)color.Green, (byte)color.Blue);
                        material.Transparency = 0;
                        material.Smoothness = 50;
                        // Revit shininess runs from 0 to 128, so Shine is scaled as a fraction,
                        // and the int cast drops the fraction: 0.5 gives 64, and 0.3 gives 38.
                        material.Shininess = (int)(data.Product.Shine * 128);
                        // A path such as "Interior/Matt" becomes the class "Interior - Matt". The
                        // unchanged path is stored as the description two lines below.
                        material.MaterialClass = data.Path.Replace("/", " - ");
                        material.get_Parameter(BuiltInParameter.ALL_MODEL_MANUFACTURER).Set("Valdalor");
                        material.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION).Set(data.Path);
                        material.get_Parameter(BuiltInParameter.ALL_MODEL_URL).Set("https://www.valdalor.example/ae-en/decorative");
                    }

                    // Committing once, after the loop, makes the whole batch a single undo step.
                    trans.Commit();
                }
            }
            catch (Exception e)
            {
                // The transaction is rolled back, so nothing of the batch is made; the user is told.
                TaskDialog.Show("Valdalor", $"The materials could not be created: {e.Message}");
            }
        }

        /// <summary>
        /// Returns the id of the first fill pattern whose name matches exactly, or InvalidElementId
        /// when none does.
        /// </summary>
        private static ElementId GetPatternId(Document doc, string patternName)
        {
            return new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(p => p.Name == patternName)?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>
        /// An asset with the same name is returned untouched. Otherwise the Generic appearance
        /// asset is duplicated, and its diffuse colour, optional bump texture and glossiness are
        /// set from the surface.
        /// </summary>
        private static AppearanceAssetElement CreateOrGetAppearanceAsset(Document doc, string name, Surface surface)
        {
            AppearanceAssetElement existing = new FilteredElementCollector(doc)
                .OfClass(typeof(AppearanceAssetElement))
                .Cast<AppearanceAssetElement>()
                .FirstOrDefault(a => a.Name == name);

            if (existing != null) return existing;

            // First throws when no asset named "Generic" exists. That ends the whole batch in
            // Execute's catch.
            Asset sourceAsset = doc.Application.GetAssets(AssetType.Appearance).First(a => a.Name == "Generic");
            AppearanceAssetElement assetElement = AppearanceAssetElement.Create(doc, name, sourceAsset);

            // Asset properties can be changed only through an edit scope started on the element;
            // Commit(true) writes the edits back.
            using (AppearanceAssetEditScope scope = new AppearanceAssetEditScope(doc))
            {
                Asset editable = scope.Start(assetElement.Id);
                // The pattern match skips the colour when the property is missing or has another
                // type.
                if (editable.FindByName("generic_diffuse") is AssetPropertyDoubleArray4d diffuse)
                {
                    Color color = surface.Color;
                    diffuse.SetValueAsColor(new Autodesk.Revit.DB.Color((byte)color.Red, (byte)color.Green, (byte)color.Blue));
                }

                Texture? texture = surface.Texture;
                if (texture != null)
                {
                    if (editable.FindByName("generic_bump_map") is AssetPropertyDoubleArray4d bump)
                    {
                        // Linking a unified-bitmap asset to the bump property gives it a file path
                        // and a real-world size to set.
                        bump.AddConnectedAsset("UnifiedBitmapSchema");
                        Asset connectedAsset = bump.GetSingleConnectedAsset();
                        (connectedAsset.FindByName(UnifiedBitmap.UnifiedbitmapBitmap) as AssetPropertyString).Value = Path.Combine(texture.IsCustom ? Helpers.UserTexturesPath : Helpers.StandardTexturesPath, texture.FileName);
                        AssetPropertyDistance width = connectedAsset.FindByName(UnifiedBitmap.TextureRealWorldScaleX) as AssetPropertyDistance;
                        AssetPropertyDistance height = connectedAsset.FindByName(UnifiedBitmap.TextureRealWorldScaleY) as AssetPropertyDistance;
                        // Sizes in "mm" are divided by 25.4, so 300 x 600 becomes about 11.81 x
                        // 23.62. Any other unit is used unchanged.
                        double w = texture.Metadata.Size.W;
                        double h = texture.Metadata.Size.H;
                        if (texture.Metadata.Unit == "mm")
                        {
                            w /= 25.4;
                            h /= 25.4;
                        }
                        width.Value = w;
                        height.Value = h;
                    }
                    if (editable.FindByName("generic_bump_amount") is AssetPropertyDouble bump_amount)
                    {
                        // The bump strength is a fixed value. It is not read from the surface.
                        bump_amount.Value = 2.5;
                    }
                }

                (editable.FindByName(Generic.GenericGlossiness) as AssetPropertyDouble).Value = surface.Product.Shine;
                scope.Commit(true);
            }

            return assetElement;
        }

        public string GetName() => "Valdalor Create Material Handler";
    }
}
