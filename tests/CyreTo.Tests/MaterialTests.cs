/*
 * Most tests drive the add-in through a Palette: they post JSON messages as the page would, then
 * read the stub's model through collectors over Material and AppearanceAssetElement, the last
 * onMaterialsModified payload the palette holds, or its printed output. The helpers build the
 * createMaterials payload from surfaces that all share the colour 200, 180, 140, so only the name,
 * path, shine and optional texture change between tests. The last two tests call the ChunkWhile
 * and RemoveIllegalLetters extensions directly, with no palette.
 */
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Xunit;

namespace CyreTo.Tests;

public class MaterialTests
{
    /// <summary>
    /// The $$$ raw literals read {{{ }}} as interpolation, so the single and double braces stay
    /// JSON. When texture is given, it is a whole ,"texture":... member that is spliced in before
    /// the closing brace.
    /// </summary>
    static string Surface(string name, string path, double shine = 0.5, string texture = "") =>
        $$$"""{"name":"{{{name}}}","color":{"red":200,"green":180,"blue":140},"path":"{{{path}}}","product":{"ambient":86,"diffuse":81,"shine":{{{shine}}},"specular":9}{{{texture}}}}""";

    /// <summary>
    /// The texture is 254 by 508 in the given unit. With "mm" the tests expect 10 by 20 (254 / 25.4
    /// = 10); with "in" the 254 is expected unchanged.
    /// </summary>
    static string Texture(string unit) =>
        $$$""","texture":{"fileName":"brick.png","isCustom":true,"metadata":{"interior":true,"exterior":false,"size":{"w":254,"h":508},"unit":"{{{unit}}}"}}""";

    static string Create(params string[] surfaces) => $$$"""{"createMaterials":{"surfaces":[{{{string.Join(",", surfaces)}}}]}}""";

    /// <summary>
    /// The order is the stub collector's, which walks a dictionary, so callers sort where a removal
    /// came before.
    /// </summary>
    static Material[] Materials(Palette palette) =>
        new FilteredElementCollector(palette.Revit.Document).OfClass(typeof(Material)).Cast<Material>().ToArray();

    static AppearanceAssetElement[] Assets(Palette palette) =>
        new FilteredElementCollector(palette.Revit.Document).OfClass(typeof(AppearanceAssetElement)).Cast<AppearanceAssetElement>().ToArray();

    [Fact]
    public void TreeListsTheAddInsMaterialsInFoldersByPathWithTheirTextures()
    {
        using var palette = new Palette();
        // This material goes straight into the model, not through the add-in, and the expected
        // folders leave it out; the texture is posted before the material that names it.
        palette.Revit.Document.Add(new Material { Name = "Not ours" });
        palette.Revit.Post("""{"addTexture":{"brick.png":{"metadata":{"interior":true,"exterior":false,"size":{"w":254,"h":508},"unit":"mm"},"base64":"AAEC"}}}""");
        palette.Revit.Post(Create(Surface("Matt", "Interior/Matt", texture: Texture("mm")), Surface("Plain", "Interior"), Surface("Stone", "Exterior")));
        palette.Revit.Post("""{"getMaterials":{}}""");

        // Folders are expected in path order, Exterior before Interior, though Interior was posted
        // first. Inside Interior the surface on the folder itself (Plain) is expected before the
        // one in its subfolder (Matt), which was posted earlier.
        var folders = palette.Last("onMaterialsModified").GetProperty("folders").EnumerateArray().ToArray();
        Assert.Equal(["Exterior", "Interior"], folders.Select(f => f.GetProperty("path").GetString()));
        var interior = folders[1].GetProperty("surfaces").EnumerateArray().ToArray();
        Assert.Equal(["Plain", "Matt"], interior.Select(s => s.GetProperty("name").GetString()));
        Assert.Equal("brick.png", interior[1].GetProperty("texture").GetProperty("fileName").GetString());
        Assert.True(interior[1].GetProperty("texture").GetProperty("isCustom").GetBoolean());
    }

