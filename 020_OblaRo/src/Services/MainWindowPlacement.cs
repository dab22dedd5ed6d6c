/*
 * Computes pixel rectangles for the main window, the splash screen and centred dialogs from a list
 * of displays. Each public method takes a snapshot of the current displays as PlacementDisplay
 * values and forwards it to an internal overload that takes the list. The default main window size
 * comes from the primary display's working area, padded and clamped to fixed limits. A saved
 * placement replaces that default only when its centre lies on one of the listed displays. The
 * splash anchor reuses the same calculation but anchors on the working area when the window would
 * open maximized.
 */
using System.Collections.Generic;
using System.Linq;
using OblaRo.Devices;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.Services;

public static class MainWindowPlacement
{
    /// <summary>
    /// The size limits are in pixels and are not scaled by DPI, unlike the 50-unit padding.
    /// </summary>
    private const int MinWidth = 1024;
    private const int MinHeight = 700;
    private const int MaxWidth = 2560;
    private const int MaxHeight = 1440;

    public static bool TryGetInitialBounds(
        WindowPlacement? saved,
        out ExtentI bounds,
        out bool isMaximized)
    {
        return TryGetInitialBounds(
            CurrentDisplays(),
            saved,
            out bounds,
            out isMaximized);
    }

    public static bool TryGetSplashAnchor(
        WindowPlacement? saved,
        out ExtentI anchor)
    {
        return TryGetSplashAnchor(
            CurrentDisplays(),
            saved,
            out anchor);
    }

    public static bool TryGetCenteredBounds(
        ExtentI around,
        double widthDips,
        double heightDips,
        out ExtentI bounds)
    {
        return TryGetCenteredBounds(
            CurrentDisplays(),
            around,
            widthDips,
            heightDips,
            out bounds);
    }

    private static PlacementDisplay[] CurrentDisplays() =>
        WindowsDisplay.AllDisplays
            .Select(PlacementDisplay.From)
            .ToArray();

    internal static bool TryGetInitialBounds(
        IReadOnlyList<PlacementDisplay> displays,
        WindowPlacement? saved,
        out ExtentI bounds,
        out bool isMaximized)
    {
        return TryGetInitialBounds(
            displays,
            saved,
            out bounds,
            out isMaximized,
            out _);
    }

    internal static bool TryGetSplashAnchor(
        IReadOnlyList<PlacementDisplay> displays,
        WindowPlacement? saved,
        out ExtentI anchor)
    {
        // Left as default when no bounds can be computed.
        anchor = default;

        if (!TryGetInitialBounds(
            displays,
            saved,
            out var bounds,
            out var isMaximized,
            out var workingArea))
            return false;

        // For a maximized window, the anchor is the working area of the display it opens on,
        // either the saved display or the primary one.
        anchor = isMaximized ? workingArea : bounds;
        return !anchor.IsEmpty;
    }

