// Stand-in for Silk.NET.GLFW (not served here): GLFW's opaque monitor, used only through pointers.
namespace Silk.NET.GLFW;

public struct Monitor
{
}
