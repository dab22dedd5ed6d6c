using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Plugins;

// Reads the blocklist the update manifest embeds. LoadCached is the synchronous last good
// copy (null if none, and it never throws); FetchLatest downloads the current one and refreshes
// that cache. It is the seam that lets the startup crash check stay synchronous.
public interface IPluginBlocklistProvider
{
    /// <summary>
    /// Synchronous and never throws, so the startup crash check can call it without awaiting; null
    /// when no copy has been cached.
    /// </summary>
    PluginBlocklist LoadCached();

    /// <summary>
    /// Also refreshes the cache that LoadCached reads.
    /// </summary>
    Task<PluginBlocklist> FetchLatest(CancellationToken token = default);
}
