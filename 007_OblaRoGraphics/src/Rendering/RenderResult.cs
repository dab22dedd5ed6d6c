/*
 * Holds a render outcome as hit geometry plus a flag saying whether it is valid.
 */
namespace OblaRo.Graphics.Rendering;

public sealed record RenderResult
{
    /// <summary>
    /// Shared invalid result whose hit geometry is empty.
    /// </summary>
    public static RenderResult Default { get; } = new()
    {
        HitGeometry = Geometry.Empty.Instance,
        IsValid = false
    };

    public required Geometry HitGeometry { get; init; }
    public required bool IsValid { get; init; }
}
