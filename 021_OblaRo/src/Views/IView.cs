using OblaRo.ViewModels;

namespace OblaRo.Views
{
    /// <summary>
    /// Contract for a view whose view model can be read and replaced.
    /// </summary>
    public interface IView
    {
        /// <summary>
        /// Gets or sets the view model.
        /// </summary>
        IViewModel ViewModel { get; set; }
    }
}
