using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// One render pass, timed end to end. The wait can idle (nothing to draw) or pace
/// a frame.
/// </summary>
public struct FrameStats
{
    /// <summary>
    /// Pass and StartTimestamp identify the pass; the tick fields below are Stopwatch ticks, so
    /// read them through ToMilliseconds.
    /// </summary>
    public long Pass;
    public long StartTimestamp;
    public long WaitTicks;
    public long RequestedWaitTicks;
    public bool WasIdle;
    public bool LatenessDropped;
    public long DrainTicks;
    public long ClocksTicks;
    public long TracksTicks;
    public long PrepareTicks;
    public long RenderTicks;
    public long CommitTicks;
    public long DisposeTicks;
    public long StateTicks;

    /// <summary>How the pass was disposed: drawn, coalesced, skipped or reconfigured.</summary>
    public PassOutcome Outcome;

    /// <summary>True when the host fell idle at the end of this pass.</summary>
    public bool IdleAfter;

    /// <summary>True when the draw or the commit threw; the host is stood down.</summary>
    public bool RenderFaulted;

    // GC over the pass. Gen2 is the one that stalls a frame; a clean pass is 0/0/0.
    public int Gc0;
    public int Gc1;
    public int Gc2;
    /// <summary>
    /// Unlike the other durations this one is counted in 100 ns units, not Stopwatch ticks.
    /// </summary>
    public long GcPauseTicks100ns;

    /// <summary>Queue submit plus present, outside the draw.</summary>
    public long PresentTicks;

    /// <summary>1 when the queue was acknowledged for this frame.</summary>
    public byte Presented;

    /// <summary>1 when a newer state arrived and only the newest was rendered.</summary>
    public byte Coalesced;

    /// <summary>
    /// The query id this frame resolved (recorder reuse). 0 when timings were off.
    /// </summary>
    public long GpuTimedFrame;

    /// <summary>
    /// GPU-only time of <see cref="GpuTimedFrame"/>, set later when the recorder answers,
    /// so the measurement never adds a stall.
    /// </summary>
    public long GpuNanoseconds;

    /// <summary>
    /// Late against the requested pace by more than a fiftieth of a second. An idle
    /// wake is a second away by design, so it is not late.
    /// </summary>
    public readonly bool IsLate =>
        LatenessDropped
        || !WasIdle && WaitTicks - RequestedWaitTicks > Stopwatch.Frequency / 50L;

    /// <summary>
    /// TotalTicks adds DisposeTicks and StateTicks to FrameTicks; neither sum includes the wait or
    /// PresentTicks.
    /// </summary>
    public readonly long TotalTicks =>
        DrainTicks + ClocksTicks + TracksTicks
        + PrepareTicks + RenderTicks + CommitTicks + DisposeTicks + StateTicks;

    /// <summary>Everything but the wait and the presentation state: the pass's work.</summary>
    public readonly long FrameTicks =>
        DrainTicks + ClocksTicks + TracksTicks + PrepareTicks + RenderTicks + CommitTicks;

    /// <summary>A tick count in milliseconds.</summary>
    public static double ToMilliseconds(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;
}
