namespace OblaRo.ViewModels;

/// <summary>
/// The view-model context handed to each tree item.
/// </summary>
public interface ITreeItemContext : IViewModelContext
{
}
