using OblaRo.IO;

namespace OblaRo.Services;

/// <summary>
/// The app's library of presentation background images: <c>Backgrounds</c> under the
/// user's storage folder. The settings pane lists and imports them, and the selected
/// file name is resolved back to a path here.
///
/// "Add" creates the folder on use, copies the image in, and returns the file name the
/// setting records. When the folder already holds a file of that name with the same
/// content, that file is reused; with different content, a numbered copy keeps the
/// imports from colliding.
/// </summary>
public static class PresentationBackgroundStore
{
    public const string FolderName = "Backgrounds";

    public static string Folder(IPaths paths)
        => Path.Combine(paths.UserStorageFolder, FolderName);

    /// <summary>
    /// The image files in the library folder, ordered by file name. The settings pane
    /// persists the selection as the file name, so <see cref="ResolvePath"/> maps it
    /// back; files that are not images are ignored rather than listed.
    /// </summary>
    public static IReadOnlyList<string> List(IPaths paths)
    {
        string folder = Folder(paths);

        // A missing folder yields an empty list rather than an error, since the folder is only
        // created by Add.
        return Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder)
                .Where(IsImageFile)
                .Select(Path.GetFileName)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList()
            : [];
    }

    /// <summary>
    /// The full path for a file name in the library folder, or null when the name is not
    /// in the library (not a bare file name, unknown, or missing on disk). The name must
    /// be a bare file name so a setting value can never reach outside the folder.
    /// </summary>
    public static string? ResolvePath(IPaths paths, string? fileName)
    {
        // Rejects names that carry a directory part or a relative path, since Path.GetFileName
        // would strip it and the comparison would fail.
        if (string.IsNullOrWhiteSpace(fileName) || fileName != Path.GetFileName(fileName))
            return null;

        string path = Path.Combine(Folder(paths), fileName);

        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Imports an image into the library folder and returns the file name to record.
    /// Throws when the source is not an image file, or when the copy throws (I/O).
    /// </summary>
    public static string Add(IPaths paths, string sourcePath)
    {
        if (!IsImageFile(sourcePath))
            throw new ArgumentException(
                $"A presentation background is an image file ({string.Join(", ", Extensions)}).",
                nameof(sourcePath));

        string folder = Folder(paths);
        Directory.CreateDirectory(folder);

        string baseName = Path.GetFileNameWithoutExtension(sourcePath);
        // The extension is lowered so "photo.PNG" and "photo.png" land under one library name.
        string extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        string fileName = baseName + extension;

        // Probes "name.ext", then "name (2).ext", "name (3).ext" and so on until a free name or an
        // identical file turns up, so importing the same image twice never makes a second copy.
        for (int copy = 2; File.Exists(Path.Combine(folder, fileName)); copy++)
        {
            // An identical file is reused rather than copied again, which keeps the recorded
            // setting stable when the user re-imports the same image.
            if (SameContent(sourcePath, Path.Combine(folder, fileName)))
                return fileName;

            fileName = $"{baseName} ({copy}){extension}";
        }

        // File.Copy without overwrite throws if another writer creates the name between the probe
        // and the copy; the loop only guarantees the name was free when checked.
        File.Copy(sourcePath, Path.Combine(folder, fileName));
        return fileName;
    }

    public static readonly IReadOnlyList<string> Extensions = [".png", ".jpg", ".jpeg", ".bmp", ".webp"];

    /// <summary>
    /// Picker / profile-label text for a library file name: the name without its
    /// extension. Add's numbered-copy suffix is part of the name, so it stays.
    /// </summary>
    public static string Label(string fileName) => Path.GetFileNameWithoutExtension(fileName);

    public static bool IsImageFile(string path) => Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    private static bool SameContent(string firstPath, string secondPath)
    {
        var first = new FileInfo(firstPath);
        var second = new FileInfo(secondPath);
        // Lengths are compared first so files of different sizes are rejected without opening
        // either one.
        if (first.Length != second.Length)
            return false;

        using FileStream firstStream = first.OpenRead();
        using FileStream secondStream = second.OpenRead();

        byte[] firstBuffer = new byte[65536];
        byte[] secondBuffer = new byte[65536];
        int read;

        while ((read = firstStream.Read(firstBuffer, 0, firstBuffer.Length)) > 0)
        {
            // Reads exactly as many bytes from the second file as the first stream returned,
            // because Read may return fewer than the buffer holds; a short read means the files
            // differ.
            if (secondStream.ReadAtLeast(secondBuffer.AsSpan(0, read), read, throwOnEndOfStream: false) != read
                || !firstBuffer.AsSpan(0, read).SequenceEqual(secondBuffer.AsSpan(0, read)))
                return false;
        }

        return true;
    }
}
