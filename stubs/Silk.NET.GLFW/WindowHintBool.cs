// Stand-in for Silk.NET.GLFW (not served here): window hints that take true or false; the values are glfw3.h's.
namespace Silk.NET.GLFW;

public enum WindowHintBool
{
    Visible = 0x00020004,
    OpenGLForwardCompat = 0x00022006,
}
