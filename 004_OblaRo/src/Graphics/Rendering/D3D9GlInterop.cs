/*
 * Wraps a Direct3D 9Ex device and the WGL_NV_DX_interop extension so OpenGL can share Direct3D 9
 * resources. Construction and disposal both run through the GL context's dispatcher, because WGL
 * and GLFW calls need the context current on the calling thread. Other classes reach the D3D
 * device, the NV extension object and the interop handle through the internal properties.
 */
#nullable enable

using System;
using System.Runtime.InteropServices;
using OblaRo.Threading;
using Silk.NET.Direct3D9;
using Silk.NET.WGL.Extensions.NV;

namespace OblaRo.Graphics.Rendering;

public sealed partial class D3D9GlInterop : Disposable
{
    private unsafe IDirect3D9Ex* _d3d;
    private unsafe IDirect3DDevice9Ex* _device;
    private NVDXInterop _nv = null!;
    private IntPtr _interopDevice;

    public D3D9GlInterop(IGlRenderDevice glDevice)
    {
        GlDevice = glDevice;
        // Initialize is passed to the GL context's dispatcher, so that work happens on the thread
        // that owns the context.
        glDevice.GlContext.Dispatcher.Invoke(Initialize);
    }

    [DllImport("user32", ExactSpelling = true)]
    private static extern IntPtr GetDesktopWindow();

    /// <summary>
    /// The extension query goes through the dispatcher because GLFW checks extensions against the
    /// context current on the calling thread.
    /// </summary>
    public static bool IsSupported(IGlRenderDevice glDevice) => glDevice.GlContext.Dispatcher.Invoke(() => glDevice.GlContext.Glfw.ExtensionSupported("WGL_NV_DX_interop"));

    internal static void Check(int hr, string what)
    {
        // Marshal.ThrowExceptionForHR throws for a negative HRESULT. The second throw runs only if
        // no exception came from it, and it names the failing step with the code as eight hex
        // digits.
        if (hr < 0) { Marshal.ThrowExceptionForHR(hr); throw new InvalidOperationException($"{what} failed (0x{hr:X8})."); }
    }

    #region Disposable Implementation

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Teardown runs only on explicit disposal, and it is dispatched to the GL thread; the
            // finalizer path skips it.
            GlDevice.GlContext.Dispatcher.InvokeChecked(nn);
        }

        base.Dispose(disposing);
    }

    #endregion Disposable Implementation

    #region Public Properties

    public IGlRenderDevice GlDevice { get; }

    #endregion Public Properties

    public IDispatcher Dispatcher => GlDevice.GlContext.Dispatcher;

    #region Internal Properties

    internal unsafe IDirect3DDevice9Ex* Device => _device;

    internal NVDXInterop NV => _nv;

    internal IntPtr InteropDevice => _interopDevice;

    #endregion Internal Properties

    #region Private Methods

    /// <summary>
    /// Resolves a GL entry point by name through GLFW, which needs the GL context current on the
    /// calling thread.
    /// </summary>
    private IntPtr nm(string name) => GlDevice.GlContext.Glfw.GetProcAddress(name);

    #endregion Private Methods
}
