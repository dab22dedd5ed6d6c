using OblaRo.Collections;

namespace OblaRo.Data;

/// <summary>
/// The fields of one serializable type, built once and shared by its instances.
/// </summary>
public interface IDataFieldProvider
{
    DataObjectType SerializingType { get; }

    string? SerializingSubType { get; }

    IReadOnlyArray<DataField> Fields { get; }

    /// <summary>
    /// Copies every field value from <paramref name="source"/> to <paramref name="destination"/>,
    /// leaving the primary key out when <paramref name="doNotSetPrimaryKey"/> is set.
    /// </summary>
    void CopyValues(object source, object destination, bool deepCopy, bool doNotSetPrimaryKey = false);
}
