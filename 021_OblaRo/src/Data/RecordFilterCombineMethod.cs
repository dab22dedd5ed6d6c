namespace OblaRo.Data;

/// <summary>
/// How the filters of a <see cref="RecordFilterList"/> combine.
/// </summary>
public enum RecordFilterCombineMethod
{
    And,
    Or,
}
