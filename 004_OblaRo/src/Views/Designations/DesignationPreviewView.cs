/*
 * Code-behind for the designation preview window: Space toggles the content timeline between
 * pausing and playing, and each layout pass sends the canvas render size to the view model when it
 * has changed. Both do nothing without a view model or while the window is hidden.
 */
using System;
using System.Windows;
using System.Windows.Input;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations
{
    public abstract class DesignationPreviewViewBase : WindowViewBase<IDesignationPreviewViewModel>
    {
    }

    /// <summary>
    /// Interaction logic for DesignationPreviewView.xaml
    /// </summary>
    [ServiceRegistration(CreationPolicy.Never)]
    public partial class DesignationPreviewView : DesignationPreviewViewBase
    {
        /// <summary>
        /// Last render bounds sent to the view model, compared against on each layout pass.
        /// </summary>
        private Extent _previousRenderBounds;

        /// <summary>
        /// Initializes a new instance of the <see cref="DesignationPreviewView"/> class.
        /// </summary>
        public DesignationPreviewView()
        {
            InitializeComponent();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (ViewModel is not IDesignationPreviewViewModel viewModel || !IsVisible)
            {
                return;
            }

            if (e.Key == Key.Space)
            {
                // Pauses when pausing is possible and otherwise plays, so Space flips the current
                // state.
                if (viewModel.Content.Timeline.CanPause)
                {
                    viewModel.Content.Timeline.Pause();
                }
                else
                {
                    viewModel.Content.Timeline.Play();
                }
                e.Handled = true;
            }
        }

        private void HandleLayoutUpdated(object? sender, EventArgs e)
        {
            if (ViewModel is not IDesignationPreviewViewModel viewModel || !IsVisible)
            {
                return;
            }

            // Skips when there are no render bounds, or when they are equivalent to the last ones
            // under Tolerance.Offset(1), so repeated layout passes do not reassign AvailableSize.
            if (!CanvasControl.TryGetRenderBounds(out Extent renderBounds) ||
                renderBounds.IsEquivalent(_previousRenderBounds, Tolerance.Offset(1)))
            {
                return;
            }

            _previousRenderBounds = renderBounds;

            viewModel.AvailableSize = renderBounds.Size;
        }
    }
}
