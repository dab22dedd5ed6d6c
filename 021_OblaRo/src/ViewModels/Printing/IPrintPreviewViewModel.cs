using OblaRo.Drawing;
using OblaRo.Printing;

namespace OblaRo.ViewModels.Printing;

/// <summary>
/// Represents the print preview viewmodel.
/// </summary>
public interface IPrintPreviewViewModel : IPrintPageViewModelBase
{
    /// <summary>
    /// Gets or sets the page being previewed.
    /// </summary>
    PrintJobPage Page { get; set; }
}
