using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Platform;
using OblaRo.Interop;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// One window's view of an <see cref="IOSurfaceGlRenderTarget"/>: a layer-backed NSView hosted in
/// the Avalonia window, whose layer shows the IOSurface of the buffer published last. UI thread only.
/// </summary>
internal sealed class IOSurfacePresenter : NativeControlHost
{
    private const string LibObjC = "/usr/lib/libobjc.A.dylib";
    private const string AppKit = "/System/Library/Frameworks/AppKit.framework/AppKit";

    private delegate nint LookupFn([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
    private delegate nint MsgSendFn(nint receiver, nint selector);
    private delegate void MsgSendPtrFn(nint receiver, nint selector, nint arg);
    private delegate void MsgSendBoolFn(nint receiver, nint selector, [MarshalAs(UnmanagedType.I1)] bool arg);

    private static readonly LookupFn _getClass = Dlsym.Function<LookupFn>(LibObjC, "objc_getClass");
    private static readonly LookupFn _sel = Dlsym.Function<LookupFn>(LibObjC, "sel_registerName");
    private static readonly MsgSendFn _send = Dlsym.Function<MsgSendFn>(LibObjC, "objc_msgSend");
    private static readonly MsgSendPtrFn _sendPtr = Dlsym.Function<MsgSendPtrFn>(LibObjC, "objc_msgSend");
    private static readonly MsgSendBoolFn _sendBool = Dlsym.Function<MsgSendBoolFn>(LibObjC, "objc_msgSend");

    private readonly IOSurfaceGlRenderTarget _target;
    private nint _view;
    private nint _layer;
    private bool _released;

    public IOSurfacePresenter(IOSurfaceGlRenderTarget target) => _target = target;

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        // AppKit is loaded so that NSView is known to the runtime.
        _ = Dlsym.Address(AppKit, "NSApp");

        _view = _send(_send(_getClass("NSView"), _sel("alloc")), _sel("init"));
        _sendBool(_view, _sel("setWantsLayer:"), true);
        _layer = _send(_view, _sel("layer"));

        // The new view shows the frame already on screen elsewhere.
        _target.RequestRepublish();
        return new PlatformHandle(_view, "NSView");
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        _layer = nint.Zero;
        _send(control.Handle, _sel("release"));
        _view = nint.Zero;
    }

    /// <summary>
    /// Shows <paramref name="buffer"/>: its IOSurface becomes the layer's contents. Gives the ticks
    /// the hand-over took, or -1 when this presenter has no layer (not attached yet, or released).
    /// </summary>
    public Task<long> PublishAsync(IOSurfaceGlRenderTarget.Buffer buffer)
    {
        if (_released || _layer == nint.Zero || buffer.SurfaceRef == nint.Zero)
            return Task.FromResult(-1L);

        long begin = Stopwatch.GetTimestamp();
        nint transaction = _getClass("CATransaction");
        _send(transaction, _sel("begin"));
        // No implicit fade between frames.
        _sendBool(transaction, _sel("setDisableActions:"), true);
        _sendPtr(_layer, _sel("setContents:"), buffer.SurfaceRef);
        _send(transaction, _sel("commit"));
        return Task.FromResult(Stopwatch.GetTimestamp() - begin);
    }

    /// <summary>Stops showing frames and lets go of the surface on screen.</summary>
    public void Release()
    {
        _released = true;
        if (_layer != nint.Zero)
            _sendPtr(_layer, _sel("setContents:"), nint.Zero);
    }
}
