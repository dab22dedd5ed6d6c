using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.Data;

/// <summary>
/// Provides an interface for finding media records.
/// </summary>
public interface IFindMedia
{
    /// <summary>
    /// Finds all media matching the given search text within all media levels.
    /// </summary>
    /// <param name="query">A user search term.</param>
    /// <param name="options">Optional. Find options. Default to <c>null</c> and no range.</param>
    /// <param name="token">Optional. Cancellation token.</param>
    /// <returns>A collection of records.</returns>
    Task<IReadOnlyArray<IMediaRecord>> Find(string query, IFindMediaOptions options = null, CancellationToken token = default);

    /// <summary>
    /// Finds media based on the given media ID.
    /// </summary>
    /// <param name="mediaId">A media ID.</param>
    /// <param name="options">Optional. Find options. Default to <c>null</c> and no range.</param>
    /// <param name="token">Optional. Cancellation token.</param>
    /// <returns>A collection of records.</returns>
    Task<IReadOnlyArray<IMediaRecord>> FindByMediaId(string mediaId, IFindMediaOptions options = null, CancellationToken token = default);

    /// <summary>
    /// Finds media based on the given media IDs.
    /// </summary>
    /// <param name="mediaIds">The media IDs.</param>
    /// <param name="options">Optional. Find options. Default to <c>null</c> and no range.</param>
    /// <param name="token">Optional. Cancellation token.</param>
    /// <returns>A collection of records.</returns>
    Task<IReadOnlyArray<IMediaRecord>> FindByMediaId(IReadOnlyArray<MediaId> mediaIds, IFindMediaOptions options = null, CancellationToken token = default);

    /// <summary>
    /// Finds media based on the media name and description.
    /// </summary>
    /// <param name="name">A media name.</param>
    /// <param name="options">Optional. Find options. Default to <c>null</c> and no range.</param>
    /// <param name="token">Optional. Cancellation token.</param>
    /// <returns>A collection of records.</returns>
    Task<IReadOnlyArray<IMediaRecord>> FindByName(string name, IFindMediaOptions options = null, CancellationToken token = default);

    /// <summary>
    /// Finds media based on the given Bates number.
    /// </summary>
    /// <param name="batesNumber">A Bates number.</param>
    /// <param name="options">Optional. Find options. Default to <c>null</c> and no range.</param>
    /// <param name="token">Optional. Cancellation token.</param>
    /// <returns>A collection of records.</returns>
    Task<IReadOnlyArray<IMediaRecord>> FindByBatesNumber(string batesNumber, IFindMediaOptions options = null, CancellationToken token = default);

    /// <summary>
    /// Finds media based on the given Bates numbers.
    /// </summary>
    /// <param name="batesNumbers">Bates numbers.</param>
    /// <param name="options">Optional. Find options. Default to <c>null</c> and no range.</param>
    /// <param name="token">Optional. Cancellation token.</param>
    /// <returns>A collection of records.</returns>
    Task<IReadOnlyArray<IMediaRecord>> FindByBatesNumber(IReadOnlyArray<string> batesNumbers, IFindMediaOptions options = null, CancellationToken token = default);
}
