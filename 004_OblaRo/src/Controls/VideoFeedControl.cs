using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Controls;

/// <summary>
/// A plain stand-in for the live camera feed: no capture device can be opened here, so it holds
/// the device and its options and shows nothing.
/// </summary>
public class VideoFeedControl : Control
{
    public static readonly DependencyProperty DeviceProperty =
        DependencyProperty.Register(nameof(Device), typeof(object), typeof(VideoFeedControl));

    public static readonly DependencyProperty IsConstrainedProperty =
        DependencyProperty.Register(nameof(IsConstrained), typeof(bool), typeof(VideoFeedControl));

    public static readonly DependencyProperty IsHitTestableProperty =
        DependencyProperty.Register(nameof(IsHitTestable), typeof(bool), typeof(VideoFeedControl));

    public object? Device
    {
        get => GetValue(DeviceProperty);
        set => SetValue(DeviceProperty, value);
    }

    public bool IsConstrained
    {
        get => (bool)GetValue(IsConstrainedProperty);
        set => SetValue(IsConstrainedProperty, value);
    }

    public bool IsHitTestable
    {
        get => (bool)GetValue(IsHitTestableProperty);
        set => SetValue(IsHitTestableProperty, value);
    }
}
