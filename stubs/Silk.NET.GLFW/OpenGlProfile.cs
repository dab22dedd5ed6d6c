// Stand-in for Silk.NET.GLFW (not served here): OpenGL profiles; the values are glfw3.h's.
namespace Silk.NET.GLFW;

public enum OpenGlProfile
{
    Core = 0x00032001,
}
