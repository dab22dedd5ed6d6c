using OblaRo.Graphics.Interaction;
using OblaRo.Graphics.Media;
using OblaRo.Media;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// Hosts one composition at a time: attaches it, runs its clocks and playback, and renders or
/// captures it.
/// </summary>
public interface ICompositionHost : IDisposable
{
    Id<ICompositionHost> Id { get; }

    /// <summary>Raised when <see cref="State"/> changes.</summary>
    event EventHandler StateChanged;

    /// <summary>Raised when clocks or playback status change.</summary>
    event EventHandler<ClockSnapshot> ClockTicked;

    CompositionState State { get; }

    IPlaybackController Playback { get; }

    /// <summary>The players the current frame shows.</summary>
    IReadOnlyList<IAudiovisualSessionPlayer> ActivePlayers { get; }

    /// <summary>Output height in pixels; the width follows <see cref="Aspect"/>.</summary>
    int OutputHeight { get; set; }

    Aspect Aspect { get; set; }

    /// <summary>The part of the output that was rendered, normalized.</summary>
    Viewport ContentViewport { get; }

    /// <summary>Whether rendering is cropped to the content's bounds.</summary>
    bool CropToContent { get; set; }

    /// <summary>The pixel offset of <see cref="ContentViewport"/>.</summary>
    Vector ContentViewportOffset { get; }

    Task<Raster> Capture(RasterEncoding encoding, CancellationToken ct = default);

    Task<Raster> Capture(RasterEncoding encoding, CaptureContent content, CancellationToken ct = default);

    /// <summary>Renders everything again on the next frame.</summary>
    void Invalidate();

    Composition Attach(Composition composition, AttachMode mode = AttachMode.PreserveClocks);

    void Detach();

    /// <summary>Retires sessions of other hosts that hold the incoming composition's media.</summary>
    Task ReleaseStaleMedia(Composition incoming);
}
