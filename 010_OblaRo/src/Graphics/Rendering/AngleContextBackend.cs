/*
 * Brings up an OpenGL ES 3 context through ANGLE on Direct3D 11 and exposes its EGL display and
 * config so that shared Direct3D textures can be imported against the same display. The request
 * passed to the constructor decides which device types Create may try: it tries the GPU first, and
 * WARP only if the GPU is skipped or fails. CreateOn walks the EGL setup in a fixed order
 * (display, initialize, config, pbuffer, API bind, context) and leaves the context current on the
 * calling thread. Egl holds the P/Invoke bindings and EGL enum constants that this setup and the
 * shared-texture code call.
 */
using System.Runtime.InteropServices;
using OblaRo.Logging;
using Silk.NET.OpenGL;

namespace OblaRo.Graphics.Rendering
{
	/// <summary>
	/// ANGLE: OpenGL ES on Direct3D 11, on the GPU when possible and on WARP (software) otherwise.
	/// </summary>
	internal sealed partial class AngleContextBackend : IGlContextBackend
	{
		/// <summary>
		/// False only for an AngleWarp request, so that request never touches the GPU.
		/// </summary>
		private readonly bool _tryHardware;
		/// <summary>
		/// False only for a Native request, so Angle tries the GPU and then WARP, AngleWarp tries
		/// only WARP, and Native tries only the GPU.
		/// </summary>
		private readonly bool _tryWarp;
		private nint _display;
		private nint _config;
		private nint _surface;
		private nint _context;

		public AngleContextBackend(GlBackendRequest request)
		{
			_tryHardware = request != GlBackendRequest.AngleWarp;
			_tryWarp = request != GlBackendRequest.Native;
		}

		/// <summary>
		/// Starts as Angle and is overwritten by Create with the device type that actually came up.
		/// </summary>
		public GlBackend Backend { get; private set; } = GlBackend.Angle;

		public nint Display => _display;

		public nint Config => _config;

		public void Create()
		{
			if (!OperatingSystem.IsWindows())
				throw new PlatformNotSupportedException("The ANGLE backend is only vendored for Windows.");

			// Kept so it can be logged as the reason for the WARP fallback, or rethrown when WARP
			// is not allowed.
			Exception? hardwareFailure = null;
			if (_tryHardware)
			{
				try
				{
					CreateOn(false);
					Backend = GlBackend.Angle;
					return;
				}
				catch (Exception ex)
				{
					hardwareFailure = ex;
				}
			}

			if (_tryWarp)
			{
				if (hardwareFailure != null)
					Log.Warning("ANGLE could not create a Direct3D 11 context on the GPU; falling back to WARP (software).",
						LogAspect.Graphics, hardwareFailure.Message);

				// A WARP failure is not caught here and reaches the caller, while the GPU failure
				// survives only as the logged message.
				CreateOn(true);
				Backend = GlBackend.AngleWarp;
				return;
			}

			// Reached when the GPU was tried and failed with WARP disallowed; the original GPU
			// exception is rethrown.
			throw hardwareFailure ?? new InvalidOperationException("No ANGLE device type was allowed.");
		}

