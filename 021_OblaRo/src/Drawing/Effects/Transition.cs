/*
 * Transition routes copying through a Transition-typed CopyTo and treats transitions of the same
 * runtime type as equivalent. TimedTransition adds a Duration that is copied and must match
 * exactly. TimedTransition<TSelf> supplies CloneEmpty.
 */
using System.Numerics;

namespace OblaRo.Drawing.Effects;

public abstract class TimedTransition<TSelf> : TimedTransition
    where TSelf : TimedTransition<TSelf>, new()
{
    public override Effect CloneEmpty()
    {
        return new TSelf();
    }
}

public abstract class TimedTransition : Transition
{
    private TimeSpan _duration;

    public override void CopyTo(Transition destination, bool copyPlatformInstanceReference, bool deepCopy)
    {
        base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
        if (destination is TimedTransition timedTransition)
        {
            timedTransition.Duration = Duration;
        }
    }

    public override bool IsEquivalent(object other, Tolerance tolerance)
    {
        if (!base.IsEquivalent(other, tolerance) || other is not TimedTransition otherTimedTransition)
        {
            return false;
        }

        // Duration is compared exactly; the tolerance does not apply to it.
        return otherTimedTransition.Duration == Duration;
    }

    public TimeSpan Duration
    {
        get => _duration;
        set => Notifier.SetProperty(ref _duration, value);
    }
}

public abstract class Transition : Effect
{
    public sealed override void CopyTo(Effect destination, bool copyPlatformInstanceReference, bool deepCopy)
    {
        // A Transition destination goes to the virtual Transition overload that subclasses extend;
        // any other destination gets only the Effect copy.
        if (destination is Transition transition)
        {
            CopyTo(transition, copyPlatformInstanceReference, deepCopy);
        }
        else
        {
            base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
        }
    }

    public virtual void CopyTo(Transition destination, bool copyPlatformInstanceReference, bool deepCopy)
    {
        // Here base binds to Effect.CopyTo directly, not to the sealed override, so there is no
        // recursion; it copies OwnerId.
        base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
    }

    public override bool IsEquivalent(object other, Tolerance tolerance)
    {
        // Null or a different runtime type is never equivalent.
        return GetType() == other?.GetType();
    }

    /// <summary>
    /// One shared ImmediateTransition used as the no-transition value.
    /// </summary>
    public static Transition None { get; } = new ImmediateTransition();
}
