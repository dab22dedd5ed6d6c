using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Presentation;
using OblaRo.Services;

namespace OblaRo.ViewModels.Presentation
{
    /// <summary>
    /// Represents a base viewmodel for any objects that are related to presentation.
    /// </summary>
    public interface IPresentationViewModel : ICanvasViewModel,
        IHasCanvasContext,
        ICloseableViewModel,
        IHasDisplay
    {
        /// <summary>
        /// Sets the presentation mode.
        /// </summary>
        /// <param name="mode">Specifies the mode to use.</param>
        void SetPresentationMode(PresentationMode mode);

        /// <summary>
        /// Sets the presentation tool
        /// </summary>
        /// <param name="tool">Specifies the tool to use.</param>
        void SetPresentationTool(PresentationTool tool);

        /// <summary>
        /// Gets the presentation context.
        /// </summary>
        IPresentationContext PresentationContext { get; }

        /// <summary>
        /// Gets the view model context.
        /// </summary>
        new IPresentationContext ViewModelContext { get; }

        /// <summary>
        /// Gets or sets whether this viewmodel view is the origin of a
        /// pane layout stroke.
        /// </summary>
        bool IsPaneLayoutEditOrigin { get; set; }

        /// <summary>
        /// Gets the object that provides the scrubbing preview for this viewmodel.
        /// </summary>
        IScrubPreviewViewModel ScrubPreview { get; }
    }

    /// <summary>
    /// Represents available viewer modes.
    /// </summary>
    public enum PresentationMode
    {
        /// <summary>
        /// Not presenting.
        /// </summary>
        NotPresenting,
        
        /// <summary>
        /// Presenting in off-air mode.
        /// </summary>
        OffAir,

        /// <summary>
        /// Presenting in on-air mode.
        /// </summary>
        OnAir,

        /// <summary>
        /// Not presenting, named for the presentation being closed.
        /// </summary>
        None = NotPresenting,

        /// <summary>
        /// Not presenting, named for the viewer being only a preview of the presentation.
        /// </summary>
        PreviewPresentation = NotPresenting
    }
}
