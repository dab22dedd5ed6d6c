using System.IO.Compression;

namespace OblaRo.Plugins;

/// <summary>
/// Writes a zip entry by entry, streaming each into a temp file. Already-packed formats
/// (images, media, .zip and .ocpx packages) are stored rather than deflated again.
/// </summary>
/// <remarks>
/// The file is opened with FileOptions.DeleteOnClose, so it is removed when the builder is
/// disposed; it is "oblaro-zip-{guid}.tmp" under the system temp dir.
/// </remarks>
public sealed class PluginZipBuilder : IDisposable
{
    /// <summary>The most entries one zip may hold.</summary>
    public const int MaxEntries = 10000;

    // Opened with DeleteOnClose, so disposing the stream removes the file.
    private readonly FileStream _stream;
    private readonly ZipArchive _archive;
    /// <summary>
    /// Entry names are compared case-insensitively, so "A.txt" and "a.txt" count as a duplicate.
    /// </summary>
    private readonly HashSet<string> _names = new(StringComparer.OrdinalIgnoreCase);
    private bool _isFinished;

    public PluginZipBuilder()
    {
        string path = Path.Combine(Path.GetTempPath(), $"oblaro-zip-{Guid.NewGuid():N}.tmp");
        _stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 64 * 1024, FileOptions.DeleteOnClose);
        // leaveOpen keeps the temp stream alive after the archive is disposed, so ToBytes can read
        // the finished zip back.
        _archive = new ZipArchive(_stream, ZipArchiveMode.Create, leaveOpen: true);
    }

    public int EntryCount => _names.Count;

    /// <summary>Adds a UTF-8 text entry.</summary>
    public void AddText(string name, string text) => Add(name, System.Text.Encoding.UTF8.GetBytes(text));

    /// <summary><paramref name="name"/> is a relative path of plain names.</summary>
    public void Add(string name, byte[] bytes)
    {
        if (_isFinished)
        {
            throw new InvalidOperationException("The zip has been written; create another to add more.");
        }
        // The name is cleaned before the duplicate check, so "a\\b.txt" and "a/b.txt" collide.
        string entryName = CleanEntryName(name);
        // The limit is checked before the name is recorded, so a rejected entry does not count
        // towards it.
        if (_names.Count >= MaxEntries)
        {
            throw new InvalidOperationException($"A zip may hold at most {MaxEntries} entries.");
        }
        if (!_names.Add(entryName))
        {
            throw new ArgumentException($"The zip already has an entry named '{entryName}'.", nameof(name));
        }
        // The extension is matched without regard to case, so ".PNG" is stored uncompressed too.
        CompressionLevel level = StoredExtensions.Contains(Path.GetExtension(entryName)) ? CompressionLevel.NoCompression : CompressionLevel.Fastest;
        using Stream target = _archive.CreateEntry(entryName, level).Open();
        target.Write(bytes);
    }

    /// <summary>Finishes the zip and returns its bytes.</summary>
    public byte[] ToBytes()
    {
        // The central directory is written only when the archive is disposed; reading before that
        // would give an incomplete zip.
        Finish();
        _stream.Position = 0;
        // The whole zip is held in memory here, so its size must fit in one byte array.
        byte[] bytes = new byte[_stream.Length];
        _stream.ReadExactly(bytes);
        return bytes;
    }

    private void Finish()
    {
        if (!_isFinished)
        {
            _isFinished = true;
            // After this no entry can be added; Add throws once _isFinished is set.
            _archive.Dispose();
        }
    }

    /// <summary>Slash-separated, normal separators, no empty, dot, dot-dot or drive component.</summary>
    public static string CleanEntryName(string name)
    {
        // Backslashes become slashes first, so a Windows path like "a\\..\\b" is still caught by
        // the ".." check.
        string unified = (name ?? "").Replace('\\', '/').Trim();
        if (unified.Length == 0 || unified.EndsWith('/'))
        {
            throw new ArgumentException("An entry needs a file name.", nameof(name));
        }
        foreach (string part in unified.Split('/'))
        {
            // A colon rejects drive components such as "C:"; an empty part also rejects a leading
            // slash or "a//b".
            if (part.Length == 0 || part == "." || part == ".." || part.Contains(':'))
            {
                throw new ArgumentException($"'{name}' is not a valid entry name: a relative path of plain names.", nameof(name));
            }
        }
        return unified;
    }

    public void Dispose()
    {
        // Finishing before the stream closes keeps the archive from writing to a disposed stream.
        Finish();
        _stream.Dispose();
    }

    private static readonly HashSet<string> StoredExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".webp", ".heic", ".zip", ".ocpx", ".mp4", ".mov", ".m4a", ".mp3", ".aac",
    };
}
