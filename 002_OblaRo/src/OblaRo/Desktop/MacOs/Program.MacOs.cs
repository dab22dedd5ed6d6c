/*
 * Gives managed code a way to call the Objective-C runtime in libobjc, and starts the desktop app.
 * MacInteropHelper declares the runtime's class and selector lookups, class-building calls and
 * many typed bindings of objc_msgSend. Its helpers that return structs choose between objc_msgSend
 * and objc_msgSend_stret by process architecture. Main registers several assemblies with
 * WinApiShimSetup, builds and sets up the Avalonia XPF application, and runs App.Main. It then
 * ends the process with _exit, passing Environment.ExitCode.
 */
using System;
using System.Runtime.InteropServices;
using Avalonia;
using CynoNor.Xpf;
using CynoNor.Xpf.WinApiShim;
using GongSolutions.Wpf.DragDrop;
using Infragistics;
using Infragistics.Windows.DockManager;

namespace OblaRo.Desktop.MacOs
{
    static class MacInteropHelper
    {
        /// <summary>
        /// Every DllImport in this class binds to this absolute path of the Objective-C runtime
        /// library.
        /// </summary>
        const string libobjc = "/usr/lib/libobjc.dylib";

        [DllImport(libobjc)]
        public static extern IntPtr objc_getClass(string className);

        [DllImport(libobjc)]
        public static extern IntPtr sel_getUid(string selectorName);

        /// <summary>
        /// objc_msgSend gets called through the target method's own signature, so every overload's
        /// parameter and return types must match the selector exactly.
        /// </summary>
        /// <summary>
        /// The forms that take a UTF-8 literal ("name"u8) for the name or type string.
        /// </summary>
        public static IntPtr objc_getClass(ReadOnlySpan<byte> className) => objc_getClass(System.Text.Encoding.UTF8.GetString(className));
        /// <summary>
        /// Each of these span forms decodes the UTF-8 bytes into a string and forwards to the
        /// string-taking extern of the same name, so both forms reach the same native function.
        /// </summary>
        public static IntPtr sel_getUid(ReadOnlySpan<byte> selectorName) => sel_getUid(System.Text.Encoding.UTF8.GetString(selectorName));
        public static IntPtr sel_registerName(ReadOnlySpan<byte> selectorName) => sel_registerName(System.Text.Encoding.UTF8.GetString(selectorName));
        public static IntPtr objc_allocateClassPair(IntPtr superclass, ReadOnlySpan<byte> name, IntPtr extraBytes) => objc_allocateClassPair(superclass, System.Text.Encoding.UTF8.GetString(name), extraBytes);
        public static bool class_addMethod(IntPtr cls, IntPtr selector, IntPtr imp, ReadOnlySpan<byte> types) => class_addMethod(cls, selector, imp, System.Text.Encoding.UTF8.GetString(types));

        /// <summary>
        /// Every extern below with EntryPoint "objc_msgSend" binds the same native symbol under a
        /// different managed name. The prefix names the return type and the suffix names the
        /// arguments after the selector, so the caller picks the binding whose shape fits the
        /// selector being sent.
        /// </summary>
        [DllImport(libobjc, EntryPoint = "objc_msgSend")]
        public static extern IntPtr intptr_objc_msgSend(IntPtr classOrInstance, IntPtr selector);

        [DllImport(libobjc, EntryPoint = "objc_msgSend")]
        public static extern void objc_msgSend_int(IntPtr classOrInstance, IntPtr selector, int arg);

        [DllImport(libobjc, EntryPoint = "objc_msgSend")]
        public static extern Int64 Int64_objc_msgSend(IntPtr classOrInstance, IntPtr selector);

        [DllImport(libobjc, EntryPoint = "objc_msgSend")]
        public static extern double Double_objc_msgSend(IntPtr classOrInstance, IntPtr selector);

        [DllImport(libobjc, EntryPoint = "objc_msgSend")]
        public static extern void Void_objc_msgSend_Long(IntPtr classOrInstance, IntPtr selector, long arg1);

        [DllImport(libobjc)]
        public static extern IntPtr sel_registerName(string selectorName);

        [DllImport(libobjc)]
        public static extern IntPtr objc_allocateClassPair(IntPtr superclass, string name, IntPtr extraBytes);

        [DllImport(libobjc)]
        public static extern void objc_registerClassPair(IntPtr cls);

        [DllImport(libobjc)]
        public static extern bool class_addMethod(IntPtr cls, IntPtr selector, IntPtr imp, string types);

        [DllImport(libobjc)]
        public static extern IntPtr class_getInstanceMethod(IntPtr cls, IntPtr selector);

        [DllImport(libobjc)]
        public static extern IntPtr method_setImplementation(IntPtr method, IntPtr imp);

        /// <summary>
        /// Fits an Objective-C method that takes only self and _cmd and returns nothing. A delegate
        /// turned into a function pointer for class_addMethod or method_setImplementation has to
        /// stay referenced for as long as the runtime may call it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void VoidImp(IntPtr self, IntPtr cmd);

