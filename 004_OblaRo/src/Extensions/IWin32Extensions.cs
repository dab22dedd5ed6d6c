/*
 * Wraps the native handle of the HwndSource that hosts a WPF visual as a Windows Forms
 * IWin32Window, or returns null when the visual has no such source.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using IWin32Window = System.Windows.Forms.IWin32Window;

namespace OblaRo.Extensions;

public static class IWin32Extensions
{
    public static IWin32Window? GetIWin32Window(this Visual visual)
    {
        var source = PresentationSource.FromVisual(visual) as HwndSource;
        if (source == null)
            return null;
        return new OldWindow(source.Handle);
    }

    /// <summary>
    /// Holds the handle captured when the wrapper was created.
    /// </summary>
    private class OldWindow : IWin32Window
    {
        private readonly nint _handle;

        public OldWindow(nint handle)
        {
            _handle = handle;
        }

        nint IWin32Window.Handle => _handle;
    }
}
