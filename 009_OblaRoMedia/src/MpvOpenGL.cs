/*
 * Declares sequentially laid out OpenGL interop types for mpv's render API: a target framebuffer
 * description, and a function-lookup callback paired with its opaque context.
 */
using System.Runtime.InteropServices;

namespace OblaRo.Media;

[StructLayout(LayoutKind.Sequential)]
internal struct MpvOpenGlFbo
{
    public int Fbo;
    public int Width;

    public int Height;

    public int InternalFormat;
}

[UnmanagedFunctionPointer( CallingConvention.Cdecl )]
internal unsafe delegate nint MpvOpenGlGetProcAddress( nint ctx, byte* name );

[StructLayout(LayoutKind.Sequential)]
internal struct MpvOpenGlInitParams
{
    /// <summary>
    /// Holds a native function pointer rather than a managed delegate.
    /// </summary>
    public nint GetProcAddress;
    public nint GetProcAddressCtx;
}
