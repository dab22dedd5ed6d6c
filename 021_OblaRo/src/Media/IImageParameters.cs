/*
 * Image parameters: redeclares Source as an imageable file with new and adds an optional stamp
 * name.
 */
namespace OblaRo.Media;

public interface IImageParameters : IMediaParameters, ICanClone<MediaParameters>
{
    new IImageableFile Source { get; }
    string? SuppressStampsWithName { get; }
}
