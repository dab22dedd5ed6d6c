// Stand-in for Silk.NET.Direct3D9 (not served here): the structures the callers fill in or read.
using Silk.NET.Core;

namespace Silk.NET.Direct3D9;

public struct PresentParameters
{
	public uint BackBufferWidth;
	public uint BackBufferHeight;
	public Format BackBufferFormat;
	public uint BackBufferCount;
	public MultisampleType MultiSampleType;
	public uint MultiSampleQuality;
	public Swapeffect SwapEffect;
	public nint HDeviceWindow;
	public Bool32 Windowed;
	public Bool32 EnableAutoDepthStencil;
	public Format AutoDepthStencilFormat;
	public uint Flags;
	public uint FullScreenRefreshRateInHz;
	public uint PresentationInterval;
}

public unsafe struct LockedRect
{
	public int Pitch;
	public void* PBits;
}

/// <summary>
/// Lacks D3DDISPLAYMODEEX's final ScanLineOrdering field, so its size differs from Direct3D's.
/// </summary>
public struct Displaymodeex
{
	public uint Size;
	public uint Width;
	public uint Height;
	public uint RefreshRate;
	public Format Format;
}
