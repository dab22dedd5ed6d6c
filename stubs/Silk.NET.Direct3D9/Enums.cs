// Stand-in for Silk.NET.Direct3D9 (not served here): the Direct3D 9 enumerations the callers use,
// with the values of the Direct3D 9 headers.
namespace Silk.NET.Direct3D9;

public enum Format
{
	Unknown = 0,
	A8R8G8B8 = 21,
	X8R8G8B8 = 22
}

public enum Pool
{
	Default = 0,
	Managed = 1,
	Systemmem = 2,
	Scratch = 3
}

public enum Devtype
{
	Hal = 1,
	Ref = 2,
	SW = 3,
	NullRef = 4
}

public enum Swapeffect
{
	Discard = 1,
	Flip = 2,
	Copy = 3,
	Overlay = 4,
	Flipex = 5
}

public enum Texturefiltertype
{
	None = 0,
	Point = 1,
	Linear = 2
}

public enum MultisampleType
{
	MultisampleNone = 0
}
