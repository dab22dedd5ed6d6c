/*
 * On macOS, AvalonEdit's native lookups for three Windows system DLL names are sent to a stub
 * dylib in the app's base directory, and IME support is turned off in each editor.
 * EnsureInitialized installs the resolver at most once, and Configure runs per editor.
 */
using ICSharpCode.AvalonEdit;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace OblaRo.Views.Plugins
{
	public static class AvalonEditXpfSupport
	{
		private static bool _isInitialized;
		private static nint _stubHandle;

		public static void EnsureInitialized()
		{
			// Off macOS the flag is still set, so later calls return at once and no resolver is
			// installed.
			if (_isInitialized || !Globals.IsPlatformRuntimeMacOs)
			{
				_isInitialized = true;
				return;
			}

			_isInitialized = true;
			NativeLibrary.SetDllImportResolver(
				typeof(TextEditor).Assembly,
				ResolveWin32Stub
			);
		}

		public static void Configure(TextEditor editor)
		{
			if (!Globals.IsPlatformRuntimeMacOs)
				return;

			// Turn IME support off on macOS and fall back to regular key handling.
			editor.Options.EnableImeSupport = false;
		}

		private static nint ResolveWin32Stub(
			string libraryName,
			Assembly assembly,
			DllImportSearchPath? searchPath
		)
		{
			// Returning zero for any other name leaves the runtime's default probing in charge.
			if (libraryName is not ("user32.dll" or "imm32.dll" or "msctf.dll"))
				return IntPtr.Zero;

			// The stub loads on the first matching lookup and the handle is cached; if loading
			// fails the handle stays zero, so the next matching lookup tries again.
			if (_stubHandle == IntPtr.Zero)
				NativeLibrary.TryLoad(
					Path.Combine(AppContext.BaseDirectory, "liboncue-win32-stub.dylib"),
					out _stubHandle
				);

			return _stubHandle;
		}
	}
}
