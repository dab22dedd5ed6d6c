namespace OblaRo.Graphics.Interaction;

/// <summary>
/// Which part of a selection indicator a drag moves.
/// </summary>
public enum IndicatorDragKind
{
    Move,
    Body,
    Resize,
    Corner,
    Edge,
    EdgeHandle,
    Handle,
    ScaleCorner,
    ScaleEdge,
    Vertex,
    VertexHandle,
    StemVertex,
    SnapEndpoint,
    Rotate,
    Highlight,
    LayoutEdge,
    LayoutScale,
    LayoutVertex,
    UserSize,
}
