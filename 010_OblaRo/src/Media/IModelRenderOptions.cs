using OblaRo.Graphics;

namespace OblaRo.Media;

/// <summary>
/// The model viewer's render passes, shared by every loaded scene.
/// </summary>
public interface IModelRenderOptions
{
    ModelPassFlags Passes { get; set; }
}
