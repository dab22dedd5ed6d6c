namespace OblaRo.Graphics;

/// <summary>
/// The settings of one node of a visual tree, without its children.
/// </summary>
public interface IVisualInfo
{
    Id<Visual> Id { get; }
    int ReferenceId { get; }
    SemanticKey Key { get; }
    Style Style { get; }
    Layout Layout { get; }
    Geometry Geometry { get; }
    Geometry ClippingMask { get; }
    bool ClipToLayoutBounds { get; }
    HitTestPolicy HitPolicy { get; }
    int ZIndex { get; }
    bool IsVisible { get; }
    bool IsInteractive { get; }
    float Opacity { get; }
    float ContentInset { get; }
    bool IsChrome { get; }
}
