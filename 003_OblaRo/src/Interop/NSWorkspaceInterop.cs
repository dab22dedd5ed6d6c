namespace OblaRo.Interop;

using System;
using System.IO;
using System.Runtime.InteropServices;

// Objective-C runtime bindings for the per-file Finder icon fetch (NSWorkspace.iconForFile:).
//
// Every method here is intended to be called from a background task.
//
// Memory: each fetch is wrapped in an autorelease pool push/pop bracket so the
// per-icon temporary objects don't accumulate.
internal static class NSWorkspaceInterop
{
    private const string LibObjC = "/usr/lib/libobjc.A.dylib";
    private const string AppKit = "/System/Library/Frameworks/AppKit.framework/AppKit";

    private delegate IntPtr LookupFn([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    // plain objc_msgSend for argument-free selectors.
    private delegate IntPtr MsgSendFn(IntPtr receiver, IntPtr selector);

    // plain objc_msgSend with an Obj-C object pointer argument.
    private delegate IntPtr MsgSendPtrFn(IntPtr receiver, IntPtr selector, IntPtr arg);

    // The proposed rect is an NSRect pointer, so it is passed by reference.
    private delegate IntPtr MsgSendRectFn(IntPtr receiver, IntPtr selector, ref CGRect rect, IntPtr context, IntPtr hints);

    /// <summary>
    /// Push and pop must pair, with the push token passed back to pop.
    /// </summary>
    private delegate IntPtr PoolPushFn();
    private delegate void PoolPopFn(IntPtr pool);

    private static readonly LookupFn _getClass = Dlsym.Function<LookupFn>(LibObjC, "objc_getClass");
    private static readonly LookupFn _registerSel = Dlsym.Function<LookupFn>(LibObjC, "sel_registerName");
    private static readonly MsgSendFn _msgSend = Dlsym.Function<MsgSendFn>(LibObjC, "objc_msgSend");
    private static readonly MsgSendPtrFn _msgSendPtr = Dlsym.Function<MsgSendPtrFn>(LibObjC, "objc_msgSend");
    /// <summary>
    /// Third objc_msgSend signature; the rect is passed by reference and context and hints are
    /// passed as null.
    /// </summary>
    private static readonly MsgSendRectFn _msgSendRect = Dlsym.Function<MsgSendRectFn>(LibObjC, "objc_msgSend");
    private static readonly PoolPushFn _poolPush = Dlsym.Function<PoolPushFn>(LibObjC, "objc_autoreleasePoolPush");
    private static readonly PoolPopFn _poolPop = Dlsym.Function<PoolPopFn>(LibObjC, "objc_autoreleasePoolPop");

    // NSWorkspace lives in AppKit - anchor on the AppKit framework's own NSApp.

    private static readonly IntPtr _appKitAnchor = Dlsym.Address(AppKit, "NSApp");
    private static readonly IntPtr _nsWorkspace = _getClass("NSWorkspace");
    private static readonly IntPtr _selSharedWorkspace = _registerSel("sharedWorkspace");
    private static readonly IntPtr _selIconForFile = _registerSel("iconForFile:");
    private static readonly IntPtr _selCgImageForRect = _registerSel("CGImageForProposedRect:context:hints:");

    // Render the icon the Workspace would display for the file at `path` to an
    // in-memory PNG sized `pixelSize` per side. Returns null if any step fails (icon lookup,
    // CGImage extraction); the caller falls back to whatever it shows for "no preview".
    public static MemoryStream GetIconPng(string path, int pixelSize)
    {
        // Pushed before any Objective-C call so every autoreleased object created below is drained
        // by the pop in finally.
        var pool = _poolPush();

        // A CF string is passed where an NSString is expected (toll-free bridging); it is owned
        // here and released in finally.
        var cfPath = CF.String(path);

        try
        {
            var workspace = _msgSend(_nsWorkspace, _selSharedWorkspace);

            if (workspace == IntPtr.Zero)
            {
                return null;
            }

            var icon = _msgSendPtr(workspace, _selIconForFile, cfPath);

            if (icon == IntPtr.Zero)
            {
                return null;
            }

            // Origin stays (0,0); only the size matters. Example: pixelSize 64 requests a 64x64
            // bitmap.
            var rect = new CGRect { Width = pixelSize, Height = pixelSize };

            var cgImage = _msgSendRect(icon, _selCgImageForRect, ref rect, IntPtr.Zero, IntPtr.Zero);

            if (cgImage == IntPtr.Zero)
            {
                return null;
            }

            // The CGImage is autoreleased into the pool, so the PNG must be encoded before the pop
            // in finally runs.
            return ImageIO.EncodePng(cgImage);
        }
        finally
        {
            // Release before the pop; both run even on the early null returns.
            CF.CFRelease(cfPath);
            _poolPop(pool);
        }
    }

    // NSRect - NSWorkspace's CGImageForProposedRect:context:hints: takes its destination rect,
    // sized to the desired bitmap pixel dimensions, with (0,0) origin.
    private struct CGRect
    {
        public double X;
        public double Y;
        public double Width;
        public double Height;
    }
}
