/*
 * Shared base for still-image sessions: holds the requested resolution plus the raster and
 * geometry that subclasses set during initialization, and derives Bounds from that geometry.
 */
namespace OblaRo.Graphics.Media;

using System.Threading.Tasks;
using OblaRo;
using OblaRo.Media;
using OblaRo.Spatial;
using OblaRo.Threading;
using G = global::OblaRo.Graphics;

public abstract class ImagingSessionBase : MediaSession<MediaDescriptor.Image>, IBoundsSource, IContentSource, IImageSource, IGeometrySource
{
	public ImagingSessionBase(MediaDescriptor.Image descriptor, SizeI requestedResolution) : base(descriptor)	
	{
		RequestedResolution = requestedResolution;
	}

	protected override Task Destroy()
    {
        // Clearing Image after disposing means a second Destroy call finds null and disposes
        // nothing; Geometry is left in place.
        Image?.Dispose();
        Image = null;
        return Task.CompletedTask;
    }

	public SizeI RequestedResolution { get; private set; }

	/// <summary>
	/// The loaded image.
	/// </summary>
	public Raster? Image { get; protected set; }

	/// <summary>
	/// Yields the default extent until a subclass has set Geometry.
	/// </summary>
	public Extent Bounds => Geometry?.Bounds ?? default;

	public Geometry? Geometry { get; protected set; }
}
