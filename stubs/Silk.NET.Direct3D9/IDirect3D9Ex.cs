// Stand-in for Silk.NET.Direct3D9 (not served here): the Direct3D 9Ex object. None is ever created
// here (Direct3DCreate9Ex fails); its calls fail with D3DERR_NOTAVAILABLE.
namespace Silk.NET.Direct3D9;

public unsafe struct IDirect3D9Ex
{
	public int CreateDeviceEx(uint adapter, Devtype deviceType, nint hFocusWindow, uint behaviorFlags,
		PresentParameters* pPresentationParameters, Displaymodeex* pFullscreenDisplayMode, IDirect3DDevice9Ex** ppReturnedDeviceInterface)
	{
		if (ppReturnedDeviceInterface != null)
			*ppReturnedDeviceInterface = null;

		return D3D9.NotAvailable;
	}

	public uint Release() => 0;
}
