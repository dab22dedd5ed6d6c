using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OblaRo.Collections;
using OblaRo.Controls;
using OblaRo.Drawing;
using OblaRo.Drawing.Shapes;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Spatial;
using OblaRo.Threading;
using OblaRo.Views;
using OblaRo.Win32;
using Brush = System.Windows.Media.Brush;
using Color = OblaRo.Drawing.Color;
using Dispatcher = System.Windows.Threading.Dispatcher;
using DrawingGroup = System.Windows.Media.DrawingGroup;
using FontFamily = System.Windows.Media.FontFamily;
using FormattedText = System.Windows.Media.FormattedText;
using Geometry = System.Windows.Media.Geometry;
using GeometryDrawing = System.Windows.Media.GeometryDrawing;
using GradientStop = OblaRo.Drawing.GradientStop;
using GradientStopCollection = System.Windows.Media.GradientStopCollection;
using ImageBrush = System.Windows.Media.ImageBrush;
using Imaging = System.Windows.Interop.Imaging;
using LinearGradientBrush = System.Windows.Media.LinearGradientBrush;
using PathGeometry = System.Windows.Media.PathGeometry;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using RotateTransform = System.Windows.Media.RotateTransform;
using ScaleTransform = System.Windows.Media.ScaleTransform;
using Size = OblaRo.Spatial.Size;
using SkiaImageMedia = OblaRo.Media.ISkiaImageMedia;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using StripeElement = OblaRo.Drawing.StripeElement;
using TextDecorationCollection = System.Windows.TextDecorationCollection;
using TileBrush = System.Windows.Media.TileBrush;
using TileMode = System.Windows.Media.TileMode;
using Transform = System.Windows.Media.Transform;
using Typeface = System.Windows.Media.Typeface;
using Vector = OblaRo.Spatial.Vector;
using Window = System.Windows.Window;
using static OblaRo.Windows.Extensions.TaskExtensions;
using IWpfWindow = OblaRo.Windows.Controls.IWpfWindow;

namespace OblaRo.Extensions;

/// <summary>
/// Provides extension methods for various common WPF types.
/// </summary>
public static partial class WpfExtensions
{
    /// <summary>
    /// Updates the layout of a DataGrid control in a thread safe manner.
    /// </summary>
    public static void UpdateLayoutSafe(this System.Windows.Controls.DataGrid grid)
    {
        void CallUpdateLayout()
        {
            IDisposable? itemsLock = null;

            try
            {
                if (grid.ItemsSource is IList itemList)
                {
                    // The list's SyncRoot is locked during layout, so a writer holding the same
                    // lock cannot change the items while the grid measures them. Sources that are
                    // not an IList are laid out without a lock.
                    itemsLock = TimedLocker.Lock(itemList.SyncRoot, true, nameof(UpdateLayoutSafe));
                }

                grid.UpdateLayout();
            }
            finally
            {
                itemsLock?.Dispose();
            }
        }

        if (grid.Dispatcher.CheckAccess())
        {
            CallUpdateLayout();
        }
        else
        {
            // Invoke is synchronous, so the calling thread waits for the layout pass to finish.
            grid.Dispatcher.Invoke(CallUpdateLayout);
        }
    }

    /// <summary>
    /// Gets the bounds in screen space of a window view.
    /// </summary>
    public static ExtentI GetWindowBounds(this IWpfWindowView window)
    {
        ExtentI bounds = default;

        // The view must also implement IWpfWindow, otherwise this cast throws.
        Dispatcher? dispatcher = ((IWpfWindow) window).Dispatcher;

        if (dispatcher == null)
        {
            return bounds;
        }

        dispatcher.InvokeChecked(() =>
        {
            IntPtr hwnd = IntPtr.Zero;

            try
            {
                hwnd = ((IWpfWindow) window).Hwnd;

                User32.Rect rect = default;

                // The bounds stay default when the handle is zero or GetWindowRect fails, and
                // exceptions are logged rather than thrown. Example: left 100, right 900 gives a
                // width of 800.
                if (hwnd != IntPtr.Zero && User32.GetWindowRect(hwnd, ref rect))
                {
                    bounds = new ExtentI(rect.left, rect.top, rect.right - rect.left, rect.bottom - rect.top);
                }
            }
            catch (Exception ex)
            {
                Log.Handle(ex, LogAspect.Windowing);
            }
        });

        return bounds;
    }

    /// <summary>
    /// Moves the specified window, ensuring pixel-accurate results.
    /// </summary>
    /// <param name="window">The window to move.</param>
    /// <param name="pixelBounds">The bounds to move the window to.</param>
    /// <returns><c>true</c> if the window was moved successfully; otherwise, <c>false</c>.</returns>
    public static bool MoveWindow(this IWpfWindow window, ExtentI pixelBounds)
    {
        Dispatcher? dispatcher = window.Dispatcher;

        if (dispatcher == null)
        {
            return false;
        }

        // The work runs on the window's dispatcher thread, and the caller blocks until the move
        // has finished.
        return dispatcher.InvokeChecked(() =>
        {
            // Outside Windows the four values go straight to the window's Left, Top, Width and
            // Height properties, and the method reports success without checking the result.
            if (!Globals.Platform.Runtime.IsWindows)
            {
                window.Left = pixelBounds.Left;
                window.Top = pixelBounds.Top;
                window.Width = pixelBounds.Width;
                window.Height = pixelBounds.Height;

                return true;
            }

            IntPtr hwnd = IntPtr.Zero;
            bool first = false;
            bool second = false;

            try
            {
                hwnd = window.Hwnd;

                if (hwnd == IntPtr.Zero)
                {
                    return false;
                }

                // The first move makes the window one pixel narrower and shorter without
                // repainting. The second move, which does repaint, then always differs in size
                // from the first, even when the window already sat at these bounds.
                first = User32.MoveWindow(hwnd, pixelBounds.Left, pixelBounds.Top, pixelBounds.Width - 1, pixelBounds.Height - 1, false);
                second = User32.MoveWindow(hwnd, pixelBounds.Left, pixelBounds.Top, pixelBounds.Width, pixelBounds.Height, true);
            }
            catch (Exception ex)
            {
                Log.Handle(ex, LogAspect.Windowing);
            }
            finally
            {
                // This finally block also runs on the early return for a zero handle, so that case
                // logs a warning too. Success means at least one of the two moves returned true.
                if (first || second)
                {
                    Log.Info($"Window 0x{hwnd:X8} at {pixelBounds}", LogAspect.Windowing);
                }
                else
                {
                    Log.Warning($"Window 0x{hwnd:X8} failed to reposition: {pixelBounds}", LogAspect.Windowing);
                }
            }

            return first || second;
        });
    }

    /// <summary>
    /// Converts the bitmap to a <see cref="System.Windows.Media.Imaging.BitmapSource"/>.
    /// </summary>
    public static System.Windows.Media.Imaging.BitmapSource ToBitmapSource(this System.Drawing.Bitmap b)
    {
        // Indexed bitmaps go through a GDI bitmap handle; all other formats are read through
        // LockBits.
        return b.PixelFormat.IsIndexed() ? b.ToBitmapSourceUsingHBitmap() : b.ToBitmapSourceUsingLockBits();
    }

    private static System.Windows.Media.Imaging.BitmapSource ToBitmapSourceUsingLockBits(this System.Drawing.Bitmap b)
    {
        int width = b.Width;
        int height = b.Height;

        System.Drawing.Imaging.PixelFormat pixelFormat = b.PixelFormat;

        // https://learn.microsoft.com/en-us/dotnet/framework/wpf/graphics-multimedia/imaging-overview
        System.Drawing.Imaging.BitmapData imageData = b.LockBits(new(0, 0, width, height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly, pixelFormat);

        double dpiX = 96;
        double dpiY = 96;

        // The buffer size is stride times height. Example: a 100×50 Bgra32 bitmap has stride 400,
        // giving 20000 bytes. DPI is always 96, whatever the bitmap's own resolution.
        var InteropBitmap = System.Windows.Media.Imaging.BitmapSource.Create(imageData.Width, imageData.Height, dpiX, dpiY,
            b.PixelFormat.ToWpfPixelFormat(), null, imageData.Scan0, imageData.Stride * imageData.Height, imageData.Stride);

        // The locked bits are read during Create, which is why they are unlocked only afterwards.
        b.UnlockBits(imageData);

        return InteropBitmap;
    }

    private static System.Windows.Media.Imaging.BitmapSource ToBitmapSourceUsingHBitmap(this System.Drawing.Bitmap b)
    {
        IntPtr hBitmap = IntPtr.Zero;

        try
        {
            // https://learn.microsoft.com/en-us/dotnet/api/system.drawing.bitmap.gethbitmap

            hBitmap = b.GetHbitmap();

            var sizeOptions = System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions();

            // Int32Rect.Empty takes the whole bitmap, and the empty size options leave it
            // unscaled.
            return Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, sizeOptions);
        }
        finally
        {
            if (hBitmap != IntPtr.Zero)
            {
                // GetHbitmap creates a GDI object that the caller owns, so it is deleted whether
                // or not conversion succeeded.
                _ = Gdi32.DeleteObject(hBitmap);
            }
        }
    }

    /// <summary>
    /// Ensures that when a window becomes visible it has the correct focus.
    /// </summary>
    /// <param name="window">The window sisually obscured.</param>
    /// <param name="toFocus">The element to focus.</param>
    /// <param name="delayMs">A delay before setting the focus.</param>
    public static void AutoFocusChild(this Window window, FrameworkElement toFocus, int delayMs = 0)
    {
        if (window.IsVisible)
        {
            window.FocusChild(toFocus, delayMs);

            return;
        }

        // The handler detaches itself, so focus is set once, on the first ContentRendered. A
        // window that never renders keeps the handler attached.
        void ContentRenderedHandler(object? sender, EventArgs e)
        {
            window.ContentRendered -= ContentRenderedHandler;

            window.FocusChild(toFocus, delayMs);
        }

        window.ContentRendered += ContentRenderedHandler;
    }

