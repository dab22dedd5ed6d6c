/*
 * Gives access to the canvas context that an object works in.
 */
namespace OblaRo.Drawing
{
	public interface IHasCanvasContext
	{
		ICanvasContext CanvasContext { get; }
	}
}
