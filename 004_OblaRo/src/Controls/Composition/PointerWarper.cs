using System;
using System.Runtime.InteropServices;
using OblaRo.Logging;
using OblaRo.Win32;

namespace OblaRo.Controls.Composition;

// While a handle is dragged, the cursor warps back into the composition whenever it strays beyond its
// (outset) frame, so we keep getting mouse-move signals to drive the drag value off of. Windows has a
// direct API for this; macOS needs CoreGraphics, bound below.
internal static class PointerWarper
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CGWarpMouseCursorPositionDelegate(CGPoint point);

    private static CGWarpMouseCursorPositionDelegate _cgWarp;
    private static bool _macBindAttempted;
    private static bool _failureLogged;

    public static void MoveTo(double screenX, double screenY)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // SetCursorPos takes whole pixels, so coordinates are rounded rather than
                // truncated.
                if (!User32.SetCursorPos((int) Math.Round(screenX), (int) Math.Round(screenY)))
                    LogFailure($"SetCursorPos failed ({Marshal.GetLastWin32Error()})");

                return;
            }

            if (OperatingSystem.IsMacOS())
            {
                var cgWarp = BindMacWarp();
                // A null binding means CoreGraphics could not be loaded; the warp is silently
                // skipped.
                if (cgWarp == null) return;

                // CoreGraphics uses a top-left origin in the global display space.
                var result = cgWarp(new CGPoint { X = screenX, Y = screenY });
                if (result != 0)
                    LogFailure($"CGWarpMouseCursorPosition returned {result}");
            }
        }
        catch (Exception e)
        {
            // Warp failures are swallowed so a drag never throws because the cursor could not
            // move.
            LogFailure(e.Message);
        }
    }

    private static CGWarpMouseCursorPositionDelegate BindMacWarp()
    {
        // Binding is tried only once; after a failure every later call returns null without
        // reloading.
        if (_macBindAttempted) return _cgWarp;
        _macBindAttempted = true;

        try
        {
            var library = NativeLibrary.Load("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics");
            
            _cgWarp = Marshal.GetDelegateForFunctionPointer<CGWarpMouseCursorPositionDelegate>(
                NativeLibrary.GetExport(library, "CGWarpMouseCursorPosition"));
        }
        catch (Exception e)
        {
            LogFailure("CoreGraphics bind failed: " + e.Message);
        }

        return _cgWarp;
    }

    private static void LogFailure(string message)
    {
        // Only the first failure is logged, as this runs on every mouse move during a drag.
        if (_failureLogged)
            return;

        _failureLogged = true;
        Log.Warning("Pointer warp unavailable: " + message);
    }

    /// <summary>
    /// Sequential layout of two doubles matches the native CGPoint passed by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CGPoint { public double X; public double Y; }
}
