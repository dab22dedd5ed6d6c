using OblaRo.Threading;
using Silk.NET.OpenGL;
using SkiaSharp;

namespace OblaRo.Graphics.Rendering
{
	/// <summary>
	/// An off-screen colour target (RGBA8, optional depth-stencil) the GL render device draws into
	/// with Skia, read straight from the GPU as a zero-copy <see cref="SKImage"/>. Reused across
	/// frames at one size; recreate to change size. GL commands must target
	/// its GL context thread.
	/// </summary>
	public sealed class GlFramebufferTarget : Disposable, IHasDispatcher
	{
		private readonly IGlRenderDevice _glDevice;

		public GlFramebufferTarget(IGlRenderDevice glDevice, int width, int height, bool useDepth = false)
		{
			_glDevice = glDevice;
			Width = width;
			Height = height;

			// Texture and framebuffer are made on the GL thread; the constructor blocks until both
			// exist.
			Dispatcher.Invoke(() =>
			{
				TextureId = CreateTexture(width, height);
				FramebufferId = CreateFramebuffer(TextureId, useDepth);
			});
		}

		/// <summary>
		/// Leaves the new framebuffer bound.
		/// </summary>
		private uint CreateFramebuffer(uint textureId, bool withDepth)
		{
			var framebufferId = GL.GenFramebuffer();
			GL.BindFramebuffer(GLEnum.Framebuffer, framebufferId);
			GL.FramebufferTexture2D(GLEnum.Framebuffer, GLEnum.ColorAttachment0, GLEnum.Texture2D, textureId, 0);

			if (withDepth)
			{
				// Stored so Dispose can delete it; it stays 0 when no depth was asked for.
				DepthStencilRenderbufferId = GL.GenRenderbuffer();
				GL.BindRenderbuffer(GLEnum.Renderbuffer, DepthStencilRenderbufferId);
				GL.RenderbufferStorage(GLEnum.Renderbuffer, GLEnum.Depth24Stencil8, (uint)Width, (uint)Height);
				GL.FramebufferRenderbuffer(GLEnum.Framebuffer, GLEnum.DepthStencilAttachment, GLEnum.Renderbuffer,
					DepthStencilRenderbufferId);
			}

			var status = GL.CheckFramebufferStatus(GLEnum.Framebuffer);
			// An incomplete framebuffer throws here; the texture made before it is already stored
			// in TextureId.
			if (status != GLEnum.FramebufferComplete)
				throw new InvalidOperationException($"OpenGL framebuffer is incomplete: {status}");

			return framebufferId;
		}

		private unsafe uint CreateTexture(int width, int height)
		{
			var textureId = GL.GenTexture();
			GL.BindTexture(GLEnum.Texture2D, textureId);
			// A null data pointer only allocates storage; the contents start undefined.
			GL.TexImage2D(GLEnum.Texture2D, 0, (int)GLEnum.Rgba8, (uint)width, (uint)height, 0,
				GLEnum.Rgba, GLEnum.UnsignedByte, null);
			// Linear filtering with no mipmaps keeps the texture complete at level 0 alone.
			GL.TexParameter(GLEnum.Texture2D, GLEnum.TextureMinFilter, (int)GLEnum.Linear);
			GL.TexParameter(GLEnum.Texture2D, GLEnum.TextureMagFilter, (int)GLEnum.Linear);
			GL.TexParameter(GLEnum.Texture2D, GLEnum.TextureWrapS, (int)GLEnum.ClampToEdge);
			GL.TexParameter(GLEnum.Texture2D, GLEnum.TextureWrapT, (int)GLEnum.ClampToEdge);
			return textureId;
		}

		/// <summary>
		/// Flushes the GPU once, so the drawn image is safe to read.
		/// </summary>
		public void Flush()
		{
			Dispatcher.ThrowIfNotSynchronized();
			// Draws queued by Skia are not on the GPU until this flush.
			GrContext.Flush();
		}

		/// <summary>Zero-copy SKImage over the GL texture - composite it in the next frame's draws.</summary>
		public SKImage CreateImageView(GRSurfaceOrigin origin = GRSurfaceOrigin.TopLeft)
		{
			Dispatcher.ThrowIfNotSynchronized();

			var textureInfo = new GRGlTextureInfo
			{
				Id = TextureId,
				Target = (uint)TextureTarget.Texture2D,
				Format = (uint)InternalFormat.Rgba8,
			};

			// No mipmaps, matching the single level allocated in CreateTexture.
			var backendTexture = new GRBackendTexture(Width, Height, false, textureInfo);

			// The image only wraps the texture, so it must not outlive this target.
			return SKImage.FromTexture(GrContext, backendTexture, origin, SKColorType.Rgba8888)
				?? throw new InvalidOperationException("Could not create SKImage from GL texture.");
		}

		/// <summary>Create a Skia surface over this framebuffer (call on the GL thread).</summary>
		public SKSurface CreateSurfaceView()
		{
			Dispatcher.ThrowIfNotSynchronized();

			var frameBufferInfo = new GRGlFramebufferInfo
			{
				FramebufferObjectId = FramebufferId,
				Format = (uint)InternalFormat.Rgba8,
			};

			var backendRenderTarget = new GRBackendRenderTarget(Width, Height, 0, 0, frameBufferInfo);

			return SKSurface.Create(GrContext, backendRenderTarget, GRSurfaceOrigin.TopLeft, SKColorType.Rgba8888)
				?? throw new InvalidOperationException("Could not create Skia surface for framebuffer.");
		}

		/// <summary>
		/// Reads the drawn pixels, top row first, as premultiplied BGRA into
		/// <paramref name="destination"/>, which holds Width * Height * 4 bytes (call on the GL thread).
		/// </summary>
		public unsafe void CopyTo(nint destination)
		{
			Dispatcher.ThrowIfNotSynchronized();
			Flush();
			GL.BindFramebuffer(GLEnum.Framebuffer, FramebufferId);
			GL.PixelStore(GLEnum.PackAlignment, 4);
			GL.ReadPixels(0, 0, (uint)Width, (uint)Height, GLEnum.Bgra, GLEnum.UnsignedByte, (void*)destination);
			// Skia caches GL state; the binding changed behind its back.
			GrContext.ResetContext();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// GL objects are not thread safe - free them on their own context thread.
				Dispatcher.InvokeChecked(() =>
				{
					// Runs on the dispatcher thread, where the GL context is current.
					GL.DeleteFramebuffer(FramebufferId);
					GL.DeleteTexture(TextureId);
					if (DepthStencilRenderbufferId != 0)
						GL.DeleteRenderbuffer(DepthStencilRenderbufferId);
				});
			}

			base.Dispose(disposing);
		}

		private GL GL => _glDevice.GlContext.GL;
		public int Width { get; }
		public int Height { get; }
		public uint TextureId { get; private set; }
		public uint FramebufferId { get; private set; }
		public uint DepthStencilRenderbufferId { get; private set; }
		public IDispatcher Dispatcher => _glDevice.GlContext.Dispatcher;
		public GRContext GrContext => _glDevice.GrContext;
	}
}
