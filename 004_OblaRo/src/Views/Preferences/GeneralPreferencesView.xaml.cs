/*
 * Scrolling general preferences view that lets the user drag-pan a UI scale preview and restore
 * the UI scale default. A left press records the pointer position and both scroll offsets, then
 * captures the mouse. While captured, each move scrolls by the pointer's distance from that press
 * point, and release ends capture.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using OblaRo.Extensions;
using OblaRo.Logging;

namespace OblaRo.Views.Preferences;

[ServiceRegistration(CreationPolicy.Instance)]
[SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
public partial class GeneralPreferencesView : ScrollingViewBase<ViewModels.Preferences.IGeneralPreferencesViewModel>
{
    /// <summary>
    /// Pan anchor set on each press; moves are measured from it, not from the previous move.
    /// </summary>
    private Point _uiPreviewInitialPanPosition = new(0, 0);
    private double _uiPreviewInitialScrollOffsetX = 1;
    private double _uiPreviewInitialScrollOffsetY = 1;

    public GeneralPreferencesView()
    {
        InitializeComponent();
    }
    
    
    private void ScrollViewer1_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _uiPreviewInitialPanPosition = e.GetPosition(UIScalePreview);
        _uiPreviewInitialScrollOffsetX = UIScalePreview.HorizontalOffset;
        _uiPreviewInitialScrollOffsetY = UIScalePreview.VerticalOffset;
        // Capture keeps move and up events arriving even after the pointer leaves the preview, and
        // IsMouseCaptured gates panning.
        UIScalePreview.CaptureMouse();
    }
    
    
    private void ScrollViewer1_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (UIScalePreview.IsMouseCaptured)
        {
            // Content follows the pointer: pressed at X 200 with offset 50, moving to X 150 gives
            // 50 + (200 − 150) = 100.
            UIScalePreview.ScrollToHorizontalOffset(
                _uiPreviewInitialScrollOffsetX +
                (_uiPreviewInitialPanPosition.X - e.GetPosition(UIScalePreview).X));
            UIScalePreview.ScrollToVerticalOffset(
                _uiPreviewInitialScrollOffsetY +
                (_uiPreviewInitialPanPosition.Y - e.GetPosition(UIScalePreview).Y));
        }
    }
    

    private void ScrollViewer1_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        UIScalePreview.ReleaseMouseCapture();
    }
    
    private void HandleUIScaleDefaultClick(object sender, RoutedEventArgs e)
        => (ViewModel as ViewModels.Preferences.GeneralPreferencesViewModel)?.SetUIScaleDefault().HandleFaulted(LogAspect.View);

    private void ScrollViewer1_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
    }
    
    private void ScrollingViewBase_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        MouseWheelEventArgs e2 = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
        e2.RoutedEvent = UIElement.MouseWheelEvent;
        e2.Source = e.Source;
        // Sender must be a ScrollViewer or the cast throws. Marking the preview handled stops
        // descendants from consuming the wheel, while the copy raised on the viewer lets it
        // scroll.
        ScrollViewer sv = (ScrollViewer)sender;
        sv.RaiseEvent(e2);
        e.Handled = true;
    }
}