    /// <summary>
    /// Ensures that when a window becomes visible it has the correct focus.
    /// </summary>
    /// <param name="window">The window sisually obscured.</param>
    /// <param name="predicate">A predicate fthat filters child elements eligible for focus.</param>
    /// <param name="delayMs">A delay before setting the focus.</param>
    public static void AutoFocusFirstChild<T>(this Window window, Func<T, bool> predicate, int delayMs = 0)
        where T : FrameworkElement
    {
        if (window.IsVisible)
        {
            window.FocusFirstChild(predicate, delayMs);

            return;
        }

        void ContentRenderedHandler(object? sender, EventArgs e)
        {
            window.ContentRendered -= ContentRenderedHandler;

            window.FocusFirstChild(predicate, delayMs);
        }

        window.ContentRendered += ContentRenderedHandler;
    }

    /// <summary>
    /// Sets the focus to a child element.
    /// </summary>
    /// <param name="window">The window that contains the child.</param>
    /// <param name="toFocus">The element to focus.</param>
    /// <param name="delayMs">A delay before setting the focus.</param>
    public static void FocusChild(this Window window, FrameworkElement toFocus, int delayMs = 0)
    {
        window.Dispatcher.InvokeAsync(async () =>
        {
            // A delay of zero continues at once. Task.Delay waits indefinitely for -1 and faults
            // on other negative values, and a fault is logged by HandleFaulted.
            await Task.Delay(delayMs);

            toFocus.Focus();
        }).HandleFaulted(LogAspect.UserInterface);
    }

    /// <summary>
    /// Sets the focus to the first child that matches the predicate.
    /// </summary>
    /// <param name="window">The window that contains the child.</param>
    /// <param name="predicate">A predicate filtering child elements eligible for focus.</param>
    /// <param name="delayMs">A delay before setting the focus.</param>
    public static void FocusFirstChild<T>(this Window window, Func<T, bool> predicate, int delayMs = 0)
        where T : FrameworkElement
    {
        window.Dispatcher.InvokeAsync(async () =>
        {
            await Task.Delay(delayMs);

            // If no visible child matches, nothing gets focus and no error is raised.
            if (window.TryFindVisualChild(t => predicate(t), out T? toFocus))
            {
                toFocus.Focus();
            }
        }).HandleFaulted(LogAspect.UserInterface);
    }

    /// <summary>
    /// Tries to get the screen space area occupied by an element on the screen.
    /// </summary>
    public static bool TryGetRenderBounds(this UIElement? el, out Extent bounds)
    {
        if (el is null)
        {
            bounds = default;

            return false;
        }

        float width = (float) el.RenderSize.Width;
        float height = (float) el.RenderSize.Height;

        // Only elements smaller than one unit in both dimensions are rejected. One that is 0 wide
        // but 50 tall continues.
        if (width < 1 && height < 1)
        {
            bounds = default;

            return false;
        }

        try
        {
            // PointToScreen throws InvalidOperationException when the element is not connected to
            // a presentation source, and that case returns false.
            Point pt = el.PointToScreen(new Point(0, 0));

            bounds = new((float) pt.X, (float) pt.Y, width, height);

            return true;
        }
        catch (InvalidOperationException)
        {
            bounds = default;

            return false;
        }
    }

    /// <summary>
    /// Tests whether this transformation is equivalent to another.
    /// </summary>
    public static bool IsEquivalent(this System.Windows.Media.Matrix t, System.Windows.Media.Matrix other)
    {
        return
            t.M11.IsEquivalent(other.M11) &&
            t.M12.IsEquivalent(other.M12) &&
            t.M21.IsEquivalent(other.M21) &&
            t.M22.IsEquivalent(other.M22) &&
            t.OffsetX.IsEquivalent(other.OffsetX) &&
            t.OffsetY.IsEquivalent(other.OffsetY);
    }

    /// <summary>
    /// Formats text using a runtime rendering visual.
    /// </summary>
    public static FormattedText FormatText(this ITextFormat format, string text, Visual visual)
    {
        return format.FormatText(text, visual.GetPixelsPerDip());
    }

    /// <summary>
    /// Formats text using a runtime rendering visual and style instance.
    /// </summary>
    public static FormattedText FormatText(this TextStyle style, string text, Visual visual)
    {
        ITextFormat format = style.Format;
        string t = text;
        // A style without a fill is drawn in black.
        System.Windows.Media.Brush brush = style.Fill?.ToWpfBrush() ?? System.Windows.Media.Brushes.Black;
        double dpi = visual.GetPixelsPerDip();

        return format.FormatText(t, brush, dpi);
    }

    /// <summary>
    /// Gets the text metrics for the specified shape.
    /// </summary>
    public static WpfTextMetrics GetTextMetrics(this TextBoundary shape)
    {
        if (shape.Bounds.IsEmpty)
        {
            // With empty bounds, the text is measured unconstrained at one pixel per DIP.
            return shape.Format.GetTextMetrics(shape.Text, 1);
        }

        return shape.Format.GetTextMetrics(shape.Text, shape.Bounds.TopLeft, shape.Size, 1);
    }

    /// <summary>
    /// Gets the text metrics for the specified shape.
    /// </summary>
    public static WpfTextMetrics GetTextMetrics(this TextBoundary shape, Visual visual)
    {
        Spatial.Point pt = shape.Bounds.TopLeft;
        Size size = shape.Size;

        // An empty size is replaced by the text's natural measured size before the scaled metrics
        // are built.
        if (size.IsEmpty)
        {
            size = shape.Format.GetTextMetrics(shape.Text, visual).Bounds.Size;
        }

        return shape.Format.GetTextMetrics(shape.Text, pt, size, visual.GetPixelsPerDip());
    }

    /// <summary>
    /// Gets the text metrics for the specified shape.
    /// </summary>
    public static WpfTextMetrics GetTextMetrics(this TextBoundary shape, Vector scale, Visual visual)
    {
        return shape.Format.GetTextMetrics(shape.Text, shape.Bounds.TopLeft, scale, visual.GetPixelsPerDip());
    }

    /// <summary>
    /// Gets text metrics for the specified text format and text.
    /// </summary>
    /// <param name="format">The format with which to measure the text.</param>
    /// <param name="text">The text to measure.</param>
    /// <param name="visual">The visual being used to display the text.</param>
    public static WpfTextMetrics GetTextMetrics(this ITextFormat format, string text, Visual visual)
    {
        return format.GetTextMetrics(text, visual.GetPixelsPerDip());
    }

    /// <summary>
    /// Gets text metrics for the specified text format and text.
    /// </summary>
    /// <param name="format">The format with which to measure the text.</param>
    /// <param name="text">The text to measure.</param>
    /// <param name="pixelsPerDip">The number of device independent pixels per pixel.</param>
    public static WpfTextMetrics GetTextMetrics(this ITextFormat format, string text, double pixelsPerDip = 1)
    {
        return new(text, format, pixelsPerDip);
    }

    /// <summary>
    /// Gets text metrics for the specified text format and text at a scaled size.
    /// </summary>
    /// <param name="format">The format with which to measure the text.</param>
    /// <param name="text">The text to measure.</param>
    /// <param name="position">The position of the text container within the shape.</param>
    /// <param name="scale">A scaling factor of the text size.</param>
    /// <param name="pixelsPerDip">The number of device independent pixels per pixel.</param>
    public static WpfTextMetrics GetTextMetrics(this ITextFormat format, string text, Spatial.Point position, Vector scale,
        double pixelsPerDip = 1)
    {
        return new(text, format, position, scale, pixelsPerDip);
    }

    /// <summary>
    /// Gets text metrics for the specified text format and text at a scaled size.
    /// </summary>
    /// <param name="format">The format with which to measure the text.</param>
    /// <param name="text">The text to measure.</param>
    /// <param name="position">The position of the text container within the shape.</param>
    /// <param name="scaledSize">The actual with and height of the text.</param>
    /// <param name="pixelsPerDip">The number of device independent pixels per pixel.</param>
    public static WpfTextMetrics GetTextMetrics(this ITextFormat format, string text, Spatial.Point position, Size scaledSize,
        double pixelsPerDip = 1)
    {
        return new(text, format, position, scaledSize, pixelsPerDip);
    }

    /// <summary>
    /// Converts an OblaRo brush to a WPF brush.
    /// </summary>
    public static Brush? ToWpfBrush(this Drawing.Brush? brush)
    {
        Brush? result = null;

        // A null brush matches no type pattern and lands in the default branch as well.
        switch (brush)
        {
            case Drawing.LinearGradientBrush b1:
                result = b1.ToWpfBrush();
                break;
            case Drawing.PatternBrush b2:
                result = b2.ToWpfBrush();
                break;
            case Drawing.SolidColorBrush b3:
                result = b3.ToWpfBrush();
                break;
            case Drawing.MediaBrush b4:
                switch (b4.Media)
                {
                    case SkiaImageMedia si:
                        result = si.ToWpfBrush(b4);
                        break;
                    case IAudiovisualMedia:
                        // This path logs a warning and returns null.
                        Log.Warning($"No legacy brush for audiovisual media ({b4.Media}); a legacy drawing was loaded under the current presentation engine.", LogAspect.Media);
                        break;
                    default:
                        Guard.ThrowUnexpected(nameof(ToWpfBrush));
                        break;
                }
                break;
            default:
                Guard.ThrowUnexpected(nameof(ToWpfBrush));
                break;
        }

        return result;
    }

    /// <summary>
    /// Converts an image brush element to a WPF brush.
    /// </summary>
    /// <remarks>
    /// At the moment, this only returns magenta because WPF does not support the types of effects that Skia does.
    /// </remarks>
    public static Brush ToWpfBrush(this SkiaImageMedia source, MediaBrush brush)
    {
        return System.Windows.Media.Brushes.Magenta;
    }

