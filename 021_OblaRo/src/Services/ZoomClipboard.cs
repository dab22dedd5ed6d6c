using CommunityToolkit.Mvvm.DependencyInjection;

namespace OblaRo.Services;

/// <summary>
/// A single shared instance, so a zoom copied from one image stays available for pasting onto
/// another.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IZoomClipboard))]
public class ZoomClipboard : IZoomClipboard
{
    /// <summary>
    /// Null when nothing has been copied, or after <see cref="Clear"/>.
    /// </summary>
    public CopiedZoom? Zoom { get; private set; }
    public bool HasZoom => Zoom != null;

    /// <summary>
    /// Replaces any earlier copy; only the most recent zoom is kept.
    /// </summary>
    public void Set(CopiedZoom zoom) => Zoom = zoom;
    public void Clear() => Zoom = null;
}
