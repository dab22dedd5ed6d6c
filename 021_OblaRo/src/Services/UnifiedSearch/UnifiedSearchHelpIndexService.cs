using System.Net;
using System.Net.Http;
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Logging;

namespace OblaRo.Services.UnifiedSearch;

/// <summary>
/// Keyless access to the support site's unified-search index
/// (<c>/support/search-index.json</c>): fetched in the background, revalidated with its ETag
/// on later warms, and cached under the user data folder for offline use.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IUnifiedSearchHelpIndexService))]
public class UnifiedSearchHelpIndexService : IUnifiedSearchHelpIndexService
{
    private readonly IPaths _paths;
    private readonly Func<string> _baseUrl;
    private readonly Func<HttpClient> _httpFactory;
    private readonly object _sync = new object();
    /// <summary>
    /// Cached task is shared by all callers; it is replaced only on a base URL change or an empty
    /// result.
    /// </summary>
    private Task<IReadOnlyList<UnifiedSearchHelpEntry>>? _loadTask;
    private string? _loadedBaseUrl;

    public UnifiedSearchHelpIndexService(IPaths paths)
        : this(paths, () => Globals.SupportSiteUrl, () => new HttpClient())
    {
    }

    /// <summary>Test seam — injects the support-site base URL and the HttpClient.</summary>
    internal UnifiedSearchHelpIndexService(IPaths paths, Func<string> baseUrl, Func<HttpClient> httpFactory)
    {
        _paths = paths;
        _baseUrl = baseUrl;
        _httpFactory = httpFactory;
    }

    public void Warm()
    {
        if (!Globals.CanSearchOnlineHelp)
            return;

        GetOrStartLoad();
    }

    public Task<IReadOnlyList<UnifiedSearchHelpEntry>> GetEntries(CancellationToken ct)
    {
        // With online help off, no load is started and no cache is touched.
        if (!Globals.CanSearchOnlineHelp)
            return Task.FromResult<IReadOnlyList<UnifiedSearchHelpEntry>>(Array.Empty<UnifiedSearchHelpEntry>());

        // Cancelling stops only this wait; the shared load keeps running for later callers.
        return GetOrStartLoad().WaitAsync(ct);
    }

    public string GetAbsoluteUrl(UnifiedSearchHelpEntry entry)
    {
        var baseUrl = new Uri(_baseUrl());
        var uri = new Uri(baseUrl, entry.PageUrl);
        // Anchor is appended after normalization so "#id" is not escaped.
        return uri.AbsoluteUri + entry.Anchor;
    }

    /// <summary>Starts the load if it hasn't started, otherwise returns the running one (or a finished one).</summary>
    internal Task<IReadOnlyList<UnifiedSearchHelpEntry>> GetOrStartLoad()
    {
        lock (_sync)
        {
            var baseUrl = _baseUrl();

            // Switching support sites must not keep serving the previous site's index
            if (_loadTask is not null && !string.Equals(_loadedBaseUrl, baseUrl, StringComparison.OrdinalIgnoreCase))
                _loadTask = null;

            // A load that found nothing (offline on first warm, empty index file) is worth
            // retrying when search next opens
            if (_loadTask?.IsCompletedSuccessfully == true && _loadTask.Result.Count == 0)
                _loadTask = null;

            // Any completed-but-nonempty or still-running task is reused, including one that is
            // still loading after a site switch clears nothing.
            if (_loadTask is null)
            {
                _loadedBaseUrl = baseUrl;
                _loadTask = Task.Run(Load);
            }

            return _loadTask;
        }
    }

    internal async Task<IReadOnlyList<UnifiedSearchHelpEntry>> Load()
    {
        try
        {
            // Caches left by earlier versions (search-index.json, pagefind/…) are no longer used
            RemoveLegacyCaches();

            var baseUrl = _baseUrl();

            // A cache for a different site must never satisfy the conditional GET — a 304 would
            // swap the wrong index back in permanently
            var cached = TryReadCache(baseUrl);

            SupportSearchIndexDocument? document = cached?.Document;

            // The ETag is sent only when a cache for this same site was read.
            var fetched = await TryFetch(baseUrl, cached?.ETag);

            // Null covers 304, errors and offline, in which case the cached document, if any,
            // stays in use.
            if (fetched is not null)
            {
                try
                {
                    document = SupportSearchIndex.Parse(fetched.Value.Json);
                    // Parsing first means a malformed download never overwrites the cache.
                    TryWriteCache(fetched.Value.Json, fetched.Value.ETag, baseUrl);
                    Log.Info($"UnifiedSearch: help index updated ({document.Articles.Count} articles, build {document.Build}).");
                }
                catch (Exception ex)
                {
                    Log.Warning("UnifiedSearch: could not read the downloaded help search index; the cached copy stays in service.", details: ex.ToString());
                }
            }

            // Entries are rebuilt from the document on every load, not cached themselves.
            return document is null ? Array.Empty<UnifiedSearchHelpEntry>() : SupportSearchHelpEntries.Build(document.Articles);
        }
        catch (Exception ex)
        {
            Log.Warning("UnifiedSearch: could not load the help search index.", details: ex.ToString());
            // Returning an empty list here makes GetOrStartLoad retry on the next search session.
            return Array.Empty<UnifiedSearchHelpEntry>();
        }
    }

