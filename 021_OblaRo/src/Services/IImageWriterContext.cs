using OblaRo.ViewModels;

namespace OblaRo.Services;

/// <summary>
/// The canvas context of the image writer.
/// </summary>
public interface IImageWriterContext : ICanvasViewModelContext
{
}
