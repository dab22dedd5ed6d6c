/*
 * Checks tolerance-based equivalence for floats and time spans, the round trip of tolerances and
 * ranges through their text forms, extent overlap, aspect formatting and angle wrapping.
 */
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Tests.Foundation;

public class ToleranceTests
{
    [Theory]
    [InlineData(1f, 1.000005f, true)]
    [InlineData(1f, 1.0001f, false)]
    public void FloatsCompareWithinTheDefaultOffset(float a, float b, bool equivalent)
        => Assert.Equal(equivalent, a.IsEquivalent(b));

    [Fact]
    public void NoneMatchesOnlyEqualValues()
    {
        Assert.True(2f.IsEquivalent(2f, Tolerance.None));
        // Under None, even a gap of about 1e-6 makes the values unequal.
        Assert.False(2f.IsEquivalent(2.000001f, Tolerance.None));
    }

    [Theory]
    [InlineData(100f, 105.1f, true)]
    [InlineData(105.1f, 100f, true)]
    [InlineData(100f, 106f, false)]
    public void PercentDifferenceIsAFractionOfTheLargerValue(float a, float b, bool equivalent)
        => Assert.Equal(equivalent, a.IsEquivalent(b, new Tolerance(ToleranceMode.PercentDifference, 0.05f)));

    [Fact]
    public void SettingAFloatWithinTheChangeToleranceIsNoChange()
    {
        var field = 1f;

        // A step of 5e-5 is inside the change tolerance, so Set returns false and leaves the field
        // unchanged. A step of 1e-3 is outside it.
        Assert.False(PropertyHelper.Set(ref field, 1.00005f));
        Assert.Equal(1f, field);
        Assert.True(PropertyHelper.Set(ref field, 1.001f));
    }

    [Theory]
    [InlineData(1008, true)]
    [InlineData(1011, false)]
    public void TimeSpansTakeAPercentDifferenceOfTheLongerSpan(int otherMilliseconds, bool equivalent)
    {
        var tolerance = new Tolerance(ToleranceMode.PercentDifference, 0.01f);

        Assert.Equal(equivalent, TimeSpan.FromMilliseconds(1000).IsEquivalent(TimeSpan.FromMilliseconds(otherMilliseconds), tolerance));
    }

    [Fact]
    public void ToStringParsesBackForSettings()
    {
        var threshold = new Tolerance(ToleranceMode.PercentDifference, 0.125f);

        Assert.True(Tolerance.TryParse(threshold.ToString(), out var parsed));
        Assert.Equal(threshold, parsed);
        // The mode alone, with no value, does not parse.
        Assert.False(Tolerance.TryParse("Offset", out _));
    }

    [Fact]
    public void RangesParseTheirOwnFormatsAndRejectReversedBounds()
    {
        Assert.True(Range.TryParse("0.5, 2", out var range));
        // The upper bound of 2 is inside the range.
        Assert.True(range.Contains(2f) && !range.Contains(2.1f));

        Assert.True(RangeI.TryParse("2:7", out var rangeI));
        // "2:7" counts both ends, so 7 − 2 + 1 = 6.
        Assert.Equal(6, rangeI.Length);
        Assert.False(RangeI.TryParse("7:2", out _));
    }

    [Fact]
    public void TimeRangeRoundTripsAndOffsets()
    {
        var range = new TimeRange(TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(3));

        Assert.True(TimeRange.TryParse(range.ToString(), out var parsed));
        Assert.Equal(range, parsed);
        // The offset moves both ends, so 1.5 s to 3 s becomes 0.5 s to 2 s, and the end is
        // inclusive.
        Assert.Equal(new TimeRange(TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(2)), range.Offset(TimeSpan.FromSeconds(-1)));
        Assert.True(range.Contains(TimeSpan.FromSeconds(3)));
        Assert.True(TimeRange.Empty.Offset(TimeSpan.FromSeconds(1)).IsEmpty);
    }

    [Fact]
    public void OverlapIsTheSharedAreaOverTheUnion()
    {
        var a = new Extent(0, 0, 10, 10);
        // The extents share 5 × 10 = 50, and their union is 100 + 100 − 50 = 150, which gives 1/3
        // to three decimals. The extent at 20,20 shares no area, so its overlap is 0.
        var b = new Extent(new Point(5, 0), new Point(15, 10));

        Assert.Equal(1f / 3f, a.GetPercentOverlap(b), 3);
        Assert.Equal(0f, a.GetPercentOverlap(new Extent(20, 20, 5, 5)));
    }

    [Fact]
    public void AspectPrintsWholeDimensionsAsIntegers()
    {
        Assert.Equal("16:9", Aspect.Ratio16x9.ToString());
        // 16 and 9 print with no decimals, while 8.5 keeps its fraction.
        Assert.Equal("8.5:11", new Aspect(8.5f, 11).ToString());
    }

    [Fact]
    public async Task AHugeAngleWrapsIntoOneTurnAtOnce()
    {
        // 1e10 is exact in float and leaves 280 over whole turns; -1e10 leaves 80.
        var (huge, hugeNegative) = await Task.Run(() => (new Angle(1e10f), new Angle(-1e10f))).WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(280f, huge.Degrees);
        Assert.Equal(80f, hugeNegative.Degrees);
        // −360 wraps to 0 and not to −0.
        Assert.False(float.IsNegative(new Angle(-360).Degrees));
    }
}
