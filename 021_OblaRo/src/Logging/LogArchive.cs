/*
 * Records describing a zipped log archive: its name, bytes and entries.
 */
using System.Collections.Immutable;

namespace OblaRo.Logging;

/// <summary>
/// Length is the uncompressed byte count.
/// </summary>
public sealed record LogArchiveFile(string Name, long Length);

public sealed record LogArchive(string FileName, byte[] Content, ImmutableArray<LogArchiveFile> Files);
