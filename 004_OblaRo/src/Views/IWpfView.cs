using System.Windows;
using OblaRo.ViewModels;

namespace OblaRo.Views;

/// <summary>
/// A WPF element that is a view: the events and hooks <see cref="ViewBinder"/> uses to bind it.
/// </summary>
public interface IWpfView : IHasViewModel
{
    event RoutedEventHandler Loaded;
    event RoutedEventHandler Unloaded;
    event DependencyPropertyChangedEventHandler DataContextChanged;

    Visibility Visibility { get; }

    bool IsViewLoaded { get; }

    void OnViewModelAttached(IViewModel viewModel);
    void OnLoaded();
    void OnUnloaded();
}

/// <summary>
/// A WPF view bound to a view model of type <typeparamref name="TViewModel"/>.
/// </summary>
public interface IWpfView<TViewModel> : IWpfView, IHasViewModel<TViewModel>
    where TViewModel : class, IViewModel
{
}
