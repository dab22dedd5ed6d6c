namespace OblaRo.ViewModels;

/// <summary>
/// A view model shown in a docking pane.
/// </summary>
public interface IDockableViewModel : ICloseableViewModel
{
}
