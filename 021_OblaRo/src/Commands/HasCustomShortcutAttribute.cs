namespace OblaRo.Commands;

/// <summary>
/// Marks a command property whose shortcut the user can configure.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class HasCustomShortcutAttribute : Attribute
{
}
