namespace OblaRo.Services;

/// <summary>
/// A display adapter (graphics card) of the machine.
/// </summary>
/// <param name="Name">The adapter's name.</param>
/// <param name="DriverVersion">The version of its driver, when known.</param>
/// <param name="AdapterId">An identifier of the adapter for GPU preferences, when known.</param>
public sealed record DisplayAdapterInfo(string Name, string? DriverVersion = null, string? AdapterId = null);
