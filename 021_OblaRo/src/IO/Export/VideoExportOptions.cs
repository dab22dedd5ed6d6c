using OblaRo.Media.Timelines;
using OblaRo.Spatial;

namespace OblaRo.IO.Export;

/// <summary>
/// Presentation intent applied when exporting a programme to video.
/// </summary>
public sealed record VideoExportOptions
{
    /// <summary>
    /// One shared instance serves every caller that passes no options. Because the record is
    /// immutable, changing it per export means using a with-expression, which builds a copy and
    /// leaves this default untouched.
    /// </summary>
    public static VideoExportOptions Default { get; } = new();

    /// <summary>
    /// Frame-rate policy controlling whether mixed frame rates in the timeline are
    /// reconciled on a shared frame clock or kept independent per layer.
    /// </summary>
    public FrameRatePolicy FrameRate { get; init; } = FrameRatePolicy.Default;

    /// <summary>
    /// Output presentation aspect. Slide images are gated and letterboxed to this
    /// aspect, and the movie resolution is matched to it. The default matches the
    /// historical 4:3 output the export has always produced.
    /// </summary>
    public Aspect PresentationAspect { get; init; } = OblaRo.Spatial.Aspect.Ratio4x3;
}
