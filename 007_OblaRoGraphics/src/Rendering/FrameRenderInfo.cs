using OblaRo.Extensions;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Rendering;

public sealed record FrameRenderInfo(
    Size Size,
    SizeI Resolution
)
{
    /// <summary>
    /// Gets an empty <see cref="FrameRenderInfo"/> instance.
    /// </summary>
    public static FrameRenderInfo Empty { get; } = new(default, default);

    public ClockSnapshot Clocks { get; init; }

    public SessionOwner? Owner { get; init; }

    /// <summary>
    /// Creates a <see cref="FrameRenderInfo"/> from a base resolution (resolution lines) and aspect ratio.
    /// </summary>
    /// <param name="resolutionLines">The base resolution in lines (e.g., 1080 for 1080p).</param>
    /// <param name="aspect">The aspect ratio (e.g., 16:9).</param>
    /// <returns>A <see cref="FrameRenderInfo"/> instance with calculated resolution and render size.</returns>
    public static FrameRenderInfo Create(int resolutionLines, Aspect aspect)
    {
        // Width is the line count times the aspect ratio, so 1080 lines at 16:9 gives 1920.
        var width = (resolutionLines * aspect.Ratio).ToInt32();

        // An odd width is raised by one to keep it even, so 1919 would become 1920.
        if (width.IsOdd())
        {
            width++;
        }

        var resolution = new SizeI(width, resolutionLines);

        // Render size always has a height of 792 whatever the line count, so layout coordinates
        // stay the same at every resolution; at 16:9 it is 1408 wide.
        const float mediaHeight = 792f;
        var mediaWidth = mediaHeight * aspect.Ratio;
        var renderSize = new Size(mediaWidth, mediaHeight);

        return new FrameRenderInfo(renderSize, resolution);
    }
}
