namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// One rendered frame, decomposed: when it was rendered (seconds since the ring's clock
/// start), where its host time went — update, engine, the in-render prepare/render/present
/// phases, and what followed the loop's render call — and its flags. Floats, so the ring
/// stays compact for charting.
/// </summary>
/// <param name="TimeSeconds">Capture time, seconds since the ring's monotonic clock started.</param>
/// <param name="FrameMs">Host cost of the frame.</param>
/// <param name="EngineMs">Engine (player) time.</param>
/// <param name="PrepareMs">Scene build inside the render window.</param>
/// <param name="RenderMs">Drawing inside the render window.</param>
/// <param name="PresentMs">Read-back or GPU present inside the render window.</param>
/// <param name="CommitMs">Post-render commit.</param>
/// <param name="Flags">The render pass's signal flags.</param>
public readonly record struct FrameSample(
    float TimeSeconds,
    float FrameMs,
    float EngineMs,
    float PrepareMs,
    float RenderMs,
    float PresentMs,
    float CommitMs,
    FrameSampleFlags Flags);

/// <summary>
/// A snapshot of the frame ring ready for charting: the filled samples in capture order and
/// the budget the chart draws against.
/// </summary>
/// <param name="Samples">The filled slots, oldest first.</param>
/// <param name="Count">How many of <paramref name="Samples"/> are filled.</param>
/// <param name="WindowSeconds">The ring's capture window — the chart's x-axis.</param>
/// <param name="BudgetMs">The frame budget the chart's budget line draws at.</param>
public sealed record FrameSeries(FrameSample[] Samples, int Count, double WindowSeconds, double BudgetMs);