    /// <summary>
    /// Tests to see if the WPF dispatcher is a dispatcher proxy that contains the source dipsatcher.
    /// </summary>
    public static bool IsEquivalent(this Dispatcher d, IDispatcher other)
    {
        return (other as DispatcherProxy)?.Source == d;
    }

    /// <summary>
    /// Tests to see if the dispatcher proxy contains the source dipsatcher.
    /// </summary>
    public static bool IsEquivalent(this IDispatcher d, Dispatcher other)
    {
        return (d as DispatcherProxy)?.Source == other;
    }

    /// <summary>
    /// Synchronous invokes the specified action on the dispatcher thread if required.
    /// </summary>
    /// <param name="d">The dispatcher.</param>
    /// <param name="action">The action to call.</param>
    /// <param name="priority">The priority with which to invoke the action.</param>
    public static void InvokeChecked(this Dispatcher? d, Action action,
        DispatcherPriority priority = DispatcherPriority.Normal)
    {
        // A null dispatcher counts as having access, so the action runs inline on the calling
        // thread.
        if (d?.CheckAccess() ?? true)
        {
            action();
        }
        else
        {
            d.Invoke(action, priority);
        }
    }

    /// <summary>
    /// Synchronous invokes the specified action on the dispatcher thread if required.
    /// </summary>
    /// <param name="d">The dispatcher.</param>
    /// <param name="action">The action to call.</param>
    /// <param name="priority">The priority with which to invoke the action.</param>
    public static T InvokeChecked<T>(this Dispatcher? d, Func<T> action,
        DispatcherPriority priority = DispatcherPriority.Normal)
    {
        if (d?.CheckAccess() ?? true)
        {
            return action();
        }

        return d.Invoke(action, priority);
    }

    /// <summary>
    /// Asynchronous invokes the specified action on the dispatcher thread if required.
    /// </summary>
    /// <param name="d">The dispatcher.</param>
    /// <param name="action">The action to call.</param>
    /// <param name="priority">The priority with which to invoke the action.</param>
    /// <returns>A <see cref="Task"/> representation of the method that has completed execution.</returns>
    public static Task InvokeAsyncChecked(this Dispatcher? d, Action action,
        DispatcherPriority priority = DispatcherPriority.Normal)
    {
        // On the inline path the action runs immediately, so an exception it throws reaches the
        // caller directly instead of faulting the returned task.
        if (d?.CheckAccess() ?? true)
        {
            action();

            return Task.CompletedTask;
        }

        return d.InvokeAsync(action, priority).Task;
    }

    /// <summary>
    /// Asynchronous invokes the specified action on the dispatcher thread if required.
    /// </summary>
    /// <param name="d">The dispatcher.</param>
    /// <param name="func">The function to call.</param>
    /// <param name="priority">The priority with which to invoke the function.</param>
    /// <returns>A <see cref="Task"/> representation of the method that has completed execution.</returns>
    public static Task<T> InvokeAsyncChecked<T>(this Dispatcher? d, Func<T> func,
        DispatcherPriority priority = DispatcherPriority.Normal)
    {
        if (d?.CheckAccess() ?? true)
        {
            // func runs before Task.FromResult, so on this path an exception is thrown to the
            // caller rather than captured in the task.
            return Task.FromResult(func());
        }

        return d.InvokeAsync(func, priority).Task;
    }

    /// <summary>
    /// Asynchronously invokes the specified async action on the dispatcher thread if required.
    /// </summary>
    /// <param name="d">The dispatcher.</param>
    /// <param name="asyncAction">The async action to call.</param>
    /// <param name="priority">The priority with which to invoke the action.</param>
    /// <returns>
    /// A <see cref="Task"/> representation of the nested async method that has completed execution.
    /// </returns>
    public static async Task InvokeAsyncChecked(this Dispatcher? d, Func<Task> asyncAction,
        DispatcherPriority priority = DispatcherPriority.Normal)
    {
        if (d?.CheckAccess() ?? true)
        {
            await asyncAction();
        }
        else
        {
            // InvokeAsync returns an operation whose result is the inner task. The first await
            // yields that task and the second awaits it, so the returned task completes only when
            // the async body has fully finished, not at its first await.
            await await d.InvokeAsync(asyncAction, priority);
        }
    }

    /// <summary>
    /// Asynchronously invokes the specified async func on the dispatcher thread if required.
    /// </summary>
    /// <param name="d">The dispatcher.</param>
    /// <param name="asyncFunc">The async function to call.</param>
    /// <param name="priority">The priority with which to invoke the function.</param>
    /// <returns>
    /// A <see cref="Task"/> representation of the nested async method that has completed execution.
    /// </returns>
    public static async Task<T> InvokeAsyncChecked<T>(this Dispatcher? d, Func<Task<T>> asyncFunc,
        DispatcherPriority priority = DispatcherPriority.Normal)
    {
        if (d?.CheckAccess() ?? true)
        {
            return await asyncFunc();
        }

        // Same double await as above: the result is available only after the async function has
        // completed on the dispatcher thread.
        return await await d.InvokeAsync(asyncFunc, priority);
    }

    /// <summary>
    /// Converts a DPI scale to a common format.
    /// </summary>
    public static Vector ToVector(this DpiScale dpiScale)
    {
        // The scale is 1.0 at 96 dpi and 1.5 at 144 dpi.
        return new((float) dpiScale.DpiScaleX, (float) dpiScale.DpiScaleY);
    }

    /// <summary>
    /// Determines if the event args may reprent a single left click.
    /// </summary>
    public static bool IsSingleLeftClick(this System.Windows.Input.MouseButtonEventArgs e)
    {
        // Meaningful only in a button-down event; in an up event LeftButton already reads
        // Released.
        return e.ClickCount == 1 && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed;
    }

    /// <summary>
    /// Determines if the event args may reprent a double left click.
    /// </summary>
    public static bool IsDoubleLeftClick(this System.Windows.Input.MouseButtonEventArgs e)
    {
        // see https://docs.microsoft.com/en-us/dotnet/api/system.windows.input.mousebuttoneventargs.clickcount?

        return e.ClickCount == 2 && e.LeftButton == System.Windows.Input.MouseButtonState.Pressed;
    }

    /// <summary>
    /// Determines if the event args may reprent a single right click.
    /// </summary>
    public static bool IsSingleRightClick(this System.Windows.Input.MouseButtonEventArgs e)
    {
        return e.ClickCount == 1 && e.RightButton == System.Windows.Input.MouseButtonState.Pressed;
    }

    /// <summary>
    /// Clones the specified tile brush with viewbox in the normalized bounds.
    /// </summary>
    public static TTileBrush? Clone<TTileBrush>(this TTileBrush tileBrush,
        Size full, Extent normalizedBounds, TileMode? tileMode = null)
        where TTileBrush : TileBrush
    {
        // A null brush returns null instead of throwing.
        return tileBrush?.Clone(new Viewport(full, normalizedBounds), tileMode);
    }

    /// <summary>
    /// Clones the specified tile brush with the specified viewbox.
    /// </summary>
    public static TTileBrush Clone<TTileBrush>(this TTileBrush t, Viewport view, TileMode? tileMode = default)
        where TTileBrush : TileBrush
    {
        t = t.Clone(deepCopy: false)!;
        t.SetView(view, tileMode);

        return t;
    }

    /// <summary>
    /// Sets the view using the specified viewport.
    /// </summary>
    public static void SetView(this TileBrush t, Viewport view, TileMode? tileMode = default)
    {
        Rect viewBox = view.Bounds.ToRect();

        // When the viewbox already matches within the default tolerance, nothing changes. The
        // tileMode argument and the alignment and stretch settings are left untouched.
        if (t.Viewbox.IsEquivalent(viewBox))
        {
            return;
        }

        t.AlignmentX = AlignmentX.Left;
        t.AlignmentY = AlignmentY.Top;
        // The tile mode is reset to None so that a null tileMode always leaves the brush untiled.
        t.TileMode = TileMode.None;
        t.Stretch = Stretch.Fill;
        t.ViewboxUnits = BrushMappingMode.Absolute;

        t.Viewbox = viewBox;

        if (tileMode != null)
        {
            t.TileMode = tileMode.Value;
        }
    }

    /// <summary>
    /// Determines if the brush viewbox view is equivalent to a specified viewport.
    /// </summary>
    public static bool IsViewEquivalent(this TileBrush t, Viewport view)
    {
        if (t == null)
        {
            return false;
        }

        // The viewbox counts as matching within 0.01 units per component. An empty viewbox
        // compares as a default extent.
        return t.Viewbox.ToExtent().IsEquivalent(view.Bounds, Tolerance.Offset(0.01f));
    }

    /// <summary>
    /// Gets a copy of this brush if frozen, otherwise returns a reference to itself.
    /// </summary>
    /// <param name="t">The item to unfreeze, which may be <c>null</c>.</param>
    /// <param name="didClone"><c>true</c> if a clone was required; otherwise, <c>false</c>.</param>
    public static TTileBrush GetUnfrozen<TTileBrush>(this TTileBrush t, out bool didClone)
        where TTileBrush : TileBrush
    {
        // A clone of a frozen brush is unfrozen. Callers must use the returned instance, and can
        // use didClone to decide whether to store it.
        if (t.IsFrozen)
        {
            t = t.Clone(deepCopy: false)!;

            didClone = true;
        }
        else
        {
            didClone = false;
        }

        return t;
    }

    /// <summary>
    /// Creates a fully independent clone of the specified tile brush.
    /// </summary>
    public static TTileBrush? Clone<TTileBrush>(this TTileBrush? t, bool deepCopy)
        where TTileBrush : TileBrush
    {
        switch (t)
        {
            // The shallow path builds a new brush that shares the same image, drawing or visual
            // and then copies the tile settings. Deep copies and any other brush type go through
            // Freezable.Clone.
            case ImageBrush brush when !deepCopy:
                // The new ImageBrush is created on the source brush's dispatcher. A frozen source
                // has no dispatcher, so it is created inline.
                ImageBrush iResult = brush.Dispatcher.InvokeChecked(() => new ImageBrush(brush.ImageSource));

                t.CopyTo(iResult);

                return iResult as TTileBrush;
            case DrawingBrush brush when !deepCopy:
                DrawingBrush dResult = new(brush.Drawing);

                t.CopyTo(dResult);

                return dResult as TTileBrush;
            case VisualBrush brush when !deepCopy:
                VisualBrush vResult = new(brush.Visual);

                t.CopyTo(vResult);

                return vResult as TTileBrush;
            default:
                return t?.Clone() as TTileBrush;
        }
    }

