using OblaRo;
using OblaRo.Threading;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// A dedicated WPF dispatcher thread for OpenGL rendering.
/// </summary>
[OblaRo.ServiceRegistration(CreationPolicy.Singleton, typeof(IGlDispatcher))]
public class GlDispatcher : WpfDispatcher, IGlDispatcher
{
    /// <summary>
    /// Registered as a singleton, so the application gets one named dispatcher thread for all
    /// OpenGL rendering.
    /// </summary>
    public GlDispatcher() : base(StartDispatcher("OblaRo OpenGL Render Thread"), false)
    {
    }
}
