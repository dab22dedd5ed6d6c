using System.Threading.Tasks;

namespace OblaRo.ViewModels;

/// <summary>
/// A contract for view models with a view that can be closed by an action initiated by the user or the
/// view model.
/// </summary>
/// <remarks>This contract is primarily for use with <see cref="DialogViewModel{TResult}"/>.</remarks>
public interface ICloseableViewModel : IViewModel
{

    /// <summary>
    /// Tests whether the view model can be closed, and if so, closes it.
    /// </summary>
    /// <returns><see langword="true"/> if the view model succeeds in closing, <see langword="false"/> otherwise.</returns>
    Task<bool> TryClose();

    /// <summary>
    /// Called when the view of the view model closes.
    /// </summary>
    /// <remarks>This call is not required to close the view model itself, but rather informs the view model to
    /// clean up its resources.</remarks>
    void ViewClosed();

    /// <summary>
    /// Whether a close is already in progress.
    /// </summary>
    bool IsClosing { get; }

    /// <summary>
    /// Whether a close has been requested of the view model.
    /// </summary>
    bool IsCloseRequested { get; }
    /// <summary>
    /// Task for the view's appearance.
    /// </summary>
    Task AppearedTask { get; }
}
