/*
 * Lets the user drag the UI scale preview with the left mouse button to pan it, and resets the UI
 * scale to its default. Pressing the button records the pointer and scroll offsets and captures
 * the mouse, moving while captured scrolls by the pointer's distance from where it was pressed,
 * and releasing ends the drag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.Preferences;

namespace OblaRo.Views.Preferences
{
	/// <summary>
	/// Interaction logic for UserInterfacePreferencesPane.xaml
	/// </summary>
	public partial class UserInterfacePreferencesPane : UserControl
	{
		/// <summary>
		/// Drag start state, written on button down and read on every captured move.
		/// </summary>
		Point _uiPreviewInitialPanPosition;
		double _uiPreviewInitialScrollOffsetX = 1;
		double _uiPreviewInitialScrollOffsetY = 1;

		public UserInterfacePreferencesPane()
		{
			this.InitializeComponent();
		}


		private void ScrollViewer1_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this._uiPreviewInitialPanPosition = e.GetPosition(this.UIScalePreview);
			this._uiPreviewInitialScrollOffsetX = this.UIScalePreview.HorizontalOffset;
			this._uiPreviewInitialScrollOffsetY = this.UIScalePreview.VerticalOffset;
			// Capture keeps move and up events arriving even when the pointer leaves the preview
			// mid-drag.
			this.UIScalePreview.CaptureMouse();
		}

		private void ScrollViewer1_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			if (this.UIScalePreview.IsMouseCaptured)
			{
				// Offset is start offset plus how far the pointer moved back; pressed at X=100
				// with offset 40, moving to X=70 gives 40+30=70, so the content follows the
				// pointer.
				this.UIScalePreview.ScrollToHorizontalOffset(this._uiPreviewInitialScrollOffsetX + (this._uiPreviewInitialPanPosition.X - e.GetPosition(this.UIScalePreview).X));
				this.UIScalePreview.ScrollToVerticalOffset(this._uiPreviewInitialScrollOffsetY + (this._uiPreviewInitialPanPosition.Y - e.GetPosition(this.UIScalePreview).Y));
			}
		}

		private void ScrollViewer1_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			this.UIScalePreview.ReleaseMouseCapture();
		}

		/// <summary>
		/// Does nothing unless the DataContext and its GeneralModel have the expected types; the
		/// returned task goes to HandleFaulted.
		/// </summary>
		private void HandleUIScaleDefaultClick(object sender, RoutedEventArgs e)
			=> ((DataContext as PreferencesViewModel)?.GeneralModel as GeneralPreferencesViewModel)?.SetUIScaleDefault().HandleFaulted(LogAspect.View);

		private void ScrollViewer1_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
		}
	}
}
