/*
 * A host message carrying one drag step on a handle of a visual's indicator. It holds the drag
 * kind, the handle index, the movement delta and whether the step commits the drag, plus the
 * pointer modifiers that were held.
 */
using System;
using System.Collections.Immutable;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Interaction
{

public sealed record IndicatorDragMessage(
    Id<Visual>              VisualId,
    IndicatorDragKind       Kind,
    Int32                   HandleIndex,
    Vector                  Delta,
    Boolean                 IsCommit) :
    Composition.HostMessage
{
    
    /// <summary>
    /// Starting as Empty rather than a default array keeps the Contains checks below working when
    /// no modifiers are set in an initializer.
    /// </summary>
    public ImmutableArray<PointerActionModifier> Modifiers { get; init; } = 
        ImmutableArray<PointerActionModifier>.Empty;

    public Boolean HasAngleContraintModifier => 
        Modifiers.Contains(PointerActionModifier.AngleConstraint);

    public Boolean HasAlternateDrawingModeModifier => 
        Modifiers.Contains(PointerActionModifier.AlternateDrawingMode);

}

}
