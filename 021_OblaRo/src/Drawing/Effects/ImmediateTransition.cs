/*
 * Transition with no duration; Transition.None is one shared instance.
 */
namespace OblaRo.Drawing.Effects;

public class ImmediateTransition : Transition
{
    public override Effect CloneEmpty()
    {
        return new ImmediateTransition();
    }
}
