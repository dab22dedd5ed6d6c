using System;
using OblaRo.Media;
using OblaRo.Threading;
using Silk.NET.Direct3D9;
using SkiaSharp;
using Silk.NET.OpenGL;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// A Direct3D 9 surface shared with GL through WGL_NV_DX_interop2, exposed to GL
/// as a renderbuffer attached to a framebuffer, and exchange-locked between the two.
/// </summary>
public sealed unsafe partial class DxGlSharedSurface : Disposable
{
    private readonly D3D9GlInterop _interop;
    private IDirect3DSurface9* _surface;
    private nint _interopHandle;
    /// <summary>
    /// Tracks the interop lock so Lock and Unlock can each be called repeatedly.
    /// </summary>
    private bool _locked;

    /// <summary>
    /// Enters the NV_DX_interop2 lock, so that GL may access the surface.
    /// Does nothing if the lock is already held.
    /// </summary>
    public void Lock()
    {
        // The interop device and the GL objects belong to the GL context's thread.
        Dispatcher.ThrowIfNotSynchronized();
        if (_locked)
        {
            return;
        }

        // The call takes a pointer to an array of handles; a local copy gives one with a count of
        // 1.
        nint handle = _interopHandle;

        if (!_interop.NV.DxlockObjects(_interop.InteropDevice, 1, &handle))
        {
            // _locked stays false, so a later Lock retries.
            throw new InvalidOperationException(
            "wglDXLockObjectsNV failed for the shared surface.");
        }

        _locked = true;
    }

    /// <summary>
    /// Exits the NV_DX_interop2 lock. Does nothing if the lock is not held.
    /// </summary>
    public void Unlock()
    {
        Dispatcher.ThrowIfNotSynchronized();
        if (!_locked)
        {
            return;
        }

        nint handle = _interopHandle;

        if (!_interop.NV.DxunlockObjects(_interop.InteropDevice, 1, &handle))
        {
            throw new InvalidOperationException(
                "wglDXUnlockObjectsNV failed for the shared surface.");
        }

        _locked = false;
    }

    /// <summary>
    /// Creates a Skia surface rendering into this surface's GL framebuffer.
    ///
    /// <para>
    /// Rendering through it produces content in the underlying Direct3D 9 surface
    /// while the interop lock is held (<see cref="Lock"/>).
    /// </para>
    /// </summary>
    public SKSurface CreateSurfaceView()
    {
        Dispatcher.ThrowIfNotSynchronized();

        GRGlFramebufferInfo fboInfo = new(FramebufferId, /* GL_RGBA8 */ 0x8058);
        // 0 samples and 0 stencil bits, matching the plain color renderbuffer.
        GRBackendRenderTarget target = new(Width, Height, 0, 0, fboInfo);

        // TopLeft keeps rows in Direct3D's top-down order, so the image is not flipped. Rgba8888
        // matches the GL_RGBA8 format above.
        return SKSurface.Create(_interop.GlDevice.GrContext, target,
                                GRSurfaceOrigin.TopLeft,
                                SKColorType.Rgba8888) ??
                throw new InvalidOperationException(
                "Could not create Skia surface for the shared framebuffer.");
    }

    /// <inheritdoc/>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // GL and interop handles must be released on the context's own thread.
            Dispatcher.InvokeChecked(ReleaseResources);
        }

        base.Dispose(disposing);
    }

    private GL GL => _interop.GlDevice.GlContext.GL;

    /// <summary>
    /// Width of the underlying Direct3D 9 surface, in pixels.
    /// </summary>
    public int Width { get; }

    /// <summary>
    /// Height of the underlying Direct3D 9 surface, in pixels.
    /// </summary>
    public int Height { get; }

    /// <summary>
    /// The GL renderbuffer attaching the Direct3D 9 surface.
    /// </summary>
    public uint RenderbufferId { get; }

    /// <summary>
    /// Identifier for a GL frame buffer pointing to <c>RenderbufferId</c>.
    /// </summary>
    public uint FramebufferId { get; }

    /// <summary>
    /// Indicates whether the interop lock is held.
    /// </summary>
    public bool IsLocked => _locked;

    /// <summary>
    /// Indicates whether this instance has been disposed of.
    /// </summary>
    public new bool IsDisposed => base.IsDisposed;

    /// <summary>
    /// Pointer to the native <c>IDirect3DSurface9</c> underlying this surface.
    /// </summary>
    public nint SurfacePtr => (nint)_surface;

    /// <summary>
    /// Dispatcher of the GL context.
    /// </summary>
    public IDispatcher Dispatcher => _interop.Dispatcher;
}