    [Fact]
    public void CreateMakesMaterialWithItsAppearanceAsset()
    {
        using var palette = new Palette();
        // The braces in the name are expected to be dropped, as the last test shows, and the path
        // Interior/Matt is expected to become the class Interior - Matt.
        palette.Revit.Post(Create(Surface("Warm {Sand}", "Interior/Matt", texture: Texture("mm"))));

        var material = Materials(palette).Single();
        Assert.Equal("Warm Sand", material.Name);
        Assert.Equal((200, 180, 140), (material.Color.Red, material.Color.Green, material.Color.Blue));
        // A shine of 0.5 is expected as Shininess 64 and as a glossiness of 0.5. A bump amount of
        // 2.5 is expected whatever the surface gives.
        Assert.Equal(64, material.Shininess);
        Assert.Equal("Interior - Matt", material.MaterialClass);
        Assert.Equal("Valdalor", material.get_Parameter(BuiltInParameter.ALL_MODEL_MANUFACTURER).AsValueString());
        Assert.Equal("Interior/Matt", material.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION).AsValueString());
        var asset = ((AppearanceAssetElement)palette.Revit.Document.GetElement(material.AppearanceAssetId)).GetRenderingAsset();
        Assert.Equal(180, ((AssetPropertyDoubleArray4d)asset.FindByName("generic_diffuse")).GetValueAsColor().Green);
        Assert.Equal(0.5, ((AssetPropertyDouble)asset.FindByName("generic_glossiness")).Value);
        Assert.Equal(2.5, ((AssetPropertyDouble)asset.FindByName("generic_bump_amount")).Value);
        var bitmap = ((AssetPropertyDoubleArray4d)asset.FindByName("generic_bump_map")).GetSingleConnectedAsset();
        Assert.Equal(Path.Combine(Palette.UserTextures, "brick.png"), ((AssetPropertyString)bitmap.FindByName("unifiedbitmap_Bitmap")).Value);
        // The 254 by 508 mm texture is expected as 10 by 20, the same lengths in inches, to nine
        // decimal places.
        Assert.Equal(10, ((AssetPropertyDistance)bitmap.FindByName("texture_RealWorldScaleX")).Value, 9);
        Assert.Equal(20, ((AssetPropertyDistance)bitmap.FindByName("texture_RealWorldScaleY")).Value, 9);
        // The material's asset is a copy of the library's Generic asset, so the library still
        // holds only that one.
        Assert.Equal("Generic", palette.Revit.Document.Application.GetAssets(AssetType.Appearance).Single().Name);
    }

    [Fact]
    public void TakenNamesAreNumberedAndSizesNotInMillimetresStayAsGiven()
    {
        using var palette = new Palette();
        // A taken name gets the next number, both within one message and across messages: Blue,
        // Blue (2), Blue (3).
        palette.Revit.Post(Create(Surface("Blue", "A"), Surface("Blue", "A")));
        palette.Revit.Post(Create(Surface("Blue", "A", texture: Texture("in"))));

        Assert.Equal(["Blue", "Blue (2)", "Blue (3)"], Materials(palette).Select(m => m.Name));
        var asset = Assets(palette).Single(a => a.Name == "Blue (3)").GetRenderingAsset();
        var bitmap = ((AssetPropertyDoubleArray4d)asset.FindByName("generic_bump_map")).GetSingleConnectedAsset();
        // With the unit "in", the width 254 is expected as given.
        Assert.Equal(254, ((AssetPropertyDistance)bitmap.FindByName("texture_RealWorldScaleX")).Value);

        // After Blue is deleted, a new Blue is expected to become Blue (4), not Blue again. The
        // names are sorted because the collector's order need not follow creation after a removal.
        palette.Revit.Post($$$"""{"deleteMaterial":{"materialId":"{{{Materials(palette).Single(m => m.Name == "Blue").Id}}}"}}""");
        palette.Revit.Post(Create(Surface("Blue", "A")));
        Assert.Equal(["Blue (2)", "Blue (3)", "Blue (4)"], Materials(palette).Select(m => m.Name).OrderBy(n => n));
    }

    [Fact]
    public void FailedCreateMakesNothingAndTellsTheUser()
    {
        using var palette = new Palette();
        // Emptying the asset library leaves no asset to copy, so creation must fail: no material
        // may remain, and the failure dialog must be printed.
        palette.Revit.Document.Application.GetAssets(AssetType.Appearance).Clear();
        palette.Revit.Post(Create(Surface("Red", "A")));

        Assert.Empty(Materials(palette));
        Assert.Contains("Revit: dialog Valdalor: The materials could not be created", palette.Output);
    }

    [Fact]
    public void DeleteRemovesMaterialAndItsAssetAndIgnoresUnknownIds()
    {
        using var palette = new Palette();
        palette.Revit.Post(Create(Surface("Keep", "A"), Surface("Gone", "A")));
        var gone = Materials(palette).Single(m => m.Name == "Gone");

        // An id that no element has changes nothing.
        palette.Revit.Post("""{"deleteMaterial":{"materialId":"999"}}""");
        Assert.Equal(2, Materials(palette).Length);
        palette.Revit.Post($$$"""{"deleteMaterial":{"materialId":"{{{gone.Id}}}"}}""");

        Assert.Equal(["Keep"], Materials(palette).Select(m => m.Name));
        // Deleting a material is expected to remove its appearance asset element too, and the tree
        // sent afterwards lists only Keep.
        Assert.Equal(["Keep"], Assets(palette).Select(a => a.Name));
        var folder = palette.Last("onMaterialsModified").GetProperty("folders")[0];
        Assert.Equal("Keep", folder.GetProperty("surfaces")[0].GetProperty("name").GetString());
    }

    [Fact]
    public void ChunkWhileComparesNeighboursAndYieldsNothingForNothing()
    {
        // The neighbours 3 and 7 differ by 4, so the run breaks there, giving [1, 2, 3] and [7];
        // an empty input gives no chunk at all.
        Assert.Equal([[1, 2, 3], [7]], new[] { 1, 2, 3, 7 }.ChunkWhile((a, b) => b - a == 1));
        Assert.Empty(new int[0].ChunkWhile((a, b) => true));
    }

    [Fact]
    public void RemoveIllegalLettersDropsOnlyJsonAndShellCharacters()
    {
        // Braces, brackets, |, ;, <, >, ?, ` and ~ are dropped, while /, parentheses, spaces and
        // the dot stay.
        Assert.Equal("ab/c (d) e.f", "a{b}[/c |(d);<>?` e~.f".RemoveIllegalLetters());
    }
}
