/*
 * Writes a DataValue to a stream and reads one back from a stream or a string.
 */
using OblaRo.Data;

namespace OblaRo.IO;

public interface ISerializer
{
    void Serialize(DataValue source, Stream destination);

    DataValue Deserialize(Stream source);

    DataValue Deserialize(string source);
}
