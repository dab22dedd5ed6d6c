namespace CynoNor.Xpf.WinApiShim;

/// <summary>
/// Win32 WNDCLASSEX in its native layout. A window class to register (RegisterClassExW); the
/// strings are UTF-16 pointers.
/// </summary>
internal struct WNDCLASSEX
{
	public uint cbSize;
	public uint style;
	public IntPtr lpfnWndProc;
	public int cbClsExtra;
	public int cbWndExtra;
	public IntPtr hInstance;
	public IntPtr hIcon;
	public IntPtr hCursor;
	public IntPtr hbrBackground;
	public IntPtr lpszMenuName;
	public IntPtr lpszClassName;
	public IntPtr hIconSm;
}
