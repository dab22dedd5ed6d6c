namespace OblaRo.Interop;

using System;
using System.Runtime.InteropServices;

/// <summary>
/// Native bindings for the macOS OpenGL framework (CGL), resolved at runtime
/// through <see cref="Dlsym"/>. Used to zero-copy-upload an IOSurface into a GL
/// texture via <c>CGLTexImageIOSurface2D</c>.
/// </summary>
internal static class CGL
{
    private const string Lib = "/System/Library/Frameworks/OpenGL.framework/OpenGL";

    /// <summary><c>GL_TEXTURE_RECTANGLE</c> - the non-power-of-two 2D texture target CGLTexImageIOSurface2D requires.</summary>
    public const uint TextureRectangle = 0x84F5;
    /// <summary><c>GL_RGBA8</c> - sized internal format, stored as 8-bit RGBA.</summary>
    public const uint Rgba8 = 0x8058;
    /// <summary><c>GL_BGRA</c> - the BGRA pixel format of the surface.</summary>
    public const uint Bgra = 0x80E1;
    /// <summary><c>GL_UNSIGNED_INT_8_8_8_8_REV</c> - matches BGRA's byte-swapped 32-bit layout.</summary>
    public const uint UnsignedInt8888Rev = 0x8367;

    /// <summary>CGLGetCurrentContext - the GL context that must be current on this thread to upload + use a texture.</summary>
    public static nint GetCurrentContext() => _getCurrentContext();

    /// <summary>
    /// Resolved once at type initialization, so a missing symbol fails the first use of CGL rather
    /// than each call.
    /// </summary>
    private static readonly GetCurrentContextFn _getCurrentContext = Dlsym.Function<GetCurrentContextFn>(
        Lib,
        "CGLGetCurrentContext");

    /// <summary>
    /// CGLTexImageIOSurface2D - zero-copy bind an IOSurface's pixels to the given
    /// context's texture.
    /// </summary>
    public static void TexImageIOSurface2D(nint context, int width, int height, nint surface)
    {
        // plane 0: the surface is bound as a single plane.
        var error = _texImageIOSurface2D(context, TextureRectangle, Rgba8, width, height, Bgra, UnsignedInt8888Rev, surface, 0);

        // CGL returns 0 on success; any other value is a CGLError code that CGLErrorString turns
        // into text.
        if (error != 0)
        {
            var ptr = _errorString(error);
            // Falls back to the numeric code when CGLErrorString returns no string.
            var msg = Marshal.PtrToStringAnsi(ptr) ?? error.ToString();
            throw new InvalidOperationException($"CGLTexImageIOSurface2D failed: {msg} ({error}).");
        }
    }

    private static readonly TexImageIOSurface2DFn _texImageIOSurface2D = Dlsym.Function<TexImageIOSurface2DFn>(
        Lib,
        "CGLTexImageIOSurface2D");

    private static readonly ErrorStringFn _errorString = Dlsym.Function<ErrorStringFn>(
        Lib,
        "CGLErrorString");

    private delegate nint GetCurrentContextFn();

    /// <summary>
    /// Parameter order and widths must match the native CGLTexImageIOSurface2D signature exactly,
    /// since the delegate is bound by symbol name with no checking.
    /// </summary>
    private delegate int TexImageIOSurface2DFn(
        nint context,
        uint target,
        uint internalFormat,
        int width,
        int height,
        uint format,
        uint type,
        nint /* IOSurfaceRef */ surface,
        uint plane);

    /// <summary>
    /// The returned pointer is a static native string and is read, not freed.
    /// </summary>
    private delegate nint ErrorStringFn(int error);

}
