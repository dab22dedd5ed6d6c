using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Presentation.Composition;
using OblaRo.Services;

namespace OblaRo.ViewModels.Presentation
{
    /// <summary>
    /// Represents a viewer viewmodel.
    /// </summary>
    public interface IViewerViewModel : IPresentationViewModel,
        IDockableViewModel
    {
        /// <summary>
        /// Goes-to the selected record.
        /// </summary>
        /// <returns>Returns an awaitable task.</returns>
        Task GoToSelectedRecord();

        /// <summary>
        /// Goes to a native view.
        /// </summary>
        /// <param name="nativeItem">Specifies native to show.</param>
        /// <returns>Returns an awaitable operation.</returns>
        Task ShowNativeHelp(IFilesystemItem nativeItem);

        /// <summary>
        /// Hides the native help.
        /// </summary>
        void HideNativeHelp();

        /// <summary>
        /// Gets the item that currently views native help.
        /// </summary>
        IFilesystemItem? NativeItem { get; }

        /// <summary>
        /// Gets the viewer's tuning viewmodel.
        /// </summary>
        ITuningViewModel TuningModel { get; }

        /// <summary>
        /// Gets or sets content being presented in this viewer.
        /// </summary>
        ICanvasList? Content { get; set; }

        /// <summary>
        /// Gets or sets the presentation composition host.
        /// </summary>
        IPresentationHost? ContentHost { get; set; }

        /// <summary>
        /// Gets or sets the go-to text.
        /// </summary>
        string? GoToText { get; set; }

        /// <summary>
        /// Gets the undo service.
        /// </summary>
        IUndoService ViewerUndoService { get; }
    }
}
