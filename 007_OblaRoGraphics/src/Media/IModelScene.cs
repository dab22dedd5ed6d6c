namespace OblaRo.Media;

/// <summary>
/// A loaded 3-D model, ready for a renderer to draw.
/// </summary>
public interface IModelScene : IDisposable
{
}
