using System.Windows.Media;
using OblaRo.Spatial;

namespace OblaRo.Controls.Drawing;

/// <summary>
/// A visual that shares a <see cref="CacheContext{TSource}"/>: the context captures it and asks it
/// to render again.
/// </summary>
public interface ICachingVisual
{
    bool IsRenderValid { get; }

    Extent FullCacheBounds { get; }

    Visual? CaptureTarget { get; }

    Vector CaptureScale { get; }

    void InvalidateRender();

    void Render();
}
