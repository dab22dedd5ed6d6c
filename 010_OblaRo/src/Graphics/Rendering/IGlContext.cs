using Silk.NET.OpenGL;
using OblaRo.Threading;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// Backend-agnostic surface for "perform GL work on a thread that owns a context."
/// </summary>
public interface IGlContext : IDisposable, IDispatcherProvider {

	/// <summary>
	/// The dispatcher that runs work on the thread owning the context.
	/// </summary>
	IGlDispatcher Dispatcher { get; }

	/// <summary>
	/// The silk.net GL bindings interface.
	/// </summary>
	GL GL { get; }

	/// <summary>
	/// Initializes the context. Idempotent.
	/// </summary>
	void EnsureInitialized();

	/// <summary>
	/// <c>true</c> after a successful <see cref="EnsureInitialized"/>.
	/// </summary>
	bool IsInitialized { get; }

	/// <summary>
	/// Exception raised during initialization, or <c>null</c> on success.
	/// </summary>
	Exception? InitializationFailure { get; }

	/// <summary>
	/// The chosen backend.
	/// </summary>
	GlBackend Backend { get; }

	/// <summary>
	/// <c>true</c> when the active backend is GLES.
	/// </summary>
	bool IsGles { get; }

	/// <summary>
	/// Human-readable backend description for diagnostics.
	/// </summary>
	string Description { get; }

	/// <summary>
	/// <c>true</c> when BGRA read-back is supported.
	/// </summary>
	bool SupportsBgraReadBack { get; }

	/// <summary>
	/// Resolves a GL function pointer by name via the active backend's loader.
	/// </summary>
	nint GetProcAddress( string name );

	/// <summary>
	/// Reports whether the active backend exposes the named GL extension.
	/// </summary>
	bool IsExtensionSupported( string name );
}

/// <summary>
/// Backend-agnostic render-only consumer surface.
/// </summary>
public interface IGlRenderDevice {

	/// <summary>
	/// Creates a framebuffer target of the given pixel width and height on this device.
	/// </summary>
	GlFramebufferTarget CreateFramebuffer( int width, int height );

	/// <summary>
	/// The underlying <see cref="IGlContext"/>, for typed access to GL.
	/// </summary>
	IGlContext GlContext { get; }

	/// <summary>
	/// The native Skia GR context.
	/// </summary>
	SkiaSharp.GRContext? GrContext { get; }

	/// <summary>
	/// The device's retirement queue.
	/// </summary>
	RetiredResources Retired { get; }

	/// <summary>
	/// Idempotent initialization. Same contract as
	/// <see cref="IGlContext.EnsureInitialized"/>.
	/// </summary>
	void EnsureInitialized();

	/// <summary>
	/// True after a successful <see cref="EnsureInitialized"/>.
	/// </summary>
	bool IsInitialized { get; }
}
