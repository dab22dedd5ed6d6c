/*
 * Gives macOS its file operations on top of the shared FileManager base: it replaces a file with
 * an optional backup, normalizes paths to forward slashes, recognizes UNC paths, and opens files
 * or folders through the system "open" command. Replace performs the swap in one attempt.
 * ReplaceWithRetries first unloads both paths from the media context, then runs the same steps
 * under TaskHelper.InvokeWithRetries. Both replacement methods pass every path through PreparePath
 * before touching the disk, so input with backslash separators still resolves.
 */
namespace OblaRo.IO
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading.Tasks;

    using OblaRo.Media;
    using OblaRo.Services;
    using OblaRo.Threading;

    /// <summary>
    /// Registered as a single instance behind IFileManager, IFileOperations and IPathResolver, so
    /// all three resolve to this same object.
    /// </summary>
    [ServiceRegistration(CreationPolicy.SingleInstance, typeof(IFileManager), typeof(IFileOperations), typeof(IPathResolver))]
    public class MacFileManager : FileManager
    {
        public MacFileManager(IWorkList workList, Lazy<INavigationService> navigationService, Lazy<IMediaContext> mediaContext, Lazy<IOblaRoContext> oblaRoContext) : base(workList, navigationService, mediaContext, oblaRoContext)
        {
        }

        /// <summary>
        /// Whether another handle holds the file: it exists but can't be opened unshared (for
        /// writing when <paramref name="write"/>).
        /// </summary>
        private static bool IsFileLocked(string path, bool write)
        {
            try
            {
                // Opening with FileShare.None throws IOException while another handle prevents
                // sharing. The stream is disposed at once, so the check itself keeps no lock.
                using var stream = new FileStream(path, FileMode.Open, write ? FileAccess.ReadWrite : FileAccess.Read, FileShare.None);
                return false;
            }
            catch (IOException)
            {
                // A missing file also throws IOException, because FileNotFoundException derives
                // from it; the existence check keeps a missing file from being reported as locked.
                return File.Exists(path);
            }
        }

        /// <inheritdoc/>
        public override async Task ReplaceWithRetries(string sourcePath, string destinationPath, string destinationBackupPath = null, int retryMilliseconds = 1_000, int timeoutMilliseconds = 10_000)
        {
            // When IsFile rejects the source, the call returns without touching the destination or
            // the backup.
            if (!IsFile(sourcePath))
                return;

            // Paths are normalized before the delegate captures them, so every retry works with
            // the prepared forms.
            sourcePath = PreparePath(sourcePath);
            destinationPath = PreparePath(destinationPath);
            if (destinationBackupPath != null)
                destinationBackupPath = PreparePath(destinationBackupPath);

            // The whole sequence reruns on each retry and rechecks File.Exists each time. If one
            // attempt moved the destination to the backup and then failed on the final move, the
            // next attempt skips the backup step and only moves the source.
            Func<Task> del = async () =>
            {
                await MediaContext.Value.UnloadMedia(sourcePath);
                await MediaContext.Value.UnloadMedia(destinationPath);

                var hasBackup = destinationBackupPath != null;

                // Sometimes the destinationPath file might be missing but we still want to overwrite
                if (File.Exists(destinationPath))
                {
                    // An old backup is deleted first because File.Move without overwrite throws
                    // when the target exists. The current destination then becomes the backup.
                    if (hasBackup)
                    {
                        // Delete backup if present
                        if (File.Exists(destinationBackupPath))
                            File.Delete(destinationBackupPath);

                        // Backup existing file
                        File.Move(destinationPath, destinationBackupPath);
                    }
                    else
                    {
                        // Without a backup path, the destination is deleted so that the final
                        // non-overwriting Move can succeed.
                        File.Delete(destinationPath);
                    }
                }

                // default overwrite is false
                File.Move(sourcePath, destinationPath);
            };

            try
            {
                await TaskHelper.InvokeWithRetries(del, ex =>
                {
                    // This callback only reads the lock state of both paths while a debugger is
                    // attached. It returns nothing, so it cannot alter the retry sequence.
                    if (Guard.IsDebuggerAttached)
                    {
                        var sourceFlag = 0;
                        var sourceLocked = IsFileLocked(sourcePath, true) ? 1 : 0;
                        var destinationFlag = 0;
                        var destinationLocked = IsFileLocked(destinationPath, true) ? 1 : 0;
                        var bits = $"{sourceFlag}{sourceLocked}{destinationFlag}{destinationLocked}";
                    }
                }, retryMilliseconds, timeoutMilliseconds);
            }
            catch (IOException ioex) when (ioex.HResult == -2147024864 /* ERROR_SHARING_VIOLATION */)
            {
                // Only a sharing violation that escapes all retries is rewrapped, with the
                // original kept as the inner exception; every other exception propagates
                // unchanged.
                throw new IOException($"The file can't be deleted because it is open in another program.", ioex);
            }

        }

        /// <inheritdoc/>
        public override void Replace(string sourcePath, string destinationPath, string destinationBackupPath = null)
        {
            // Runs the same backup-then-move steps as ReplaceWithRetries, but in a single attempt
            // with no media unloading, so any IOException reaches the caller directly.
            if (!IsFile(sourcePath))
                return;

            sourcePath = PreparePath(sourcePath);
            destinationPath = PreparePath(destinationPath);
            if (destinationBackupPath != null)
                destinationBackupPath = PreparePath(destinationBackupPath);

            var hasBackup = destinationBackupPath != null;

            // Sometimes the destinationPath file might be missing but we still want to overwrite
            if (File.Exists(destinationPath))
            {
                if (hasBackup)
                {
                    // Delete backup if present
                    if (File.Exists(destinationBackupPath))
                        File.Delete(destinationBackupPath);

                    // Backup existing file
                    File.Move(destinationPath, destinationBackupPath);
                }
                else
                {
                    File.Delete(destinationPath);
                }
            }

            // default overwrite is false
            File.Move(sourcePath, destinationPath);
        }

        /// <inheritdoc/>
        public override bool TryGetUncPath(string path, out string uncPath)
        {
            // The out value is empty rather than null on every path except a UNC match.
            uncPath = string.Empty;

            if (string.IsNullOrWhiteSpace(path))
                return false;

            // No mapping of local or mounted paths is attempted; only a path that IsUncPath
            // already accepts is returned, and it is returned unchanged.
            if (IsUncPath(path))
            {
                uncPath = path;
                return true;
            }

            return false;
        }

        /// <inheritdoc/>
        public override string PreparePath(string path, PathPrepareFlags options = PathPrepareFlags.None)
        {
            // Null, empty or whitespace input comes back as given, without normalization or the
            // executable check.
            if (string.IsNullOrWhiteSpace(path))
                return path;

            // Replace "\" with "/" on non windows platforms
            path = path.Replace('\\', '/');

            // Replace "/./" with "/" to avoid iso path generation bugs
            path = path.Replace("/./", "/");

            // The check runs after normalization. For example, "bin\\" becomes "bin/", ends in a
            // separator, and throws ArgumentException.
            if (options.HasFlag(PathPrepareFlags.ExecutablePath))
            {
                if (Path.EndsInDirectorySeparator(path))
                    throw new ArgumentException("Path is not an executable.");
            }

            return path;
        }

        /// <inheritdoc/>
        public override bool OpenInDefaultApp(string path)
        {
            // Folders go to OpenInShell, so the folder itself is opened rather than rejected by
            // the file check below.
            if (IsFolder(path))
                return OpenInShell(path);

            if (!IsFile(path))
                return false;

            // The open command passes the file to its default application. The process is not
            // awaited, and true only means it was started.
            Process.Start("open", new[] { path });
            return true;
        }

        /// <inheritdoc/>
        public override bool OpenInShell(string path, bool openParentFolderIfMissing = false)
        {
            var dir = path;

            // A file path is reduced to its containing directory, so its folder is opened. Any
            // other path is passed to open as given.
            if (IsFile(dir))
                dir = Path.GetDirectoryName(dir);

            Process.Start("open", new[] { dir });
            return true;
        }
    }
}
