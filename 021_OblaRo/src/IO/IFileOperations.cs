using OblaRo.Threading;

namespace OblaRo.IO;

/// <summary>
/// Acts on files and folders.
/// </summary>
public interface IFileOperations
{
    /// <summary>Creates the folder and its parents where missing.</summary>
    void EnsureFolder(string? path);

    bool IsFolderValidOrCreateable(string? path);

    bool CanWriteToFolder(string folder);

    Task CopyFile(string sourcePath, string destinationPath, IExecutionStatus? status = null);

    /// <summary>Deletes a file, trying again while it is locked, up to the timeout.</summary>
    Task DeleteWithRetries(string path, int retryMilliseconds = 1_000, int timeoutMilliseconds = 10_000);

    /// <summary>Puts the source in the destination's place, keeping the destination as a backup when one is named.</summary>
    void Replace(string sourcePath, string destinationPath, string? destinationBackupPath = null);

    Task ReplaceWithRetries(string sourcePath, string destinationPath, string? destinationBackupPath = null,
        int retryMilliseconds = 1_000, int timeoutMilliseconds = 10_000);

    Task DownloadFile(string url, string destinationPath, int timeoutSeconds, IExecutionStatus? status = null);

    bool OpenInDefaultApp(string path);

    bool OpenInShell(string path, bool openParentFolderIfMissing = false);

    /// <summary>The service that syncs the folder to the cloud, or null.</summary>
    string? GetCloudSyncProvider(string folderPath);

    /// <summary>
    /// The path to write a new file <paramref name="fileName"/> in <paramref name="folderPath"/>,
    /// asking the user what to do when it is taken (unless a handling is given).
    /// </summary>
    Task<OutputFilePathResult> ConfirmOutputFilePath(string folderPath, string fileName,
        bool showApplyToAll = false, bool confirmBeforeOverwrite = true,
        PathConflictHandling pathConflictHandling = PathConflictHandling.Unknown,
        IReadOnlyList<string>? disallowedPaths = null, bool ignoreMissingFolders = true,
        bool sanitizeInvalidChars = false, bool appendDate = false);
}
