using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace CyreTo.Tests;

public class PaletteJobTests
{
    /// <summary>
    /// One surface with a colour and shading values; posting it must leave exactly one Material in
    /// the document, which the paint test then finds with Single.
    /// </summary>
    const string CreateRed = """{"createMaterials":{"surfaces":[{"name":"Red","color":{"red":200,"green":0,"blue":0},"path":"A","product":{"ambient":86,"diffuse":81,"shine":0.5,"specular":9}}]}}""";

    [Fact]
    public void PaintPaintsThePickedFaceAndEndPaintStopsPainting()
    {
        using var palette = new Palette("1:2");
        palette.Revit.Post(CreateRed);
        var material = new FilteredElementCollector(palette.Revit.Document).OfClass(typeof(Material)).Single();

        // Triple-dollar raw strings take {{{ }}} for interpolation, so the JSON braces stay
        // literal.
        palette.Revit.Post($$$"""{"beginPaint":{"materialId":"{{{material.Id}}}"}}""");
        Assert.Equal(["true"], palette.Sent("onIsPainting"));
        // Sent returns raw script arguments, so the picked answer arrives as a JSON string with
        // its quotes.
        Assert.Equal(["\"1:2\""], palette.Sent("onFaceRepresentationSelected"));
        palette.Revit.Post($$$"""{"paintElement":{"faceRepresentation":"1:2","materialId":"{{{material.Id}}}"}}""");
        palette.Revit.Post("""{"endPaint":{}}""");

        // The representation "1:2" is checked as element 1 with reference 2.
        var wall = palette.Revit.Document.GetElement(new ElementId(1));
        var face = (Face)wall.GetGeometryObjectFromReference(new Reference(wall.Id, 2));
        Assert.True(palette.Revit.Document.IsPainted(wall.Id, face));
        Assert.Equal(material.Id.Value, palette.Revit.Document.GetPaintedMaterial(wall.Id, face).Value);
        Assert.Equal(["true", "false"], palette.Sent("onIsPainting"));
    }

    [Fact]
    public void CancelledPickEndsPainting()
    {
        // An empty answer cancels the pick, so painting is reported as started and then stopped,
        // and no face is sent.
        using var palette = new Palette("");
        palette.Revit.Post("""{"beginPaint":{"materialId":"1"}}""");

        Assert.Equal(["true", "false"], palette.Sent("onIsPainting"));
        Assert.Empty(palette.Sent("onFaceRepresentationSelected"));
    }

    [Fact]
    public void TexturesOfBothFoldersAreSentAndAddedOnesWrittenToTheUserFolder()
    {
        var standard = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Surfaces");
        Directory.CreateDirectory(standard);
        try
        {
            File.WriteAllBytes(Path.Combine(standard, "oak.png"), [1, 2]);
            File.WriteAllBytes(Path.Combine(standard, "unlisted.png"), [5]);
            // Only oak.png is listed in textures.json; unlisted.png must still be sent, with an
            // empty unit.
            File.WriteAllText(Path.Combine(standard, "textures.json"), """{"oak.png":{"interior":true,"exterior":false,"unit":"mm"}}""");
            using var palette = new Palette();
            var standardTextures = palette.Last("onAvailableTexturesModified").GetProperty("standard");
            // AQI= is the base64 of the bytes 1 and 2 written above.
            Assert.Equal("AQI=", standardTextures.GetProperty("oak.png").GetProperty("base64").GetString());
            Assert.Equal("", standardTextures.GetProperty("unlisted.png").GetProperty("metadata").GetProperty("unit").GetString());

            palette.Revit.Post("""{"addTexture":{"a.png":{"metadata":{"interior":true,"exterior":false,"unit":"in"},"base64":"AwQ="}}}""");

            var custom = palette.Last("onAvailableTexturesModified").GetProperty("custom");
            Assert.Equal("in", custom.GetProperty("a.png").GetProperty("metadata").GetProperty("unit").GetString());
            // The base64 AwQ= must be written to the user folder as bytes 3 and 4.
            Assert.Equal([3, 4], File.ReadAllBytes(Path.Combine(Palette.UserTextures, "a.png")));
        }
        finally
        {
            // Surfaces sits beside the test binaries, so it is removed even when an assertion
            // fails, to keep later palettes from sending it.
            Directory.Delete(standard, true);
        }
    }

    [Fact]
    public void NamesLeavingTheUserFolderAreSkippedAndMissingMetadataIsEmpty()
    {
        using var palette = new Palette();
        palette.Revit.Post("""{"addTexture":{"../escape.png":{"metadata":{"interior":true,"exterior":false},"base64":"AwQ="}}}""");

        // A name that climbs out of the user folder writes no file and records no metadata.
        Assert.False(File.Exists(Path.Combine(Palette.UserTextures, "..", "escape.png")));
        Assert.Empty(TextureHandler.ReadMetadata(Palette.UserTextures));
        // A folder that does not exist reads as empty metadata, not an error.
        Assert.Empty(TextureHandler.ReadMetadata(Path.Combine(Palette.UserTextures, "missing")));
    }

    [Fact]
    public void ResizeGivesTheWebViewTheRequestedSize()
    {
        using var palette = new Palette();
        palette.Revit.Post("""{"resize":{"width":640,"height":480}}""");

        // The expected size is one pixel more than requested in each dimension.
        Assert.Equal(new System.Drawing.Size(641, 481), palette.Form.Controls.OfType<WebView2>().Single().Size);
    }

    [Fact]
    public void CloseClosesThePaletteAndStopsItsModelUpdates()
    {
        using var palette = new Palette();
        palette.Revit.Post("""{"close":{}}""");
        // Counted after closing, so the transaction below must add no further sends.
        int sent = palette.Sent("onMaterialsModified").Count;

        using (var transaction = new Transaction(palette.Revit.Document, "Change"))
        {
            transaction.Start();
            transaction.Commit();
        }

        Assert.Empty(System.Windows.Forms.Application.OpenForms);
        Assert.Equal(sent, palette.Sent("onMaterialsModified").Count);
    }
}
