/*
 * Holds a display's bounds, safe area, name, primary flag and DPI scale as settable properties.
 * Every setter goes through Set, so any real change raises both a property notification and the
 * one Changed event. SafeMargin, ScaledSize and Aspect are computed from the stored values each
 * time they are read.
 */
using System.Runtime.CompilerServices;

using OblaRo.Spatial;

namespace OblaRo.Devices;

/// <summary>
/// A display known by its bounds alone, such as the stand-in screen of a floating presentation
/// window.
/// </summary>
public class Display : ObservableObject, IDisplay
{
    private ExtentI _pixelBounds;
    /// <summary>
    /// Null means not set, so SafePixelBounds falls back to the full bounds.
    /// </summary>
    private ExtentI? _safePixelBounds;
    private string _name = string.Empty;
    private bool _isPrimary;
    private Vector _dpiScale = new(1);

    public event EventHandler? Changed;

    public ExtentI PixelBounds { get => _pixelBounds; set => Set(ref _pixelBounds, value); }

    /// <summary>
    /// The whole display until set otherwise.
    /// </summary>
    public ExtentI SafePixelBounds { get => _safePixelBounds ?? _pixelBounds; set => Set(ref _safePixelBounds, value); }

    /// <summary>
    /// Pixel bounds (0,0)–(1920,1080) with safe bounds (10,20)–(1910,1060) give margins of 10, 20,
    /// 10 and 20.
    /// </summary>
    public Thickness SafeMargin => new(SafePixelBounds.Left - PixelBounds.Left, SafePixelBounds.Top - PixelBounds.Top,
        PixelBounds.Right - SafePixelBounds.Right, PixelBounds.Bottom - SafePixelBounds.Bottom);

    /// <summary>
    /// Pixel size times the per-axis DpiScale, which starts at 1.
    /// </summary>
    public Size ScaledSize => new(PixelBounds.Width * DpiScale.X, PixelBounds.Height * DpiScale.Y);

    public bool IsPrimary { get => _isPrimary; set => Set(ref _isPrimary, value); }

    public string Name { get => _name; set => Set(ref _name, value); }

    public string DisplayName => string.IsNullOrEmpty(Name) ? DefaultName : Name;

    public string DefaultName => nameof(Display);

    public Aspect Aspect => PixelBounds.Aspect;

    public Vector DpiScale { get => _dpiScale; set => Set(ref _dpiScale, value); }

    public bool BoundsAreDevicePixels => true;

    /// <summary>
    /// Changed is raised only when SetProperty reports that the value differed, after the property
    /// notification.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (SetProperty(ref field, value, propertyName: propertyName))
            Changed?.Invoke(this, EventArgs.Empty);
    }
}
