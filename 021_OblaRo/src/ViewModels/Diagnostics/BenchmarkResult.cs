using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;

namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// The outcome of one benchmark run: when it started, the one-line context it ran in, and
/// the measured result of each stage in the order they ran.
/// </summary>
/// <param name="StartedAt">When the run started (local time).</param>
/// <param name="Context">The one-line context (app version, GPU, adapter, settings).</param>
/// <param name="Stages">The stage results, in run order.</param>
public sealed record BenchmarkResult(
    DateTime StartedAt,
    string Context,
    IReadOnlyList<BenchmarkStageResult> Stages);
