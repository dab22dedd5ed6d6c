namespace OblaRo.Graphics.Media;

/// <summary>
/// Content bound to visuals. Each revision rises when the content changes: the layout revision when
/// its bounds or geometry change, the render revision whenever it draws differently.
/// </summary>
public interface IContentSource
{
    long LayoutRevision { get; }

    long RenderRevision { get; }
}