    /// <summary>
    /// Conditional fetch of the support-site index. Returns the document JSON and ETag, or null
    /// when offline, the index doesn't exist, or the cached copy is still current.
    /// </summary>
    private async Task<(string Json, string? ETag)?> TryFetch(string baseUrl, string? etag)
    {
        try
        {
            // A fresh client per fetch is disposed here along with its handler.
            using var http = _httpFactory();
            http.DefaultRequestHeaders.UserAgent.ParseAdd("OblaRo-UnifiedSearch/1.0");

            // The absolute path replaces any path in the base URL, so the index is always read
            // from the site root.
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(baseUrl), "/support/search-index.json"));

            if (etag is not null)
                request.Headers.TryAddWithoutValidation("If-None-Match", etag);

            using var response = await http.SendAsync(request);

            if (response.StatusCode == HttpStatusCode.NotModified)
                return null;

            if (!response.IsSuccessStatusCode)
            {
                // Non-success codes are logged but not thrown, so the cached copy stays in
                // service.
                Log.Info($"UnifiedSearch: help index fetch returned {(int)response.StatusCode}.");
                return null;
            }

            var json = await response.Content.ReadAsStringAsync();
            return (json, response.Headers.ETag?.ToString());
        }
        catch (Exception ex)
        {
            Log.Info($"UnifiedSearch: help index fetch failed ({ex.Message}).");
            return null;
        }
    }

    private string CacheFolder => Path.Combine(_paths.UserStorageFolder, "UnifiedSearch");
    private string CacheFile => Path.Combine(CacheFolder, "support-search-index.json");
    private string ETagFile => Path.Combine(CacheFolder, "support-search-index.etag");
    /// <summary>
    /// Records which base URL the cached index came from.
    /// </summary>
    private string SourceFile => Path.Combine(CacheFolder, "support-search-index.source");

    private (SupportSearchIndexDocument Document, string? ETag)? TryReadCache(string baseUrl)
    {
        try
        {
            // A cache without its source file is ignored, since its site cannot be proven.
            if (!File.Exists(CacheFile) || !File.Exists(SourceFile))
                return null;

            // A copy fetched from a different support site is the wrong copy, full stop
            if (!string.Equals(File.ReadAllText(SourceFile).Trim(), baseUrl, StringComparison.OrdinalIgnoreCase))
                return null;

            var document = SupportSearchIndex.Parse(File.ReadAllText(CacheFile));
            // An empty or blank ETag file is treated as no validator.
            string? etag = File.Exists(ETagFile) ? File.ReadAllText(ETagFile).Trim() : null;
            return (document, string.IsNullOrEmpty(etag) ? null : etag);
        }
        catch (Exception ex)
        {
            Log.Warning("UnifiedSearch: could not read the cached help search index.", details: ex.ToString());
            return null;
        }
    }

    private void TryWriteCache(string json, string? etag, string baseUrl)
    {
        try
        {
            Directory.CreateDirectory(CacheFolder);
            // The JSON is written before the source and ETag, so a failure part-way leaves a
            // validator that no longer matches.
            File.WriteAllText(CacheFile, json);
            File.WriteAllText(SourceFile, baseUrl);

            // A successful fetch with no ETag must not leave the previous copy's validator
            // behind — a later conditional GET would 304 against the wrong content
            if (etag is not null)
                File.WriteAllText(ETagFile, etag);
            else if (File.Exists(ETagFile))
                File.Delete(ETagFile);
        }
        catch (Exception ex)
        {
            // A read-only user data folder degrades to recomputing each session, not to failure
            Log.Warning("UnifiedSearch: could not write the help search index cache.", details: ex.ToString());
        }
    }

    private void RemoveLegacyCaches()
    {
        try
        {
            foreach (var file in new[] { "search-index.json", "search-index.etag" })
            {
                var path = Path.Combine(CacheFolder, file);

                if (File.Exists(path))
                    File.Delete(path);
            }

            var pagefind = Path.Combine(CacheFolder, "pagefind");

            if (Directory.Exists(pagefind))
                Directory.Delete(pagefind, recursive: true);
        }
        catch (Exception ex)
        {
            Log.Info($"UnifiedSearch: could not remove an old help index cache ({ex.Message}).");
        }
    }
}