    /// <summary>
    /// Copies the properties of one tile brush to another.
    /// </summary>
    public static void CopyTo(this TileBrush source, TileBrush destination)
    {
        // A frozen source has no dispatcher, so the copy runs inline. Transform and
        // RelativeTransform are assigned by reference, not copied.
        source.Dispatcher.InvokeChecked(() =>
        {
            destination.Viewbox = source.Viewbox;
            destination.ViewboxUnits = source.ViewboxUnits;
            destination.Viewport = source.Viewport;
            destination.ViewportUnits = source.ViewportUnits;
            destination.Stretch = source.Stretch;
            destination.TileMode = source.TileMode;
            destination.AlignmentX = source.AlignmentX;
            destination.AlignmentY = source.AlignmentY;
            destination.Transform = source.Transform;
            destination.RelativeTransform = source.RelativeTransform;
            destination.Opacity = source.Opacity;
        });
    }

    /// <summary>
    /// Gets the source size of the tile brush.
    /// </summary>
    public static SizeI GetSourceSize(this TileBrush? b)
    {
        return b switch
        {
            DrawingBrush d => d.GetSourceSize(),
            ImageBrush i => i.GetSourceSize(),
            _ => default,
        };
    }

    /// <summary>
    /// Gets the source size of the tile brush.
    /// </summary>
    public static SizeI GetSourceSize(this DrawingBrush? b)
    {
        // Checks run in order: a playing video's natural size, then a geometry's image brush, then
        // the drawing bounds.
        if (b?.Drawing is VideoDrawing d2 && (d2.Player?.HasVideo ?? false))
        {
            return new(d2.Player.NaturalVideoWidth, d2.Player.NaturalVideoHeight);
        }

        if (b?.Drawing is GeometryDrawing c && c.Brush is ImageBrush imBrush && imBrush.ImageSource is not null)
        {
            // Image sizes are in device-independent units and are truncated, so 99.7 becomes 99.
            return new((int) imBrush.ImageSource.Width, (int) imBrush.ImageSource.Height);
        }

        if (b?.Drawing is not null)
        {
            return new((int) b.Drawing.Bounds.Width, (int) b.Drawing.Bounds.Height);
        }

        return default;
    }

    /// <summary>
    /// Attempts to find an image source within the drawing hierarchy.
    /// </summary>
    /// <param name="d">The drawing to evaluate.</param>
    /// <param name="source">The corresponding image source.</param>
    /// <param name="viewport">The corresponding viewport.</param>
    public static bool TryGetImageSource(this CanvasDrawing? d, out ImageSource? source, out Viewport? viewport)
    {
        source = null;
        viewport = null;

        if (d is null)
        {
            return false;
        }

        if (d.GetFill() is MediaBrush mb)
        {
            // The viewport is set as soon as a media brush fill is found. When no source is found
            // and there is no parent, false is returned with that viewport still set.
            viewport = mb.Viewport;

            if (mb.TryGetPlatformInstance(out ImageBrush? ib))
            {
                source = ib.ImageSource;

                if (source is not null)
                {
                    return true;
                }
            }

            if (d.TryGetPlatformInstance(out GeometryDrawing? gd))
            {
                source = (gd.Brush as ImageBrush)?.ImageSource;

                if (source is not null)
                {
                    return true;
                }
            }
        }

        // The search continues with the parent drawing, whose results replace both out values.
        if (d.Parent?.TryGetImageSource(out source, out viewport) ?? false)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Gets the source size of the tile brush.
    /// </summary>
    public static SizeI GetSourceSize(this ImageBrush? b)
    {
        var source = b?.ImageSource;

        if (source is null)
        {
            return default;
        }

        return new((int) source.Width, (int) source.Height);
    }

    #region Rendering

    /// <summary>
    /// Clones a WPF pen with the specified thickness.
    /// </summary>
    public static Pen Clone(this Pen p, double thickness)
    {
        Pen result = p.Clone();
        // Cloning a frozen pen gives an unfrozen copy, so the thickness can be set.
        result.Thickness = thickness;

        return result;
    }

    /// <summary>
    /// Generates a formatted text from the specified OblaRo text format.
    /// </summary>
    public static FormattedText FormatText(this ITextFormat format, string text, double pixelsPerDip = 1)
    {
        return format.FormatText(text, System.Windows.Media.Brushes.Black, pixelsPerDip);
    }

    /// <summary>
    /// Generates a formatted text from the specified OblaRo text format.
    /// </summary>
    public static FormattedText FormatText(this ITextFormat format, string text, Brush fill, double pixelsPerDip = 1)
    {
        // A null text is formatted as an empty string.
        text = text ?? string.Empty;

        // Spaces become non-breaking spaces, so no line breaking can split the text at them. The
        // character count is unchanged, so indexes into the text stay valid.
        text = text.Replace(' ', '\u00a0');

        // A font size of zero or less falls back to 12.
        float fontSize = format.FontSize <= 0 ? 12 : format.FontSize;

        FormattedText result = new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            format.ToTypeface(), fontSize, fill, pixelsPerDip);

        if (format.IsUnderlined || format.IsStrikeThrough)
        {
            var decorations = new TextDecorationCollection();

            if (format.IsUnderlined)
            {
                decorations.Add(TextDecorations.Underline);
            }

            if (format.IsStrikeThrough)
            {
                decorations.Add(TextDecorations.Strikethrough);
            }

            result.SetTextDecorations(decorations);
        }

        return result;
    }

    /// <summary>
    /// Converts an OblaRo typeface and associated parameters into a WPF typeface.
    /// </summary>
    public static Typeface ToTypeface(this ITextFormat format)
    {
        FontFamily fontFamily = format.ToFontFamily();
        // The italic flag selects the font style, and the stretch is always Normal.
        FontStyle fontStretch = format.IsItalic ? FontStyles.Italic : FontStyles.Normal;
        FontWeight fontWeight = format.Weight.ToFontWeight();

        return new(fontFamily, fontStretch, fontWeight, FontStretches.Normal);
    }

    /// <summary>
    /// Converts an OblaRo text type to a WPF font weight.
    /// </summary>
    public static FontWeight ToFontWeight(this TextWeight w)
    {
        // Any weight outside W100–W1000 maps to Normal.
        return w switch
        {
            TextWeight.W100 => FontWeights.Thin,
            TextWeight.W200 => FontWeights.ExtraLight,
            TextWeight.W300 => FontWeights.Light,
            TextWeight.W400 => FontWeights.Normal,
            TextWeight.W500 => FontWeights.Medium,
            TextWeight.W600 => FontWeights.SemiBold,
            TextWeight.W700 => FontWeights.Bold,
            TextWeight.W800 => FontWeights.ExtraBold,
            TextWeight.W900 => FontWeights.Black,
            TextWeight.W1000 => FontWeights.ExtraBlack,
            _ => FontWeights.Normal,
        };
    }

    /// <summary>
    /// Converts an OblaRo font family to a WPF font family.
    /// </summary>
    public static FontFamily ToFontFamily(this ITextFormat format)
    {
        // A null family name falls back to Source Sans. Weights of W700 and above count as bold
        // when choosing a registered family.
        return ResolveFontFamily(format.FontFamily ?? Media.FontFamily.SourceSans.PersistedName,
            format.Weight >= TextWeight.W700, format.IsItalic);
    }

    /// <summary>
    /// Converts an OblaRo font family to a WPF font family.
    /// </summary>
    public static FontFamily ToFontFamily(this Graphics.Text.TextFormat format)
    {
        return ResolveFontFamily(format.FontFamily.PersistedName, format.Weight >= Graphics.Text.TextWeight.Bold, format.IsItalic);
    }

    internal static FontFamily ResolveFontFamily(string fontFamilyName, bool isBold, bool isItalic)
    {
        var resolved = Media.FontFamily.Create(fontFamilyName);

        FontFamily? frozen = null;

        // Application.Current must exist when this runs, because its resources are read directly.
        if (resolved.KnownFamily == KnownFontFamily.SourceSansPro &&
            System.Windows.Application.Current.Resources.Contains("OblaRo.FontFamily"))
        {
            frozen = System.Windows.Application.Current.Resources["OblaRo.FontFamily"] as FontFamily;
        }
        else if (resolved.KnownFamily == KnownFontFamily.SourceSansProSemiCond)
        {
            // Only the two Source Sans families are looked up in resources. For the semi-condensed
            // family the checks run in order: bold only, italic only, bold italic, then the plain
            // key. A missing variant key therefore falls through to the plain condensed family if
            // that is registered.
            if (isBold && !isItalic && System.Windows.Application.Current.Resources.Contains("OblaRo.FontFamily.SansCondensed.Bold"))
            {
                frozen = System.Windows.Application.Current.Resources["OblaRo.FontFamily.SansCondensed.Bold"] as FontFamily;
            }
            else if (!isBold && isItalic && System.Windows.Application.Current.Resources.Contains("OblaRo.FontFamily.SansCondensed.Italic"))
            {
                frozen = System.Windows.Application.Current.Resources["OblaRo.FontFamily.SansCondensed.Italic"] as FontFamily;
            }
            else if (isBold && isItalic && System.Windows.Application.Current.Resources.Contains("OblaRo.FontFamily.SansCondensed.BoldItalic"))
            {
                frozen = System.Windows.Application.Current.Resources["OblaRo.FontFamily.SansCondensed.BoldItalic"] as FontFamily;
            }
            else if (System.Windows.Application.Current.Resources.Contains("OblaRo.FontFamily.SansCondensed"))
            {
                frozen = System.Windows.Application.Current.Resources["OblaRo.FontFamily.SansCondensed"] as FontFamily;
            }
        }

        // A missing resource, or one that is not a FontFamily, falls back to a new family built
        // from the resolved typeface name.
        return frozen ?? new FontFamily(resolved.TypefaceName);
    }

