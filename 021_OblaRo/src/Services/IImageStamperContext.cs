using OblaRo.ViewModels;

namespace OblaRo.Services;

/// <summary>
/// The canvas context of the image stamper's preview.
/// </summary>
public interface IImageStamperContext : ICanvasViewModelContext
{
}
