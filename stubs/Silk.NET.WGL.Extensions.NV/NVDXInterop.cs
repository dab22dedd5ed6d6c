// Stand-in for Silk.NET.WGL.Extensions.NV (not served here): the WGL_NV_DX_interop entry points,
// found through a native context (the current GL context's wglGetProcAddress) on first use.
using Silk.NET.Core.Contexts;

namespace Silk.NET.WGL.Extensions.NV;

public sealed unsafe class NVDXInterop
{
	private readonly INativeContext _context;
	private readonly Dictionary<string, nint> _entryPoints = [];

	public NVDXInterop(INativeContext context) => _context = context;

	public nint DxopenDevice(void* dxDevice) =>
		((delegate* unmanaged[Stdcall]<void*, nint>)Get("wglDXOpenDeviceNV"))(dxDevice);

	public bool DxcloseDevice(nint hDevice) =>
		((delegate* unmanaged[Stdcall]<nint, int>)Get("wglDXCloseDeviceNV"))(hDevice) != 0;

	public bool DxsetResourceShareHandle(void* dxObject, nint shareHandle) =>
		((delegate* unmanaged[Stdcall]<void*, nint, int>)Get("wglDXSetResourceShareHandleNV"))(dxObject, shareHandle) != 0;

	/// <summary>Registers a Direct3D object as the GL object <paramref name="name"/> of GL type <paramref name="type"/>.</summary>
	public nint DxregisterObject(nint hDevice, void* dxObject, uint name, uint type, uint access) =>
		((delegate* unmanaged[Stdcall]<nint, void*, uint, uint, uint, nint>)Get("wglDXRegisterObjectNV"))(hDevice, dxObject, name, type, access);

	public bool DxunregisterObject(nint hDevice, nint hObject) =>
		((delegate* unmanaged[Stdcall]<nint, nint, int>)Get("wglDXUnregisterObjectNV"))(hDevice, hObject) != 0;

	public bool DxlockObjects(nint hDevice, int count, nint* hObjects) =>
		((delegate* unmanaged[Stdcall]<nint, int, nint*, int>)Get("wglDXLockObjectsNV"))(hDevice, count, hObjects) != 0;

	public bool DxunlockObjects(nint hDevice, int count, nint* hObjects) =>
		((delegate* unmanaged[Stdcall]<nint, int, nint*, int>)Get("wglDXUnlockObjectsNV"))(hDevice, count, hObjects) != 0;

	private nint Get(string name)
	{
		lock (_entryPoints)
		{
			if (!_entryPoints.TryGetValue(name, out var address))
			{
				if (!_context.TryGetProcAddress(name, out address) || address == 0)
					throw new EntryPointNotFoundException($"{name} is not available: the GL context has no WGL_NV_DX_interop.");
				_entryPoints[name] = address;
			}

			return address;
		}
	}
}
