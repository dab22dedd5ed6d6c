namespace OblaRo.Interop;

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

// sysctlbyname wrapper for kernel-state + hardware-capability queries.
//
// Threading: callable from any thread. No internal locking.
internal static class Sysctl
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int SysctlByNameDelegate(
        string name, IntPtr oldp, ref nuint oldlenp, IntPtr newp, nuint newlen);

    /// <summary>
    /// Lazy so that a missing symbol surfaces as a caught failure inside the Try methods.
    /// </summary>
    private static readonly Lazy<SysctlByNameDelegate> _sysctlbyname = new(() =>
        Dlsym.Function<SysctlByNameDelegate>("libSystem.dylib", "sysctlbyname"));

    // ---- Integer scalars ----

    // Read a 32-bit-or-64-bit sysctl. We allocate 8 bytes and read by the
    // length the kernel reports (4 or 8); any other length fails.
    public static bool TryGetInt64(string name, out long value)
    {
        value = 0;
        var buffer = Marshal.AllocHGlobal(8);

        try
        {

            // Cleared so a 4-byte result is not mixed with stale upper bytes.
            Marshal.WriteInt64(buffer, 0);
            // In/out: capacity on entry, bytes written on return.
            var oldlen = (nuint)8;

            var result = _sysctlbyname.Value(name, buffer, ref oldlen, IntPtr.Zero, (nuint)0);

            if (result != 0)
            {
                return false;
            }

            switch (oldlen)
            {
                case 4: value = Marshal.ReadInt32(buffer); return true;
                case 8: value = Marshal.ReadInt64(buffer); return true;
                // Lengths other than 4 or 8 are rejected rather than guessed at.
                default: return false;
            }
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    // Same as TryGetInt64 but returns int? - handy for hw.physicalcpu /
    // hw.logicalcpu which fit comfortably in int.
    public static int? GetInt32(string name) => TryGetInt64(name, out var value)
        && value is >= int.MinValue and <= int.MaxValue ? (int?)value : null;

    // ---- String values ----
    //
    // hw.machine returns "arm64" / "x86_64"; hw.model returns the model
    // identifier string; kern.hostname returns the local hostname. We read
    // as UTF-8 since the hostname can include non-ASCII characters.
    public static bool TryGetString(string name, out string value)
    {
        value = null;
        var sizeProbe = (nuint)0;

        // First call: NULL buffer, get the kernel's known length.
        var lenResult = unchecked((int)_sysctlbyname.Value(name, IntPtr.Zero, ref sizeProbe, IntPtr.Zero, (nuint)0));

        // A zero length cannot hold data, and lengths above int.MaxValue cannot be sized as a
        // managed array.
        if (lenResult != 0 || sizeProbe == 0 || sizeProbe > int.MaxValue)
        {
            return false;
        }

        var buffer = Marshal.AllocHGlobal((IntPtr)(long)sizeProbe);

        try
        {

            // sizeProbe is updated to the length actually written, which may differ from the
            // probe.
            var dataResult = _sysctlbyname.Value(name, buffer, ref sizeProbe, IntPtr.Zero, (nuint)0);

            if (dataResult != 0)
            {
                return false;
            }

            // Copy out the returned bytes as a null-terminated UTF-8 string.
            var bytes = new byte[(int)sizeProbe];
            Marshal.Copy(buffer, bytes, 0, (int)sizeProbe);
            // Stops at the first NUL byte; with no terminator, the whole buffer is decoded.
            var nullIndex = Array.IndexOf(bytes, (byte)0);
            value = Encoding.UTF8.GetString(bytes, 0, nullIndex >= 0 ? nullIndex : bytes.Length);
            return true;
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    // The raw bytes of a sysctl (a struct such as vm.swapusage), sized by the kernel's own length.
    public static bool TryGetBytes(string name, out byte[] value)
    {
        value = null;
        var size = (nuint)0;

        try
        {
            if (_sysctlbyname.Value(name, IntPtr.Zero, ref size, IntPtr.Zero, (nuint)0) != 0 || size == 0 || size > int.MaxValue)
            {
                return false;
            }

            var buffer = Marshal.AllocHGlobal((IntPtr)(long)size);
            try
            {
                if (_sysctlbyname.Value(name, buffer, ref size, IntPtr.Zero, (nuint)0) != 0)
                {
                    return false;
                }

                value = new byte[(int)size];
                Marshal.Copy(buffer, value, 0, (int)size);
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch (EntryPointNotFoundException)
        {
            return false;
        }
    }

    // String version that returns null on failure.
    public static string GetString(string name) => TryGetString(name, out var value) ? value : null;
}
