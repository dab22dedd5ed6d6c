/*
 * Replaces the NSCursor set implementation in the running process with SwizzledSet, so that
 * setting a cursor whose image size, rounded to whole points, matches a registered key sets a
 * prebuilt native cursor instead. Callers first call TryClaimDimensions to reserve a free
 * width/height near a base size, then call Register with PNG bytes to build the NSCursor stored
 * under that key. EnsureInitialized loads the Objective-C runtime, resolves classes and selectors,
 * and installs the replacement on first use. _cursors and _order are shared with the native set
 * path under _gate, and entries are evicted oldest-claim-first once over the cap.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace OblaRo.MacOs;

/// <summary>
///     After WPF installs its cursor, swaps <c>-[NSCursor set]</c> for a variant that can substitute
///     our own larger cursor registered under the same image dimensions. Cursors whose dimensions
///     have no registered substitute pass through unchanged.
/// </summary>
internal static class MacCursorEnhancer
{
    /// <summary>
    /// Each axis may grow by 0 to 15 over its base, giving 256 candidate sizes per claim.
    /// </summary>
    private const int MaxPad = 16;
    /// <summary>
    /// Cap on stored keys, counting claims that have no cursor yet.
    /// </summary>
    private const int MaxCursors = 128;

    /// <summary>
    /// Appends a timestamped line to a log in the temp folder; any I/O failure is swallowed, so
    /// tracing cannot throw into callers or into the native set path.
    /// </summary>
    internal static void Trace(string message)
    {
        try { File.AppendAllText(TracePath, $"[{DateTime.Now:HH:mm:ss.fff}] {message}{Environment.NewLine}"); }
        catch { }
    }

    /// <summary>
    /// Guards _cursors, _order and the initialization flags; SwizzledSet takes it on every cursor
    /// set, so it is held only briefly.
    /// </summary>
    private static readonly object _gate = new();

    /// <summary>
    /// Maps claimed dimensions to an owned native NSCursor, or to zero while claimed but not yet
    /// registered.
    /// </summary>
    private static readonly Dictionary<DimsKey, nint> _cursors = new();
    /// <summary>
    /// Claim order for EvictOverCap; holds the same keys as _cursors.
    /// </summary>
    private static readonly List<DimsKey> _order = [];

    private static readonly string TracePath = Path.Combine(Path.GetTempPath(), "OblaRo.CursorEnhancer.log");

    /// <summary>
    /// Set on the first attempt whatever its result, so a failed initialization is not retried.
    /// </summary>
    private static bool _initializeAttempted;
    private static bool _available;
    /// <summary>
    /// Limits set-call tracing to the first 40 calls; it is read and incremented outside the lock.
    /// </summary>
    private static int _traceSetCalls;

    /// <summary>
    /// Each of these delegates wraps objc_msgSend with a different argument or return shape.
    /// </summary>
    private static MsgSendDelegate _msgSend;
    private static MsgSendIntPtrDelegate _msgSend_intptr;
    private static MsgSendBytesDelegate _msgSend_bytes;
    private static MsgSendSizeDelegate _msgSend_size;
    private static MsgSendPointDelegate _msgSend_intptr_point;
    private static MsgSendReturnSizeDelegate _msgSend_ret_size;
    /// <summary>
    /// Keeps the delegate whose function pointer is installed as the native implementation
    /// reachable, so the GC cannot collect it while native code may call it.
    /// </summary>
    private static SetImp _swizzledSetAnchor;
    /// <summary>
    /// Previous implementation, called for both passthrough and substitution.
    /// </summary>
    private static SetImp _originalSet;

    private static nint _clsCursor;
    private static nint _clsImage;
    private static nint _clsData;
    private static nint _selAlloc;
    private static nint _selRelease;
    private static nint _selImage;
    private static nint _selSize;
    private static nint _selSetSize;
    private static nint _selInitWithBytes;
    private static nint _selInitWithData;
    private static nint _selInitWithImage;
    private static nint _selRepresentations;
    private static nint _selFirstObject;

    /// <summary>
    /// Scans row by row for an unclaimed size: for base 32x32, attempt 0 gives 32x32, attempt 1
    /// gives 33x32 and attempt 16 gives 32x33. Sizes over 255 are skipped. On failure, or off
    /// macOS, or if initialization failed, it returns false with the out values left at the base
    /// size.
    /// </summary>
    public static bool TryClaimDimensions(int baseWidth, int baseHeight, out int width, out int height)
    {
        width = baseWidth;
        height = baseHeight;
        if (!Globals.Platform.Runtime.IsMacOs || !EnsureInitialized()) return false;

        lock (_gate)
        {
            for (var attempt = 0; attempt < MaxPad * MaxPad; attempt++)
            {
                var w = baseWidth + attempt % MaxPad;
                var h = baseHeight + attempt / MaxPad;
                if (w > byte.MaxValue || h > byte.MaxValue) continue;
                var key = new DimsKey(w, h);
                if (_cursors.ContainsKey(key)) continue;
                // A zero value marks the key reserved; SwizzledSet treats zero as no substitute.
                _cursors.Add(key, nint.Zero);
                _order.Add(key);
                // The new key sits at the end of _order, so eviction removes older claims first.
                EvictOverCap();
                width = w;
                height = h;
                Trace($"claimed {w}x{h} (base {baseWidth}x{baseHeight})");
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds NSData from the PNG, an NSImage from the data, gives it the nominal point size, and
    /// creates an NSCursor with the hotspot. It does nothing unless initialization succeeded, and
    /// drops the cursor if its key is not claimed.
    /// </summary>
    public static void Register(int width, int height, byte[] png, double nominalWidth, double nominalHeight, double hotspotX, double hotspotY)
    {
        if (!_available) return;

        nint cursor;
        try
        {
            var data = _msgSend_bytes(_msgSend(_clsData, _selAlloc), _selInitWithBytes, png, (nuint)png.Length);
            if (data == nint.Zero) return;

            var image = _msgSend_intptr(_msgSend(_clsImage, _selAlloc), _selInitWithData, data);
            // Drops this code's alloc/init reference to the data once the image has been created
            // from it.
            _msgSend(data, _selRelease);
            if (image == nint.Zero) return;

            var representation = _msgSend(_msgSend(image, _selRepresentations), _selFirstObject);
            if (representation != nint.Zero)
                _msgSend_size(representation, _selSetSize, new NSSize(nominalWidth, nominalHeight));
            _msgSend_size(image, _selSetSize, new NSSize(nominalWidth, nominalHeight));

            cursor = _msgSend_intptr_point(_msgSend(_clsCursor, _selAlloc), _selInitWithImage, image, new NSPoint(hotspotX, hotspotY));
            _msgSend(image, _selRelease);
        }
        catch (Exception ex)
        {
            Trace("native cursor build failed: " + ex);
            return;
        }

        // A nil cursor is logged and not stored, so the key stays reserved with zero.
        if (cursor == nint.Zero)
        {
            Trace($"native cursor build produced nil for {width}x{height}");
            return;
        }

        Trace($"registered {width}x{height} -> nominal {nominalWidth:F1}x{nominalHeight:F1}pt, " + $"hotspot ({hotspotX:F1}, {hotspotY:F1}), png {png.Length} bytes");

        // Only a still-claimed key takes the cursor; re-registering releases the earlier one. If
        // the key was evicted or never claimed, the new cursor is released at once, so it is
        // neither leaked nor stored.
        lock (_gate)
        {
            var key = new DimsKey(width, height);
            if (_cursors.TryGetValue(key, out var previous))
            {
                if (previous != nint.Zero) _msgSend(previous, _selRelease);
                _cursors[key] = cursor;
            }
            else
            {
                _msgSend(cursor, _selRelease);
            }
        }
    }

    /// <summary>
    /// Called only with _gate held, from TryClaimDimensions.
    /// </summary>
    private static void EvictOverCap()
    {
        // Order is insertion order, so the oldest key leaves first. Claimed-but-not-yet-built
        // entries count against the cap so the set stays bounded even before rasterization lands.
        while (_order.Count > MaxCursors)
        {
            var key = _order[0];
            _order.RemoveAt(0);
            if (_cursors.Remove(key, out var cursor) && cursor != nint.Zero)
                _msgSend(cursor, _selRelease);
        }
    }

    /// <summary>
    /// Runs once under _gate; later calls return the cached result.
    /// </summary>
    private static bool EnsureInitialized()
    {
        lock (_gate)
        {
            if (_initializeAttempted) return _available;
            _initializeAttempted = true;

            try
            {
                var objc = NativeLibrary.Load("/usr/lib/libobjc.dylib");
                var objcGetClass = Bind<GetClassDelegate>(objc, "objc_getClass");
                // sel_registerName has the same string-to-pointer shape as objc_getClass, so it
                // reuses that delegate type.
                var selRegister = Bind<GetClassDelegate>(objc, "sel_registerName");
                var classGetInstanceMethod = Bind<TwoPtrDelegate>(objc, "class_getInstanceMethod");
                var methodSetImplementation = Bind<TwoPtrDelegate>(objc, "method_setImplementation");

                var msgSend = NativeLibrary.GetExport(objc, "objc_msgSend");
                // One export cast to several delegate types, each fixing how arguments and the
                // return value are marshalled for one call shape.
                _msgSend = Marshal.GetDelegateForFunctionPointer<MsgSendDelegate>(msgSend);
                _msgSend_intptr = Marshal.GetDelegateForFunctionPointer<MsgSendIntPtrDelegate>(msgSend);
                _msgSend_bytes = Marshal.GetDelegateForFunctionPointer<MsgSendBytesDelegate>(msgSend);
                _msgSend_size = Marshal.GetDelegateForFunctionPointer<MsgSendSizeDelegate>(msgSend);
                _msgSend_intptr_point = Marshal.GetDelegateForFunctionPointer<MsgSendPointDelegate>(msgSend);
                _msgSend_ret_size = Marshal.GetDelegateForFunctionPointer<MsgSendReturnSizeDelegate>(msgSend);

                _clsCursor = objcGetClass("NSCursor");
                _clsImage = objcGetClass("NSImage");
                _clsData = objcGetClass("NSData");
                _selAlloc = selRegister("alloc");
                _selRelease = selRegister("release");
                _selImage = selRegister("image");
                _selSize = selRegister("size");
                _selSetSize = selRegister("setSize:");
                _selInitWithBytes = selRegister("initWithBytes:length:");
                _selInitWithData = selRegister("initWithData:");
                _selInitWithImage = selRegister("initWithImage:hotSpot:");
                _selRepresentations = selRegister("representations");
                _selFirstObject = selRegister("firstObject");

                var selSet = selRegister("set");
                var originalSetMethod = classGetInstanceMethod(_clsCursor, selSet);
                // Returns before any replacement if a class or the set method is missing, leaving
                // the stock behaviour in place.
                if (_clsCursor == nint.Zero || _clsImage == nint.Zero || _clsData == nint.Zero || originalSetMethod == nint.Zero)
                {
                    Trace("unavailable: AppKit classes or -[NSCursor set] not resolved");
                    return false;
                }

                // Stored in a static field before its pointer is taken, so the delegate stays
                // alive as long as native code can call it.
                _swizzledSetAnchor = SwizzledSet;
                // method_setImplementation returns the previous implementation, which is needed to
                // forward every call.
                var originalSet = methodSetImplementation(originalSetMethod, Marshal.GetFunctionPointerForDelegate(_swizzledSetAnchor));
                if (originalSet == nint.Zero)
                {
                    Trace("unavailable: method_setImplementation returned null");
                    return false;
                }

                _originalSet = Marshal.GetDelegateForFunctionPointer<SetImp>(originalSet);

                // Restore the stock method before the CLR goes away, so nothing ever dispatches
                // into freed managed delegates.
                var setMethod = originalSetMethod;
                var setImpFn = methodSetImplementation;
                var originalImp = originalSet;
                AppDomain.CurrentDomain.ProcessExit += (_, _) =>
                {
                    try { setImpFn(setMethod, originalImp); }
                    catch { }
                };

                _available = true;
                Trace("NSCursor.set swizzle installed");
                return true;
            }
            catch (Exception ex)
            {
                Trace("unavailable: " + ex);
                _available = false;
                return false;
            }
        }
    }

    private static T Bind<T>(nint library, string export) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, export));

    // ------------------------------------------------------------------ swizzled set

    private static void SwizzledSet(nint self, nint sel)
    {
        // Called natively on each cursor set. Any exception is swallowed and falls through to the
        // original, so a cursor is still set. Example: an image of 32.4x31.6 rounds to key 32x32.
        try
        {
            var image = _msgSend(self, _selImage);
            if (image != nint.Zero)
            {
                var size = _msgSend_ret_size(image, _selSize);
                nint substitute;
                lock (_gate)
                {
                    _cursors.TryGetValue(new DimsKey((int)Math.Round(size.Width), (int)Math.Round(size.Height)), out substitute);
                }

                // A zero entry, a missing key, or a substitute that is already the receiver all
                // pass through.
                var swap = substitute != nint.Zero && substitute != self;
                if (_traceSetCalls < 40)
                {
                    _traceSetCalls++;
                    Trace($"set: image {size.Width:F1}x{size.Height:F1} -> " + (swap ? "SUBSTITUTED" : "passthrough"));
                }

                if (swap)
                {
                    // Forwards to the stock implementation with the substitute as receiver and the
                    // original selector.
                    _originalSet(substitute, sel);
                    return;
                }
            }
        }
        catch { }

        _originalSet(self, sel);
    }

    /// <summary>
    /// Value equality on width and height makes it usable as the dictionary key.
    /// </summary>
    private readonly record struct DimsKey(int Width, int Height);

    /// <summary>
    /// Matches an Objective-C method implementation: receiver, then selector.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SetImp(nint self, nint sel);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint GetClassDelegate(string name);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint MsgSendDelegate(nint receiver, nint sel);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint MsgSendIntPtrDelegate(nint receiver, nint sel, nint arg);

    /// <summary>
    /// The byte array is passed to native code as a pointer to its contents for the length of the
    /// call.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint MsgSendBytesDelegate(nint receiver, nint sel, byte[] bytes, nuint length);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint MsgSendSizeDelegate(nint receiver, nint sel, NSSize size);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint MsgSendPointDelegate(nint receiver, nint sel, nint arg, NSPoint point);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate NSSize MsgSendReturnSizeDelegate(nint receiver, nint sel);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint TwoPtrDelegate(nint a, nint b);

    /// <summary>
    /// Two doubles, matching the layout of NSSize, whose fields are 64-bit on 64-bit macOS; NSPoint
    /// below follows the same pattern.
    /// </summary>
    private readonly struct NSSize
    {
        public readonly double Width;
        public readonly double Height;

        public NSSize(double width, double height)
        {
            Width = width;
            Height = height;
        }
    }

    private readonly struct NSPoint
    {
        public readonly double X;
        public readonly double Y;

        public NSPoint(double x, double y)
        {
            X = x;
            Y = y;
        }
    }
}
