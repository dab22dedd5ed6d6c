// Stand-in for Silk.NET.GLFW (not served here): GLFW's opaque window, used only through pointers.
namespace Silk.NET.GLFW;

public struct WindowHandle
{
}
