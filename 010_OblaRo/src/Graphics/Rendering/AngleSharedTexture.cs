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
		/// Imports the Direct3D texture behind <paramref name="shareHandle"/> as a pbuffer, binds it
		/// to a GL texture and attaches that to a framebuffer; runs on the context's thread.
		/// </summary>
		public AngleSharedTexture(IGlRenderDevice device, int width, int height, nint shareHandle)
		{
			_device = device;
			Width = width;
			Height = height;
			_backend = (device.GlContext as GlContext)?.AngleBackend
				?? throw new InvalidOperationException("Shared Direct3D textures need an ANGLE context.");

			Dispatcher.Invoke(() => Import(shareHandle));
		}

		private unsafe void Import(nint shareHandle)
		{
			int* attribs = stackalloc int[]
			{
				Egl.Width, Width, Egl.Height, Height,
				Egl.TextureFormat, Egl.TextureRgba, Egl.TextureTarget, Egl.Texture2D,
				Egl.None,
			};
			_pbuffer = Egl.CreatePbufferFromClientBuffer(_backend.Display, Egl.D3DTexture2DShareHandleAngle,
				shareHandle, _backend.Config, attribs);
			if (_pbuffer == 0)
				throw Failed("eglCreatePbufferFromClientBuffer");

			var gl = GL;
			TextureId = gl.GenTexture();
			gl.BindTexture(GLEnum.Texture2D, TextureId);
			gl.TexParameter(GLEnum.Texture2D, GLEnum.TextureMinFilter, (int)GLEnum.Linear);
			gl.TexParameter(GLEnum.Texture2D, GLEnum.TextureMagFilter, (int)GLEnum.Linear);
			if (Egl.BindTexImage(_backend.Display, _pbuffer, Egl.BackBuffer) == Egl.False)
			{
				var failed = Failed("eglBindTexImage");
				Release();
				throw failed;
			}

			FramebufferId = gl.GenFramebuffer();
			gl.BindFramebuffer(GLEnum.Framebuffer, FramebufferId);
			gl.FramebufferTexture2D(GLEnum.Framebuffer, GLEnum.ColorAttachment0, GLEnum.Texture2D, TextureId, 0);
			// The bindings changed behind Skia's cached GL state.
			_device.GrContext.ResetContext();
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
