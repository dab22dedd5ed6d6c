using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace OblaRo.Plugins
{

  /// <summary>
  /// A <c>.ocpx</c> file is a zip of an extension folder (<c>manifest.json</c>
  /// at the root).
  /// </summary>
  public static class PluginPackage {

    /// <summary>
    /// Packages carry this extension; the contents are an ordinary zip.
    /// </summary>
    public const string FileExtension = ".ocpx";

    // zip bombs and runaway packages, mostly
    private const int MaxEntries = 500;

    /// <summary>
    /// 50 MiB is 52,428,800 bytes, the cap on the sum of all entries' uncompressed sizes, checked
    /// again during extraction.
    /// </summary>
    private const long MaxTotalUncompressedBytes = 50L * 1024 * 1024;

    public static void Export(string pluginFolder, string packagePath) {
      // Create mode cannot open an existing file, so a stale package is removed first.
      if (File.Exists(packagePath)) File.Delete(packagePath);
      using var archive = ZipFile.Open(packagePath, ZipArchiveMode.Create);
      var root = Path.GetFullPath(pluginFolder);
      foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)) {
        var entryName = Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/');
        archive.CreateEntryFromFile(file, entryName, CompressionLevel.Optimal);
      }
    }

    /// <summary>
    /// Reads a package without extracting it: listing and manifest only.
    /// Problems are reported rather than thrown, so a bad file can be
    /// explained to the user instead of crashing the import dialog.
    /// </summary>
    public static PluginPackageInfo Read(string packagePath) {
      var problems = new List<string>();
      var files = new List<string>();
      long total = 0;
      var manifest = new PluginManifest();

      try {
        using var archive = ZipFile.OpenRead(packagePath);
        // Returns before anything else is read, so an oversized listing never gets its paths
        // checked or its manifest parsed.
        if (archive.Entries.Count > MaxEntries)
          return new PluginPackageInfo(manifest, [$"Package contains too many files ({archive.Entries.Count})."], files, 0);

        foreach (var entry in archive.Entries) {
          // directory entries end with '/'
          if (entry.FullName.EndsWith('/')) continue;
          if (!IsSafeRelativePath(entry.FullName)) {
            problems.Add($"Unsafe path in package: '{entry.FullName}'.");
            continue;
          }
          files.Add(entry.FullName);
          // Length comes from the archive's header, not the data, so this total is only declared
          // size; ReadBounded and the extraction cap enforce actual bytes.
          total += Math.Max(0, entry.Length);
        }

        if (total > MaxTotalUncompressedBytes)
          problems.Add($"Package is too large ({total / (1024 * 1024)} MB uncompressed; limit {MaxTotalUncompressedBytes / (1024 * 1024)} MB).");

        var manifestEntry = archive.GetEntry("manifest.json");
        if (manifestEntry == null) {
          problems.Add("Package has no manifest.json at its root.");
        } else {
          // The manifest is read through a 1 MiB cap, so a header that understates its size still
          // cannot expand unbounded into memory.
          using var reader = new StreamReader(ReadBounded(manifestEntry, 1024 * 1024));
          var parsed = PluginManifest.TryParse(reader.ReadToEnd(), out var why);
          if (parsed == null)
            problems.Add($"manifest.json is not valid JSON: {why}");
          else {
            manifest = parsed;
            problems.AddRange(manifest.Validate());
            // The main-script check runs only on an otherwise clean manifest, so Main is not
            // looked up when validation already failed; the backslash form is normalised to match
            // the '/' names in the listing.
            if (problems.Count == 0 && !files.Contains(manifest.Main.Replace('\\', '/')))
              problems.Add($"Main script '{manifest.Main}' is not in the package.");
          }
        }
      } catch (Exception ex) when (ex is InvalidDataException or IOException or NotSupportedException) {
        // InvalidDataException also covers ReadBounded's cap, so an oversized manifest is reported
        // as a problem rather than thrown.
        problems.Add($"Not a readable extension package: {ex.Message}");
      }

      return new PluginPackageInfo(manifest, problems, files, total);
    }

    /// <summary>
    /// Extracts into <c>&lt;pluginsFolder&gt;/&lt;manifest.id&gt;</c>, replacing
    /// an existing install of the same id (an update). Returns the installed
    /// folder. Extraction goes to a temporary sibling first and only moves in
    /// when the whole package validates, so a bad file never clobbers the
    /// current install.
    /// </summary>
    public static string Install(string packagePath, string pluginsFolder) {
      var info = Read(packagePath);
      if (!info.IsInstallable)
        throw new InvalidOperationException(string.Join(" ", info.Problems));

      var target = Path.Combine(pluginsFolder, info.Manifest.Id);
      // The staging folder sits beside the target so the final Move stays within one volume; the
      // leading dot and random suffix keep it from colliding with a plugin id.
      var staging = Path.Combine(pluginsFolder, $".installing-{Guid.NewGuid():N}");

      try {
        Directory.CreateDirectory(staging);
        using (var archive = ZipFile.OpenRead(packagePath)) {
          // belt and braces: Read() ran the path check, but this is the step
          // that writes to disk, so it checks again
          long remaining = MaxTotalUncompressedBytes;
          foreach (var entry in archive.Entries) {
            if (entry.FullName.EndsWith('/') || !IsSafeRelativePath(entry.FullName)) continue;
            var dest = Path.GetFullPath(Path.Combine(staging, entry.FullName));
            // Full-path containment catches anything the segment check let through; the added
            // separator stops a sibling like "<staging>x" from matching the prefix.
            if (!dest.StartsWith(Path.GetFullPath(staging) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
              continue;
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // The shared budget shrinks per entry, so all files together cannot exceed the cap
            // however their headers report size.
            using var source = ReadBounded(entry, remaining);
            using var destination = File.Create(dest);
            source.CopyTo(destination);
            remaining -= destination.Length;
          }
        }

        // The old install is removed only after every entry has extracted; a failure up to here
        // leaves it untouched.
        if (Directory.Exists(target)) Directory.Delete(target, true);
        Directory.Move(staging, target);
        return target;
      } finally {
        // On success the Move has already taken the staging folder, so this only clears up after a
        // failure; a cleanup error is swallowed so it cannot hide the original exception.
        if (Directory.Exists(staging)) {
          try { Directory.Delete(staging, true); } catch { }
        }
      }
    }

    private static bool IsSafeRelativePath(string entryPath) {
      if (string.IsNullOrWhiteSpace(entryPath) || entryPath.Length > 260) return false;
      // Backslashes, rooted paths and colons are refused outright, so drive letters and Windows
      // separators cannot slip past the per-segment checks.
      if (entryPath.Contains('\\') || Path.IsPathRooted(entryPath) || entryPath.Contains(':')) return false;
      return entryPath.Split('/').All(segment =>
        segment.Length > 0 && segment != "." && segment != ".." && segment.IndexOfAny(Path.GetInvalidFileNameChars()) < 0);
    }

    /// <summary>Copies an entry into memory, refusing if it expands past the cap.</summary>
    private static MemoryStream ReadBounded(ZipArchiveEntry entry, long maxBytes) {
      using var source = entry.Open();
      var buffer = new MemoryStream();
      var chunk = new byte[81920];
      long total = 0;
      int read;
      while ((read = source.Read(chunk, 0, chunk.Length)) > 0) {
        total += read;
        // The check runs before writing, so the buffer never holds more than the cap plus nothing.
        if (total > maxBytes)
          throw new InvalidDataException($"Package entry '{entry.FullName}' exceeds the size limit.");
        buffer.Write(chunk, 0, read);
      }
      buffer.Position = 0;
      return buffer;
    }

  }

  /// <summary>
  /// What Read found inside a package.
  /// </summary>
  public sealed record PluginPackageInfo(
    PluginManifest Manifest,
    IReadOnlyList<string> Problems,
    IReadOnlyList<string> Files,
    long TotalUncompressedBytes)
  {
    /// <summary>
    /// A package installs only when Read reported no problem at all.
    /// </summary>
    public bool IsInstallable => Problems.Count == 0;
  }
}
