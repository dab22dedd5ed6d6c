namespace OblaRo.IO;

/// <summary>
/// Works out paths: how they are prepared, how they relate, and what kind of file they name.
/// </summary>
public interface IPathResolver
{
    string PreparePath(string path, PathPrepareFlags options = PathPrepareFlags.None);

    bool TryGetRelativePath(string basePath, string path, out string? relativePath);

    /// <summary>Whether <paramref name="path"/> lies within <paramref name="basePath"/>.</summary>
    bool IsRelativePath(string basePath, string path);

    bool TryGetUncPath(string path, out string uncPath);

    bool IsUncPath(string path);

    /// <summary>
    /// The last (negative <paramref name="componentCount"/>) or first components of a path, for
    /// showing; <paramref name="isPartial"/> says whether any were left out.
    /// </summary>
    string GetPartialPath(string path, int componentCount, out bool isPartial);

    /// <summary>The path without surrounding blanks, quotes or a trailing separator.</summary>
    string TrimPath(string path);

    /// <summary>
    /// <paramref name="path"/> when no file takes it (and it is not disallowed), otherwise the
    /// first of "name (2).ext", "name (3).ext", ... that is free.
    /// </summary>
    string GetFirstAvailableFilePath(string path, IReadOnlyList<string>? disallowedPaths = null);

    bool IsFile(string? path);

    bool IsFolder(string? path);

    bool IsMediaPath(string? path, MediaType mediaType);

    bool IsPdfPath(string? path);

    bool IsImagePath(string? path);

    bool IsTiffPath(string? path);

    bool IsVideoPath(string? path);

    bool IsAudioPath(string? path);

    bool IsMpeg4Path(string? path);

    bool IsTextPath(string? path);

    bool IsTextMapPath(string? path);

    bool IsXmlPath(string? path);

    bool IsSubRipPath(string? path);

    bool IsPackagePath(string? path);

    bool IsSqlitePath(string? path);

    bool IsMsJetPath(string? path);
}
