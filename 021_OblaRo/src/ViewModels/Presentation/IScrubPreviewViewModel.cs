/*
 * Declares a scrub preview that raises property changes and exposes a nullable hover time, a
 * render target, the thumbnail height, a flag for whether the thumbnail is current, and a size.
 */
using System.ComponentModel;
using OblaRo.Graphics.Rendering;

namespace OblaRo.ViewModels.Presentation
{
	public interface IScrubPreviewViewModel : INotifyPropertyChanged
	{
		TimeSpan? HoverTime { get; set; }
		IRenderTarget? PreviewTarget { get; }
		bool IsThumbnailCurrent { get; }
		double ThumbnailHeight { get; }
		ScrubPreviewSize Size { get; set; }
	}
}
