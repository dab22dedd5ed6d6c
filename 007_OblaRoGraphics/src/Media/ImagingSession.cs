/*
 * Loads a still image through the context's image rasterizer and describes it as a rectangle. The
 * single initializer prepares the descriptor's path, rasterizes it at the requested resolution and
 * stores the raster and geometry on the base class, which disposes the raster on Destroy.
 */
namespace OblaRo.Graphics.Media;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OblaRo;
using OblaRo.Media;
using OblaRo.Spatial;
using G = global::OblaRo.Graphics;

public class ImagingSession : ImagingSessionBase, IBoundsSource, IContentSource, IImageSource, IGeometrySource
{
	public ImagingSession(MediaDescriptor.Image descriptor, SizeI requestedResolution) : base(descriptor, requestedResolution)
	{
	}

	protected override IEnumerable<MediaSessionInitializer> GetInitializers()
	{
		yield return InitializeInternal;
	}

	private Task InitializeInternal(IMediaSessionContext context, Threading.IExecutionStatus status, CancellationToken ct)
	{
		return TaskHelper.InvokeAndReturnAsTask(() =>
		{
			var path = context.PreparePath(Descriptor.Path);
			var image = context.ImageRasterizer.Rasterize(path, RequestedResolution);
			var dpi = 792;
            // Height is fixed at 792 and width scales by the raster's aspect ratio, so a ratio of
            // 1.5 gives 1188 by 792.
            var size = new Size(dpi * image.Resolution.Aspect.Ratio, dpi);
            Geometry = new Geometry.Rectangle(new Extent(size));
            Image = image;
		});
    }
}
