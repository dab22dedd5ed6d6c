namespace OblaRo.Models;

/// <summary>
/// Flags of an L4 media record, stored as a number in its Flags field.
/// </summary>
[Flags]
public enum L4Flags
{
    None = 0,
}
