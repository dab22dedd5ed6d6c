using OblaRo.Models;

namespace OblaRo.Comparers;

/// <summary>
/// The new Default hides the base one; ordering is ordinal and ignores case.
/// </summary>
public class MediaNameComparer : StringOrdinalIgnoreCaseComparer
{
    /// <summary>
    ///     Default instance of <see cref="MediaNameComparer"/>.
    /// </summary>
    public static new MediaNameComparer Default { get; } = new MediaNameComparer();
}
