/*
 * Checks how FontFamily turns a typed name into a family. Create matches a known family by
 * persisted name, typeface or alias, ignoring case and surrounding spaces, and returns that same
 * shared instance. A name with no match becomes a custom family whose names are all the trimmed
 * input. CanonicalName maps aliases to persisted names and blanks to null. The barcode family
 * resolves but is not offered for selection.
 */
using OblaRo.Media;

namespace OblaRo.Tests.Media;

public class FontFamilyTests
{
    [Theory]
    [InlineData(" arial ", "Arial")]
    [InlineData("Source Sans 3", "Source Sans Pro")]
    [InlineData("source sans", "Source Sans Pro")]
    public void CreateResolvesKnownFamiliesByNameTypefaceOrAlias(string name, string persisted)
    {
        var family = FontFamily.Create(name);

        // Assert.Same requires the shared instance from Known, not an equal copy.
        Assert.Same(FontFamily.Known.Single(k => k.PersistedName == persisted), family);
    }

    [Fact]
    public void CreateKeepsACustomNameWithNoKnownFamily()
    {
        var family = FontFamily.Create("  Garamond ");

        // A custom family carries KnownFontFamily.None and the trimmed name "Garamond" everywhere.
        Assert.Equal(KnownFontFamily.None, family.KnownFamily);
        Assert.Equal("Garamond", family.PersistedName);
        Assert.Equal("Garamond", family.TypefaceName);
        Assert.Equal("Garamond", family.DisplayName);
    }

    [Theory]
    [InlineData("  ", null)]
    [InlineData("Source Sans", "Source Sans Pro")]
    public void CanonicalNameNormalizesAliasesAndDropsBlanks(string? name, string? expected)
        => Assert.Equal(expected, FontFamily.CanonicalName(name));

    [Fact]
    public void BarcodeResolvesButIsNotSelectable()
    {
        Assert.Same(FontFamily.Barcode, FontFamily.Create("free 3 of 9 extended"));
        Assert.DoesNotContain(FontFamily.Barcode, FontFamily.Selectable);
    }
}
