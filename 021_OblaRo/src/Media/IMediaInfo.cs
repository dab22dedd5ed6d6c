namespace OblaRo.Media;

public interface IMediaInfo
    : IHasPath
    , ICanCopyTo<IMediaInfo>
    , ICanClone<IMediaInfo>
{
    /// <summary>
    /// Time that was used to load the info, delaying operations that may
    /// depend on the result. This is provided for logging, optimization, and diagnostic tool use.
    /// </summary>
    TimeSpan? LoadTime { get; }
}
