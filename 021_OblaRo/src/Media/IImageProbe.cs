/*
 * Reads image info from an imageable file, with an optional forced refresh and cancellation.
 */
namespace OblaRo.Media;

public interface IImageProbe
{
    IImageInfo GetMediaInfo(IImageableFile file, CancellationToken token = default);
    IImageInfo GetMediaInfo(IImageableFile file, bool forceRefresh, CancellationToken token = default);
}
