using System;
using System.ComponentModel;
using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Services;
using OblaRo.ViewModels;

namespace OblaRo.Views;

/// <summary>
/// A window that is a view. Closing it asks a closeable view model first: the window only closes
/// once the view model is closing, and the view model is told when the window has closed.
/// </summary>
public class WindowViewBase<TViewModel> : OblaRo.Controls.Window, IWpfView<TViewModel>, IWpfWindowView
    where TViewModel : class, IViewModel
{
    private readonly ViewBinder _binder;

    public WindowViewBase()
    {
        _binder = ViewBinder.Bind(this);
        IWpfOblaRoContext.Current?.SetViewStyles(this);
    }

    public override string ToString() => ViewHelper.ToString(this);

    public virtual void OnViewModelAttached(IViewModel viewModel)
    {
    }

    public virtual void OnLoaded()
    {
    }

    public virtual void OnUnloaded()
    {
    }

    IViewModel IView.ViewModel
    {
        get => ViewHelper.GetViewModel<TViewModel>(this);
        set => ViewHelper.SetViewModel(value, this);
    }

    public TViewModel ViewModel
    {
        get => ViewHelper.GetViewModel<TViewModel>(this);
        set => ViewHelper.SetViewModel(value, this);
    }

    public bool IsViewLoaded => _binder.IsViewLoaded;

    /// <summary>
    /// Closes the view model, which closes this window through the presenter.
    /// </summary>
    protected void CloseVM()
    {
        if (ViewModel is ICloseableViewModel closeable)
            closeable.TryClose().HandleFaulted(LogAspect.View);
        else
            Close();
    }

    /// <summary>
    /// Closes a dialog's view model with <paramref name="result"/>.
    /// </summary>
    protected void CloseVM(OblaRo.DialogResult result)
    {
        if (ViewModel is IDialogViewModel<OblaRo.DialogResult> dialog)
            dialog.TryClose(result).HandleFaulted(LogAspect.View);
        else
            CloseVM();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A close that did not come from the view model (the caption button, Alt+F4) asks the
        // view model instead; it closes the window once it agrees.
        if (ViewModel is ICloseableViewModel { IsClosing: false } closeable)
        {
            e.Cancel = true;
            closeable.TryClose().HandleFaulted(LogAspect.View);
            return;
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        (ViewModel as ICloseableViewModel)?.ViewClosed();
    }

    event DependencyPropertyChangedEventHandler IWpfView.DataContextChanged
    {
        add => DataContextChanged += value;
        remove => DataContextChanged -= value;
    }

    event RoutedEventHandler IWpfView.Loaded
    {
        add => Loaded += value;
        remove => Loaded -= value;
    }

    event RoutedEventHandler IWpfView.Unloaded
    {
        add => Unloaded += value;
        remove => Unloaded -= value;
    }

    Visibility IWpfView.Visibility => Visibility;

    object? IHasViewModel.DataContext
    {
        get => DataContext;
        set => DataContext = value;
    }
}

/// <summary>
/// A window view for any view model.
/// </summary>
public class WindowViewBase : WindowViewBase<IViewModel>
{
}
