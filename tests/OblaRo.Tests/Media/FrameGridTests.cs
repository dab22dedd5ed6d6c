/*
 * Checks FrameGrid's arithmetic for placing a time window on a frame grid of a given rate. Times
 * are rounded up to the next frame and frame times to the nearest tick. A window's start offset
 * and frame count are measured from its first frame, after skipping the frames before.
 */
using OblaRo.Media.Timelines;

namespace OblaRo.Tests.Media;

public class FrameGridTests
{
    /// <summary>
    /// 30 frames a second, one frame every 333,333⅓ ticks.
    /// </summary>
    static readonly FractionI Thirty = new(30, 1);

    [Fact]
    public void FirstFrameAtOrAfterRoundsUpToTheGrid()
    {
        // 0.05 × 30 = 1.5 rounds up to frame 2, 0.1 × 30 = 3 stays on frame 3, and a negative time
        // gives frame 0.
        Assert.Equal(2, FrameGrid.FirstFrameAtOrAfter(TimeSpan.FromSeconds(0.05), Thirty));
        Assert.Equal(3, FrameGrid.FirstFrameAtOrAfter(TimeSpan.FromSeconds(0.1), Thirty));
        Assert.Equal(0, FrameGrid.FirstFrameAtOrAfter(TimeSpan.FromSeconds(-1), Thirty));
    }

    [Fact]
    public void TimeOfFrameRoundsToTheNearestTick()
        => Assert.Equal(333_667, FrameGrid.TimeOfFrame(1, new FractionI(30_000, 1_001)).Ticks);

    [Fact]
    public void PlaceStartsOnTheGridAfterTheFramesBefore()
    {
        var start = TimeSpan.FromSeconds(0.05);
        var duration = TimeSpan.FromSeconds(0.1);

        // Frame 2 is at 666,667 ticks, 166,667 after the 500,000-tick start, and frames 2, 3 and 4
        // fall before 0.15 s. With 4 frames before, frame 4 is at 1,333,333, which gives 833,333
        // and one frame.
        Assert.Equal((TimeSpan.FromTicks(166_667), 3), FrameGrid.Place(start, duration, Thirty, 0));
        Assert.Equal((TimeSpan.FromTicks(833_333), 1), FrameGrid.Place(start, duration, Thirty, 4));
    }

    [Fact]
    public void PlaceKeepsAWindowBetweenFramesOneFrameLongInsideItself()
    {
        var duration = TimeSpan.FromMilliseconds(1);

        // A 1 ms window at 10 ms holds no frame, since frame 1 is at 33.3 ms. The offset is
        // therefore kept one tick inside the window and the count is 1.
        var (offset, count) = FrameGrid.Place(TimeSpan.FromMilliseconds(10), duration, Thirty, 0);

        Assert.Equal(duration - TimeSpan.FromTicks(1), offset);
        Assert.Equal(1, count);
    }
}
