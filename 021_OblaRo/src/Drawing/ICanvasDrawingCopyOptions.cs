namespace OblaRo.Drawing;

/// <summary>
/// What is left out when a <see cref="CanvasDrawing"/> is copied.
/// </summary>
public interface ICanvasDrawingCopyOptions
{
    bool DoNotCopyChildren { get; }

    bool DoNotCopyMedia { get; }
}
