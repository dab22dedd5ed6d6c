using System;
using System.Windows;
using Autofac;
using OblaRo.Extensions;
using OblaRo.ViewModels;
using SkiaSharp;

namespace OblaRo.Views
{
  /// <summary>
  /// ビューをビューモデルにバインドする機能を提供するクラス。
  /// </summary>
  public class ViewBinder
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="ViewBinder" /> class.
    /// </summary>
    /// <param name="view">The view.</param>
    protected ViewBinder( IWpfView view )
    {
      View = view;
    }

    /// <summary>
    /// Binds the specified view.
    /// </summary>
    /// <typeparam name="TViewModel">The type of the model.</typeparam>
    /// <param name="view">The view.</param>
    /// <returns>An instance of <see cref="ViewBinder" /> that manages the binding operation.</returns>
    public static ViewBinder Bind<TViewModel>( IWpfView<TViewModel> view )
      where TViewModel : class, IViewModel
    {
      // Callers get the typed internal binder, but only as the non-generic ViewBinder.
      return new ViewBinderInternal<TViewModel>( view );
    }

    /// <summary>
    /// Gets a value indicating whether the view is loaded.
    /// </summary>
    /// <value><c>true</c> if view is loaded; otherwise, <c>false</c>.</value>
    public bool IsViewLoaded { get; protected set; }

    public IWpfView View { get; }


    /// <summary>
    /// Defines internal ViewModelBinder logic.
    /// </summary>
    /// <typeparam name="TViewModel">The type of the view model.</typeparam>
    private class ViewBinderInternal<TViewModel> : ViewBinder
      where TViewModel : class, IViewModel
    {
      /// <summary>
      /// Initializes a new instance of the <see cref="ViewBinderInternal{TViewModel}" /> class.
      /// </summary>
      /// <param name="view">The view.</param>
      internal ViewBinderInternal( IWpfView<TViewModel> view )
        : base( view )
      {
        // Removing before adding keeps at most one subscription of this binder's handler.
        view.DataContextChanged -= HandleViewDataContextChanged;
        view.DataContextChanged += HandleViewDataContextChanged;

        // Windows count as loaded only on ContentRendered, after the first render, instead of on
        // Loaded.
        if ( view is Window window )
        {
          window.ContentRendered -= HandleViewLoaded;
          window.ContentRendered += HandleViewLoaded;
        }
        else
        {
          view.Loaded -= HandleViewLoaded;
          view.Loaded += HandleViewLoaded;
        }

        view.Unloaded -= HandleViewUnloaded;
        view.Unloaded += HandleViewUnloaded;
      }

      /// <summary>
      /// The flag makes repeated Loaded events without an Unloaded between them a no-op. It is set
      /// before OnLoaded runs, so overrides already see IsViewLoaded as true.
      /// </summary>
      private void HandleViewLoaded( object sender, EventArgs e )
      {
        if ( IsViewLoaded ) return;
        IsViewLoaded = true;
        ViewHelper.BindLoadedView( View );
        View.OnLoaded();
      }

      private void HandleViewUnloaded( object sender, RoutedEventArgs e )
      {
        // Unloaded without a prior load is ignored. DataGrid edits are ended while the view model
        // is still bound.
        if ( IsViewLoaded == false ) return;
        IsViewLoaded = false;
        ( View as DependencyObject )?.EndDataGridEdits();
        ViewHelper.UnbindLoadedView( View );
        View.OnUnloaded();
      }

      private void HandleViewDataContextChanged( object sender, DependencyPropertyChangedEventArgs e )
      {
        // The old model is unbound before the new one is bound. A value that is not a TViewModel,
        // null included, is never attached.
        if ( e.OldValue is TViewModel oldViewModel )
        {
          ViewHelper.UnbindViewModel( oldViewModel, View );
        }

        if ( e.NewValue is TViewModel newViewModel )
        {
          ViewHelper.BindViewModel( newViewModel, View );
          View.OnViewModelAttached( newViewModel );
        }
      }


      /// <summary>
      /// This cast cannot fail, because the constructor accepts only IWpfView of TViewModel.
      /// </summary>
      private new IWpfView<TViewModel> View => ( IWpfView<TViewModel> )base.View;

    }

  }

}