		/// <summary>
		/// Brings up an ES 3 context on a 1x1 pbuffer over a Direct3D 11 device: WARP (software)
		/// when <paramref name="warp"/> is set, the GPU otherwise. Leaves the context current.
		/// </summary>
		private unsafe void CreateOn(bool warp)
		{
			// EGL attribute lists are key/value pairs ended by None; the device type is the only
			// entry that differs between GPU and WARP.
			int* displayAttribs = stackalloc int[]
			{
				Egl.PlatformAngleType, Egl.PlatformAngleTypeD3D11,
				Egl.PlatformAngleDeviceType, warp ? Egl.PlatformAngleDeviceTypeD3DWarp : Egl.PlatformAngleDeviceTypeHardware,
				Egl.None,
			};
			// A native display of 0 asks ANGLE for its default display on the chosen platform.
			_display = Egl.GetPlatformDisplayExt(Egl.PlatformAngle, 0, displayAttribs);
			if (_display == 0)
				throw Failed("eglGetPlatformDisplayEXT");

			int major, minor;
			if (Egl.Initialize(_display, &major, &minor) != Egl.True)
				throw Failed("eglInitialize");

			int* configAttribs = stackalloc int[]
			{
				Egl.RedSize, 8, Egl.GreenSize, 8, Egl.BlueSize, 8, Egl.AlphaSize, 8,
				Egl.DepthSize, 24, Egl.StencilSize, 8,
				Egl.SurfaceType, Egl.PbufferBit,
				Egl.RenderableType, Egl.OpenGlEs3Bit,
				Egl.None,
			};
			nint config;
			int count;
			// Requests at most one matching config; a successful call that returns a count of 0
			// still means nothing matched, so both cases throw.
			if (Egl.ChooseConfig(_display, configAttribs, &config, 1, &count) != Egl.True || count < 1)
				throw Failed("eglChooseConfig");
			// Stored because shared textures build their pbuffers with this same config.
			_config = config;

			// A 1x1 pbuffer exists only to give the context a surface that it can be made current
			// on.
			int* surfaceAttribs = stackalloc int[] { Egl.Width, 1, Egl.Height, 1, Egl.None };
			_surface = Egl.CreatePbufferSurface(_display, _config, surfaceAttribs);
			if (_surface == 0)
				throw Failed("eglCreatePbufferSurface");

			// Must precede CreateContext so that the new context is an OpenGL ES context.
			if (Egl.BindApi(Egl.OpenGlEsApi) != Egl.True)
				throw Failed("eglBindAPI");

			int* contextAttribs = stackalloc int[] { Egl.ContextClientVersion, 3, Egl.None };
			_context = Egl.CreateContext(_display, _config, 0, contextAttribs);
			if (_context == 0)
				throw Failed("eglCreateContext");

			// Leaves the context current on the calling thread, so later GL calls must come from
			// that thread.
			MakeCurrent();
		}

		private static InvalidOperationException Failed(string call)
		{
			// Reads the EGL error right after the failing call, before another EGL call can
			// replace it, and prints it as four uppercase hex digits.
			return new InvalidOperationException($"{call} failed (EGL error 0x{Egl.GetError():X4}).");
		}

		public void MakeCurrent()
		{
			// The pbuffer is used both as the draw surface and the read surface.
			if (Egl.MakeCurrent(_display, _surface, _surface, _context) != Egl.True)
				throw Failed("eglMakeCurrent");
		}

		/// <summary>
		/// Both EGL and GL ES entry points are looked up through EGL.
		/// </summary>
		public nint GetProcAddress(string name)
		{
			return Egl.GetProcAddress(name);
		}

		public bool IsExtensionSupported(GL gl, string name)
		{
			// Checks the EGL display extensions first, then the GL extension string of the current
			// context.
			return Has(Egl.QueryStringS(_display, Egl.Extensions), name)
				|| Has(gl.GetStringS(StringName.Extensions), name);
		}

