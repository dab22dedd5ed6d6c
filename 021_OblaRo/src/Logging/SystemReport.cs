using System.Collections.Immutable;

namespace OblaRo.Logging;

/// <summary>
/// The optional system details attached to feedback: the display adapters and their drivers.
/// </summary>
public sealed record SystemReport(ImmutableArray<SystemReport.DisplayAdapterInfo> DisplayAdapters)
{
    public sealed record DisplayAdapterInfo(string Name, string DriverVersion);
}
