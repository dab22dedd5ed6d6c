using OblaRo.Devices;
using OblaRo.Printing;
using OblaRo.Services;

namespace OblaRo.ViewModels.Printing;

/// <summary>
/// Represents the print dialog or full screen preview mode viewmodel.
/// </summary>
public interface IPrintDialogViewModel : IDialogViewModel<DialogResult>,
    IHasDisplay,
    IYesNoCancelCaptionConfig,
    IOkCancelCaptionConfig,
    ICloseableViewModel
{
    /// <summary>
    /// Gets the print session being created.
    /// </summary>
    IPrintSession Session { get; }

    /// <summary>
    /// Gets whether saving to pdf is active.
    /// </summary>
    Boolean IsSavingToPdf { get; }
}
