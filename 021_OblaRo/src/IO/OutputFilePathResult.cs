namespace OblaRo.IO;

/// <summary>
/// A confirmed output path, with the handling chosen for a taken path (Unknown when none was).
/// </summary>
public sealed record OutputFilePathResult(string Path, PathConflictHandling ConflictHandling);
