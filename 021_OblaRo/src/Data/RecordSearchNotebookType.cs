namespace OblaRo.Data;

/// <summary>
/// Which notebooks a record search looks in.
/// </summary>
public enum RecordSearchNotebookType
{
    Any,
    Container,
    Media,
    NativeFile,
    Smart,
}
