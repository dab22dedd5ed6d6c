// Stand-in for Silk.NET.GLFW (not served here): the GLFW calls OblaRo makes, bound to the system's
// libglfw.so.3 (Debian's libglfw3).
using System.Runtime.InteropServices;

namespace Silk.NET.GLFW;

public sealed unsafe class Glfw : IDisposable
{
    /// <summary>
    /// Only this Linux name is loaded; Silk.NET's GLFW binding chooses a library name for each
    /// platform.
    /// </summary>
    private const string Library = "libglfw.so.3";

    private Glfw()
    {
    }

    public static Glfw GetApi() => new();

    public bool Init() => glfwInit() != 0;

    public void InitHint(InitHint hint, bool value) => glfwInitHint((int)hint, value ? 1 : 0);

    public void WindowHint(WindowHintBool hint, bool value) => glfwWindowHint((int)hint, value ? 1 : 0);

    public void WindowHint(WindowHintInt hint, int value) => glfwWindowHint((int)hint, value);

    public void WindowHint(WindowHintOpenGlProfile hint, OpenGlProfile value) => glfwWindowHint((int)hint, (int)value);

    public WindowHandle* CreateWindow(int width, int height, string title, Monitor* monitor, WindowHandle* share) =>
        glfwCreateWindow(width, height, title, monitor, share);

    public void MakeContextCurrent(WindowHandle* window) => glfwMakeContextCurrent(window);

    public nint GetProcAddress(string procName) => glfwGetProcAddress(procName);

    public bool ExtensionSupported(string extension) => glfwExtensionSupported(extension) != 0;

    /// <summary>Nothing to release: the library stays loaded, and GLFW itself stays initialized.</summary>
    public void Dispose()
    {
    }

    [DllImport(Library)]
    private static extern int glfwInit();

    [DllImport(Library)]
    private static extern void glfwInitHint(int hint, int value);

    [DllImport(Library)]
    private static extern void glfwWindowHint(int hint, int value);

    [DllImport(Library, CharSet = CharSet.Ansi)]
    private static extern WindowHandle* glfwCreateWindow(int width, int height, string title, Monitor* monitor, WindowHandle* share);

    [DllImport(Library)]
    private static extern void glfwMakeContextCurrent(WindowHandle* window);

    [DllImport(Library, CharSet = CharSet.Ansi)]
    private static extern nint glfwGetProcAddress(string procName);

    [DllImport(Library, CharSet = CharSet.Ansi)]
    private static extern int glfwExtensionSupported(string extension);
}
