/*
 * Loads a TIFF page for a media session through one initializer, which rasterizes the descriptor's
 * path at the requested resolution and then stores both a rectangle geometry and the raster.
 */
using OblaRo.Media;
using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.Graphics.Media
{

  public class TiffPageImagingSession : ImagingSessionBase
  {
    public TiffPageImagingSession(
          MediaDescriptor.Image descriptor,
          SizeI requestedResolution)
        : base(descriptor, requestedResolution) { }

    protected override IEnumerable<MediaSessionInitializer> GetInitializers() => [
          InitializeInternal];

    async Task InitializeInternal(IMediaSessionContext context,
                                  IExecutionStatus status,
                                  CancellationToken ct)
    {
      var path = Descriptor.Path;
      var raster = context.TiffRasterizer.Rasterize(path, RequestedResolution);
      var imageHeight = (float)792;
      // Geometry keeps a fixed 792 height while the width follows the raster's aspect ratio, so a
      // ratio of 0.75 gives 594 by 792.
      var imageSize = new Size(792 * raster.Resolution.Aspect.Ratio, imageHeight);
      Geometry = new Geometry.Rectangle(new Extent(imageSize));
      Image = raster;
    }
  }

}
