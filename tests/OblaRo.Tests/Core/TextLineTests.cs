/*
 * Checks how TextLine.TryParse reads import lines: bracketed tags fill the media, highlighter and
 * deposition fields, unknown tags stay in the text, and the rest of the line is split on the
 * file's delimiter. Tagged builds a TaggedTextFile with the given delimiter, tab unless another is
 * passed, and asserts that the parse succeeds.
 */
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.IO.Import;

namespace OblaRo.Tests.Core;

public class TextLineTests
{
    /// <summary>
    /// Built with null dependencies, and the tests use it only as the file manager handed to
    /// TaggedTextFile.
    /// </summary>
    private static readonly FileManager Files = new(null!, null!, null!, null!);

    private static TaggedImportLine Tagged(string text, string delimiter = "\t")
    {
        var file = new TaggedTextFile("import.txt", Files) { Delimiter = new[] { delimiter }.AsReadOnlyArray() };
        Assert.True(TextLine.TryParse(text, file, out TaggedImportLine line));
        return line;
    }

    [Fact]
    public void TagsAreReadAndTheRestSplitIntoFields()
    {
        // Spaces around the equals sign in "hl = 3" still give the value 3.
        var line = Tagged("[ID=A12][hl = 3]A12.0001\tDirect");

        Assert.Equal("A12", line.MediaId);
        Assert.Equal("3", line.HighlighterId);
        Assert.Equal(["A12.0001", "Direct"], line.DataFields);
        Assert.False(line.IsEmpty);
    }

    [Fact]
    public void ALineOfTagsOnlyIsNotEmptyButHasNoData()
    {
        var line = Tagged("[transcript=Smith 2021]");

        Assert.Equal("Smith 2021", line.DepositionId);
        Assert.False(line.HasDataFields);
        Assert.False(line.IsEmpty);
    }

    [Fact]
    public void AnUnknownTagStaysInTheText()
    {
        var line = Tagged("[note=x] 12 3 14 25");

        Assert.False(line.HasTaggedData);
        // The unknown tag is not removed, so Text keeps the whole line as typed.
        Assert.Equal("[note=x] 12 3 14 25", line.Text);
    }

    [Fact]
    public void EmptyDelimitedFieldsKeepTheirPlace()
    {
        var file = new TaggedTextFile("names.txt", Files) { Delimiter = new[] { "," }.AsReadOnlyArray() };
        Assert.True(TextLine.TryParse("A12,,Exhibit 4", file, out DelimitedTextLine line));

        // The two commas in a row give an empty middle token rather than dropping it.
        Assert.Equal(["A12", "", "Exhibit 4"], line.Tokens);
    }
}
