namespace OblaRo.Editing;

/// <summary>
/// Marks a member whose change notifications may be held back while its owner's notifications are
/// suspended.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class AllowNotifySuspensionAttribute : Attribute
{
}
