using OblaRo.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Views;

/// <summary>
///     Defines a base class for implementing a WPF TabItem as a view.
/// </summary>
/// <typeparam name="TViewModel">
///     The type of view model that is required to be bound to the implemented view.
/// </typeparam>
public class TabItemViewBase<TViewModel> : TabItem, IWpfView<TViewModel>
    where TViewModel : class, IViewModel
{
    private readonly ViewBinder _binder;

    public TabItemViewBase()
    {
        // The binder is created with the tab item and reports IsViewLoaded for it.
        _binder = ViewBinder.Bind(this);
    }

    public override string ToString()
    {
        return ViewHelper.ToString(this);
    }

    /// <inheritdoc />
    public virtual void OnViewModelAttached(IViewModel viewModel)
    {
    }

    /// <inheritdoc />
    public virtual void OnLoaded()
    {
    }

    /// <inheritdoc />
    public virtual void OnUnloaded()
    {
    }

    /// <inheritdoc />
    IViewModel IView.ViewModel
    {
        // Typed and untyped ViewModel accessors share ViewHelper, so both always agree.
        get => ViewHelper.GetViewModel(this);
        set => ViewHelper.SetViewModel(value, this);
    }

    /// <inheritdoc />
    public TViewModel? ViewModel
    {
        get => ViewHelper.GetViewModel(this);
        set => ViewHelper.SetViewModel(value, this);
    }

    /// <inheritdoc />
    public bool IsViewLoaded => _binder.IsViewLoaded;

    /// <inheritdoc />
    event RoutedEventHandler IWpfView.Loaded
    {
        // Explicit interface events forward straight to the TabItem's own WPF events.
        add => Loaded += value;
        remove => Loaded -= value;
    }

    /// <inheritdoc />
    event RoutedEventHandler IWpfView.Unloaded
    {
        add => Unloaded += value;
        remove => Unloaded -= value;
    }

    /// <inheritdoc />
    event DependencyPropertyChangedEventHandler IWpfView.DataContextChanged
    {
        add => DataContextChanged += value;
        remove => DataContextChanged -= value;
    }

    /// <inheritdoc />
    Visibility IWpfView.Visibility => Visibility;

    /// <inheritdoc />
    object? IHasViewModel.DataContext
    {
        // Reads and writes go directly to the TabItem's DataContext.
        get => DataContext;
        set => DataContext = value;
    }
}
