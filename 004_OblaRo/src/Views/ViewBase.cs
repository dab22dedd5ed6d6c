/*
 * Generic base for user-control views. The constructor creates a ViewBinder that watches
 * DataContext, Loaded and Unloaded, binds or unbinds the typed view model through ViewHelper, and
 * calls the virtual OnViewModelAttached, OnLoaded and OnUnloaded hooks. Both ViewModel properties
 * read and write through ViewHelper. The explicit IWpfView events forward to the UserControl
 * events so the binder can subscribe without knowing the concrete type.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using OblaRo.Extensions;
using OblaRo.ViewModels;

namespace OblaRo.Views
{
  public class ViewBase<TViewModel> : UserControl, IWpfView<TViewModel> where TViewModel : class, IViewModel
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="ViewBase{TViewModel}" /> class.
    /// </summary>
    public ViewBase()
    {
      // Bind infers TViewModel from this; because the binder also handles Unloaded, DataGrid edits
      // inside the view are ended before ViewHelper unbinds it.
      _binder = ViewBinder.Bind( this );
    }

    /// <summary>
    /// View の文字列表現を返します。
    /// </summary>
    /// <returns>ビューの型名とビューモデルの型名を含む文字列</returns>
    public override string ToString()
    {
      return ViewHelper.ToString( this );
    }

    /// <summary>
    /// ビューにビューモデルが接続されたときに呼び出されます。
    /// </summary>
    /// <param name="viewModel">接続されたビューモデル</param>
    public virtual void OnViewModelAttached( IViewModel viewModel )
    {
    }

    /// <summary>
    /// ビューが読み込まれたときに呼び出されます。
    /// </summary>
    public virtual void OnLoaded()
    {
    }

    /// <summary>
    /// ビューがアンロードされたときに呼び出されます。
    /// </summary>
    public virtual void OnUnloaded()
    {
    }

    /// <summary>
    /// 非ジェネリック ViewModel
    /// </summary>
    IViewModel IView.ViewModel
    {
      get => ViewHelper.GetViewModel<TViewModel>( this );
      set => ViewHelper.SetViewModel( value, this );
    }

    /// <summary>
    /// ジェネリック ViewModel
    /// </summary>
    public TViewModel ViewModel
    {
      get => ViewHelper.GetViewModel<TViewModel>( this );
      set => ViewHelper.SetViewModel( value, this );
    }

    /// <summary>
    /// ビューがロードされているかどうかを取得します。
    /// </summary>
    public bool IsViewLoaded => _binder.IsViewLoaded;

    /// <summary>
    /// The binder sets IsViewLoaded to true on the first Loaded and false on Unloaded, ignoring
    /// repeats, so OnLoaded and OnUnloaded alternate.
    /// </summary>
    private readonly ViewBinder _binder;


    #region IWpfView Events

    event RoutedEventHandler IWpfView.Loaded
    {
      add => base.Loaded += value;
      remove => base.Loaded -= value;
    }

    event RoutedEventHandler IWpfView.Unloaded
    {
      add => base.Unloaded += value;
      remove => base.Unloaded -= value;
    }

    event DependencyPropertyChangedEventHandler IWpfView.DataContextChanged
    {
      add => base.DataContextChanged += value;
      remove => base.DataContextChanged -= value;
    }

    #endregion


    #region IView Members

    public string? Identifier { get; set; }

    Visibility IWpfView.Visibility => base.Visibility;
    object IHasViewModel.DataContext { get => base.DataContext; set => base.DataContext = value; }

    #endregion

  }
}
