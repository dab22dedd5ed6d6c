namespace OblaRo.Data;

/// <summary>
/// Represents a source that is a child of another record source.
/// </summary>
public interface IChildSource : IRecordSource
{
    /// <summary>
    /// Gets the parent source type.
    /// </summary>
    Type ParentType { get; }
}
