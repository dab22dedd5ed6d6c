/*
 * Mirrors a native mpv log message record; the three pointer fields reference unmanaged C strings.
 */
using System.Runtime.InteropServices;

namespace OblaRo.Media;

[StructLayout(LayoutKind.Sequential)]
public struct MpvEventLogMessage
{
    public nint Prefix;
    public nint Level;
    public nint Text;

    [MarshalAs( UnmanagedType.I4 )]
    public int LogLevel;
}
