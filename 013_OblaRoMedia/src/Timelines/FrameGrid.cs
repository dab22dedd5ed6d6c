using System;

namespace OblaRo.Media.Timelines;

/// <summary>The frame grid: every cut, duration and boundary lands on a frame, and sequential cuts are laid edge to edge.</summary>
public static class FrameGrid
{
    public static long FirstFrameAtOrAfter(TimeSpan time, FractionI frameRate)
    {
        // Times at or before zero all map to frame 0.
        if (time <= TimeSpan.Zero) return 0;
        // Int128 keeps ticks times numerator from overflowing long for large times or rates.
        var ticks = (Int128)time.Ticks * frameRate.Numerator;
        var perFrame = (Int128)frameRate.Denominator * TimeSpan.TicksPerSecond;
        // Ceiling division: at 30/1, 0.05 s is 500,000 ticks; 15,000,000 over 10,000,000 gives
        // frame 2, not 1.
        return (long)((ticks + perFrame - 1) / perFrame); // ceiling: the first grid moment at or after instead of before
    }

    public static TimeSpan TimeOfFrame(long index, FractionI frameRate)
    {
        // Rounds to the nearest tick by adding half the numerator before dividing. For example, at
        // 30000/1001 frame 1 is 333,666.67 ticks, which rounds to 333,667.
        var ticks = ((Int128)index * frameRate.Denominator * TimeSpan.TicksPerSecond + frameRate.Numerator / 2) / frameRate.Numerator;
        return TimeSpan.FromTicks((long)ticks);
    }

    /// <summary>Duration of a span of frames — the inverse of counting the frames a duration covers.</summary>
    public static TimeSpan DurationOf(long frames, FractionI frameRate) => TimeOfFrame(frames, frameRate);

    /// <summary>Start offset and frame count for a window placed on the grid: the first frame is never before <paramref name="framesBefore"/>, the count at least one.</summary>
    public static (TimeSpan Offset, int FrameCount) Place(TimeSpan start, TimeSpan duration, FractionI frameRate, long framesBefore)
    {
        var first = Math.Max(FirstFrameAtOrAfter(start, frameRate), framesBefore);
        // The end is pushed past the first frame so the count is never zero.
        var afterEnd = Math.Max(FirstFrameAtOrAfter(start + duration, frameRate), first + 1);
        var offset = TimeOfFrame(first, frameRate) - start;
        // Keeps the offset strictly inside the window, one tick short of its end.
        if (offset >= duration) offset = duration - TimeSpan.FromTicks(1);
        return (offset > TimeSpan.Zero ? offset : TimeSpan.Zero, (int)(afterEnd - first));
    }

    /// <summary>The frame count a composition with the duration and the phase places on the grid, at least one.</summary>
    public static int CountOf(TimeSpan duration, TimeSpan phase, FractionI frameRate)
        => (int)Math.Max(1, FirstFrameAtOrAfter(duration - phase, frameRate));
}
