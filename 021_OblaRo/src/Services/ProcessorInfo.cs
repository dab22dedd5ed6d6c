namespace OblaRo.Services;

/// <summary>
/// The processor cores of the machine. Counts that can't be read are <c>null</c>.
/// </summary>
public sealed record ProcessorInfo
{
    public int LogicalCoreCount { get; init; }
    public int? PhysicalCoreCount { get; init; }
    public int? PerformanceCoreCount { get; init; }
}
