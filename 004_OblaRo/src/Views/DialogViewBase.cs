/*
 * Modal dialog bases. The two-argument generic base and the non-generic base both hide the close,
 * minimize and maximize buttons, keep the window off the taskbar and centre it on its owner. The
 * one-argument generic base fixes the result type to DialogResult and takes those settings from
 * the two-argument base. The one-argument base and the non-generic base turn Yes, No and Cancel
 * clicks into CloseVM calls with Ok, No or Cancel.
 */
using OblaRo.ViewModels;

using System.Windows;

namespace OblaRo.Views;

#region Bases

[WindowPresentation(Modal = true)]
public partial class DialogViewBase<TViewModel>
	: DialogViewBase<TViewModel, DialogResult>
	where TViewModel : class, IDialogViewModel
{

	/// <summary>
	/// Yes closes with DialogResult.Ok, not with a separate Yes value.
	/// </summary>
	protected virtual void HandleYesClick(object sender, RoutedEventArgs e)
	{
		CloseVM(OblaRo.DialogResult.Ok);
	}

	protected virtual void HandleNoClick(object sender, RoutedEventArgs e)
	{
		CloseVM(OblaRo.DialogResult.No);
	}

	protected virtual void HandleCancelClick(object sender, RoutedEventArgs e)
	{
		CloseVM(OblaRo.DialogResult.Cancel);
	}
}

/// <summary>
/// The struct constraint on TResult allows result types such as DialogResult, but no class types.
/// </summary>
[WindowPresentation(Modal = true)]
public class DialogViewBase<TViewModel, TResult>
	: WindowViewBase<TViewModel>
	where TViewModel : class, IDialogViewModel<TResult>
	where TResult : struct
{
	public DialogViewBase()
	{
		ShowCloseButton = false;
		ShowMinButton = false;
		ShowMaxRestoreButton = false;

		ShowInTaskbar = false;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
	}
}

[WindowPresentation(Modal = true)]
public partial class DialogViewBase
	: WindowViewBase
{
	/// <summary>
	/// These settings repeat the generic base's constructor, because this base does not derive from
	/// it.
	/// </summary>
	public DialogViewBase()
	{
		ShowCloseButton = false;
		ShowMinButton = false;
		ShowMaxRestoreButton = false;

		ShowInTaskbar = false;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
	}

	protected virtual void HandleYesClick(object sender, RoutedEventArgs e)
	{
		CloseVM(OblaRo.DialogResult.Ok);
	}

	protected virtual void HandleNoClick(object sender, RoutedEventArgs e)
	{
		CloseVM(OblaRo.DialogResult.No);
	}

	protected virtual void HandleCancelClick(object sender, RoutedEventArgs e)
	{
		CloseVM(OblaRo.DialogResult.Cancel);
	}
}

#endregion