        [DllImport(libobjc)]
        public static extern IntPtr class_getInstanceVariable(IntPtr cls, string name);

        [DllImport(libobjc)]
        public static extern IntPtr object_getIvar(IntPtr obj, IntPtr ivar);
        [DllImport(libobjc)]
        public static extern IntPtr object_getClass(IntPtr obj);

        [DllImport(libobjc)]
        public static extern IntPtr class_getSuperclass(IntPtr cls);

        [DllImport(libobjc, EntryPoint = "objc_msgSend")]
        public static extern IntPtr intptr_objc_msgSend_long(IntPtr classOrInstance, IntPtr selector, long arg);

        [DllImport(libobjc, EntryPoint = "objc_msgSend")]
        public static extern IntPtr intptr_objc_msgSend_4Double(IntPtr classOrInstance,
            IntPtr selector,
            double arg1,
            double arg2,
            double arg3,
            double arg4);

        [DllImport(libobjc, EntryPoint = "objc_msgSend")]
        public static extern IntPtr intptr_objc_msgSend_utf8(IntPtr classOrInstance, IntPtr selector, [MarshalAs(UnmanagedType.LPUTF8Str)] string arg);

        [DllImport(libobjc, EntryPoint = "objc_msgSend")]
        public static extern void Void_objc_msgSend_4IntPtr(IntPtr classOrInstance, IntPtr selector, IntPtr arg1, IntPtr arg2, IntPtr arg3, IntPtr arg4);

        /// <summary>
        /// Marshals the bool as a single byte instead of the default four-byte form, so the
        /// argument takes the size of an Objective-C BOOL.
        /// </summary>
        [DllImport(libobjc, EntryPoint = "objc_msgSend")]
        public static extern void Void_objc_msgSend_Bool(IntPtr classOrInstance, IntPtr selector, [MarshalAs(UnmanagedType.I1)] bool arg);

        [DllImport(libobjc, EntryPoint = "objc_msgSend")]
        public static extern IntPtr intptr_objc_msgSend_IntPtr(IntPtr classOrInstance, IntPtr selector, IntPtr arg);

        [DllImport(libobjc, EntryPoint = "objc_msgSend")]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool Bool_objc_msgSend_IntPtr(IntPtr classOrInstance, IntPtr selector, IntPtr arg);

        [DllImport(libobjc, EntryPoint = "objc_msgSend")]
        public static extern void Void_objc_msgSend_IntPtr(IntPtr classOrInstance, IntPtr selector, IntPtr arg);

        /// <summary>
        /// NSRect goes by value as four doubles, followed by the two one-byte flags.
        /// </summary>
        [DllImport(libobjc, EntryPoint = "objc_msgSend")]
        public static extern void Void_objc_msgSend_NSRect_Bool_Bool(IntPtr classOrInstance, IntPtr selector, NSRect rect, [MarshalAs(UnmanagedType.I1)] bool display, [MarshalAs(UnmanagedType.I1)] bool animate);

        [DllImport(libobjc, EntryPoint = "objc_msgSend")]
        public static extern void Void_objc_msgSend_NSPoint(IntPtr classOrInstance, IntPtr selector, NSPoint arg);

        /// <summary>
        /// The field order and the double type give these structs the memory layout of the native
        /// NSPoint and NSRect, which are passed and returned by value.
        /// </summary>
        public struct NSPoint
        {
            public double X;
            public double Y;
        }

        public struct NSRect
        {
            public double X;
            public double Y;
            public double Width;
            public double Height;
        }

        /// <summary>
        /// This plain binding is only valid where the ABI returns the struct through objc_msgSend
        /// itself. The stret form below takes the result through an out pointer passed as a hidden
        /// first argument.
        /// </summary>
        [DllImport(libobjc, EntryPoint = "objc_msgSend")]
        static extern NSRect NSRect_objc_msgSend(IntPtr classOrInstance, IntPtr selector);

        [DllImport(libobjc, EntryPoint = "objc_msgSend_stret")]
        static extern void NSRect_objc_msgSend_stret(out NSRect ret, IntPtr classOrInstance, IntPtr selector);

        [DllImport(libobjc, EntryPoint = "objc_msgSend")]
        static extern NSRect NSRect_objc_msgSend_NSRect_IntPtr(IntPtr classOrInstance, IntPtr selector, NSRect rect, IntPtr view);

        [DllImport(libobjc, EntryPoint = "objc_msgSend_stret")]
        static extern void NSRect_objc_msgSend_stret_NSRect_IntPtr(out NSRect ret, IntPtr classOrInstance, IntPtr selector, NSRect rect, IntPtr view);

        [DllImport(libobjc, EntryPoint = "objc_msgSend")]
        public static extern IntPtr intptr_objc_msgSend_NSRect_Long_2IntPtr(IntPtr classOrInstance, IntPtr selector, NSRect rect, long options, IntPtr owner, IntPtr userInfo);

