using OblaRo.Dto.Drawing;
using OblaRo.Dto.Graphics;
using OblaRo.Spatial;
namespace OblaRo.Services;

/// <summary>
/// A zoom range together with the extra source attributes that travel with it.
/// </summary>
public sealed class CopiedZoom
{
    /// <summary>
    /// Shape and mask default to null, so a zoom copied without them is not cropped and only the
    /// range and stretch flag carry over.
    /// </summary>
    public CopiedZoom(Extent fitRange, bool isStretched, string sourceLabel, ShapeDto? shape = null, GeometryDto? mask = null)
    {
        FitRange = fitRange;
        IsStretched = isStretched;
        SourceLabel = sourceLabel;
        Shape = shape;
        Mask = mask;
    }

    /// <summary>The whole source, for the case it is copied over - there is nothing to replicate.</summary>
    public static readonly Extent FullFrameRange = new(0f, 0f, 1f, 1f);

    /// <summary>
    /// An unstretched, uncropped copy of the unit range, so IsFullFrame is true for it.
    /// </summary>
    public static CopiedZoom FullFrame(string sourceLabel) => new(FullFrameRange, false, sourceLabel);

    /// <summary>The source range, in the source's normalized space.</summary>
    public Extent FitRange { get; }

    /// <summary>Whether <see cref="OblaRo.Spatial.Extent.ReplacingAspect"/> applies at the destination.</summary>
    public bool IsStretched { get; }

    /// <summary>The source image's name, for the destination's "Copied from" label.</summary>
    public string SourceLabel { get; }

    /// <summary>
    /// The marquee the source was selected with, in its own normalized space.
    /// </summary>
    public ShapeDto? Shape { get; }

    /// <summary>The watermark mask the source was selected with, in its own normalized space.</summary>
    public GeometryDto? Mask { get; }

    /// <summary>Whether these attributes crop the paste beneath its zoom range.</summary>
    public bool IsCropped => Shape != null || Mask != null;

    /// <summary>Whether this is nothing more than the whole source - there is nothing to replicate.</summary>
    public bool IsFullFrame => !IsStretched && !IsCropped && FitRange.IsEquivalent(FullFrameRange);
}
