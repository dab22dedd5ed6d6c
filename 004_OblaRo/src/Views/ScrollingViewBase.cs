using OblaRo.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Views;

/// <summary>
///     Defines a base class for implementing a WPF ScrollViewer as a view.
/// </summary>
/// <typeparam name="TViewModel">
///     The type of view model that is required to be bound to the implemented view.
/// </typeparam>
[ContentPresentation]
public class ScrollingViewBase<TViewModel> : ScrollViewer, IWpfView<TViewModel>
    where TViewModel : class, IViewModel
{
    private readonly ViewBinder _binder;

    public ScrollingViewBase()
    {
        // Binding in the constructor means the binder is in place before the view can load.
        // IsViewLoaded reads its state from the binder.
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
        // Both ViewModel accessors go through ViewHelper, so the typed and untyped properties read
        // and write the same state.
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
        // These explicit interface events forward to the WPF events, so subscribers through
        // IWpfView get the same notifications.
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
        // IHasViewModel.DataContext maps directly onto the WPF DataContext.
        get => DataContext;
        set => DataContext = value;
    }
}
