namespace OblaRo.Data;

/// <summary>
/// Identifies a kind of JSON data-value type.
/// </summary>
/// <remarks>This should be consistent with <c>DataValueType</c> in "DatabaseSqlHelpers.cs".</remarks>
public enum DataValueType
{
    /// <summary>
    /// None.
    /// </summary>
    None = 0,

    /// <summary>
    /// An array.
    /// </summary>
    Array = 1,

    /// <summary>
    /// Either true or false.
    /// </summary>
    Boolean = 2,

    /// <summary>
    /// A number.
    /// </summary>
    Number = 3,

    /// <summary>
    /// An object.
    /// </summary>
    Object = 4,

    /// <summary>
    /// Text (mixed-case, by default).
    /// </summary>
    String = 5,

    /// <summary>
    /// Base-64-encoded.
    /// </summary>
    Bytes = 6,
}
