using System.Threading.Tasks;

using OblaRo.ViewModels;

namespace OblaRo.Views;

/// <summary>
/// Presents additional non-application windows.
/// </summary>
public interface IViewPresenter
{
    #region Methods

    /// <summary>
    /// Shows a view for the given view model.
    /// </summary>
    Task Show(IViewModel viewModel);

    /// <summary>
    /// Closes the given view for a view model.
    /// </summary>
    Task Close(IViewModel viewModel);

    #endregion
}
