/*
 * Keeps the showcase feed JSON and downloaded media files in one disk folder, naming each content
 * file by a hash of its lowercased URI plus the extension of the URI's path. GetContent returns a
 * file that already exists and refreshes its write time. Otherwise it starts a download into a
 * ".partial" file that is renamed into place once complete. Concurrent requests for the same path
 * share one task through a lock-guarded dictionary. After each download, Trim deletes the oldest
 * evictable files by write time until they total at most 500 MiB, so the write time works as a
 * last-used stamp.
 */
using System.Security.Cryptography;
using System.Text;

namespace OblaRo.Services
{
    /// <summary>
    /// Caches showcase feed JSON and downloaded content (videos, thumbnails) on disk.
    /// </summary>
    [ServiceRegistration(CreationPolicy.Singleton, new[] { typeof(IShowcaseContentCache) })]
    public class ShowcaseContentCache : ServiceBase, IShowcaseContentCache
    {
        // Cap in bytes (524,288,000) that Trim compares against the summed length of the evictable
        // files.
        const long MaxCacheBytes = 500L * 1024 * 1024;
        const int ContentDownloadTimeoutSeconds = 600;

        readonly object _downloadLock = new();
        // Holds only downloads still in flight, keyed by content path with case-insensitive
        // comparison; it is read and changed only under _downloadLock.
        readonly Dictionary<string, Task<string>> _downloads = new(StringComparer.OrdinalIgnoreCase);

        public ShowcaseContentCache(Lazy<IOblaRoContext> oblaRoContext) : base(oblaRoContext)
        {
        }

        #region IShowcaseContentCache

        public string CacheFolder => OblaRoContext.Paths.ShowcaseCacheFolder;

        public bool TryGetFeed(out string json)
        {
            json = string.Empty;

            try
            {
                string path = FeedPath;

                if (!File.Exists(path))
                    return false;

                json = File.ReadAllText(path);

                // A feed file that exists but is blank counts as a miss, even though json then
                // carries its text.
                return !String.IsNullOrWhiteSpace(json);
            }
            catch (Exception ex)
            {
                Log.Warning("Failed to read cached showcase feed.", LogAspect.FileIO, ex.ToString());
                return false;
            }
        }

        public void SaveFeed(string json)
        {
            OblaRoContext.FileManager.EnsureFolder(CacheFolder);
            // Overwrites any earlier feed; unlike TryGetFeed, write errors reach the caller.
            File.WriteAllText(FeedPath, json);
        }

        public bool TryGetContent(string uri, out string path)
        {
            // path is filled in even when the file is absent, so callers learn the target location
            // either way; unlike GetContent, a hit does not refresh the write time.
            path = GetContentPath(uri);
            return File.Exists(path);
        }

        public Task<string> GetContent(string uri, IExecutionStatus status = null)
        {
            string path = GetContentPath(uri);

            lock (_downloadLock)
            {
                // The existence check and the dictionary lookup sit under one lock, so two callers
                // can't both start a download for the same path; touching a hit moves it to the
                // back of Trim's eviction order.
                if (File.Exists(path))
                {
                    Touch(path);
                    return Task.FromResult(path);
                }

                if (_downloads.TryGetValue(path, out Task<string> existing))
                    return existing;

                Task<string> download = DownloadContent(uri, path, status);
                // The entry is stored before the continuation is attached, and the continuation
                // takes the same lock, so removal always follows insertion.
                _downloads[path] = download;

                // Remove the in-flight marker when the download settles so later callers
                // can retry after a failure without hitting a cached faulted task.
                download.ContinueWith(_ =>
                {
                    lock (_downloadLock)
                    {
                        _downloads.Remove(path);
                    }
                });

                return download;
            }
        }

        public void Trim()
        {
            try
            {
                DirectoryInfo cacheDir = new(CacheFolder);
                if (!cacheDir.Exists)
                    return;

                // The feed JSON file isn't evictable; everything else in the cache is.
                List<FileInfo> files = cacheDir.GetFiles()
                    .Where(f => !f.Name.StartsWith("showcase-", StringComparison.OrdinalIgnoreCase) &&
                                !f.Name.EndsWith(".partial", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(f => f.LastWriteTimeUtc)
                    .ToList();

                // Only evictable files are summed; for example, files of 300, 150 and 100 MiB,
                // oldest first, total 550, so deleting the 300 MiB one leaves 250 and the loop
                // stops.
                long totalBytes = files.Sum(f => f.Length);

                foreach (FileInfo file in files)
                {
                    if (totalBytes <= MaxCacheBytes)
                        break;

                    // A file that can't be deleted keeps its size in the total, and the loop moves
                    // on to the next newer file.
                    try
                    {
                        long length = file.Length;
                        file.Delete();
                        totalBytes -= length;
                    }
                    catch (IOException) { }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Failed to trim showcase cache.", LogAspect.FileIO, ex.ToString());
            }
        }

        #endregion

        #region Members

        // The "showcase-" prefix is what Trim uses to keep this file out of eviction; each OS name
        // gets its own feed file.
        string FeedPath => Path.Combine(CacheFolder, $"showcase-{Globals.Platform.Target.GetOsName(true)}.json");

        string GetContentPath(string uri)
        {
            string extension = String.Empty;

            if (Uri.TryCreate(uri, UriKind.Absolute, out Uri parsed))
                extension = Path.GetExtension(parsed.AbsolutePath);

            // Lowercasing first maps URIs that differ only in case to one file, matching the
            // case-insensitive dictionary; the first 40 hex characters of the SHA-256 digest are
            // kept. The extension comes from the path alone, so a query string never enters it,
            // and an unparsable URI gets none.
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(uri.ToLowerInvariant()));
            string name = Convert.ToHexString(hash)[..40].ToLowerInvariant();

            return Path.Combine(CacheFolder, name + extension);
        }

        async Task<string> DownloadContent(string uri, string path, IExecutionStatus status)
        {
            OblaRoContext.FileManager.EnsureFolder(CacheFolder);

            string partialPath = path + ".partial";

            // A leftover partial file from an earlier attempt is removed so the download starts
            // from scratch.
            if (File.Exists(partialPath))
                File.Delete(partialPath);

            await OblaRoContext.FileManager.DownloadFile(uri, partialPath, ContentDownloadTimeoutSeconds, status);

            // The final name appears only after the download finishes, so the File.Exists checks
            // in GetContent and TryGetContent don't pick up a file this method is still writing.
            File.Move(partialPath, path, overwrite: true);

            // Trim runs with the new file in place, so it counts toward the cap; its recent write
            // time puts it last in eviction order.
            Trim();

            return path;
        }

        static void Touch(string path)
        {
            try
            {
                // Failures are ignored; a missed touch only makes the file look older to Trim.
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            }
            catch (Exception) { }
        }

        #endregion
    }
}
