/*
 * Produces a synthetic square image whose tint changes with each session initialized. The single
 * initializer builds a rectangle geometry from the fixed size and asks the context for a raster
 * filled with the next color from a hue counter shared by all instances. Destroy disposes and
 * clears that raster, and Bounds derives from the geometry.
 */
namespace OblaRo.Graphics.Media;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OblaRo;
using OblaRo.Media;
using OblaRo.Spatial;
using G = global::OblaRo.Graphics;

/// <summary>
/// A synthetic 792x792 square for validating the Imaging pipeline and graphic overlay.
/// </summary>
public class ColorSquareImagingSession : MediaSession<MediaDescriptor>, IBoundsSource, IContentSource, IImageSource, IGeometrySource
{
	private static float hue = 0;

	public ColorSquareImagingSession(MediaDescriptor descriptor) : base(descriptor)	
	{
	}

	protected override IEnumerable<MediaSessionInitializer> GetInitializers()
	{
		yield return InitializeInternal;
	}

	protected override Task Destroy()
    {
        Image?.Dispose();
        Image = null;
        return Task.CompletedTask;
    }

    private Task InitializeInternal(IMediaSessionContext context, Threading.IExecutionStatus status, CancellationToken ct)
    {
        return TaskHelper.InvokeAndReturnAsTask(() =>
        {
			var size = new SizeI(792, 792);
			Geometry = new Geometry.Rectangle(new Extent(size.ToSize()));
			Image = context.CreateImage(GetNextColor(), size);
		});
    }

	/// <summary>
	/// The hue advances 75 degrees per call and wraps: calls yield hues 0, 75, 150, 225 and 300,
	/// then the counter reaches 375, exceeds 360 and resets to 0, so five tints repeat.
	/// </summary>
	private static Color GetNextColor()
	{
		var color = Color.FromHsl(hue, 0.5f, 0.5f);
		hue += 75;

		if (hue > 360)
		{
			hue = 0;
		}

		return color.SetAlpha(102);	
	}

	/// <summary>
	/// The loaded image.
	/// </summary>
	public Raster? Image { get; private set; }

	public Extent Bounds => Geometry?.Bounds ?? default;

	public Geometry? Geometry { get; private set; }
}
