/*
 * Cdecl signature for a native callback whose only argument is an opaque context pointer.
 */
using System.Runtime.InteropServices;

namespace OblaRo.Media;

[UnmanagedFunctionPointer( CallingConvention.Cdecl )]
internal delegate void MpvRenderUpdateCallback( nint ctx );
