/*
 * One native mpv render parameter: a type tag plus an untyped data pointer.
 */
using System.Runtime.InteropServices;

namespace OblaRo.Media;

[StructLayout(LayoutKind.Sequential)]
internal struct MpvRenderParam
{
    public MpvRenderParamType Type;
    public unsafe void*       Data;
}
