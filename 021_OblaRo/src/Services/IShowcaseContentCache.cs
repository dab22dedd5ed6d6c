using System.Threading.Tasks;
using OblaRo.Threading;

namespace OblaRo.Services;

/// <summary>
/// Local store for the showcase feed and its downloaded content files under CacheFolder.
/// </summary>
public interface IShowcaseContentCache
{
    string CacheFolder { get; }

    /// <summary>Copies the last fetched feed JSON into out, returning whether the cache holds one.</summary>
    bool TryGetFeed(out string json);

    /// <summary>
    /// Replaces the cached feed, so TryGetFeed later returns this JSON.
    /// </summary>
    void SaveFeed(string json);

    /// <summary>Returns the path of a cached content file by URI, if present.</summary>
    bool TryGetContent(string uri, out string path);

    /// <summary>Downloads a content file over HTTP and returns the cached path.</summary>
    Task<string> GetContent(string uri, IExecutionStatus status = null);

    /// <summary>
    /// Removes cached content so the folder does not grow without bound.
    /// </summary>
    void Trim();
}
