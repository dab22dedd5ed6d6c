using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Threading;

namespace OblaRo.Services;

/// <summary>
/// Fetches the on-demand storyboard feed (showcase.json), downloads each item's packaged content into
/// a local cache, and exposes the metadata for display.
/// </summary>
public interface IShowcaseService
{
    /// <summary>Fetches the latest feed and refreshes the local cache.</summary>
    Task<bool> Refresh(CancellationToken token = default);

    /// <summary>
    /// Restores the last fetched feed from the local cache, returning whether one was available.
    /// Used so the consumer still shows what was last fetched while offline.
    /// </summary>
    bool LoadFromCache();

    /// <summary>
    /// Observable so bound views update when Refresh or LoadFromCache replaces the feed.
    /// </summary>
    IObservableList<ShowcaseItem> Items { get; }

    ShowcaseItem FeaturedItem { get; }

    /// <summary>
    /// False until a feed has been fetched or restored from cache.
    /// </summary>
    bool HasContent { get; }

    /// <summary>
    /// Records that the item was viewed.
    /// </summary>
    void MarkSeen(string itemId);

    /// <summary>
    /// May download the content first; status reports that download's progress.
    /// </summary>
    Task<string> GetMediaPath(ShowcaseItem item, IExecutionStatus status = null);

    Task<string> GetThumbnailPath(ShowcaseItem item);
}
