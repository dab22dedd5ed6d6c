using System;
using System.Runtime.InteropServices;

namespace OblaRo.MacOs;

/// <summary>
/// macOS accessibility preferences read straight from CoreFoundation — no new
/// dependencies, no helper processes.  Currently this means the user's System
/// Settings "Pointer size" (the accessibility mouse-zoom factor) used to scale
/// cursor enhancement.
///
/// The value is read once.  A preference change while OblaRo is running is
/// picked up on the next launch.
///
/// Read path: <c>CFPreferencesCopyAppValue("mouseDriverCursorSize",
/// "com.apple.universalaccess")</c>.  A missing value is treated as Normal (1.0).
/// </summary>
internal static class MacAccessibility
{
    /// <summary>Pointer-size multiplier (1.0 = Normal, up to 4.0 = Extra Extra Large).</summary>
    public static float PointerSizeMultiplier =>
        Globals.Platform.Runtime.IsMacOs ? _pointerSize.Value : 1.0f;

    /// <summary>
    /// Runs at most once, through the lazy field. Any failure, including a missing export, yields
    /// 1.0 rather than an exception.
    /// </summary>
    private static float ReadPointerSize()
    {
        IntPtr keyRef = IntPtr.Zero;
        IntPtr appIdRef = IntPtr.Zero;
        IntPtr value = IntPtr.Zero;
        CFReleaseDelegate release = null;

        try
        {
            // The library handle is never freed. The framework stays loaded for the life of the
            // process anyway.
            IntPtr lib = NativeLibrary.Load(CoreFoundation);
            var create = Bind<CFStringCreateDelegate>(lib, "CFStringCreateWithCString");
            var copy = Bind<CFCopyAppValueDelegate>(lib, "CFPreferencesCopyAppValue");
            var typeOf = Bind<CFTypeIdOfDelegate>(lib, "CFGetTypeID");
            var numberTypeId = Bind<CFTypeIdDelegate>(lib, "CFNumberGetTypeID");
            var numberValue = Bind<CFNumberGetDelegate>(lib, "CFNumberGetValue");
            release = Bind<CFReleaseDelegate>(lib, "CFRelease");

            // Both strings are created here and released in finally. A null result means the
            // lookup cannot be built.
            keyRef = create(IntPtr.Zero, "mouseDriverCursorSize", kCFStringEncodingUTF8);
            appIdRef = create(IntPtr.Zero, "com.apple.universalaccess", kCFStringEncodingUTF8);
            if (keyRef == IntPtr.Zero || appIdRef == IntPtr.Zero)
            {
                return 1.0f;
            }

            value = copy(keyRef, appIdRef);
            // Any non-number value is treated like an unset preference, since CFNumberGetValue
            // expects a CFNumber.
            if (value == IntPtr.Zero || typeOf(value) != numberTypeId())
            {
                MacCursorEnhancer.Trace("pointer size preference unset — Normal (1.0)");
                return 1.0f;
            }

            // CFNumberGetValue converts to double and returns false if the conversion is lossy.
            // Such values, zero and negatives fall through to Normal.
            if (numberValue(value, kCFNumberDoubleType, out double size) && size > 0)
            {
                // Values outside the System Settings range are pinned to it; for example, 0.5
                // reads as 1.0 and 6.0 reads as 4.0.
                float multiplier = (float)Math.Clamp(size, 1.0, 4.0);
                MacCursorEnhancer.Trace($"pointer size multiplier = {multiplier:F2}");
                return multiplier;
            }
        }
        catch (Exception e)
        {
            MacCursorEnhancer.Trace("pointer-size read failed: " + e.Message);
        }
        finally
        {
            // If binding fails before CFRelease is resolved, the references are still zero, so
            // skipping the release loses nothing.
            if (release is not null)
            {
                // Release in reverse order of creation. Each reference came from a Create or Copy
                // call, so this method owns it and must balance it exactly once. A reference that
                // stayed zero is skipped.
                if (value != IntPtr.Zero) release(value);
                if (appIdRef != IntPtr.Zero) release(appIdRef);
                if (keyRef != IntPtr.Zero) release(keyRef);
            }
        }

        return 1.0f;
    }

    private static T Bind<T>(IntPtr library, string export) where T : Delegate
        => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, export));

    /// <summary>
    /// The accessibility "pointer size" multiplier (1.0 = Normal, 4.0 = Extra Extra
    /// Large), read on first use.
    /// </summary>
    private static readonly Lazy<float> _pointerSize = new(ReadPointerSize);

    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const uint kCFStringEncodingUTF8 = 0x08000100;
    private const int kCFNumberDoubleType = 13;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr CFCopyAppValueDelegate(IntPtr key, IntPtr applicationId);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool CFNumberGetDelegate(IntPtr number, IntPtr type, out double value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void CFReleaseDelegate(IntPtr cf);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr CFStringCreateDelegate(IntPtr alloc, string cStr, uint encoding);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate UIntPtr CFTypeIdDelegate();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate UIntPtr CFTypeIdOfDelegate(IntPtr cf);
}
