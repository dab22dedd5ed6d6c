using System.Collections.Immutable;
using System.IO.Compression;
using OblaRo.IO;

namespace OblaRo.Logging;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ILogArchiveBuilder))]
public sealed class LogArchiveBuilder : ILogArchiveBuilder
{
    // Conservative pre-compression cap: at most this many bytes of raw log content go into
    // the archive.
    private const long MaxRawBytes = 30L * 1024 * 1024;

    private readonly IPaths _paths;

    public LogArchiveBuilder(IPaths paths)
    {
        _paths = paths;
    }

    public LogArchive TryCreate(string feedbackId)
    {
        try
        {
            return Create(feedbackId);
        }
        catch (Exception ex)
        {
            // A failure to assemble the archive must never block feedback submission.
            Log.Info($"Failed to create log archive: {ex.Message}");
            return null;
        }
    }

    private LogArchive Create(string feedbackId)
    {
        string folder = _paths.LogFolder;
        if (!Directory.Exists(folder))
        {
            return null;
        }

        // Newest first, so the most recent logs win if the size cap has to trim old ones.
        var files = new DirectoryInfo(folder)
            .EnumerateFiles("*.txt", SearchOption.TopDirectoryOnly)
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .ToList();

        var entries = ImmutableArray.CreateBuilder<LogArchiveFile>();

        using var memory = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the zip is disposed; disposing the
        // archive first writes the central directory, so memory.ToArray() must come after this
        // block.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
        {
            long added = 0;

            foreach (FileInfo file in files)
            {
                // The first readable file always goes in even when it alone exceeds the cap, so a
                // single huge log still yields an archive. The check uses the enumerated length,
                // while the total adds the bytes actually read.
                if (entries.Count > 0 && added + file.Length > MaxRawBytes)
                {
                    break;
                }

                if (TryAddEntry(zip, file, out long length))
                {
                    added += length;
                    entries.Add(new LogArchiveFile(file.Name, length));
                }
            }
        }

        // Null when no file could be read, so the caller sends feedback without an attachment.
        if (entries.Count == 0)
        {
            return null;
        }

        return new LogArchive(
            FileName: $"logs-{feedbackId}.zip",
            Content: memory.ToArray(),
            Files: entries.ToImmutable());
    }

    private static bool TryAddEntry(ZipArchive zip, FileInfo file, out long length)
    {
        // Callers ignore length on false, but an out parameter must be assigned on every path.
        length = 0;

        try
        {
            // Read through a sharing stream so files the logger still holds open
            // snapshot cleanly and can never trip a sharing violation.
            using var source = new FileStream(file.FullName, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);

            // The whole file is copied into memory first, so the recorded length is the snapshot
            // actually archived, not a size that may have grown since enumeration.
            using var buffer = new MemoryStream();
            source.CopyTo(buffer);

            using var dest = zip.CreateEntry(file.Name, CompressionLevel.Optimal).Open();
            buffer.Position = 0;
            buffer.CopyTo(dest);
            length = buffer.Length;
            return true;
        }
        catch (IOException)
        {
            // File vanished or is unreadable — skip it rather than failing the whole archive.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
