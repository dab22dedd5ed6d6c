using OblaRo.Spatial;

namespace OblaRo.ViewModels;

/// <summary>
/// Represents a view-model that provides a preview of how the current image stamper
/// settings will appear when applied.
/// </summary>
public interface IImageStamperPreviewViewModel : ICanvasViewModel
{
    /// <summary>
    /// Gets or sets the amount by which the preview is scaled.
    /// </summary>
    float PreviewScale { get; set; }

    /// <summary>
    /// Gets or sets the size of the sample element that is displayed.
    /// </summary>
    Size ElementSize { get; set; }
} // interface IImageStamperPreviewViewModel
