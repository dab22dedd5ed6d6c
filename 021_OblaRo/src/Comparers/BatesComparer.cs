using OblaRo.Models;

namespace OblaRo.Comparers;

/// <summary>
/// The new Default hides the base one, so this type returns its own instance.
/// </summary>
public class BatesComparer : StringOrdinalIgnoreCaseComparer
{
    /// <summary>
    ///     Default instance of <see cref="BatesComparer"/>.
    /// </summary>
    public static new BatesComparer Default { get; } = new BatesComparer();
}
