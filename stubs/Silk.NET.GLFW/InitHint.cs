// Stand-in for Silk.NET.GLFW (not served here): initialization hints; the values are glfw3.h's.
namespace Silk.NET.GLFW;

public enum InitHint
{
    CocoaChdirResources = 0x00051001,
    CocoaMenubar = 0x00051002,
}
