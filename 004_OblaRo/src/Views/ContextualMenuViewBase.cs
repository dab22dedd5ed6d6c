using OblaRo.Logging;
using OblaRo.ViewModels;

using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace OblaRo.Views;

/// <summary>
/// A context menu that acts as a view; the explicit IWpfView members forward to the ContextMenu's
/// own events and properties.
/// </summary>
public abstract class ContextualMenuViewBase<TViewModel>
	: ContextMenu, IWpfView<TViewModel>
		where TViewModel : class, IViewModel
{

	private readonly ViewBinder _binder;

	protected ContextualMenuViewBase()
	{
		// Binding in the constructor gives every instance its binder before it is loaded;
		// IsViewLoaded reads from it.
		_binder = ViewBinder.Bind<TViewModel>(this);
	}

	public override string ToString()
	{
		return ViewHelper.ToString(this);
	}

	public virtual void OnViewModelAttached(IViewModel viewModel)
	{
	}

	public virtual void OnLoaded()
	{
	}

	public virtual void OnUnloaded()
	{
	}

	/// <summary>
	/// Each opening prepares the menu's view model while no view holds it (the binding attached it
	/// before the menu opened, so it is detached for the call and attached again); a menu its view
	/// model refuses closes before its items are shown.
	/// </summary>
	protected override void OnOpened(RoutedEventArgs e)
	{
		if (ViewModel is IContextualMenuViewModel menu)
		{
			ViewHelper.UnbindViewModel(menu, this);
			bool show = menu.PrepareForShow();
			ViewHelper.BindViewModel(menu, this);
			if (!show)
			{
				IsOpen = false;
				return;
			}
		}

		base.OnOpened(e);
	}

	#region IWpfView implementation

	IViewModel IView.ViewModel
	{
		get =>
			ViewHelper.GetViewModel<TViewModel>(this);
		set =>
			ViewHelper.SetViewModel(value, this);
	}

	/// <summary>
	/// Both ViewModel accessors make the same ViewHelper calls, so a value set through either is
	/// read back through the other.
	/// </summary>
	public TViewModel ViewModel
	{
		get =>
			ViewHelper.GetViewModel<TViewModel>(this);
		set =>
			ViewHelper.SetViewModel(value, this);
	}

	public bool IsViewLoaded =>
		_binder.IsViewLoaded;

	event RoutedEventHandler IWpfView.Loaded
	{
		add =>
			base.Loaded += value;
		remove =>
			base.Loaded -= value;
	}

	event RoutedEventHandler IWpfView.Unloaded
	{
		add =>
			base.Unloaded += value;
		remove =>
			base.Unloaded -= value;
	}

	event DependencyPropertyChangedEventHandler IWpfView.DataContextChanged
	{
		add =>
			base.DataContextChanged += value;
		remove =>
			base.DataContextChanged -= value;
	}

	Visibility IWpfView.Visibility =>
		base.Visibility;

	object IHasViewModel.DataContext
	{
		get =>
			base.DataContext;
		set =>
			base.DataContext = value;
	}

	#endregion
}
