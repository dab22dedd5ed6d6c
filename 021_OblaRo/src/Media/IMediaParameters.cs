/*
 * Base media parameters: the source file and the desired vertical resolution.
 */
namespace OblaRo.Media;

public interface IMediaParameters : ICanClone<MediaParameters>
{
    IMediaFile Source { get; }
    int DesiredVerticalResolution { get; }
}
