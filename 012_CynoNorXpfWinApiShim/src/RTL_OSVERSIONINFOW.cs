namespace CynoNor.Xpf.WinApiShim;

/// <summary>
/// Win32 RTL_OSVERSIONINFOW in its native layout. The OS version as RtlGetVersion reports it;
/// dwOSVersionInfoSize is set by the caller.
/// </summary>
internal unsafe struct RTL_OSVERSIONINFOW
{
	public uint dwOSVersionInfoSize;
	public uint dwMajorVersion;
	public uint dwMinorVersion;
	public uint dwBuildNumber;
	public uint dwPlatformId;
	public fixed char szCSDVersion[128];
}
