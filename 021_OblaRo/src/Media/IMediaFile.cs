/*
 * A file that also exposes a media context.
 */
using OblaRo.IO;

namespace OblaRo.Media;

public interface IMediaFile : IFile
{
    IMediaContext MediaContext { get; }
}
