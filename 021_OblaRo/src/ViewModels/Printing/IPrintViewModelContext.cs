using OblaRo.Drawing;
using OblaRo.Printing;

namespace OblaRo.ViewModels.Printing;

/// <summary>
/// Represents the print dialog presentation viewmodel context.
/// </summary>
public interface IPrintViewModelContext : ICanvasViewModelContext,
    IPrintContext
{
    /// <summary>
    /// Creates a new print preview model.
    /// </summary>
    /// <returns>Returns a new preview model.</returns>
    IPrintPreviewViewModel CreatePreviewModel();

}
