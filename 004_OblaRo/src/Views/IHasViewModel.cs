using OblaRo.ViewModels;

namespace OblaRo.Views;

/// <summary>
/// A view whose view model is its data context.
/// </summary>
public interface IHasViewModel : IView
{
    /// <summary>
    /// The element's data context; setting a view model here binds it to the view.
    /// </summary>
    object? DataContext { get; set; }
}

/// <summary>
/// A view whose data context is a view model of type <typeparamref name="TViewModel"/>.
/// </summary>
public interface IHasViewModel<TViewModel> : IHasViewModel, IView<TViewModel>
    where TViewModel : class, IViewModel
{
}
