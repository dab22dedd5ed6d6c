using Humanizer.Bytes;

namespace OblaRo.Services;

/// <summary>
/// A snapshot of the machine's memory and the application's use of it.
/// </summary>
public sealed record SystemMemoryInfo
{
    public ByteSize Installed { get; init; }
    public ByteSize UsedPhysical { get; init; }
    public ByteSize FreePhysical { get; init; }
    public ByteSize FreeVirtual { get; init; }
    public float UsedPercent { get; init; }
    public float FreePercent { get; init; }
    public ByteSize AppUsage { get; init; }
}
