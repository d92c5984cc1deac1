// Stand-in for the Revit API's appearance assets (Autodesk.Revit.DB.Visual): assets are lists of
// named properties, copied when an element gets its own and when an edit scope starts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Visual
{
    public enum AssetType { Appearance }

    public static class Generic
    {
        public const string GenericGlossiness = "generic_glossiness";
    }

    public static class UnifiedBitmap
    {
        public const string UnifiedbitmapBitmap = "unifiedbitmap_Bitmap";
        public const string TextureRealWorldScaleX = "texture_RealWorldScaleX";
        public const string TextureRealWorldScaleY = "texture_RealWorldScaleY";
    }

    public class AssetProperty
    {
        public AssetProperty(string name)
        {
            Name = name;
        }

        public string Name { get; }

        internal virtual AssetProperty Copy() => (AssetProperty)MemberwiseClone();
    }

    public class Asset : AssetProperty
    {
        List<AssetProperty> properties;

        public Asset(string name, params AssetProperty[] properties) : base(name)
        {
            this.properties = properties.ToList();
        }

        public AssetProperty FindByName(string name) => properties.FirstOrDefault(p => p.Name == name);

        internal override AssetProperty Copy()
        {
            var copy = (Asset)MemberwiseClone();
            copy.properties = properties.Select(p => p.Copy()).ToList();
            return copy;
        }
    }

    public class AssetPropertyString : AssetProperty
    {
        public AssetPropertyString(string name) : base(name) { }

        public string Value { get; set; } = "";
    }

    public class AssetPropertyDouble : AssetProperty
    {
        public AssetPropertyDouble(string name) : base(name) { }

        public double Value { get; set; }
    }

    public class AssetPropertyDistance : AssetProperty
    {
        public AssetPropertyDistance(string name) : base(name) { }

        public double Value { get; set; }
    }

    /// <summary>A colour property, which may have one connected asset such as a bitmap.</summary>
    public class AssetPropertyDoubleArray4d : AssetProperty
    {
        double[] value = [0, 0, 0, 1];
        Asset connectedAsset;

        public AssetPropertyDoubleArray4d(string name) : base(name) { }

        public void SetValueAsColor(Color color) => value = [color.Red / 255.0, color.Green / 255.0, color.Blue / 255.0, 1];

        public Color GetValueAsColor() => new Color((byte)Math.Round(value[0] * 255), (byte)Math.Round(value[1] * 255), (byte)Math.Round(value[2] * 255));

        public void AddConnectedAsset(string schemaId)
        {
            // Only the bitmap schema is known here; Revit also connects its other texture schemas.
            if (schemaId != "UnifiedBitmapSchema") throw new ArgumentException("Unknown schema.", nameof(schemaId));
            connectedAsset = new Asset(schemaId, new AssetPropertyString(UnifiedBitmap.UnifiedbitmapBitmap),
                new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldScaleX), new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldScaleY));
        }

        public Asset GetSingleConnectedAsset() => connectedAsset;

        internal override AssetProperty Copy()
        {
            var copy = (AssetPropertyDoubleArray4d)MemberwiseClone();
            copy.connectedAsset = (Asset)connectedAsset?.Copy();
            return copy;
        }
    }

    /// <summary>
    /// Edits a copy of an appearance asset; Commit gives the copy to the element, and throws when
    /// the element has left the model.
    /// </summary>
    public class AppearanceAssetEditScope : IDisposable
    {
        readonly Document document;
        AppearanceAssetElement element;
        Asset editable;

        public AppearanceAssetEditScope(Document document)
        {
            this.document = document;
        }

        public Asset Start(ElementId assetElementId)
        {
            element = (AppearanceAssetElement)document.GetElement(assetElementId);
            return editable = (Asset)element.GetRenderingAsset().Copy();
        }

        public void Commit(bool updateRenderingAsset)
        {
            if (document.GetElement(element.Id) != element) throw new InvalidOperationException("The edited appearance asset element is deleted.");
            element.SetRenderingAsset(editable);
        }

        public void Dispose() { }
    }
}
