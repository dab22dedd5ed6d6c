// Stand-in for CynoNor XPF (not served here): the libraries whose Win32 calls XPF's shim serves.
// The shim's native side is not rebuilt: the stand-in keeps the list of registered assemblies.
using System.Reflection;

namespace CynoNor.Xpf.WinApiShim;

public static class WinApiShimSetup
{
	private static readonly List<Assembly> _libraries = [];

	/// <summary>The assemblies registered so far, each once.</summary>
	public static IReadOnlyList<Assembly> Libraries
	{
		get
		{
			lock (_libraries)
				return _libraries.ToArray();
		}
	}

	public static void AddLibrary(Assembly assembly)
	{
		ArgumentNullException.ThrowIfNull(assembly);
		lock (_libraries)
		{
			if (!_libraries.Contains(assembly))
				_libraries.Add(assembly);
		}
	}
}
