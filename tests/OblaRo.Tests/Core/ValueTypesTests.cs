/*
 * Checks the core's value types through their public parsing, arithmetic and formatting:
 * page-and-line ranges, page-line stepping, barcode levels, hex colours and an angle round-tripped
 * through DataValue.
 */
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Spatial;

namespace OblaRo.Tests.Core;

public class ValueTypesTests
{
    [Fact]
    public void PageLineRangeParsesTheTranscriptFormsAndRejectsAReversedRange()
    {
        Assert.True(PageLineRange.TryParse("12:3 - 14:25", out var range));
        Assert.Equal(new PageLineRange(12, 3, 14, 25), range);
        Assert.True(PageLineRange.TryParse("12 3 14 25", out var spaced));
        Assert.Equal(range, spaced);
        Assert.Equal("12:3-14:25", range.ToString());
        // The begin page and line are expected to pack into one number: 12:3 gives 1203.
        Assert.Equal(1203, range.BeginPgLn);

        // A range whose end comes before its begin fails to parse, as does a lone page:line with
        // no end.
        Assert.False(PageLineRange.TryParse("14:25-12:3", out _));
        Assert.False(PageLineRange.TryParse("12:3", out _));
    }

    [Fact]
    public void PageLineRangesOverlapAndJoinLineByLine()
    {
        var a = new PageLineRange(1, 5, 2, 10);
        var b = new PageLineRange(2, 10, 3, 1);
        var c = new PageLineRange(2, 11, 3, 1);

        // a ends on 2:10 and b begins on 2:10, so one shared line is enough to overlap; c starts
        // on 2:11, right after a, and does not overlap it.
        Assert.True(a.Overlaps(b));
        Assert.False(a.Overlaps(c));
        Assert.False(a.Overlaps(PageLineRange.Empty));
        // Union spans from the earlier begin to the later end even when the two ranges only touch,
        // giving 1:5 to 3:1.
        Assert.Equal(new PageLineRange(1, 5, 3, 1), a.Union(c));
        Assert.Equal(a, a.Union(PageLineRange.Empty));
        Assert.True(a.Contains(new PageLine(2, 1)));
        Assert.False(a.Contains(new PageLine(1, 4)));
    }

    [Fact]
    public void AddingLinesCrossesPagesAndStopsAtTheFirstLine()
    {
        // With 25 lines a page, one line past 1:25 rolls over to 2:1, and one line back from 2:1
        // returns to 1:25.
        Assert.Equal(new PageLine(2, 1), new PageLine(1, 25).AddLines(1, 25));
        Assert.Equal(new PageLine(1, 25), new PageLine(2, 1).AddLines(-1, 25));
        // Ten lines back from 1:3 would go before the first line, so the result is clamped at 1:1.
        Assert.Equal(new PageLine(1, 1), new PageLine(1, 3).AddLines(-10, 25));
    }

    [Fact]
    public void ABarcodeWhoseFirstLevelHasManyPartsKeepsItWhole()
    {
        // The dotted name before the last part counts as the first level as a whole, so the split
        // yields two parts, not six.
        Assert.Equal(["Smith.v.Jones.Ex.A", "2"], BarcodeHelper.SplitBarcode("Smith.v.Jones.Ex.A.2"));
        Assert.Equal("Smith.v.Jones.Ex.A", BarcodeHelper.ReduceBarcode("Smith.v.Jones.Ex.A.2", 1));
    }

    [Fact]
    public void ColorsReadTheHexFormsTheyWrite()
    {
        // Six hex digits read as an opaque colour, with alpha 255, and write back without an alpha
        // pair.
        Assert.True(Color.TryParse("#FF8000", out var opaque));
        Assert.Equal((byte)255, opaque.A);
        Assert.Equal("#FF8000", opaque.Hex);

        // With eight digits the first pair is alpha; the written form keeps all eight, so it
        // parses back to an equal colour.
        Assert.True(Color.TryParse("#80FF8000", out var translucent));
        Assert.Equal((byte)0x80, translucent.A);
        Assert.Equal("#80FF8000", translucent.ToString());
        Assert.True(Color.TryParse(translucent.ToString(), out var again));
        Assert.Equal(translucent, again);

        // Five digits and a colour name are both rejected.
        Assert.False(Color.TryParse("#FF80F", out _));
        Assert.False(Color.TryParse("orange", out _));
    }

    [Fact]
    public void AnAngleStoredAsADataValueReadsBackAsAnAngle()
    {
        // The angle goes in as a DataValue and must come out again as an Angle equal to the
        // original.
        Assert.True(DataValue.TryCreate(new Angle(90), out var stored));

        Assert.True(stored.TryCreateInstanceAs(typeof(Angle), out var angle));
        Assert.Equal(new Angle(90), angle);
    }
}
