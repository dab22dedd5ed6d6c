namespace OblaRo.IO.Export;

/// <summary>
/// A captured media source that failed to load during export: the path, the failure
/// message, and the scenes that reference it.
/// </summary>
public sealed record MissingSource(
    string Path,
    string Reason,
    IReadOnlyList<string> Scenes);
