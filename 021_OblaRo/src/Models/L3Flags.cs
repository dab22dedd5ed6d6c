namespace OblaRo.Models;

/// <summary>
/// Flags of an L3 media record, stored as a number in its Flags field.
/// </summary>
[Flags]
public enum L3Flags
{
    None = 0,
}
