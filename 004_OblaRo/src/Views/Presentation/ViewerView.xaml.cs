using System;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Autofac;
using OblaRo.Controls;
using OblaRo.Controls.Composition;
using OblaRo.Devices;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Views.Presentation
{
	[ServiceRegistration]
	[DockablePresentation(Position = DockPosition.Bottom, InsertAtBeginning = true)]
	public partial class ViewerView
	{
		/// <summary>
		/// Timestamp of the current press; a long-press check plays only while it still matches.
		/// </summary>
		private DateTime? _mouseDownTime;
		private Extent? _previousRenderBounds = null;
		private bool _playingByLongPress = false;

		public ViewerView()
		{
			InitializeComponent();
		}

		private void HandleCompositionLayoutUpdated(object sender, EventArgs e)
		{
			if (ViewModel is not { } vm ||
				!IsVisible)
			{
				return;
			}


			// LayoutUpdated fires on every layout pass; the 1-unit tolerance keeps jitter from
			// re-sending the display and size.
			if (CanvasViewModelContext.LiveHostsFollowDisplayResolution &&
				CompositionEl.TryGetRenderBounds(out var renderBounds) &&
				(_previousRenderBounds is not { } previous || !renderBounds.IsEquivalent(previous, tolerance: Tolerance.Offset(1f))))
			{
				_previousRenderBounds = renderBounds;
				vm.ShownOn = (vm.NavigationService as IWpfNavigationService)?.GetDisplay(this);
				vm.AvailableSize = renderBounds.Size;
			}
		}

		protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
		{
			// Clearing this cancels any pending long-press check for this press.
			_mouseDownTime = null;

			if (ViewModel is IViewerViewModel vm &&
				_playingByLongPress)
			{
				vm.Content.Timeline.Pause();
			}

			base.OnPreviewMouseUp(e);
		}

		protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
		{
			// Preview events tunnel from here first, so the go-to box's own handler then
			// re-enables the field.
			base.OnPreviewMouseDown(e);

			// remove focus from any active "go to" textbox, in case we click outside the boundary of that text box
			SetGoToActive(false,
				clearText: true);
		}

		async private Task PlayWhileLongPressed(DateTime time)
		{
			await Task.Delay(500);

			await Dispatcher.InvokeAsync(() =>
			{
				// Starts playback only if the same press is still held after 500 ms; a release
				// clears the timestamp.
				if (ViewModel is IViewerViewModel vm &&
					_mouseDownTime == time)
				{
					_playingByLongPress = true;

					vm.Content.Timeline.ResetCueRange();
					vm.Content.Timeline.Play();
				}
			});
		}

		private void SetGoToActive(bool isActive, bool clearText)
		{
			if (!isActive)
			{
				// deactivate by disabling the control
				GoToField.IsEnabled = false;
			}
			else
			{
				// activate by enabling the control and giving it focus
				GoToField.IsEnabled = true;
				GoToField.Focus();
			}

			if (clearText &&
				ViewModel is IViewerViewModel vm)
			{
				// clear text after a delay, in anticipation of the control regaining focus
				Task.Run(async () =>
				{
					await Task.Delay(250);
					vm.GoToText = String.Empty;
				});
			}
		}


		/// <summary>
		/// The field stays enabled until the jump completes.
		/// </summary>
		async void GoToText_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			var isEnterKey = (e.Key == Key.Return) || (e.Key == Key.Return);

			if (isEnterKey &&
				ViewModel is IViewerViewModel vm)
			{
				// default to playing from the beginning of whatever record matches the number typed into the field
				await vm.GoToSelectedRecord();

				// no longer editing, focus goes back to the video player
				SetGoToActive(
					isActive: false,
					clearText: true);
			}
		}


		void GoToText_IsKeyboardFocusedChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// we should not be able to see this control if it's not focused
			if (!GoToField.IsKeyboardFocusWithin)
			{
				SetGoToActive(
					isActive: false,
					clearText: true);
			}
		}


		/// <summary>
		/// Also wired to LostKeyboardFocus, so it may run twice; deactivating twice gives the same
		/// result.
		/// </summary>
		void GoToText_LostFocus(object sender, EventArgs e)
		{
			SetGoToActive(false, true);
		}

		void GoToText_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			e.Handled = true;

			SetGoToActive(true, false);
		}

		/// <summary>
		/// A press on a transport button that is still held after 500 ms plays until it is released.
		/// </summary>
		void HandleSeekForwardSmallPreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			var time = DateTime.Now;
			_mouseDownTime = time;
			_playingByLongPress = false;
			PlayWhileLongPressed(time).HandleFaulted();
		}

		/// <summary>
		/// Clicking a "Needs Optimizing" problem optimizes its document.
		/// </summary>
		void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if ((sender as FrameworkElement)?.DataContext is MediaProblemViewModel { IsSlow: true } problem)
				problem.OptimizePdf().HandleFaulted();
		}

		void HandleTurnOffAutoOptimizeClick(object sender, RoutedEventArgs e)
		{
			if ((sender as FrameworkElement)?.DataContext is MediaProblemViewModel problem)
				problem.TurnOffAutoOptimize();
		}

		void Border_MouseDown(object sender, MouseButtonEventArgs e)
		{
			var vm = ViewModel;
			// Clicking the banner dismisses every listed media problem.
			vm?.MediaProblems.Clear();
		}

		void PlaybackRateMenuItem_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			float rate;
			// Menu items carry a FrameRateDivisors entry as DataContext; anything not a float is
			// ignored.
			var item = (e.OriginalSource as MenuItem)?.DataContext;

			if (item is float value)
			{
				rate = value;
				ViewModel?.SelectPlaybackRate(rate);
			}
		}

		private void Scrubber_DragStarted(object sender, DragStartedEventArgs e)
		{
			ViewModel?.TimelineModel.BeginScrub();
		}

		private void Scrubber_DragCompleted(object sender, DragCompletedEventArgs e)
		{
			ViewModel?.TimelineModel.EndScrub();
		}
	}


	/// <summary>
	/// Non-generic base so the XAML root can name it; XAML cannot reference a generic base type
	/// directly.
	/// </summary>
	public abstract class ViewerViewBase : DockableViewBase<IViewerViewModel>
	{ }
}
