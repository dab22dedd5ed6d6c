// Stand-in for Silk.NET.Direct3D9 (not served here): a surface. None is ever created here.
namespace Silk.NET.Direct3D9;

public unsafe struct IDirect3DSurface9
{
	/// <summary>The rectangle is a RECT pointer; null locks the whole surface.</summary>
	public int LockRect(LockedRect* pLockedRect, void* pRect, uint flags) => D3D9.NotAvailable;

	public int UnlockRect() => D3D9.NotAvailable;

	public uint Release() => 0;
}
