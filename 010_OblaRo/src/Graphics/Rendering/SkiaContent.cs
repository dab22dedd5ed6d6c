using static OblaRo.Graphics.Brush;
using SkiaSharp;

namespace OblaRo.Graphics.Rendering;

#region Types

/// <summary>
/// Represents a piece of content that can be objectified by <see cref="SkiaRenderer"/>.
/// </summary>
public abstract record SkiaContent
{
    /// <summary>
    /// Represents an empty content.
    /// </summary>
    public sealed record Empty
        : SkiaContent;

    /// <summary>
    /// Represents a generic SkiaSharp image that's ready to be rendered.
    /// </summary>
    public abstract record SKImageBase(SKImage Content)
        : SkiaContent
    {
        /// <summary>
        /// Gets the source rectangle for this image, which is the entire
        /// image by default.
        /// </summary>
        public virtual SKRect Source =>
            new(0, 0, Content.Width, Content.Height);
    }

    /// <summary>
    /// Represents a generic image.
    /// </summary>
    public sealed record Image(SKImage Content)
        : SKImageBase(Content);

    /// <summary>
    /// Represents a generic video.
    /// </summary>
    public sealed record Video(SKImage Content)
        : SKImageBase(Content);

    /// <summary>
    /// Represents a 3D model.
    /// </summary>
    public sealed record Model(SKImage Content, Single Bloom = 0, SKColor? Background = null, SKRectI? Frame = null)
        : SKImageBase(Content)
    {
        /// <summary>
        /// Gets the source rectangle for this image, which is the frame
        /// if one is set and the entire image otherwise.
        /// </summary>
        public override SKRect Source
        {
            // Recomputed on every read rather than stored.
            get
            {
                // A null frame falls back to the whole image, so a model with no frame is cropped
                // like a plain image.
                if (Frame is not { } value)
                {
                    return base.Source;
                }

                // Converts the integer frame to the float rectangle drawing calls take, keeping
                // its edges: a frame of Left 10, Top 20, Right 110, Bottom 70 has width 100 and
                // height 50, and becomes 10, 20, 110, 70.
                return SKRect.Create(value.Left, value.Top, value.Width, value.Height);
            }
        }
    }

    /// <summary>
    /// Represents a solid color.
    /// </summary>
    public sealed record SolidColor(SKColor Color)
        : SkiaContent;

    /// <summary>
    /// Represents a <see cref="Brush.LinearGradient"/>.
    /// </summary>
    public sealed record LinearGradient(Brush.LinearGradient Source, SKShaderTileMode TileMode = SKShaderTileMode.Clamp)
        : SkiaContent;
}
#endregion
