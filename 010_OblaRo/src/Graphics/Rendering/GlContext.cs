using System.Runtime.ExceptionServices;
using OblaRo.Logging;
using OblaRo.Threading;
using Silk.NET.Core.Native;
using Silk.NET.OpenGL;

namespace OblaRo.Graphics.Rendering
{
	[ServiceRegistration(CreationPolicy.Singleton, typeof(IGlContext))]
	public sealed class GlContext : Disposable, IGlContext, IDispatcherProvider
	{
		/// <summary>
		/// Set before the GL entry points load; _gl being non-null is what marks the context
		/// usable.
		/// </summary>
		private IGlContextBackend? _backend;
		/// <summary>
		/// Volatile so the unlocked check in EnsureInitialized sees a value published from the
		/// dispatcher thread.
		/// </summary>
		private volatile GL? _gl;
		private volatile Exception? _failure;
		private bool _supportsBgraReadBack;
		private string _description = "";

		public GlContext(IGlDispatcher dispatcher)
		{
			Dispatcher = dispatcher;

			// On macOS the context is created on the constructing thread and then bound on the
			// dispatcher thread.
			if (OperatingSystem.IsMacOS())
			{
				CreateContext();
				dispatcher.Invoke(BindContextToDispatcherThread);
			}
		}

		public IGlDispatcher Dispatcher { get; }

		IDispatcher IDispatcherProvider.Dispatcher => Dispatcher;

		public bool IsInitialized => _gl is not null;

		/// <summary>Set once creation has failed; rethrown on every later use rather than retried.</summary>
		public Exception? InitializationFailure => _failure;

		public GL GL
		{
			get
			{
				EnsureInitialized();
				return _gl!;
			}
		}

		/// <summary>Which backend actually came up.</summary>
		public GlBackend Backend { get { EnsureInitialized(); return _backend!.Backend; } }

		/// <summary>
		/// Whether the context is OpenGL ES (ANGLE).
		/// </summary>
		public bool IsGles => Backend != GlBackend.Wgl;

		/// <summary>
		/// The ANGLE backend, or null when another backend is active.
		/// </summary>
		internal AngleContextBackend? AngleBackend
		{
			get
			{
				EnsureInitialized();
				return _backend as AngleContextBackend;
			}
		}

		/// <summary>GL_RENDERER / GL_VERSION / GL_VENDOR.</summary>
		public string Description { get { EnsureInitialized(); return _description; } }

		/// <summary>False on an OpenGL ES context without GL_EXT_read_format_bgra.</summary>
		public bool SupportsBgraReadBack { get { EnsureInitialized(); return _supportsBgraReadBack; } }

		public nint GetProcAddress(string name)
		{
			EnsureInitialized();
			return _backend!.GetProcAddress(name);
		}

		/// <summary>
		/// Whether an extension is available on this context.
		/// </summary>
		public bool IsExtensionSupported(string name)
		{
			Dispatcher.ThrowIfNotSynchronized();
			// Reads GL, which can create the context if it is not there yet.
			var gl = GL;
			return _backend!.IsExtensionSupported(gl, name);
		}

		// Makes the context current on the calling thread and loads the GL entry points there.
		private void BindContextToDispatcherThread()
		{
			var backend = _backend!;
			backend.MakeCurrent();

			var gl = GL.GetApi(backend.GetProcAddress);

			// Every backend except Wgl is OpenGL ES, where BGRA read-back needs an extension.
			var gles = backend.Backend != GlBackend.Wgl;
			_supportsBgraReadBack = !gles || backend.IsExtensionSupported(gl, "GL_EXT_read_format_bgra");

			var renderer = gl.GetStringS(StringName.Renderer);
			var version = gl.GetStringS(StringName.Version);
			_description = $"{renderer}, {version}, " + $"vendor {gl.GetStringS(StringName.Vendor)} ({backend.Describe()})";

			Log.Info($"GL context ({backend.Backend}): {_description}", LogAspect.Graphics);

			GlBackendSelection.ReportActive(backend.Backend, _description,
				GlAdapterSummary.Describe(backend.Backend, renderer, version));

			// Published last so no other thread sees _gl before the description and flags are set.
			_gl = gl;
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (disposing)
			{
				_backend?.Dispose();
				_gl?.Dispose();
			}
		}

		/// <summary>
		/// Creates the context on the dispatcher thread if that has not happened yet.
		/// Safe from any thread.
		/// </summary>
		public void EnsureInitialized()
		{
			// Fast path without a dispatcher round trip once the context exists.
			if (_gl is not null) return;

			// A failure happens once and is then rethrown, not retried.
			if (_failure is { } previous) ExceptionDispatchInfo.Throw(previous);

			Dispatcher.InvokeChecked(InitializeOnDispatcherThread);
		}

		/// <summary>
		/// Idempotent; runs on the dispatcher thread.
		/// </summary>
		private void InitializeOnDispatcherThread()
		{
			// Checked again here because another call may have finished or failed while this one
			// was queued.
			if (_gl is not null) return;
			if (_failure is { } previous) ExceptionDispatchInfo.Throw(previous);

			try
			{
				CreateContext();
				BindContextToDispatcherThread();
			}
			catch (Exception ex)
			{
				// Stored before logging and rethrowing so later calls fail fast with the same
				// error.
				_failure = ex;
				Log.Handle(new InvalidOperationException(
					"No OpenGL context could be created on this machine, so nothing can render through "
					+ "the Obsidian engine. Legacy rendering is unaffected.", ex), LogAspect.Graphics, true);
				throw;
			}
		}

		/// <summary>Creates the backend for the resolved request.</summary>
		private void CreateContext()
		{
			var request = GlBackendSelection.Resolve();
			_backend = CreateBackend(request);
			_backend.Create();
		}

		/// <summary>
		/// The backend a request maps to.
		/// </summary>
		private static IGlContextBackend CreateBackend(GlBackendRequest request)
		{
			// Outside Windows the GLFW backend is the only one there is.
			if (!OperatingSystem.IsWindows())
			{
				if (request is GlBackendRequest.Angle or GlBackendRequest.AngleWarp)
					Log.Info($"Graphics backend {request} is not available on this platform; using the native backend.", LogAspect.Graphics);
				return new GlfwContextBackend();
			}

			return request switch
			{
				GlBackendRequest.Automatic => new AngleContextBackend(GlBackendRequest.Angle),

				GlBackendRequest.Native => new GlfwContextBackend(),

				_ => new AngleContextBackend(request),
			};
		}
	}
}
