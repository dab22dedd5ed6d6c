using OblaRo.Collections;

namespace OblaRo.Data;

/// <summary>
/// An object whose state is the set of data fields it declares, so it can be written to and read
/// from data objects, database rows and serialized text.
/// </summary>
public interface ISerializable
{
    /// <summary>
    /// What the object is, written with its data.
    /// </summary>
    DataObjectType Type { get; }

    /// <summary>
    /// Which kind of <see cref="Type"/> the object is (usually its class name less the kind's suffix).
    /// </summary>
    string SubType { get; }

    /// <summary>
    /// The fields of the object, in declaration order (base class fields first).
    /// </summary>
    IReadOnlyArray<DataField> DataFields { get; }
}
