namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// Displays live performance diagnostics.
/// </summary>
public interface IPerformanceMonitorViewModel : IDockableViewModel
{
    /// <summary>
    /// Copies the current diagnostics report to the system clipboard.
    /// </summary>
    void CopyReport();

    /// <summary>
    /// Runs a benchmark.
    /// </summary>
    Task RunBenchmark();

    /// <summary>
    /// Cancels the benchmark currently in progress, if any.
    /// </summary>
    void CancelBenchmark();
}

/// <summary>
/// Flags describing a frame sample.
/// </summary>
[Flags]
public enum FrameSampleFlags : byte
{
    /// <summary>
    /// Each member is a single bit and a sample may combine them, e.g. Rendered | Late is 3. Bits 0
    /// to 6 are used, so 128 is still free in the byte.
    /// </summary>
    None = 0,
    Rendered = 1,
    Late = 2,
    Gc2 = 4,
    Gc01 = 8,
    Faulted = 16,
    Held = 32,
    Idle = 64,
}