    /// <summary>
    /// Converts a framework element to a cursor at the DPI of the target visual.
    /// </summary>
    public static System.Windows.Input.Cursor? ToCursor(this FrameworkElement? cursor, Visual target)
    {
        if (cursor is null)
        {
            return null;
        }

        Vector dpiScale = VisualTreeHelper.GetDpi(target).ToVector();

        return cursor.ToCursor(dpiScale);
    }

    /// <summary>
    /// Converts a framework element to a cursor at the specified DPI scale.
    /// </summary>
    public static System.Windows.Input.Cursor? ToCursor(this FrameworkElement? cursor, Vector dpiScale)
    {
        if (Globals.Platform.Runtime.IsAvaloniaXpf)
        {
            return cursor.ToCursor_XPF(dpiScale);
        }

        // A cursor already stored in Tag is returned as it is, and no rendering happens.
        if (cursor?.Tag is System.Windows.Input.Cursor ct)
        {
            return ct;
        }

        // cursor must not be null past this point. Only the overload that takes a target visual
        // checks for null first.
        cursor!.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        Rect r = new(0.0, 0.0, cursor.DesiredSize.Width, cursor.DesiredSize.Height);
        cursor.Arrange(r);

        // The cursor is rendered at twice the device resolution. At scale 1.5 that is 1.5 × 96 × 2
        // = 288 dpi, and a 16-unit element becomes 48 pixels.
        var dpi = dpiScale * 96 * 2;

        // The size is clamped to 255 because the directory entry holds width and height in one
        // byte each.
        byte width = (byte) Math.Min(255, (int) (r.Width * dpiScale.X * 2));
        byte height = (byte) Math.Min(255, (int) (r.Height * dpiScale.Y * 2));
        // The hotspot is placed a quarter of the way in from the top-left corner. Example: a
        // 48-pixel cursor gets its hotspot at 12, 12.
        int hs_x = width / 4;
        int hs_y = height / 4;

        if (width < 2 || height < 2)
        {
            // an empty element cannot be rendered into a cursor

            return null;
        }

        RenderTargetBitmap rtb = new(width, height, (double) dpi.X, (double) dpi.Y, PixelFormats.Pbgra32);
        rtb.Render(cursor);

        // The following adapted from https://stackoverflow.com/questions/6582488/system-windows-media-imaging-pngbitmapencoder-to-a-an-ico-file

        using MemoryStream iconStream = new();

        // 3 Byte Header
        // Reserved must always be 0 
        iconStream.Write(BitConverter.GetBytes((Int16) 0), 0, 2);

        // Image Type 
        // 1 = icon bitmap (.ico) 
        // 2 = cursor bitmap (.cur) 
        iconStream.Write(BitConverter.GetBytes((Int16) 2), 0, 2);

        // Image Count
        iconStream.Write(BitConverter.GetBytes((Int16) 1), 0, 2);

        // Icon Directory
        iconStream.Write(new[] { width }, 0, 1);
        iconStream.Write(new[] { height }, 0, 1);

        // Number of paitte colors
        // must be 0 if PNG page data or > 8 bit depth
        iconStream.Write(new byte[1], 0, 1);

        // Must be 0
        iconStream.Write(new byte[1], 0, 1);

        // If Ico Planes, should be 0 or 1
        // If cursor Specifies hotspot from top left
        iconStream.Write(BitConverter.GetBytes((Int16) hs_x), 0, 2);

        // If Ico, Bits per pixel
        // If Cursor hotspot vertical coord
        iconStream.Write(BitConverter.GetBytes((Int16) hs_y), 0, 2);

        // Size of image data in bytes
        using MemoryStream pngStream = new();
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(rtb));
        encoder.Save(pngStream);
        int pngLength = (int) pngStream.Length;
        byte[] pngLengthBytes = BitConverter.GetBytes(pngLength);
        iconStream.Write(pngLengthBytes, 0, 4);

        // 22 byte (4+ 4+ 2 switch(X)+ 2 switch(Y)+ 4 switch(N)+ 2 switch(X)+ 2 switch(Y))
        // Position where png icon data starts
        iconStream.Write(BitConverter.GetBytes(22), 0, 4);

        // The PNG bytes follow the 6-byte file header and the single 16-byte directory entry,
        // which is the 22 written above.
        pngStream.Seek(0, SeekOrigin.Begin);
        pngStream.CopyTo(iconStream);

        // seek to beginning of the new cursor memory
        iconStream.Seek(0, SeekOrigin.Begin);

