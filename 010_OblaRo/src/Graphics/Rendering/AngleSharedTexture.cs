using OblaRo.Threading;
using Silk.NET.OpenGL;
using SkiaSharp;

namespace OblaRo.Graphics.Rendering
{
	/// <summary>
	/// A Direct3D 11 texture shared with ANGLE through <c>EGL_ANGLE_d3d_share_handle_client_buffer</c>,
	/// bound to a GL texture and framebuffer that Skia can draw into.
	/// </summary>
	public sealed class AngleSharedTexture : Disposable
	{
		/// <summary>GL_BGRA8_EXT.</summary>
		private const uint GlBgra8Ext = 0x93A1;

		private readonly IGlRenderDevice _device;
		private readonly AngleContextBackend _backend;
		private nint _pbuffer;

		private static InvalidOperationException Failed(string call)
		{
			var error = Egl.GetError();
			return new InvalidOperationException($"{call} failed (EGL error 0x{error:X4}).");
		}

		/// <summary>
		/// A Skia surface over the shared texture's framebuffer.
		/// </summary>
		public SKSurface CreateSurfaceView()
		{
			// GL and Skia calls are only valid on the context's dispatcher thread.
			Dispatcher.ThrowIfNotSynchronized();

			// BGRA8 is tried first, RGBA8 is the fallback.
			var info = new GRBackendRenderTarget(Width, Height, 0, 0,
				new GRGlFramebufferInfo(FramebufferId, GlBgra8Ext));

			var surface = SKSurface.Create(_device.GrContext, info,
				GRSurfaceOrigin.TopLeft, SKColorType.Bgra8888);

			// 0x8058 is the GL RGBA8 internal format, used when Skia cannot make a BGRA8 surface.
			surface ??= SKSurface.Create(_device.GrContext,
				new GRBackendRenderTarget(Width, Height, 0, 0,
					new GRGlFramebufferInfo(FramebufferId, 0x8058)),
				GRSurfaceOrigin.TopLeft, SKColorType.Rgba8888);

			return surface ?? throw new InvalidOperationException(
				"Could not create a Skia surface over the shared Direct3D texture.");
		}

		private GL GL => _device.GlContext.GL;
		public int Width { get; }
		public int Height { get; }
		public uint TextureId { get; private set; }
		public uint FramebufferId { get; private set; }

		private void Release()
		{
			// Order matters: the framebuffer goes before the texture, the texture is released from
			// the pbuffer before it is deleted, and the pbuffer is destroyed last.
			var gl = GL;
			if (FramebufferId != 0)
			{
				gl.DeleteFramebuffer(FramebufferId);
				FramebufferId = 0;
			}
			if (_pbuffer != 0)
				Egl.ReleaseTexImage(_backend.Display, _pbuffer, Egl.BackBuffer);
			if (TextureId != 0)
			{
				gl.DeleteTexture(TextureId);
				TextureId = 0;
			}
			if (_pbuffer != 0)
			{
				Egl.DestroySurface(_backend.Display, _pbuffer);
				_pbuffer = 0;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The GL objects cannot be deleted from an arbitrary thread.
				Dispatcher.InvokeChecked(Release);
			}
			base.Dispose(disposing);
		}

		public IDispatcher Dispatcher => _device.GlContext.Dispatcher;
	}
}
