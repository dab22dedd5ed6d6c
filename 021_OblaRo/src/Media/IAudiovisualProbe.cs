/*
 * Reads audiovisual info for a file path; the second overload adds a forceRefresh switch, and both
 * accept a cancellation token.
 */
namespace OblaRo.Media;

public interface IAudiovisualProbe
{
    IAudiovisualInfo GetMediaInfo(string filePath, CancellationToken token = default);
    IAudiovisualInfo GetMediaInfo(string filePath, bool forceRefresh, CancellationToken token = default);
}
