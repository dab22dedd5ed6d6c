/*
 * Window that shows the presentation on its target display. The window is moved to that display's
 * pixel bounds once the native handle exists and again after the first render, which also
 * refreshes the presentation-mode commands. Layout updates pass the composition's render size to
 * the view model when live hosts follow the display resolution. Scrubber drags open and close a
 * scrub on the timeline model.
 */
using System;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Input;
using OblaRo.Extensions;
using OblaRo.Devices;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;
using OblaRo.Spatial;
using System.Windows.Interop;

namespace OblaRo.Views.Presentation;

[ServiceRegistration(CreationPolicy.Transient)]
public partial class PresentationDisplayView : PresentationDisplayViewBase
{
    /// <summary>
    /// Native window handle, captured once the source is initialized.
    /// </summary>
    private nint          _hwnd;

    /// <summary>
    /// Last render bounds pushed to the view model, used to skip repeated updates.
    /// </summary>
    private Extent        _previousRenderBounds;

    public PresentationDisplayView()
    {
        InitializeComponent();
    }
    /// <summary>
    /// Returns false and logs a warning when no target display is known; otherwise moves the window
    /// onto it.
    /// </summary>
    public Boolean GoFullscreen()
    {
        var d = ViewModel?.TargetDisplay;
        if (d == null)
        {
            Log.Warning("Failed to locate presentation.");
            return false;
        }

        this.MoveWindow(d.PixelBounds);

        return true;
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);

        GoFullscreen();

        ViewModel?.ViewModelContext.CommandManager.InvalidatePresentationModeCommands();
    }
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        _hwnd = new WindowInteropHelper(this).Handle;
        // The handle must exist before the window is moved onto the display.
        Guard.IsTrue(_hwnd != IntPtr.Zero, "hasHwnd");

        GoFullscreen();
    }

    private void HandleCompositionLayoutUpdated(Object sender, EventArgs e)
    {
        if (ViewModel is not { } vm || !IsVisible)
        {
            return;
        }

        if (!CanvasViewModelContext.LiveHostsFollowDisplayResolution)
        {
            return;
        }

        // Only changes larger than the 1-unit offset tolerance are pushed, so slightly jittering
        // bounds don't reset AvailableSize on every layout pass.
        if (CompositionEl.TryGetRenderBounds(out var currentRenderBounds) && !currentRenderBounds.IsEquivalent(_previousRenderBounds, Tolerance.Offset(1f)))
        {
            _previousRenderBounds = currentRenderBounds;
            vm.AvailableSize      = currentRenderBounds.Size;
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
