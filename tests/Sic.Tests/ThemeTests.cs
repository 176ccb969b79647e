/*
 * Checks that the dark theme is found by name and that toggling it yields its light counterpart.
 */
using Sic.Core.Appearance;

namespace Sic.Tests;

public class ThemeTests
{
    [Fact]
    public void BuiltInCatalogHoldsTheSicPair()
    {
        var dark = ThemeCatalog.Find("Dark");
        Assert.Equal("sic-dark", dark.Id);
        Assert.Equal("sic-light", ThemeCatalog.Toggle(dark).Id);
        Assert.True(ThemeCatalog.Toggle(dark).Light);
    }
}
