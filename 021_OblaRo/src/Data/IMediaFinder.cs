using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Provides an interface for a media finder class.
/// </summary>
public interface IMediaFinder : IFindMedia
{
    /// <summary>
    /// Gets the level-1 media finder.
    /// </summary>
    RecordFinderSource<IL1Media> L1MediaFinder { get; }

    /// <summary>
    /// Gets the level-2 media finder.
    /// </summary>
    RecordFinderSource<IL2Media> L2MediaFinder { get; }

    /// <summary>
    /// Gets the level-3 media finder.
    /// </summary>
    RecordFinderSource<IL3Media> L3MediaFinder { get; }

    /// <summary>
    /// Gets the level-4 media finder.
    /// </summary>
    RecordFinderSource<IL4Media> L4MediaFinder { get; }
}
