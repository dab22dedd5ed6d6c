/*
 * Creates single-plane BGRA IOSurfaces and copies their pixels into managed memory, using
 * IOSurface functions and key constants resolved through Dlsym. CreateBgra packs width, height,
 * element size and pixel format into a CoreFoundation dictionary and returns a surface that the
 * caller owns. The size getters read a surface's geometry. CopyPixels locks a surface read-only,
 * copies it row by row into a packed buffer and unlocks it.
 */
using System;

namespace OblaRo.Interop;

/// <summary>
/// Bindings to IOSurface, the GPU-shareable pixel buffer.
/// </summary>
internal static class IOSurface
{
    private const string Lib = "/System/Library/Frameworks/IOSurface.framework/IOSurface";

    /// <summary>FourCC 'BGRA'.</summary>
    public const int PixelFormatBgra = 1111970369;

    /// <summary><c>kIOSurfaceLockReadOnly</c>.</summary>
    public const uint LockReadOnly = 1;

    /// <summary>
    /// These are resolved eagerly by the static initializer, so a failed lookup makes the first use
    /// of the class as a whole fail.
    /// </summary>
    private static readonly CreateFn _create = Dlsym.Function<CreateFn>(Lib, "IOSurfaceCreate");
    private static readonly GetSizeFn _getWidth = Dlsym.Function<GetSizeFn>(Lib, "IOSurfaceGetWidth");
    private static readonly GetSizeFn _getHeight = Dlsym.Function<GetSizeFn>(Lib, "IOSurfaceGetHeight");
    private static readonly GetSizeFn _getBytesPerRow = Dlsym.Function<GetSizeFn>(Lib, "IOSurfaceGetBytesPerRow");
    private static readonly GetSizeFn _getAllocSize = Dlsym.Function<GetSizeFn>(Lib, "IOSurfaceGetAllocSize");
    private static readonly GetIdFn _getId = Dlsym.Function<GetIdFn>(Lib, "IOSurfaceGetID");
    private static readonly LockFn _lock = Dlsym.Function<LockFn>(Lib, "IOSurfaceLock");
    private static readonly LockFn _unlock = Dlsym.Function<LockFn>(Lib, "IOSurfaceUnlock");
    private static readonly GetBaseAddressFn _getBaseAddress = Dlsym.Function<GetBaseAddressFn>(Lib, "IOSurfaceGetBaseAddress");

    private static readonly nint kIOSurfaceWidth = Dlsym.Constant(Lib, "kIOSurfaceWidth");
    private static readonly nint kIOSurfaceHeight = Dlsym.Constant(Lib, "kIOSurfaceHeight");
    private static readonly nint kIOSurfaceBytesPerElement = Dlsym.Constant(Lib, "kIOSurfaceBytesPerElement");
    private static readonly nint kIOSurfacePixelFormat = Dlsym.Constant(Lib, "kIOSurfacePixelFormat");

    /// <summary>A single-plane BGRA surface.</summary>
    public static nint CreateBgra(int width, int height)
    {
        // Values are copied into locals because CFNumberCreate takes each one by reference. Four
        // bytes per element matches BGRA.
        var w = width;
        var h = height;
        var bytesPerElement = 4;
        var format = PixelFormatBgra;

        var cfWidth = CF.CFNumberCreate(IntPtr.Zero, CF.kCFNumberIntType, ref w);
        var cfHeight = CF.CFNumberCreate(IntPtr.Zero, CF.kCFNumberIntType, ref h);
        var cfBpe = CF.CFNumberCreate(IntPtr.Zero, CF.kCFNumberIntType, ref bytesPerElement);
        var cfFormat = CF.CFNumberCreate(IntPtr.Zero, CF.kCFNumberIntType, ref format);

        var keys = new[] { kIOSurfaceWidth, kIOSurfaceHeight, kIOSurfaceBytesPerElement, kIOSurfacePixelFormat };
        var values = new[] { cfWidth, cfHeight, cfBpe, cfFormat };

        // With the CFType callbacks the dictionary retains its keys and values, so the numbers can
        // be released in the finally below.
        var properties = CF.CFDictionaryCreate(
            IntPtr.Zero,
            keys,
            values,
            keys.Length,
            CF.kCFTypeDictionaryKeyCallBacks,
            CF.kCFTypeDictionaryValueCallBacks);

        try
        {
            var surface = _create(properties);
            if (surface == IntPtr.Zero)
            {
                throw new InvalidOperationException($"IOSurfaceCreate failed for a {width}x{height} BGRA surface.");
            }

            return surface;
        }
        finally
        {
            // This runs whether creation succeeds or throws. The key constants belong to the
            // framework and are not released.
            CF.CFRelease(properties);
            foreach (var value in values)
            {
                CF.CFRelease(value);
            }
        }
    }

    public static int GetWidth(nint surface) => (int)_getWidth(surface);
    public static int GetHeight(nint surface) => (int)_getHeight(surface);
    public static int GetBytesPerRow(nint surface) => (int)_getBytesPerRow(surface);
    public static long GetAllocSize(nint surface) => (long)_getAllocSize(surface);
    public static uint GetId(nint surface) => _getId(surface);

    /// <summary>
    /// Tightly packed copy of a single-plane surface: <paramref name="rowBytes"/> per row, which the
    /// caller derives from the surface's pixel format. The surface's own stride may be wider than a
    /// packed row, so each row is read at the stride and written at <paramref name="rowBytes"/>.
    /// </summary>
    public static unsafe void CopyPixels(nint surface, Span<byte> destination, int rowBytes)
    {
        // A nonzero status throws before any pixel is read, so unlock is reached only after a
        // successful lock.
        var status = _lock(surface, LockReadOnly, IntPtr.Zero);
        if (status != 0)
        {
            throw new InvalidOperationException($"IOSurfaceLock failed ({status}).");
        }

        try
        {
            var height = GetHeight(surface);
            var stride = GetBytesPerRow(surface);
            // At most one stride is copied per row, so a rowBytes wider than the stride leaves the
            // tail of each destination row untouched.
            var rowLength = Math.Min(rowBytes, stride);
            // The product is computed in long so it cannot overflow. For example, rowBytes 400 and
            // height 2 need 800 bytes.
            if (destination.Length < (long)rowBytes * height)
            {
                throw new ArgumentException("The destination is smaller than the surface.", nameof(destination));
            }

            var source = (byte*)_getBaseAddress(surface);
            for (var row = 0; row < height; row++)
            {
                // The source offset is widened to nint before multiplying. With stride 448 and
                // rowBytes 400, row 1 is read from byte 448 and written at byte 400, which drops
                // the 48 padding bytes.
                new ReadOnlySpan<byte>(source + ((nint)row * stride), rowLength)
                    .CopyTo(destination.Slice(row * rowBytes, rowLength));
            }
        }
        finally
        {
            // Uses the same read-only option as the lock, and runs even when the size check
            // throws.
            _unlock(surface, LockReadOnly, IntPtr.Zero);
        }
    }

    private delegate nint CreateFn(nint properties);

    private delegate nuint GetSizeFn(nint surface);

    private delegate uint GetIdFn(nint surface);

    private delegate int LockFn(nint surface, uint options, nint seed);

    private delegate nint GetBaseAddressFn(nint surface);
}
