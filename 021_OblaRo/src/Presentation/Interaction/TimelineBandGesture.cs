/*
 * Immutable gesture data: a host and kind, plus a scene id, positional floats and a final flag
 * that default to zero or false.
 */
using OblaRo.Graphics.Composition;
using OblaRo.Models;

namespace OblaRo.Presentation.Interaction;

public sealed record TimelineBandGesture(
    ICompositionHost Host,
    TimelineBandGestureKind Kind,
    DatabaseId SceneId = default,
    float DeltaX = 0f,
    float AnchorX = 0f,
    float Direction = 0f,
    bool IsFinal = false);
