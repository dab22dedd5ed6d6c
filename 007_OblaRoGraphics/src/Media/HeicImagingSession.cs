/*
 * Loads a HEIC image for a media session: the one initializer rasterizes the descriptor's file at
 * the requested resolution, then sets the session's geometry and image from that raster.
 */
using OblaRo.Media;
using OblaRo.Spatial;
using OblaRo.Threading;

namespace OblaRo.Graphics.Media
{

  public class HeicImagingSession : ImagingSessionBase
  {
    public HeicImagingSession(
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
      var raster = context.HeicRasterizer.Rasterize(path, RequestedResolution);
      var imageHeight = (float)792;
      // Height is fixed at 792 and width scales with the raster's aspect ratio, so a ratio of 1.5
      // gives 1188 by 792.
      var imageSize = new Size(792 * raster.Resolution.Aspect.Ratio, imageHeight);
      Geometry = new Geometry.Rectangle(new Extent(imageSize));
      Image = raster;
    }
  }

}
