using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using OblaRo.Settings;

namespace OblaRo.ViewModels;

/// <summary>
/// A contract for a view model with a view that enables the user to configure a web service applicant's
/// web proxy settings.
/// </summary>
/// <remarks>The view may be displayed either as a modal dialog via <see cref="IDialogViewModel{TResult}.ShowDialog()"/>
/// or inline, as a nested component within another view.</remarks>
public interface IProxySettingsViewModel : IDialogViewModel
{
	/// <summary>
	/// The settings the user is modifying.
	/// </summary>
	public ProxySettings Settings { get; }
}
