/*
 * Mirrors a native mpv event record in sequential layout so unmanaged pointers can be marshalled
 * into it.
 */
using System.Runtime.InteropServices;

namespace OblaRo.Media;

[StructLayout(LayoutKind.Sequential)]
public struct MpvEvent
{
    public MpvEventId EventId;
    public int        Error;
    public ulong      ReplyUserData;
    public nint       Data;
}
