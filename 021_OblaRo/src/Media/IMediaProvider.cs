/*
 * One provider that combines the text metrics, document, audiovisual and drawing providers, and
 * adds cache clearing and generic media creation.
 */
using OblaRo.Graphics.Text;

namespace OblaRo.Media;

public interface IMediaProvider : ITextMetricsProvider, IDocumentProvider, IAudiovisualProvider, IDrawingProvider
{
    void ClearCache();
    IMedia CreateMedia(IMediaParameters parameters);
}
