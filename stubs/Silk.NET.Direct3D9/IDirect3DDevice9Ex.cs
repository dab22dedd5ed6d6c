// Stand-in for Silk.NET.Direct3D9 (not served here): a Direct3D 9Ex device. None is ever created
// here; its calls fail with D3DERR_NOTAVAILABLE. CreateTexture and CreateRenderTarget are what the
// shared textures and surfaces are made with.
namespace Silk.NET.Direct3D9;

public unsafe struct IDirect3DDevice9Ex
{
	public int CreateTexture(uint width, uint height, uint levels, uint usage, Format format, Pool pool,
		IDirect3DTexture9** ppTexture, void** pSharedHandle)
	{
		if (ppTexture != null)
			*ppTexture = null;

		return D3D9.NotAvailable;
	}

	public int CreateRenderTarget(uint width, uint height, Format format, MultisampleType multiSample, uint multisampleQuality,
		Silk.NET.Core.Bool32 lockable, IDirect3DSurface9** ppSurface, void** pSharedHandle)
	{
		if (ppSurface != null)
			*ppSurface = null;

		return D3D9.NotAvailable;
	}

	public int CreateOffscreenPlainSurface(uint width, uint height, Format format, Pool pool,
		IDirect3DSurface9** ppSurface, void** pSharedHandle)
	{
		if (ppSurface != null)
			*ppSurface = null;

		return D3D9.NotAvailable;
	}

	public int GetRenderTargetData(IDirect3DSurface9* pRenderTarget, IDirect3DSurface9* pDestSurface) => D3D9.NotAvailable;

	/// <summary>Rectangles are RECT pointers; null copies whole surfaces.</summary>
	public int StretchRect(IDirect3DSurface9* pSourceSurface, void* pSourceRect, IDirect3DSurface9* pDestSurface,
		void* pDestRect, Texturefiltertype filter) => D3D9.NotAvailable;

	public uint Release() => 0;
}