		private static bool Has(string? list, string name)
		{
			// A null list yields false; matching is by whole space-separated token, so a name
			// never matches a longer extension that merely starts with it.
			return list is not null
				&& ((ReadOnlySpan<string>)list.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Contains(name, StringComparer.Ordinal);
		}

		public string Describe()
		{
			// Appends " on WARP" only for the software device; a null version string concatenates
			// as empty text.
			return "ANGLE" + (Backend == GlBackend.AngleWarp ? " on WARP" : "") + ", EGL " + Egl.QueryStringS(_display, Egl.Version);
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// EGL entry points, loaded straight from the ANGLE library.
	/// </summary>
	internal static class Egl
	{
		/// <summary>
		/// Every DllImport below resolves its EGL_-prefixed export from this library.
		/// </summary>
		public const string Library = "av_libglesv2";

		public const int False = 0;
		public const int True = 1;
		/// <summary>
		/// Terminates every attribute list passed to EGL.
		/// </summary>
		public const int None = 0x3038;
		public const int Success = 0x3000;

		public const int AlphaSize = 0x3021;
		public const int BlueSize = 0x3022;
		public const int GreenSize = 0x3023;
		public const int RedSize = 0x3024;
		public const int DepthSize = 0x3025;
		public const int StencilSize = 0x3026;
		public const int SurfaceType = 0x3033;
		public const int PbufferBit = 0x0001;
		public const int RenderableType = 0x3040;
		public const int OpenGlEs3Bit = 0x0040;
		public const int Vendor = 0x3053;
		public const int Version = 0x3054;
		public const int Extensions = 0x3055;
		public const int Height = 0x3056;
		public const int Width = 0x3057;
		public const int ContextClientVersion = 0x3098;
		public const int OpenGlEsApi = 0x30A0;
		public const int BindToTextureRgba = 0x303A;
		public const int TextureFormat = 0x3080;
		public const int TextureTarget = 0x3081;
		public const int TextureRgba = 0x305E;
		public const int Texture2D = 0x305F;
		public const int BackBuffer = 0x3084;
		public const int D3DTexture2DShareHandleAngle = 0x3200;
		public const int PlatformAngle = 0x3202;
		public const int PlatformAngleType = 0x3203;
		public const int PlatformAngleTypeD3D11 = 0x3208;
		public const int PlatformAngleDeviceType = 0x3209;
		public const int PlatformAngleDeviceTypeHardware = 0x320A;
		public const int PlatformAngleDeviceTypeD3DWarp = 0x320B;

		[DllImport(Library, EntryPoint = "EGL_GetProcAddress")]
		public static extern nint GetProcAddress([MarshalAs(UnmanagedType.LPStr)] string name);

		[DllImport(Library, EntryPoint = "EGL_GetPlatformDisplayEXT")]
		public static extern unsafe nint GetPlatformDisplayExt(int platform, nint nativeDisplay, int* attribs);

		[DllImport(Library, EntryPoint = "EGL_Initialize")]
		public static extern unsafe int Initialize(nint display, int* major, int* minor);

		[DllImport(Library, EntryPoint = "EGL_Terminate")]
		public static extern int Terminate(nint display);

		[DllImport(Library, EntryPoint = "EGL_BindAPI")]
		public static extern int BindApi(int api);

		[DllImport(Library, EntryPoint = "EGL_ChooseConfig")]
		public static extern unsafe int ChooseConfig(
			nint display, int* attribs, nint* configs, int configSize, int* configCount);

		[DllImport(Library, EntryPoint = "EGL_CreatePbufferSurface")]
		public static extern unsafe nint CreatePbufferSurface(nint display, nint config, int* attribs);

		[DllImport(Library, EntryPoint = "EGL_DestroySurface")]
		public static extern int DestroySurface(nint display, nint surface);

		[DllImport(Library, EntryPoint = "EGL_CreateContext")]
		public static extern unsafe nint CreateContext(
			nint display, nint config, nint shareContext, int* attribs);

		[DllImport(Library, EntryPoint = "EGL_DestroyContext")]
		public static extern int DestroyContext(nint display, nint context);

		[DllImport(Library, EntryPoint = "EGL_MakeCurrent")]
		public static extern int MakeCurrent(nint display, nint draw, nint read, nint context);

		[DllImport(Library, EntryPoint = "EGL_QueryString")]
		public static extern unsafe byte* QueryString(nint display, int name);

		[DllImport(Library, EntryPoint = "EGL_CreatePbufferFromClientBuffer")]
		public static extern unsafe nint CreatePbufferFromClientBuffer(
			nint display, int bufferType, nint buffer, nint config, int* attribs);

		[DllImport(Library, EntryPoint = "EGL_BindTexImage")]
		public static extern int BindTexImage(nint display, nint surface, int buffer);

		[DllImport(Library, EntryPoint = "EGL_ReleaseTexImage")]
		public static extern int ReleaseTexImage(nint display, nint surface, int buffer);

		[DllImport(Library, EntryPoint = "EGL_GetError")]
		public static extern int GetError();

		public static unsafe string? QueryStringS(nint display, int name)
		{
			var p = QueryString(display, name);
			// A null result means EGL returned no string; otherwise the UTF-8 text is copied out,
			// and the pointer is not freed here.
			return p is null ? null : Marshal.PtrToStringUTF8((nint)p);
		}
	}
}
