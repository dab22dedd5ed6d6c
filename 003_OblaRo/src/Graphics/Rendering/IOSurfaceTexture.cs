using OblaRo.Interop;
using Silk.NET.OpenGL;
using SkiaSharp;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// A BGRA IOSurface bound as the storage of a GL rectangle texture (CGLTexImageIOSurface2D) and
/// attached to a framebuffer, so what Skia draws into <see cref="CreateSurfaceView"/> lands in the
/// IOSurface with no copy. Made on the GL dispatcher, with the device's context current.
/// </summary>
internal sealed class IOSurfaceTexture : IDisposable
{
    private readonly IGlRenderDevice _device;
    private bool _disposed;

    public IOSurfaceTexture(IGlRenderDevice device, int width, int height)
    {
        _device = device;
        Width = width;
        Height = height;

        SurfaceRef = IOSurface.CreateBgra(width, height);
        try
        {
            GL gl = GL;
            var target = (GLEnum)CGL.TextureRectangle;
            TextureId = gl.GenTexture();
            gl.BindTexture(target, TextureId);
            CGL.TexImageIOSurface2D(CGL.GetCurrentContext(), width, height, SurfaceRef);
            gl.TexParameter(target, GLEnum.TextureMinFilter, (int)GLEnum.Linear);
            gl.TexParameter(target, GLEnum.TextureMagFilter, (int)GLEnum.Linear);
            gl.BindTexture(target, 0);

            FramebufferId = gl.GenFramebuffer();
            gl.BindFramebuffer(GLEnum.Framebuffer, FramebufferId);
            gl.FramebufferTexture2D(GLEnum.Framebuffer, GLEnum.ColorAttachment0, target, TextureId, 0);
            var status = gl.CheckFramebufferStatus(GLEnum.Framebuffer);
            gl.BindFramebuffer(GLEnum.Framebuffer, 0);
            if (status != GLEnum.FramebufferComplete)
                throw new InvalidOperationException($"The IOSurface framebuffer is incomplete: {status}.");
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public int Width { get; }
    public int Height { get; }

    /// <summary>The IOSurfaceRef; released on dispose.</summary>
    public nint SurfaceRef { get; private set; }

    public uint TextureId { get; private set; }
    public uint FramebufferId { get; private set; }

    private GL GL => _device.GlContext.GL;

    /// <summary>A Skia surface drawing into the framebuffer, top row first as the IOSurface holds it.</summary>
    public SKSurface CreateSurfaceView()
    {
        var framebufferInfo = new GRGlFramebufferInfo
        {
            FramebufferObjectId = FramebufferId,
            Format = (uint)InternalFormat.Rgba8,
        };
        var renderTarget = new GRBackendRenderTarget(Width, Height, 0, 0, framebufferInfo);

        return SKSurface.Create(_device.GrContext, renderTarget, GRSurfaceOrigin.TopLeft, SKColorType.Rgba8888)
            ?? throw new InvalidOperationException("Could not create a Skia surface for the IOSurface framebuffer.");
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        if (FramebufferId != 0 || TextureId != 0)
        {
            _device.GlContext.Dispatcher.InvokeChecked(() =>
            {
                if (FramebufferId != 0)
                    GL.DeleteFramebuffer(FramebufferId);
                if (TextureId != 0)
                    GL.DeleteTexture(TextureId);
            });
            FramebufferId = 0;
            TextureId = 0;
        }

        // A layer still showing the surface holds its own reference.
        if (SurfaceRef != nint.Zero)
        {
            CF.CFRelease(SurfaceRef);
            SurfaceRef = nint.Zero;
        }
    }
}
