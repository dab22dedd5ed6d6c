/*
 * Cdecl signature for a native callback taking a single opaque context pointer.
 */
using System.Runtime.InteropServices;

namespace OblaRo.Media;

[UnmanagedFunctionPointer( CallingConvention.Cdecl )]
internal delegate void MpvWakeupCallback( nint ctx );
