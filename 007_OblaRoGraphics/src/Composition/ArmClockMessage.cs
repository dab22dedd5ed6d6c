
/*
 * A host message naming one clock by its semantic key, always at high priority.
 */
namespace OblaRo.Graphics.Composition;

public sealed record ArmClockMessage(SemanticKey Clock) : HostMessage
{
    /// <summary>
    /// Fixed for every instance, whatever clock it carries.
    /// </summary>
    public override HostMessagePriority Priority => HostMessagePriority.High;
}
