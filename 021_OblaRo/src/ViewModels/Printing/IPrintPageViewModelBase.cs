using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Printing;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Printing;

/// <summary>
/// Represents a base viewmodel for print preview and print dialog
/// viewmodels.
/// </summary>
public interface IPrintPageViewModelBase : ICanvasViewModel,
    IHasCanvasContext
{
    /// <summary>
    /// Sets the size of the page in inches.
    /// </summary>
    /// <param name="widthInches">Specifies width in inches.</param>
    /// <param name="heightInches">Specifies height in inches.</param>
    void SetPageSize(float widthInches, float heightInches);

    /// <summary>
    /// Sets the margin of the page in inches.
    /// </summary>
    /// <param name="leftInches">Specifies left margin in inches.</param>
    /// <param name="topInches">Specifies top margin in inches.</param>
    /// <param name="rightInches">Specifies right margin in inches.</param>
    /// <param name="bottomInches">Specifies bottom margin in inches.</param>
    void SetPageMargin(float leftInches, float topInches,
        float rightInches, float bottomInches);

    /// <summary>
    /// Gets the print settings.
    /// </summary>
    PrintSettings Settings { get; }

    /// <summary>
    /// Gets the printer device.
    /// </summary>
    IPrinter Printer { get; }

    /// <summary>
    /// Gets or sets the content to preview.
    /// </summary>
    ICanvasList Content { get; set; }
}
