namespace OblaRo.Interop;

using System;
using System.Runtime.InteropServices;

// Objective-C runtime bindings for the single piece of NSScreen state the macOS
// slide-render path needs: the main screen's backing scale factor.
internal static class NSScreenInterop
{
    /// <summary>
    /// Both libraries are loaded by absolute path.
    /// </summary>
    private const string LibObjC = "/usr/lib/libobjc.A.dylib";
    private const string AppKit = "/System/Library/Frameworks/AppKit.framework/AppKit";

    private delegate IntPtr LookupFn([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    // objc_msgSend with no extra args - the [NSScreen mainScreen] form.
    private delegate IntPtr MsgSendFn(IntPtr receiver, IntPtr selector);

    // objc_msgSend with a CGFloat (double on 64-bit) return - the
    // [screen backingScaleFactor] form.
    private delegate double MsgSendDoubleFn(IntPtr receiver, IntPtr selector);

    private static readonly LookupFn _getClass = Dlsym.Function<LookupFn>(LibObjC, "objc_getClass");
    private static readonly LookupFn _registerSel = Dlsym.Function<LookupFn>(LibObjC, "sel_registerName");

    // One delegate per return type, all bound to objc_msgSend.
    private static readonly MsgSendFn _msgSend = Dlsym.Function<MsgSendFn>(LibObjC, "objc_msgSend");
    /// <summary>
    /// The same entry point under a second signature, so the double return is marshalled correctly.
    /// </summary>
    private static readonly MsgSendDoubleFn _msgSendDouble = Dlsym.Function<MsgSendDoubleFn>(LibObjC, "objc_msgSend");

    // NSScreen lives in AppKit - anchor on the AppKit framework's own NSApp

    private static readonly IntPtr _appKitAnchor = Dlsym.Address(AppKit, "NSApp");
    private static readonly IntPtr _nsScreen = _getClass("NSScreen");
    private static readonly IntPtr _selMainScreen = _registerSel("mainScreen");
    private static readonly IntPtr _selBackingScaleFactor = _registerSel("backingScaleFactor");

    // Returns [NSScreen mainScreen].backingScaleFactor, or 1.0 if `[NSScreen mainScreen]` is nil.
    public static double MainScreenBackingScaleFactor()
    {
        var screen = _msgSend(_nsScreen, _selMainScreen);

        if (screen == IntPtr.Zero)
        {
            // Falls back to unscaled 1.0 so callers never multiply by zero.
            return 1.0;
        }

        return _msgSendDouble(screen, _selBackingScaleFactor);
    }
}