        /// <summary>
        /// The call sends the selector to view with rect and target as its arguments. On Arm64 the
        /// struct comes back from objc_msgSend. On any other architecture, such as x64, a 32-byte
        /// NSRect goes through objc_msgSend_stret instead.
        /// </summary>
        public static NSRect ConvertRect(IntPtr view, NSRect rect, IntPtr target, IntPtr selector)
        {
            if(RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
                return NSRect_objc_msgSend_NSRect_IntPtr(view, selector, rect, target);
            NSRect_objc_msgSend_stret_NSRect_IntPtr(out var result, view, selector, rect, target);
            return result;
        }

        /// <summary>
        /// Uses the same architecture split as ConvertRect, for a selector that takes no arguments
        /// and returns an NSRect.
        /// </summary>
        public static NSRect GetFrame(IntPtr view, IntPtr frameSelector)
        {
            if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
                return NSRect_objc_msgSend(view, frameSelector);
            NSRect_objc_msgSend_stret(out var result, view, frameSelector);
            return result;
        }

        [DllImport(libobjc, EntryPoint = "objc_msgSend")]
        static extern NSEdgeInsets NSEdgeInsets_objc_msgSend(IntPtr classOrInstance, IntPtr selector);

        [DllImport(libobjc, EntryPoint = "objc_msgSend_stret")]
        static extern void NSEdgeInsets_objc_msgSend_stret(out NSEdgeInsets ret, IntPtr classOrInstance, IntPtr selector);

        /// <summary>
        /// Four doubles in the order Top, Left, Bottom, Right, giving 32 bytes. It is returned by
        /// the same objc_msgSend or stret split as NSRect.
        /// </summary>
        public struct NSEdgeInsets
        {
            public double Top;
            public double Left;
            public double Bottom;
            public double Right;
        }

        public static NSEdgeInsets GetEdgeInsets(IntPtr instance, IntPtr selector)
        {
            if (RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
                return NSEdgeInsets_objc_msgSend(instance, selector);
            NSEdgeInsets_objc_msgSend_stret(out var result, instance, selector);
            return result;
        }
    }

	class Program
	{
        /// <summary>
        /// _exit ends the process at once, without running atexit handlers or the .NET runtime's
        /// normal shutdown.
        /// </summary>
        [DllImport("libc", EntryPoint = "_exit")] private static extern void HardExit(int code);
		// This method is needed for IL trimming.
		// Linker looks for a method named `Main` in the `Program` class.
		public static void Main(string[] args)
		{
			// Registers each of these assemblies with the shim by passing a type from it. Main
			// does this before it configures the AppBuilder.
			WinApiShimSetup.AddLibrary(typeof(WriteableBitmapExtensions).Assembly);
			WinApiShimSetup.AddLibrary(typeof(DragDrop).Assembly);
			WinApiShimSetup.AddLibrary(typeof(Animation).Assembly);
			WinApiShimSetup.AddLibrary(typeof(XamDockManager).Assembly);
            // These two application assemblies are registered only when the runtime reports macOS.
            if(Globals.Platform.Runtime.IsMacOs)
            {
				WinApiShimSetup.AddLibrary(typeof(OblaRo.Views.MainView).Assembly);
                WinApiShimSetup.AddLibrary(typeof(OblaRo.Services.MacOblaRoContext).Assembly);
            }
			// The Skia GPU resource cache is capped at 256,000,000 bytes, about 244 MiB.
			var ab = AppBuilder.Configure<AvaloniaApp>()
                .UsePlatformDetect()
				.WithAvaloniaXpf()
				.With(new SkiaOptions
				{
                    // On Skia, too small cache sizes pretty much freeze rendering occasionally
					MaxGpuResourceSizeBytes = 256000000
				});
			// With OnLastWindowClose, the lifetime shuts down the application once its last open
			// window has closed.
			ab.SetupWithLifetime(new Avalonia.Controls.ApplicationLifetimes.ClassicDesktopStyleApplicationLifetime
			{
				ShutdownMode = Avalonia.Controls.ShutdownMode.OnLastWindowClose
			});

			// When App.Main returns, the process is ended through _exit with whatever
			// Environment.ExitCode holds at that point. For example, if the code was never set it
			// is 0, so the process exits with 0.
			App.Main();
            HardExit(Environment.ExitCode);
        }
    }

    /// <summary>
    /// Integer window levels for macOS windows, where a window at a higher level stacks above
    /// windows at lower levels. For example, 101 is above 25, which is above 0.
    /// </summary>
    public static class NSWindowLevel
    {
        public const int NSNormalWindowLevel = 0;
        public const int kCGDockWindowLevel = 20;
        public const int NSMainMenuWindowLevel = 24;
        public const int NSStatusWindowLevel = 25;
        public const int NSPopUpMenuWindowLevel = 101;
        public const int NSScreenSaverWindowLevel = 1000;
    }
}
