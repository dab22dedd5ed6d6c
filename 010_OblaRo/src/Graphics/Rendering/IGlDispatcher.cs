using OblaRo.Threading;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// Contract for a dedicated dispatcher used for OpenGL
/// rendering operations.
/// </summary>
public interface IGlDispatcher : IDispatcher
{
}
