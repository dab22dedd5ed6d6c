// Stand-in for Silk.NET.Direct3D9 (not served here): a texture. None is ever created here.
namespace Silk.NET.Direct3D9;

public unsafe struct IDirect3DTexture9
{
	public int GetSurfaceLevel(uint level, IDirect3DSurface9** ppSurfaceLevel)
	{
		if (ppSurfaceLevel != null)
			*ppSurfaceLevel = null;

		return D3D9.NotAvailable;
	}

	public uint Release() => 0;
}
