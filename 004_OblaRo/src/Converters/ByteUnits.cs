namespace OblaRo.Converters;

/// <summary>
/// The units <see cref="ByteFormatter"/> shows a size in.
/// </summary>
public enum ByteUnits
{
    /// <summary>
    /// The unit that suits the size: bytes, kilobytes, megabytes or gigabytes.
    /// </summary>
    Automatic,

    /// <summary>
    /// Always whole kilobytes.
    /// </summary>
    Kilobytes,
}
