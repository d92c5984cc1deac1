/*
 * Checks start-up: the manifest yields a single button naming CyreTo.Command, and clicking it
 * shows a form that sends materials under the Valdalor path and textures exactly once.
 */
using System.Linq;
using Xunit;

namespace CyreTo.Tests;

public class StartTests
{
    [Fact]
    public void ButtonOpensPaletteWhichSendsMaterialsAndTexturesOncePageHasLoaded()
    {
        using var palette = new Palette();

        Assert.Equal("CyreTo.Command", palette.Revit.Buttons.Single().ClassName);
        Assert.True(palette.Form.Visible);
        Assert.Equal("Valdalor", palette.Last("onMaterialsModified").GetProperty("path").GetString());
        Assert.Single(palette.Sent("onAvailableTexturesModified"));
    }
}
