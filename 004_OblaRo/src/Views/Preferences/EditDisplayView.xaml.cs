/*
 * Forwards the dialog's reset buttons to its IEditDisplayViewModel, doing nothing while no view
 * model is set.
 */
using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.ViewModels.Preferences;

namespace OblaRo.Views.Preferences
{
	[ServiceRegistration]
	public partial class EditDisplayView
	{
		public EditDisplayView()
		{
			InitializeComponent();
		}

		private void HandleResetToDefaultClick(object sender, RoutedEventArgs e) => ViewModel?.ResetToDefault();

		/// <summary>
		/// The returned task is not awaited; HandleFaulted, given the View log aspect, takes any
		/// fault.
		/// </summary>
		private void HandleResetAllToDefaultClick(object sender, RoutedEventArgs e) => ViewModel?.ResetAllToDefault().HandleFaulted(LogAspect.View);
	}


	public abstract class EditDisplayViewBase : DialogViewBase<IEditDisplayViewModel>
	{ }
}
