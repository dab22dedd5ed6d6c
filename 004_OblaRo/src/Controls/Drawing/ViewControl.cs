/*
 * Provides the base for view controls. The non-generic class offers a typed lookup of a child
 * control at an extent, which returns null unless overridden. The generic class stores the data
 * context as a typed view model when it matches TViewModel, calls Bind or Unbind hooks, and raises
 * a property change for ViewModel. A ViewModelChanged event fires whenever the typed view model
 * differs before and after a data-context change. Setting ViewModel goes through ViewHelper, which
 * takes the control as an argument.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.Views;

namespace OblaRo.Controls.Drawing;

public abstract class ViewControl : CachingControl
{
    #region Constructors

    protected ViewControl() { }

    protected ViewControl(ICanvasContext canvasContext) : base(canvasContext) { }

    #endregion

    #region ViewControl

    /// <summary>
    /// Forwards to the generic overload, so overriding that overload alone changes both.
    /// </summary>
    public ViewControl GetViewControlAt(Extent extent, Func<ViewControl, bool> predicate = null) =>
        GetViewControlAt<ViewControl>(extent, predicate);

    public virtual TControl GetViewControlAt<TControl>(Extent extent, Func<TControl, bool> predicate = null)
        where TControl : ViewControl => null;

    #endregion

    #region ViewControlContainer

    public abstract class ViewControlContainer : ViewControl
    {
        public ViewControlContainer(ICanvasContext canvasContext) : base(canvasContext) { }
    }
    #endregion
}

public abstract class ViewControl<TViewModel>: ViewControl, IHasViewModel<TViewModel>
    where TViewModel: class, OblaRo.ViewModels.IViewModel, IHasCanvasContext
{
    #region Event Handlers

    public event EventHandler<ChangeEventArgs<TViewModel>> ViewModelChanged;

    #endregion

    #region Fields

    private TViewModel _viewModel;

    #endregion

    #region Constructors

    protected ViewControl() { }

    protected ViewControl(ICanvasContext canvasContext) : base(canvasContext) { }

    #endregion

    #region Methods

    protected virtual void BindViewModel(TViewModel viewModel) { }
    protected virtual void UnbindViewModel(TViewModel viewModel) { }

    /// <summary>
    /// Sealed so that subclasses hook in through BindViewModel; data contexts of another type reach
    /// only the base class.
    /// </summary>
    protected sealed override void BindDataContext(object dataContext)
    {
        base.BindDataContext(dataContext);

        if (dataContext is TViewModel viewModel)
        {
            _viewModel = viewModel;

            BindViewModel(viewModel);
            OnPropertyChanged(nameof(ViewModel));
        }
    }

    protected sealed override void UnbindDataContext(object dataContext)
    {
        base.UnbindDataContext(dataContext);

        if (dataContext is TViewModel viewModel)
        {
            // The field is cleared only when the stored view model is the one being unbound, so
            // unbinding a stale context keeps a newer view model. UnbindViewModel is still called
            // either way.
            if (_viewModel == viewModel)
            {
                _viewModel = null;
            }

            UnbindViewModel(viewModel);
            OnPropertyChanged(nameof(ViewModel));
        }
    }

    protected override void OnDataContextChanged(object value, object previous)
    {
        var previousViewModel = previous as TViewModel;
        var viewModel = value as TViewModel;

        base.OnDataContextChanged(value, previous);

        // No event is raised when both casts are the same, which includes both being null for data
        // contexts of another type.
        if (previousViewModel == viewModel)
        {
            return;
        }

        Notifier.RaiseEvent(ViewModelChanged, new ChangeEventArgs<TViewModel>(viewModel, previousViewModel));
    }

    #endregion

    #region IHasViewModel<TViewModel> Members

    object IHasViewModel.DataContext
    {
        get => DataContext;
        set => DataContext = value;
    }

    public TViewModel ViewModel
    {
        get => _viewModel;
        set => ViewHelper.SetViewModel(value, this);
    }

    OblaRo.ViewModels.IViewModel IView.ViewModel
    {
        get => ViewModel;
        // A value of another type is set as null.
        set => ViewModel = value as TViewModel;
    }

    #endregion
}
