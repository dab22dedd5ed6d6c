namespace OblaRo.Models;

/// <summary>
/// Flags of an L2 media record, stored as a number in its Flags field.
/// </summary>
[Flags]
public enum L2Flags
{
    None = 0,
}
