// Stand-in for Silk.NET.GLFW (not served here): the window hint that takes an OpenGL profile; the value is glfw3.h's.
namespace Silk.NET.GLFW;

public enum WindowHintOpenGlProfile
{
    OpenGlProfile = 0x00022008,
}
