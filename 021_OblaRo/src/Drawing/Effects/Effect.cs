/*
 * Base for effects: Effect<TSelf> supplies CloneEmpty by constructing TSelf, and Effect adds an
 * optional OwnerId that CopyTo copies and ToString shows.
 */
using System;
using System.Numerics;
using OblaRo.Extensions;

namespace OblaRo.Drawing.Effects;

public abstract class Effect<TSelf> : Effect
    where TSelf : Effect<TSelf>, new()
{
    public override Effect CloneEmpty()
    {
        return new TSelf();
    }
}

public abstract class Effect : PlatformBase<Effect>, ICanTransform<Effect>
{
    public int? OwnerId { get; set; }

    public virtual Effect Transform(ITransform matrix)
    {
        // The default ignores the matrix and returns a clone, which subclasses then adjust.
        return Clone(true);
    }

    public override void CopyTo(Effect destination, bool copyPlatformInstanceReference, bool deepCopy)
    {
        base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
        destination.OwnerId = OwnerId;
    }

    public override string ToString()
    {
        return this.ToDiagnostic(OwnerId);
    }
}
