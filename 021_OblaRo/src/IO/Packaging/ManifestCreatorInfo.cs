namespace OblaRo.IO.Packaging;

/// <summary>
/// Creator metadata embedded in the package manifest.
/// </summary>
public sealed record ManifestCreatorInfo(string Name, string App, string Version);
