using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace OblaRo.Interop;

/// <summary>
/// Resolves entry points and data symbols of the system frameworks at run time: each library is
/// loaded once by its path or name, and a symbol that can't be found throws when it is resolved.
/// </summary>
internal static class Dlsym
{
   static readonly ConcurrentDictionary<string, nint> _libraries = new();

   /// <summary>The exported function, as a delegate of type <typeparamref name="T"/>.</summary>
   public static T Function<T>(string library, string symbol) where T : Delegate
      => Marshal.GetDelegateForFunctionPointer<T>(Address(library, symbol));

   /// <summary>The address of the exported symbol.</summary>
   public static nint Address(string library, string symbol)
      => NativeLibrary.GetExport(_libraries.GetOrAdd(library, NativeLibrary.Load), symbol);

   /// <summary>The pointer-sized value the exported symbol holds (a framework constant such as a CFString key).</summary>
   public static nint Constant(string library, string symbol)
      => Marshal.ReadIntPtr(Address(library, symbol));
}
