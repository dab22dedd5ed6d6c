namespace OblaRo.Interop;

using System;
using System.Runtime.InteropServices;

// Objective-C runtime bindings for the general pasteboard (NSPasteboard.generalPasteboard): plain
// text and PNG images. Called on the main thread. CF strings and data stand in for NSString and
// NSData (toll-free bridging).
internal static class NSPasteboardInterop
{
    private const string LibObjC = "/usr/lib/libobjc.A.dylib";
    private const string AppKit = "/System/Library/Frameworks/AppKit.framework/AppKit";

    private delegate IntPtr LookupFn([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    private delegate IntPtr MsgSendFn(IntPtr receiver, IntPtr selector);
    private delegate IntPtr MsgSendPtrFn(IntPtr receiver, IntPtr selector, IntPtr arg);
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool MsgSendBoolPtrPtrFn(IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2);

    private static readonly LookupFn _getClass = Dlsym.Function<LookupFn>(LibObjC, "objc_getClass");
    private static readonly LookupFn _registerSel = Dlsym.Function<LookupFn>(LibObjC, "sel_registerName");
    private static readonly MsgSendFn _msgSend = Dlsym.Function<MsgSendFn>(LibObjC, "objc_msgSend");
    private static readonly MsgSendPtrFn _msgSendPtr = Dlsym.Function<MsgSendPtrFn>(LibObjC, "objc_msgSend");
    private static readonly MsgSendBoolPtrPtrFn _msgSendBoolPtrPtr = Dlsym.Function<MsgSendBoolPtrPtrFn>(LibObjC, "objc_msgSend");

    // The pasteboard type names are NSString constants exported by AppKit.
    private static readonly IntPtr _typeString = Dlsym.Constant(AppKit, "NSPasteboardTypeString");
    private static readonly IntPtr _typePng = Dlsym.Constant(AppKit, "NSPasteboardTypePNG");

    private static readonly IntPtr _nsPasteboard = _getClass("NSPasteboard");
    private static readonly IntPtr _selGeneralPasteboard = _registerSel("generalPasteboard");
    private static readonly IntPtr _selStringForType = _registerSel("stringForType:");
    private static readonly IntPtr _selClearContents = _registerSel("clearContents");
    private static readonly IntPtr _selSetStringForType = _registerSel("setString:forType:");
    private static readonly IntPtr _selSetDataForType = _registerSel("setData:forType:");

    private static IntPtr General => _msgSend(_nsPasteboard, _selGeneralPasteboard);

    // The pasteboard's plain text, or null when it holds none.
    public static string? GetString()
    {
        var text = _msgSendPtr(General, _selStringForType, _typeString);
        return text == IntPtr.Zero ? null : CF.StringToManaged(text);
    }

    public static bool HasString() => _msgSendPtr(General, _selStringForType, _typeString) != IntPtr.Zero;

    // Replaces the pasteboard's contents with the text; false when AppKit refuses it.
    public static bool SetString(string value)
    {
        var cfString = CF.String(value);
        try
        {
            var pasteboard = General;
            _msgSend(pasteboard, _selClearContents);
            return _msgSendBoolPtrPtr(pasteboard, _selSetStringForType, cfString, _typeString);
        }
        finally
        {
            CF.CFRelease(cfString);
        }
    }

    // Replaces the pasteboard's contents with the PNG image; false when AppKit refuses it.
    public static bool SetPng(byte[] png)
    {
        var data = CF.CFDataCreate(IntPtr.Zero, png, png.Length);
        try
        {
            var pasteboard = General;
            _msgSend(pasteboard, _selClearContents);
            return _msgSendBoolPtrPtr(pasteboard, _selSetDataForType, data, _typePng);
        }
        finally
        {
            CF.CFRelease(data);
        }
    }
}
