/*
 * Creates an invisible 1x1 GLFW window to own an OpenGL 3.3 core context, then forwards context
 * activation, function lookup and extension queries to GLFW. Create must run before the other
 * members.
 */
using Silk.NET.GLFW;
using Silk.NET.OpenGL;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// Rakentaa piilotetun ikkunan GL-kontekstin GLFW:llä.
/// </summary>
internal sealed class GlfwContextBackend : IGlContextBackend
{
    private unsafe WindowHandle* _window;
    private Glfw _glfw;

    /// <summary>Backend-tunniste.</summary>
    public GlBackend Backend => GlBackend.Desktop;

    /// <summary>
    /// Luo piilotetun ikkunan ja sen GL-kontekstin.
    /// </summary>
    public unsafe void Create()
    {
        _glfw = Glfw.GetApi();

        // On macOS these hints stop GLFW from building a menu bar and from changing the working
        // directory to the bundle's resources folder; they only take effect when set before Init.
        if (OperatingSystem.IsMacOS())
        {
            _glfw.InitHint(InitHint.CocoaMenubar, false);
            _glfw.InitHint(InitHint.CocoaChdirResources, false);
        }

        if (!_glfw.Init())
            throw new InvalidOperationException("GLFW init failed.");

        // Window hints apply to the next CreateWindow call, so all of them are set first.
        _glfw.WindowHint(WindowHintBool.Visible, false);

        _glfw.WindowHint(WindowHintInt.ContextVersionMajor, 3);
        _glfw.WindowHint(WindowHintInt.ContextVersionMinor, 3);
        _glfw.WindowHint(WindowHintOpenGlProfile.OpenGlProfile, OpenGlProfile.Core);

        // macOS gives a 3.2+ core context only when forward compatibility is requested.
        if (OperatingSystem.IsMacOS())
            _glfw.WindowHint(WindowHintBool.OpenGLForwardCompat, true);

        var window = _glfw.CreateWindow(1, 1, "hidden-mpv-skia-gl", null, null);
        if (window == null)
            throw new InvalidOperationException("Could not create hidden GLFW window/context.");

        _window = window;
    }

    /// <summary>Aktivoi kontekstin kutsuvaan säikeeseen.</summary>
    public unsafe void MakeCurrent() => _glfw.MakeContextCurrent(_window);

    /// <summary>Hakee funktion osoitteen kontekstista.</summary>
    public nint GetProcAddress(string name) => _glfw.GetProcAddress(name);

    /// <summary>Ilmoittaa, tukeeko konteksti laajennusta.</summary>
    public bool IsExtensionSupported(GL gl, string name) => _glfw.ExtensionSupported(name);

    /// <summary>Lyhyt kuvaus diagnostiikkaan.</summary>
    public string Describe() => "GLFW";

    /// <summary>
    /// _glfw stays null until Create runs, so disposing a backend that was never created does
    /// nothing.
    /// </summary>
    public void Dispose() => _glfw?.Dispose();
}
