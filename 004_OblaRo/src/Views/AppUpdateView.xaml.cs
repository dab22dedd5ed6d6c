/*
 * Update dialog code-behind that sends its Skip and Release Notes clicks to the concrete
 * AppUpdateViewModel.
 */
using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels;

namespace OblaRo.Views;

[ServiceRegistration(CreationPolicy.NonShared)]
public partial class AppUpdateView
{
	public AppUpdateView()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Null when another view model type is attached, and then both click handlers do nothing.
	/// </summary>
	private AppUpdateViewModel? Model => ViewModel as AppUpdateViewModel;

	private void HandleSkipClick(object sender, RoutedEventArgs e) => Model?.SuppressSelected();

	private void HandleReleaseNotesClick(object sender, RoutedEventArgs e) => Model?.ShowSelectedReleaseNotes().HandleFaulted(LogAspect.View);
}
