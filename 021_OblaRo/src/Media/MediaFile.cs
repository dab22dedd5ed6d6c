/*
 * Generic media file base that binds a file to its media type TMedia.
 */
using OblaRo.Data;
using OblaRo.IO;

namespace OblaRo.Media;

public abstract class MediaFile<TMedia>(string path, IMediaContext mediaContext) :
	MediaFile(path, mediaContext), IMediaFile<TMedia>
	where TMedia : class, IMedia
{
	protected const int MinRotationSize = 1650;
}
