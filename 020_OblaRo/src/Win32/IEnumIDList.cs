using System.Runtime.InteropServices;

namespace OblaRo.Win32;

/// <summary>
///   The enumerator IShellFolder.EnumObjects gives; only its first slot, Next, is called.
/// </summary>
[ComImport, Guid("000214F2-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IEnumIDList
{
	[PreserveSig]
	int Next(uint celt, out nint rgelt, out int pceltFetched);
}