        // finally create the cursor using our new .cur image
        return new(iconStream, true);
    }

    /// <summary>
    /// Converts a framework element to a cursor when running on Avalonia XPF, claiming enhanced
    /// cursor dimensions on macOS where available.
    /// </summary>
    private static System.Windows.Input.Cursor? ToCursor_XPF(this FrameworkElement? cursor, Vector dpiScale)
    {
        if (cursor?.Tag is System.Windows.Input.Cursor ct)
        {
            return ct;
        }

        cursor!.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        System.Windows.Size desired = cursor.DesiredSize;

        const double safetyScale = 2;

        var dpi = dpiScale * 96 * (float) safetyScale;
        // The size is clamped to 255 because the cursor directory entry stores width and height in
        // a single byte each. safetyScale renders at twice the device scale: a 16-unit element at
        // scale 1.5 becomes 48 pixels.
        int width = Math.Min(byte.MaxValue, (int) (desired.Width * dpiScale.X * safetyScale));
        int height = Math.Min(byte.MaxValue, (int) (desired.Height * dpiScale.Y * safetyScale));

        // This check comes before Arrange, so an element too small to draw returns null without
        // being arranged.
        if (width < 2 || height < 2)
        {
            return null;
        }

        int hsX = width / 4;
        int hsY = height / 4;

        int claimedWidth = width;
        int claimedHeight = height;
        // claimedWidth and claimedHeight start at the measured size because the && skips the call
        // off macOS, so nothing else assigns them there. On macOS the callee's out values replace
        // them whether it returns true or false.
        bool enhancing = Globals.Platform.Runtime.IsMacOs && MacOs.MacCursorEnhancer.TryClaimDimensions(width, height, out claimedWidth, out claimedHeight);

        // Claimed sizes must stay within 0–255. These casts keep only the low eight bits, and the
        // resulting bytes size both the rendered bitmap and the file's directory entry.
        byte claimedWidthByte = (byte) claimedWidth;
        byte claimedHeightByte = (byte) claimedHeight;

        double pointsX = 2.0 * dpiScale.X * safetyScale;
        double pointsY = 2.0 * dpiScale.Y * safetyScale;
        // On macOS the quarter-size hotspot is shifted by two device points and converted to
        // 72-per-inch units. Example: a 16×16 element at scale 2 gives width 64, dpi.X 384, hsX 16
        // and pointsX 8, so round(24 × 72 / 384) = round(4.5) = 4, because Math.Round rounds
        // halves to even. On other systems the hotspot stays at 16.
        int hotspotPxX = Globals.Platform.Runtime.IsMacOs ? (int) Math.Round((hsX + pointsX) * 72.0 / dpi.X) : hsX;
        int hotspotPxY = Globals.Platform.Runtime.IsMacOs ? (int) Math.Round((hsY + pointsY) * 72.0 / dpi.Y) : hsY;

        cursor.Arrange(new(0.0, 0.0, desired.Width, desired.Height));
        // This bitmap is rendered before RegisterEnhancedCursor temporarily replaces the element's
        // layout transform, so it shows the element's normal layout.
        RenderTargetBitmap rtb = new(claimedWidthByte, claimedHeightByte, dpi.X, dpi.Y, PixelFormats.Pbgra32);
        rtb.Render(cursor);

        if (enhancing)
        {
            RegisterEnhancedCursor(cursor, width, height, claimedWidth, claimedHeight, hsX, hsY, dpi);
        }

        using MemoryStream iconStream = new();
        WriteCursorFile(iconStream, rtb, claimedWidthByte, claimedHeightByte, hotspotPxX, hotspotPxY);
        iconStream.Seek(0, SeekOrigin.Begin);

        return new(iconStream, true);
    }

    /// <summary>
    /// Renders a second, denser copy of the cursor element for macOS and registers it under the
    /// claimed dimensions. The element's layout transform is changed during the render and always
    /// restored afterwards.
    /// </summary>
    private static void RegisterEnhancedCursor(FrameworkElement cursor, int baseWidth, int baseHeight, int claimedWidth, int claimedHeight, int hotspotPxX, int hotspotPxY, Vector carrierDpi)
    {
        // This recovers the element size in 96-per-inch units from the carrier bitmap. Example: 64
        // pixels at 384 dpi gives 64 × 96 / 384 = 16.
        double referenceWidth = baseWidth * 96.0 / carrierDpi.X;
        double referenceHeight = baseHeight * 96.0 / carrierDpi.Y;

        Transform previous = cursor.LayoutTransform;

        try
        {
            float pointerScale = MacOs.MacAccessibility.PointerSizeMultiplier;
            // Two dots per point, times the accessibility pointer multiplier. Example: a 16-unit
            // reference at multiplier 1.5 gives dotsPerPoint 3 and a 48-pixel dense bitmap.
            float dotsPerPoint = 2f * pointerScale;
            int denseWidth = (int) Math.Round(referenceWidth * dotsPerPoint);
            int denseHeight = (int) Math.Round(referenceHeight * dotsPerPoint);

            // The scale is added after the element's existing layout transform, so that transform
            // still applies first and the result is stretched to exactly the dense pixel size.
            ScaleTransform scale = new(denseWidth / cursor.DesiredSize.Width, denseHeight / cursor.DesiredSize.Height);
            TransformGroup group = new();
            group.Children.Add(previous);
            group.Children.Add(scale);
            cursor.LayoutTransform = group;
            cursor.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
            cursor.Arrange(new(0.0, 0.0, cursor.DesiredSize.Width, cursor.DesiredSize.Height));

            RenderTargetBitmap dense = new(denseWidth, denseHeight, 96.0, 96.0, PixelFormats.Pbgra32);
            dense.Render(cursor);

            using MemoryStream denseStream = new();
            var denseEncoder = new PngBitmapEncoder();
            denseEncoder.Frames.Add(BitmapFrame.Create(dense));
            denseEncoder.Save(denseStream);

            // The hotspot registered here is a quarter of the reference size. That matches the
            // width / 4 rule used for the ordinary cursor.
            MacOs.MacCursorEnhancer.Register(claimedWidth, claimedHeight, denseStream.ToArray(), referenceWidth, referenceHeight, referenceWidth / 4.0, referenceHeight / 4.0);
        }
        catch (Exception e)
        {
            // Failures are only traced, so the caller still writes and returns the ordinary cursor
            // file.
            MacOs.MacCursorEnhancer.Trace($"dense raster failed: {e}");
        }
        finally
        {
            // Restoring the transform and laying the element out again in finally leaves it sized
            // as before, even when the dense render threw.
            cursor.LayoutTransform = previous;
            cursor.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
            cursor.Arrange(new(0.0, 0.0, cursor.DesiredSize.Width, cursor.DesiredSize.Height));
        }
    }

    /// <summary>
    /// Writes a single-image cursor file, a header and one directory entry followed by PNG data,
    /// starting at the stream's current position. The caller must seek back to the file's start
    /// before reading it.
    /// </summary>
    private static void WriteCursorFile(Stream stream, BitmapSource rtb, byte claimedWidth, byte claimedHeight, int hotspotPxX, int hotspotPxY)
    {
        // The following adapted from https://stackoverflow.com/questions/6582488/system-windows-media-imaging-pngbitmapencoder-to-a-an-ico-file

        // 3 Byte Header
        // Reserved must always be 0 
        stream.Write(BitConverter.GetBytes((Int16) 0), 0, 2);

        // Image Type 
        // 1 = icon bitmap (.ico) 
        // 2 = cursor bitmap (.cur) 
        stream.Write(BitConverter.GetBytes((Int16) 2), 0, 2);

        // Image Count
        stream.Write(BitConverter.GetBytes((Int16) 1), 0, 2);

        // Icon Directory
        stream.Write(new[] { claimedWidth }, 0, 1);
        stream.Write(new[] { claimedHeight }, 0, 1);

        // Number of paitte colors
        // must be 0 if PNG page data or > 8 bit depth
        stream.Write(new byte[1], 0, 1);

        // Must be 0
        stream.Write(new byte[1], 0, 1);

        // If Ico Planes, should be 0 or 1
        // If cursor Specifies hotspot from top left
        stream.Write(BitConverter.GetBytes((Int16) hotspotPxX), 0, 2);

        // If Ico, Bits per pixel
        // If Cursor hotspot vertical coord
        stream.Write(BitConverter.GetBytes((Int16) hotspotPxY), 0, 2);

        // Size of image data in bytes
        using MemoryStream pngStream = new();
        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(rtb));
        encoder.Save(pngStream);
        stream.Write(BitConverter.GetBytes((int) pngStream.Length), 0, 4);

        // 22 byte (4+ 4+ 2 switch(X)+ 2 switch(Y)+ 4 switch(N)+ 2 switch(X)+ 2 switch(Y))
        // Position where png icon data starts
        stream.Write(BitConverter.GetBytes(22), 0, 4);

        // The PNG bytes follow the 6-byte file header and the single 16-byte directory entry,
        // which is the 22 written above.
        pngStream.Seek(0, SeekOrigin.Begin);
        pngStream.CopyTo(stream);
    }
    #endregion Rendering

    /// <summary>
    /// Enables or disables a synchronization of this collection with the UI Thread.
    /// </summary>
    public static void SetViewSynchronizationEnabled<T>(this IReadOnlyIndexedList<T> list, bool isEnabled)
    {
        if (isEnabled)
        {
            // The list's own SyncRoot becomes the lock that bindings take. Any code that changes
            // the list from another thread must lock the same object.
            list.EnableViewSynchronization(list.SyncRoot);
        }
        else
        {
            list.DisableViewSynchronization();
        }
    }

    /// <summary>
    /// Enables collection synchronization and ensures that calls to
    /// <see cref="BindingOperations.EnableCollectionSynchronization(IEnumerable, object, CollectionSynchronizationCallback)"/> take place on the View thread.
    /// </summary>
    public static void EnableViewSynchronization(this IEnumerable obj, object syncRoot)
    {
        obj.EnableViewSynchronization(syncRoot, System.Windows.Application.Current?.Dispatcher);
    }

    /// <summary>
    /// Disables collection synchronization and ensures that calls to
    /// <see cref="BindingOperations.DisableCollectionSynchronization"/> take place on the View thread.
    /// </summary>
    public static void DisableViewSynchronization(this IEnumerable obj)
    {
        obj.DisableViewSynchronization(System.Windows.Application.Current?.Dispatcher);
    }

    internal static void EnableViewSynchronization(this IEnumerable obj, object syncRoot, Dispatcher? viewDispatcher)
    {
        // The callback overload is used so that every binding access goes through
        // CollectionSynchronizationCallback and its timed lock.
        viewDispatcher.RegisterOnViewThread(() => BindingOperations.EnableCollectionSynchronization(
            obj, syncRoot, CollectionSynchronizationCallback));
    }

    internal static void DisableViewSynchronization(this IEnumerable obj, Dispatcher? viewDispatcher)
    {
        viewDispatcher.RegisterOnViewThread(() => BindingOperations.DisableCollectionSynchronization(obj));
    }

    private static void RegisterOnViewThread(this Dispatcher? viewDispatcher, Action registration)
    {
        // With no dispatcher, for example when no Application exists, the registration runs inline
        // on the calling thread.
        if (viewDispatcher is null || viewDispatcher.CheckAccess())
        {
            registration();
        }
        else
        {
            // Off the view thread the registration is queued at Send priority and not awaited. The
            // method therefore returns before synchronization is actually enabled or disabled.
            viewDispatcher.InvokeAsync(registration, DispatcherPriority.Send);
        }
    }

    /// <summary>
    /// Both reads and writes take the same lock on the context object, which is the syncRoot passed
    /// when synchronization was enabled.
    /// </summary>
    private static void CollectionSynchronizationCallback(IEnumerable collection, object? context, Action accessMethod,
        bool writeAccess)
    {
        using IDisposable? listLock = TimedLocker.Lock(context, true, nameof(CollectionSynchronizationCallback));

        accessMethod();
    }

    /// <summary>
    /// Add range .
    /// </summary>
    /// <param name="c">The UIElement collection.</param>
    /// <param name="items">The range list of UIElements.</param>
    public static void AddRange(this System.Windows.Controls.UIElementCollection c, IEnumerable<UIElement> items)
    {
        foreach (UIElement item in items)
        {
            c.Add(item);
        }
    }

    /// <summary>
    /// Tests whether the rectangle is equivalent to another within the default tolerance.
    /// </summary>
    public static bool IsEquivalent(this Rect r, Rect? other)
    {
        return IsEquivalent(r, other, Tolerance.DefaultOffset);
    }

    /// <summary>
    /// Tests whether the rectangle is equivalent to another within the default tolerance.
    /// </summary>
    public static bool IsEquivalent(this Rect r, Rect other)
    {
        return IsEquivalent(r, other, Tolerance.DefaultOffset);
    }

    /// <summary>
    /// Tests whether the rectangle is equivalent to another within the specified tolerance.
    /// </summary>
    public static bool IsEquivalent(this Rect r, Rect? other, Tolerance tolerance)
    {
        // A null rectangle is never equivalent.
        if (other is Rect otherRect)
        {
            return IsEquivalent(otherRect, r, tolerance);
        }

        return false;
    }

    /// <summary>
    /// Tests whether the rectangle is equivalent to another within the specified tolerance.
    /// </summary>
    public static bool IsEquivalent(this Rect r, Rect other, Tolerance tolerance)
    {
        return r.TopLeft.IsEquivalent(other.TopLeft, tolerance) && r.Size.IsEquivalent(other.Size, tolerance);
    }

    /// <summary>
    /// Tests whether the point is equal to another within the default tolerance.
    /// </summary>
    public static bool IsEquivalent(this Point p, Point other)
    {
        return IsEquivalent(p, other, Tolerance.DefaultOffset);
    }

    /// <summary>
    /// Tests whether the point is equal to another within the specified offset.
    /// </summary>
    public static bool IsEquivalent(this Point p, Point other, Tolerance tolerance)
    {
        // The values are compared as floats, so differences below float precision are lost.
        float x1 = (float) p.X;
        float y1 = (float) p.Y;

        float x2 = (float) other.X;
        float y2 = (float) other.Y;

        return x1.IsEquivalent(x2, tolerance) && y1.IsEquivalent(y2, tolerance);
    }

    /// <summary>
    /// Tests whether a size is equivalent to another within the default tolerance.
    /// </summary>
    public static bool IsEquivalent(this System.Windows.Size s, System.Windows.Size other)
    {
        return IsEquivalent(s, other, Tolerance.DefaultOffset);
    }

    /// <summary>
    /// Tests whether a size is equivalent to another within the specified tolerance.
    /// </summary>
    public static bool IsEquivalent(this System.Windows.Size s, System.Windows.Size other, Tolerance tolerance)
    {
        float width1 = (float) s.Width;
        float height1 = (float) s.Height;

        float width2 = (float) other.Width;
        float height2 = (float) other.Height;

        return width1.IsEquivalent(width2, tolerance) && height1.IsEquivalent(height2, tolerance);
    }

    /// <summary>
    /// Converts to a WPF rectangle..
    /// </summary>
    public static Rect ToRect(this Extent extent)
    {
        // An empty extent becomes Rect.Empty rather than a zero rectangle at the origin. ToExtent
        // maps Rect.Empty back to a default extent.
        if (!extent.IsEmpty)
        {
            return new(extent.X, extent.Y, extent.Width, extent.Height);
        }

        return Rect.Empty;
    }

    /// <summary>
    /// Converts to an OblaRo extent.
    /// </summary>
    public static Extent ToExtent(this Rect rect)
    {
        if (!rect.IsEmpty)
        {
            return new((float) rect.X, (float) rect.Y, (float) rect.Width, (float) rect.Height);
        }

        return default;
    }

    /// <summary>
    /// Rotates the content of the specified bitmap.
    /// </summary>
    public static System.Drawing.Bitmap RotateContent(this System.Drawing.Bitmap source, float degreesClockwise)
    {
        int srcWidth = source.Width;
        int srcHeight = source.Height;

        // The result keeps the source size, so rotated content beyond the frame is cut off and
        // uncovered corners stay white. Example: 90° on 200×100 leaves a 100-wide band of content
        // with its top and bottom clipped.
        System.Drawing.Bitmap result = new(srcWidth, srcHeight);

        result.SetResolution(source.HorizontalResolution, source.VerticalResolution);

        using System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(result);

        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

        g.FillRectangle(new System.Drawing.SolidBrush(System.Drawing.Color.White), 0, 0, srcWidth, srcHeight);
        // Translate, rotate and translate back, in this order, so the rotation is about the image
        // centre.
        g.TranslateTransform(srcWidth / 2f, srcHeight / 2f);
        g.RotateTransform(degreesClockwise);
        g.TranslateTransform(-srcWidth / 2f, -srcHeight / 2f);
        g.DrawImage(source, 0, 0, srcWidth, srcHeight);

        return result;
    }

    /// <summary>
    /// Converts to a WPF point.
    /// </summary>
    public static Point ToWpfPoint(this Spatial.Point point)
    {
        return new(point.X, point.Y);
    }

    /// <summary>
    /// Converts to a WPF point.
    /// </summary>
    public static Point ToWpfPoint(this Vector vector)
    {
        return new(vector.X, vector.Y);
    }

    /// <summary>
    /// Converts a WPF point to an OblaRo point.
    /// </summary>
    public static Spatial.Point ToOblaRoPoint(this Point point)
    {
        return new((float) point.X, (float) point.Y);
    }

    /// <summary>
    /// Tests whether the specified drawing image bitmap pixel format if index or not.
    /// </summary>
    public static bool IsIndexed(this System.Drawing.Imaging.PixelFormat s)
    {
        // Only this one flag bit is tested, whatever the format's other bits are.
        return ((int) s & 0x00010000) == 0x00010000;
    }

    /// <summary>
    /// Gets the pixels per DIP for the visual target.
    /// </summary>
    public static double GetPixelsPerDip(this Visual v)
    {
        return VisualTreeHelper.GetDpi(v).PixelsPerDip;
    }

    /// <summary>
    /// Gets the equivalent WPF pixel format for the specified pixel format.
    /// </summary>
    public static System.Windows.Media.PixelFormat ToWpfPixelFormat(this System.Drawing.Imaging.PixelFormat s)
    {
        return s switch
        {
            System.Drawing.Imaging.PixelFormat.Format24bppRgb => PixelFormats.Bgr24,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb => PixelFormats.Bgra32,
            System.Drawing.Imaging.PixelFormat.Format32bppRgb => PixelFormats.Bgr32,
            System.Drawing.Imaging.PixelFormat.Format1bppIndexed => PixelFormats.Indexed1,
            System.Drawing.Imaging.PixelFormat.Format4bppIndexed => PixelFormats.Indexed4,
            System.Drawing.Imaging.PixelFormat.Format8bppIndexed => PixelFormats.Indexed8,
            System.Drawing.Imaging.PixelFormat.Format16bppGrayScale => PixelFormats.Gray16,
            System.Drawing.Imaging.PixelFormat.Format16bppRgb555 => PixelFormats.Bgr555,
            System.Drawing.Imaging.PixelFormat.Format16bppRgb565 => PixelFormats.Bgr565,
            System.Drawing.Imaging.PixelFormat.Format16bppArgb1555 => PixelFormats.Bgr555,
            System.Drawing.Imaging.PixelFormat.Format48bppRgb => PixelFormats.Rgb48,
            System.Drawing.Imaging.PixelFormat.Format64bppArgb => PixelFormats.Rgba64,
            System.Drawing.Imaging.PixelFormat.Format64bppPArgb => PixelFormats.Prgba64,
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb => PixelFormats.Pbgra32,
            _ => PixelFormats.Default,
        };
    }

    /// <summary>
    /// Converts an OblaRo pen line join to a WPF pen line join.
    /// </summary>
    /// <param name="s">The source pen line join.</param>
    public static PenLineJoin ToWpfPenLineJoin(this StrokeJointStyle s)
    {
        return s switch
        {
            StrokeJointStyle.Rounded => PenLineJoin.Round,
            StrokeJointStyle.Mitered => PenLineJoin.Miter,
            _ => throw new ArgumentOutOfRangeException(nameof(s), s, null),
        };
    }

    /// <summary>
    /// Converts an OblaRo pen line cap to a WPF end-line cap.
    /// </summary>
    /// <param name="s">The source line cap.</param>
    public static PenLineCap ToWpfPenLineCap(this StrokeJointStyle s)
    {
        // Mitered strokes get square end caps; every other value throws.
        return s switch
        {
            StrokeJointStyle.Rounded => PenLineCap.Round,
            StrokeJointStyle.Mitered => PenLineCap.Square,
            _ => throw new ArgumentOutOfRangeException(nameof(s), s, null),
        };
    }

    /// <summary>
    /// Converts the source matrix to a WPF transform.
    /// </summary>
    public static Transform ToWpfTransform(this IMatrix matrix)
    {
        // WPF's MatrixTransform takes M11, M12, M21, M22, OffsetX, OffsetY in that order. The
        // source's M21 and M12 swap places and M13 and M23 become the offsets, so the source
        // matrix is read in column-vector form. Example: a translation of 10, 20 stored in M13 and
        // M23 becomes OffsetX 10 and OffsetY 20.
        return new MatrixTransform(matrix.M11, matrix.M21, matrix.M12, matrix.M22, matrix.M13, matrix.M23);
    }

    /// <summary>
    /// Converts an OblaRo color to a WPF color.
    /// </summary>
    public static System.Windows.Media.Color ToWpfColor(this Color color)
    {
        return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
    }

    /// <summary>
    /// Converts an OblaRo color to a WPF color.
    /// </summary>
    public static System.Windows.Media.Color ToWpfColor(this Graphics.Color color)
    {
        return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
    }

    /// <summary>
    /// Converts a WPF color to an OblaRo color.
    /// </summary>
    public static Color ToOblaRoColor(this System.Windows.Media.Color color)
    {
        return new(color.A, color.R, color.G, color.B);
    }

    /// <summary>
    /// Converts an OblaRo stroke to a WPF pen with the same thickness and solid color.
    /// </summary>
    public static Pen? ToWpfPen(this Stroke? stroke)
    {
        // Writing !(Thickness > 0) also rejects NaN. Only solid-color strokes produce a pen; every
        // other brush returns null.
        if (stroke?.Brush is not Drawing.SolidColorBrush brush || !(stroke.Thickness > 0))
        {
            return null;
        }

        return new(brush.ToWpfBrush(), stroke.Thickness);
    }

    /// <summary>
    /// Converts an OblaRo stroke to a WPF pen with the specified start a end points.
    /// </summary>
    public static Pen? ToWpfPen(this Stroke? stroke, System.Windows.Point from, System.Windows.Point to)
    {
        if (stroke is null || stroke.Thickness <= 0)
        {
            return null;
        }

        switch (stroke.Brush)
        {
            case Drawing.SolidColorBrush b1:
                return new(b1.ToWpfBrush(), stroke.Thickness);
            case Drawing.LinearGradientBrush b2:
                // The mapping mode of Absolute is local space to that element
                LinearGradientBrush brush = new(new GradientStopCollection(b2.Stops.Select(p => new System.Windows.Media.GradientStop(p.Color.ToWpfColor(), p.Offset))), from, to);
                // With Absolute mapping, from and to are in the element's local coordinates, so
                // the gradient spans exactly that segment.
                brush.MappingMode = BrushMappingMode.Absolute;

                return new(brush, stroke.Thickness);
            default:
                return null;
        }
    }

    /// <summary>
    /// Converts OblaRo brush to a frozen WPF brush matching its solid colour or gradient stops.
    /// </summary>
    public static Brush? ToWpfBrush(this Graphics.Brush brush)
    {
        switch (brush)
        {
            case Graphics.Brush.SolidColor solid:
                {
                    SolidColorBrush result = new(solid.Color.ToWpfColor());
                    // Frozen brushes are read-only and can be used from any thread.
                    result.Freeze();
                    return result;
                }

            case Graphics.Brush.LinearGradient linear:
                {
                    GradientStopCollection stops = new(linear.Stops.Select(s => new System.Windows.Media.GradientStop(s.Color.ToWpfColor(), s.Offset)));

                    LinearGradientBrush lg = new(stops, linear.Begin.ToWpfPoint(), linear.End.ToWpfPoint());

                    lg.Freeze();

                    return lg;
                }

            case Graphics.Brush.Empty:
                // The shared Transparent brush is returned, which WPF already keeps frozen.
                return System.Windows.Media.Brushes.Transparent;

            default:
                return null;
        }
    }

    /// <summary>
    /// Converts an immutable OblaRo stroke to a WPF pen.
    /// </summary>
    public static Pen? ToWpfPen(this Graphics.Stroke? stroke)
    {
        // The brush is converted before the checks. An Empty brush becomes Transparent, so a
        // positive-thickness stroke with an Empty brush still yields an invisible pen rather than
        // null.
        var brushWpf = stroke?.Brush.ToWpfBrush();

        if (stroke is not null && stroke.Thickness > 0 && brushWpf is not null)
        {
            return FreezePen(new Pen(brushWpf, stroke.Thickness)
            {
                LineJoin = stroke.JointStyle.ToWpfPenLineJoin()
            });
        }

        return null;
    }

    /// <summary>
    /// Converts an OblaRo stroke to a WPF pen and maps linear gradients to the span between the specified points.
    /// </summary>
    public static Pen? ToWpfPen(this Graphics.Stroke? stroke, System.Windows.Point from, System.Windows.Point to)
    {
        if (stroke is null || stroke.Thickness <= 0)
        {
            return null;
        }

        if (stroke.Brush is not Graphics.Brush.LinearGradient gradient)
        {
            // Non-gradient brushes ignore from and to and take the plain conversion.
            return stroke.ToWpfPen();
        }

        LinearGradientBrush brush = new(gradient.ToWpfStops(), from, to);
        // from and to are absolute local coordinates. The brush is frozen before it is placed in a
        // frozen pen.
        brush.MappingMode = BrushMappingMode.Absolute;
        brush.Freeze();

        return FreezePen(new Pen(brush, stroke.Thickness)
        {
            LineJoin = stroke.JointStyle.ToWpfPenLineJoin()
        });
    }

    static GradientStopCollection ToWpfStops(this Graphics.Brush.LinearGradient gradient)
    {
        return new(gradient.Stops.Select(s => new System.Windows.Media.GradientStop(s.Color.ToWpfColor(), s.Offset)));
    }

    static PenLineJoin ToWpfPenLineJoin(this Graphics.StrokeJointStyle joint)
    {
        // Any joint style other than Mitered maps to Round. The OblaRo.Drawing overload throws
        // for unknown values instead.
        return joint == Graphics.StrokeJointStyle.Mitered ? PenLineJoin.Miter : PenLineJoin.Round;
    }

    static Pen FreezePen(Pen pen)
    {
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// Converts an OblaRo solid color brush to a WPF brush.
    /// </summary>
    public static System.Windows.Media.SolidColorBrush? ToWpfBrush(this Drawing.SolidColorBrush? brush)
    {
        if (brush is not null)
        {
            return new(brush.Color.ToWpfColor());
        }

        return null;
    }

    /// <summary>
    /// Converts an OblaRo linear gradient brush to a WPF brush.
    /// </summary>
    public static LinearGradientBrush ToWpfBrush(this Drawing.LinearGradientBrush brush)
    {
        // Gradient points use WPF's default relative mapping, so they are fractions of the painted
        // bounds.
        return new(new GradientStopCollection(brush.Stops.Select(g => new System.Windows.Media.GradientStop(g.Color.ToWpfColor(), g.Offset))),
            brush.GradientBegin.ToWpfPoint(), brush.GradientEnd.ToWpfPoint());
    }

    /// <summary>
    /// Converts an OblaRo pattern brush to a WPF brush.
    /// </summary>
    public static System.Windows.Media.DrawingBrush ToWpfBrush(this PatternBrush brush)
    {
        Extent ext = brush.Viewport.Bounds;

        // WPF assumes that the Background occupies the entire bounds; this is not true, so we simulate Background
        // by drawing it as the first element in each pattern

        DrawingGroup patternGroup = new()
        {
            Children = new()
        };

        if (brush.Color != Drawing.Colors.Transparent)
        {
            // The background rectangle covers the whole viewport bounds and is added first, so
            // stripes draw over it. A transparent background adds nothing.
            patternGroup.Children.Add(new GeometryDrawing() { Brush = new SolidColorBrush(brush.Color.ToWpfColor()), Geometry = new RectangleGeometry(ext.ToRect()) });
        }

        foreach (PatternElement pe in brush.Parts)
        {
            switch (pe)
            {
                case StripeElement se:
                    patternGroup.Children.Add(se.ToWpfPatternElement(ext));
                    break;
                default:
                    Guard.ThrowUnexpected(nameof(ToWpfBrush));
                    break;
            }
        }

        System.Windows.Media.DrawingBrush result = new(patternGroup);
        result.SetView(new Viewport(brush.Viewport.FullSize, brush.Viewport.NormalizedBounds));

        return result;
    }

    /// <summary>
    /// Converts a pattern stripe to a WPF drawing.
    /// </summary>
    public static System.Windows.Media.Drawing ToWpfPatternElement(this StripeElement stripe, Extent bounds)
    {
        float t = stripe.Thickness;
        float g = stripe.Gap;
        float ts = t + g;

        Vector ofs = stripe.Offset;

        if (ofs.X < 0)
        {
            ofs = new(ofs.X + ((int) (Math.Abs(ofs.X) / ts) + 1) * ts, ofs.Y);
        }

        if (ofs.Y < 0)
        {
            ofs = new(ofs.X, ofs.Y + ((int) (Math.Abs(ofs.Y) / ts) + 1) * ts);
        }

        // One tile is a single stroke plus its gap, one unit high. Example: thickness 4 and gap 6
        // give a 10-wide tile, with the line centred at x 2 covering 0 to 4.
        Rect viewRect = new(0, 0, t + g, 1);

        // The transform group applies rotation first, then the offset, and the tiles repeat across
        // the filled rectangle.
        System.Windows.Media.DrawingBrush pe = new()
        {
            TileMode = TileMode.Tile,
            Viewport = viewRect,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewbox = viewRect,
            ViewboxUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.None,
            Transform = new TransformGroup()
            {
                Children = new()
                {
                    new RotateTransform(stripe.Angle),
                    new System.Windows.Media.TranslateTransform(ofs.X, ofs.Y),
                }
            },
            Drawing = new GeometryDrawing()
            {
                Pen = new Pen()
                {
                    Brush = new SolidColorBrush(stripe.Color.ToWpfColor()),
                    Thickness = t,
                    EndLineCap = PenLineCap.Flat,
                },
                Geometry = new LineGeometry()
                {
                    StartPoint = new(t / 2.0, 0),
                    EndPoint = new(t / 2.0, 1),
                },
            }
        };

        GeometryDrawing gd = new()
        {
            Brush = pe,
            Geometry = new RectangleGeometry(bounds.ToRect())
        };

        return gd;
    }

    /// <summary>
    /// Tests whether a WPF drawing is hit (either fill or stroke) in the bounds of the specified rectangle.
    /// </summary>
    public static bool IsHit(this System.Windows.Media.Drawing drawing, Extent hitRect, HittablePart hitPart)
    {
        if (drawing is null || hitPart == HittablePart.None)
        {
            return false;
        }

        // NOTE: since this is a (potentially) recursive function many of the checks are done here instead
        // of immediately entering the is[equals/empty]

        // GEOMETRY MIGHT BE IDENTICALLY EMPTY - E.G. BEIZER IS IDENTICALLY ZERO
        if (drawing.Bounds.Size.IsEmpty || !(hitRect.IsOverlapping(drawing.Bounds.ToExtent())))
        {
            return false;
        }

        if (drawing is DrawingGroup dg)
        {
            // A group is hit when any of its children is hit.
            return dg.Children.Any(i => i.IsHit(hitRect, hitPart));
        }
        else if (drawing is GeometryDrawing gc)
        {
            Geometry? g = gc.Geometry;

            return g != null && g.IsHit(gc.Pen, hitRect, hitPart);
        }

        // Other drawing types, such as images or glyphs, are tested against their bounding box
        // only.
        return drawing.Bounds.IntersectsWith(hitRect.ToRect());
    }

    /// <summary>
    /// Tests whether a WPF geometry is hit (either fill or stroke) in the bounds of the specified rectangle.
    /// </summary>
    /// <summary>
    /// Whether the hit geometry touches the inside of the geometry.
    /// </summary>
    static bool IsFillHit(Geometry geometry, Geometry hitGeometry)
        => geometry.FillContainsWithDetail(hitGeometry) != IntersectionDetail.Empty;

    /// <summary>
    /// Whether the hit geometry touches the outline the pen draws; no pen, no outline.
    /// </summary>
    static bool IsStrokeHit(Geometry geometry, Geometry hitGeometry, Pen? pen)
        => pen is not null && geometry.StrokeContainsWithDetail(pen, hitGeometry) != IntersectionDetail.Empty;

    public static bool IsHit(this Geometry geometry, Pen pen, Extent hitRect, HittablePart hitPart)
    {
        RectangleGeometry hitGeometry = new(hitRect.ToRect());

        // Body tests the fill, Outline tests the stroke, and All tests both with fill checked
        // first. The pen can be null.
        if (hitPart.EqualsAny([HittablePart.Body, HittablePart.All]) && IsFillHit(geometry, hitGeometry))
        {
            return true;
        }

        if (hitPart.EqualsAny([HittablePart.Outline, HittablePart.All]) && IsStrokeHit(geometry, hitGeometry, pen))
        {
            return true;
        }

        return false;
    }

    public static Geometry Flatten(this Geometry g, Brush? brush, Pen? pen, double tolerance = 0.0001)
    {
        // The tolerance is relative to the geometry's size.
        PathGeometry? penGeometry = pen is not null ? g.GetWidenedPathGeometry(pen, tolerance, ToleranceType.Relative) : null;

        if (brush == null)
        {
            // With no brush, only the widened outline counts, or an empty geometry when there is
            // no pen either.
            return penGeometry ?? Geometry.Empty;
        }

        if (penGeometry is not null)
        {
            return new CombinedGeometry(System.Windows.Media.GeometryCombineMode.Union, penGeometry, g);
        }

        if (g is not CombinedGeometry)
        {
            return g;
        }

        // A fill-only combined geometry is flattened into a path; any other fill-only geometry is
        // returned as it is.
        return g.GetFlattenedPathGeometry(tolerance, ToleranceType.Relative);
    }
}
