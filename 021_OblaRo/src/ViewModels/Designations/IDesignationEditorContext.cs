namespace OblaRo.ViewModels.Designations;

/// <summary>
/// The canvas context shared by the designation editor canvases.
/// </summary>
public interface IDesignationEditorContext : ICanvasViewModelContext
{
}
