using System.Runtime.InteropServices;
using Silk.NET.Core.Native;
using Silk.NET.Direct3D9;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// Direct3D9Ex device with shared-surface support, used to copy shared textures into
/// the presentation image's back buffer.
/// </summary>
public sealed unsafe class D3D9ExDevice : Disposable
{
	private IDirect3D9Ex* _d3d;
	private IDirect3DDevice9Ex* _device;

	/// <summary>Create the Direct3D9Ex object and a hardware device on the desktop window.</summary>
	public D3D9ExDevice()
	{
		IDirect3D9Ex* d3d = null;
		// The value 32 is the SDK version constant that Direct3DCreate9Ex requires.
		Check(D3D9.GetApi(default(DXSwapchainProvider), false).Direct3DCreate9Ex(32 /* D3D_SDK_VERSION */, &d3d),
			"Direct3DCreate9Ex");

		_d3d = d3d;

		// The device is only used for surface copies and never presents, so the desktop window
		// with a 1×1 back buffer is enough to create it.
		var window = GetDesktopWindow();
		var presentParameters = new PresentParameters
		{
			Windowed = true,
			SwapEffect = Swapeffect.Discard,
			HDeviceWindow = window,
			BackBufferFormat = Format.Unknown,
			BackBufferWidth = 1,
			BackBufferHeight = 1,
			BackBufferCount = 1,
			PresentationInterval = 0x00000000 /* default */,
		};

		IDirect3DDevice9Ex* device = null;

		int result = _d3d->CreateDeviceEx(
			0 /* D3DADAPTER_DEFAULT */,
			Devtype.Hal,
			window,
			0x00000046 /* HARDWARE_VERTEXPROCESSING | MULTITHREADED | FPU_PRESERVE */,
			&presentParameters,
			null,
			&device);

		if (result < 0)
		{
			// The Direct3D object is released before throwing, because the constructor never
			// finishes and Dispose would not run.
			_d3d->Release();
			_d3d = null;
			Check(result, "IDirect3D9Ex.CreateDeviceEx");
		}

		_device = device;
	}

	[DllImport("user32")]
	private static extern IntPtr GetDesktopWindow();

	internal static void Check(int hr, string what)
	{
		if (hr < 0)
		{
			// Any negative HRESULT is treated as failure; the COM exception for it is kept as the
			// inner exception.
			throw new InvalidOperationException($"{what} failed (0x{hr:X8}).", Marshal.GetExceptionForHR(hr));
		}
	}

	/// <summary>The Direct3D9Ex device.</summary>
	internal IDirect3DDevice9Ex* Device => _device;

	/// <summary>
	/// Copy the source surface into the destination on the GPU via StretchRect: whole
	/// surfaces, no filtering.
	/// </summary>
	public void Copy(D3D9SharedTexture source, D3D9SharedTexture destination)
	{
		// Null rectangles copy the whole surface, so source and destination must be the same size,
		// as every generation creates them.
		Check(_device->StretchRect(source.Surface, null, destination.Surface, null, Texturefiltertype.None), "IDirect3DDevice9Ex.StretchRect");
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing)
		{
			if (_device != null)
			{
				_device->Release();
				_device = null;
			}

			if (_d3d != null)
			{
				_d3d->Release();
				_d3d = null;
			}
		}

		base.Dispose(disposing);
	}
}
