// Stand-in for Infragistics' WPF controls (not served here). The macOS program names this type only
// to find the Infragistics assembly and register it with the XPF Win32 shim.
namespace Infragistics;

public static class Animation
{
}
