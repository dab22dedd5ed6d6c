namespace OblaRo.Media;

/// <summary>
///     Represents an abastract definition of a data structure attached to a media.
/// </summary>
public interface IPage
{
    /// <summary>
    ///     Gets the page number. This number corresponds to the
    ///     page that an operation refers to, such as the page for
    ///     an added, modified, or deleted line.
    /// </summary>
    int PageNumber { get; }
}
