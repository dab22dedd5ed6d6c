/*
 * Wraps a Direct3D 9 render-target texture and its top-level surface, created on a given device
 * and optionally exportable through a shared handle. The constructor obtains the texture, then its
 * level-0 surface; the copy and back-buffer code works on that surface pointer. ReadPixels copies
 * the surface into caller memory for inspection, and Dispose releases both native objects.
 */
using Silk.NET.Core.Native;
using Silk.NET.Direct3D9;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// A D3D9 render-target texture, optionally created with a shared handle for
/// cross-device use.
/// </summary>
public sealed unsafe class D3D9SharedTexture : Disposable
{
	private readonly D3D9ExDevice _device;
	private IDirect3DTexture9* _texture;
	private IDirect3DSurface9* _surface;

	/// <summary>
	/// A one-level A8R8G8B8 render-target texture on <paramref name="device"/>; with
	/// <paramref name="shared"/> it gets a handle other devices can open (<see cref="SharedHandle"/>).
	/// </summary>
	public D3D9SharedTexture(D3D9ExDevice device, int width, int height, bool shared)
	{
		_device = device;
		Width = width;
		Height = height;

		IDirect3DTexture9* texture = null;
		// Stays null when shared is false, so SharedHandle is zero for an unshared texture.
		void* handle = null;
		D3D9ExDevice.Check(
			device.Device->CreateTexture((uint)width, (uint)height, 1, 0x00000001 /* D3DUSAGE_RENDERTARGET */,
				Format.A8R8G8B8, Pool.Default, &texture, shared ? &handle : null),
			"IDirect3DDevice9Ex.CreateTexture");
		_texture = texture;

		IDirect3DSurface9* surface = null;
		int result = texture->GetSurfaceLevel(0, &surface);
		// On failure the texture is released before Check throws, because the constructor never
		// finishes and no caller can reach Dispose.
		if (result < 0)
		{
			_texture->Release();
			_texture = null;
			D3D9ExDevice.Check(result, "IDirect3DTexture9.GetSurfaceLevel");
		}

		_surface = surface;
		SharedHandle = (nint)handle;
	}

	/// <summary>Read the top surface back into CPU-visible memory (test/diagnostic readback).</summary>
	public void ReadPixels(byte[] bgra)
	{
		// The buffer must hold tightly packed 4-byte pixels, e.g. 640×480 needs 1,228,800 bytes;
		// larger buffers are accepted and the extra bytes are left untouched.
		if (bgra.Length < Width * Height * 4)
		{
			throw new ArgumentException("Buffer too small.", nameof(bgra));
		}

		IDirect3DSurface9* staging = null;
		D3D9ExDevice.Check(
			_device.Device->CreateOffscreenPlainSurface((uint)Width, (uint)Height, Format.A8R8G8B8, Pool.Systemmem, &staging, null),
			"IDirect3DDevice9Ex.CreateOffscreenPlainSurface");

		try
		{
			// A default-pool render target cannot be locked directly, so its contents are copied
			// into the system-memory staging surface first.
			D3D9ExDevice.Check(_device.Device->GetRenderTargetData(_surface, staging), "IDirect3DDevice9Ex.GetRenderTargetData");

			var locked = new LockedRect();
			D3D9ExDevice.Check(staging->LockRect(&locked, null, 0x00000010 /* READONLY */), "IDirect3DSurface9.LockRect");

			try
			{
				int rowBytes = Width * 4;
				fixed (byte* managed = bgra)
				{
					for (int row = 0; row < Height; row++)
					{
						// Pitch can exceed Width×4 through row padding, so rows are copied one at
						// a time; offsets are computed in long to avoid int overflow.
						Buffer.MemoryCopy((void*)((nint)locked.PBits + (nint)((long)row * locked.Pitch)), (void*)((nint)managed + (nint)((long)row * rowBytes)), rowBytes, rowBytes);
					}
				}
			}
			finally
			{
				staging->UnlockRect();
			}
		}
		finally
		{
			staging->Release();
		}
	}

	public int Width { get; }

	public int Height { get; }

	public IntPtr SharedHandle { get; }

	public IntPtr SurfacePtr => (nint)_surface;

	internal IDirect3DSurface9* Surface => _surface;

	public bool IsDisposed => base.IsDisposed;

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			// The surface is released before the texture it came from, reversing the order of
			// acquisition.
			if (_surface != null)
			{
				_surface->Release();
				_surface = null;
			}

			if (_texture != null)
			{
				_texture->Release();
				_texture = null;
			}
		}

		base.Dispose(disposing);
	}
}
