// Stand-in for Silk.NET.GLFW (not served here): window hints that take a number; the values are glfw3.h's.
namespace Silk.NET.GLFW;

public enum WindowHintInt
{
    ContextVersionMajor = 0x00022002,
    ContextVersionMinor = 0x00022003,
}
