/*
 * Coordinate mapping modes and an interface exposing an object's viewport.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing.Shapes
{
	public enum CoordinateMappingMode
	{
		NormalizedToBounds,
		Absolute
	}

	public interface IHasViewport
	{
		Viewport Viewport { get; }
	}
}