    private static bool TryGetInitialBounds(
        IReadOnlyList<PlacementDisplay> displays,
        WindowPlacement? saved,
        out ExtentI bounds,
        out bool isMaximized,
        out ExtentI workingArea)
    {
        bounds = default;
        isMaximized = false;
        workingArea = default;

        // With no displays at all, the method returns false and every out value stays default.
        if (!TryGetPrimary(displays, out var primary))
            return false;

        workingArea = primary.WorkingArea;

        // The padding is multiplied by the primary display's DPI scale, so it grows on high-DPI
        // screens.
        var minPadding = new Vector(50) * primary.DpiScale;
        var extent = primary.WorkingArea.ToExtent().Inset(ref minPadding);

        // Oversized or undersized widths are re-centred with integer halves. For example, a
        // 3000-pixel-wide extent centred at X=1500 becomes X=220 and width 2560. The minimum can
        // make the extent wider than the working area.
        if (extent.Width > MaxWidth)
            extent = new Extent(extent.Center.X - MaxWidth / 2, extent.Y, MaxWidth, extent.Height);
        else if (extent.Width < MinWidth)
            extent = new Extent(extent.Center.X - MinWidth / 2, extent.Y, MinWidth, extent.Height);

        // Height follows the same rule with half-sizes of 720 and 350.
        if (extent.Height > MaxHeight)
            extent = new Extent(extent.X, extent.Center.Y - MaxHeight / 2, extent.Width, MaxHeight);
        else if (extent.Height < MinHeight)
            extent = new Extent(extent.X, extent.Center.Y - MinHeight / 2, extent.Width, MinHeight);

        var fallbackBounds = extent;

        if (saved is not null)
        {
            var savedBounds = saved.Bounds.ToExtent();

            // Saved bounds whose centre falls on no display are ignored, so isMaximized stays
            // false and the primary-based default is used.
            if (TryFindDisplay(displays, savedBounds.Center, out var display))
            {
                // The saved rectangle is passed through Truncate against that display's working
                // area before use.
                var restoredBounds = savedBounds.Truncate(display.WorkingArea.ToExtent());

                fallbackBounds = restoredBounds;
                isMaximized = saved.IsMaximized;
                workingArea = display.WorkingArea;
            }
        }

        // The casts drop fractional parts toward zero.
        bounds = new ExtentI(
            (int)fallbackBounds.X,
            (int)fallbackBounds.Y,
            (int)fallbackBounds.Width,
            (int)fallbackBounds.Height);

        return !bounds.IsEmpty;
    }

    internal static bool TryGetCenteredBounds(
        IReadOnlyList<PlacementDisplay> displays,
        ExtentI around,
        double widthDips,
        double heightDips,
        out ExtentI bounds)
    {
        bounds = default;

        // Uses integer division. For example, X=100 and width 801 give centerX=500.
        var centerX = around.X + around.Width / 2;
        var centerY = around.Y + around.Height / 2;

        // Falls back to the primary display when the centre lies off every display.
        if (!TryFindDisplay(displays, new Point(centerX, centerY), out var display))
        {
            if (!TryGetPrimary(displays, out display))
                return false;
        }

        // Converts DIPs to pixels with that display's scale. For example, 400 DIPs at scale 1.5
        // gives 600 pixels, placed at centerX-300.
        var size = new SizeI(
            (int)(widthDips * display.DpiScale.X),
            (int)(heightDips * display.DpiScale.Y));

        bounds = new ExtentI(
            new PointI(centerX - size.Width / 2, centerY - size.Height / 2),
            size);

        return !bounds.IsEmpty;
    }

    private static bool TryFindDisplay(
        IReadOnlyList<PlacementDisplay> displays,
        Point point,
        out PlacementDisplay display)
    {
        foreach (var candidate in displays)
        {
            // The first display in list order that contains the point wins.
            if (point.IsWithin(candidate.PixelBounds.ToExtent()))
            {
                display = candidate;
                return true;
            }
        }

        display = default;
        return false;
    }

    private static bool TryGetPrimary(
        IReadOnlyList<PlacementDisplay> displays,
        out PlacementDisplay display)
    {
        foreach (var candidate in displays)
        {
            if (candidate.IsPrimary)
            {
                display = candidate;
                return true;
            }
        }

        // When no display is flagged as primary, the first one in the list is used.
        if (displays.Count > 0)
        {
            display = displays[0];
            return true;
        }

        display = default;
        return false;
    }
}

/// <summary>
/// Holds only the display values that placement needs, copied from an IWpfDisplay by From.
/// </summary>
internal readonly record struct PlacementDisplay(
    ExtentI PixelBounds,
    ExtentI WorkingArea,
    Vector DpiScale,
    bool IsPrimary)
{
    public static PlacementDisplay From(IWpfDisplay display) =>
        new(
            display.PixelBounds,
            display.WorkingArea,
            display.DpiScale,
            display.IsPrimary);
}
