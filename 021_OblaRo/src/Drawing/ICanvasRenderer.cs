/*
 * A reference-counted renderer owned by a canvas list that copies its output to the clipboard or
 * saves it to a file, at an optional vertical resolution.
 */
namespace OblaRo.Drawing
{
	public interface ICanvasRenderer :
		IReferenceCounter,
		IHasCanvasContext,
		IHasOwner<ICanvasList>
	{
		Task CopyToClipboard(int? verticalResolution = null);
		Task SaveToFile(string path, int? verticalResolution = null);
	}
}
