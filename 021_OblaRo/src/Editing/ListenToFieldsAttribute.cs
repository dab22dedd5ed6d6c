namespace OblaRo.Editing;

/// <summary>
/// Says whether the owner listens to the changes of the fields of a member's value.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
public sealed class ListenToFieldsAttribute(bool listen = true) : Attribute
{
    public bool Listen { get; } = listen;
}
