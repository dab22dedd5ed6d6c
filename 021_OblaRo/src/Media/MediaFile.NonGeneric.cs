/*
 * Base for media files that keeps the media context and passes its file manager to FileBase.
 */
using OblaRo.Data;
using OblaRo.IO;

namespace OblaRo.Media;

public abstract class MediaFile : FileBase
{
	public MediaFile(string path, IMediaContext mediaContext)
		: base(path, mediaContext.FileManager)
	{
		MediaContext = mediaContext;
	}

	public IMediaContext MediaContext { get; }
}
