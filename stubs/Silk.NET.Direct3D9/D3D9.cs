// Stand-in for Silk.NET.Direct3D9 (not served here): the API object. No Direct3D 9 runtime is bound:
// Direct3DCreate9Ex returns D3DERR_NOTAVAILABLE, as on a machine without a Direct3D 9 driver.
using Silk.NET.Core.Native;

namespace Silk.NET.Direct3D9;

public sealed unsafe class D3D9
{
	/// <summary>D3DERR_NOTAVAILABLE: the requested Direct3D feature is not available.</summary>
	internal const int NotAvailable = unchecked((int)0x8876086A);

	private D3D9()
	{
	}

	public static D3D9 GetApi(DXSwapchainProvider swapchainProvider, bool useDxvk) => new();

	/// <summary>Fails with D3DERR_NOTAVAILABLE and sets the result to null.</summary>
	public int Direct3DCreate9Ex(uint sdkVersion, IDirect3D9Ex** ppD3D)
	{
		if (ppD3D != null)
			*ppD3D = null;

		return NotAvailable;
	}
}
