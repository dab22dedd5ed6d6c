/*
 * Image media that can be cleared, saved to a stream or a path, and edited through a callback.
 */
using System.IO;

namespace OblaRo.Media;

public interface IImageMedia : IMedia<IImageParameters, IImageInfo>
{
    void Clear();
    void Save(Stream destination);
    void Save(string path);
    void Edit(Action<IImageContext> edit);
}
