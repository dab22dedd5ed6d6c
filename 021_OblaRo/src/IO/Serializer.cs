using System.Text;
using OblaRo.Data;

namespace OblaRo.IO;

/// <summary>
/// Writes data values as text and reads them back; derived classes give the format.
/// </summary>
public abstract class Serializer : ISerializer
{
    public abstract void Serialize(DataValue source, Stream destination);

    public abstract DataValue Deserialize(Stream source);

    public abstract DataValue Deserialize(string source);

    public string Serialize(DataValue source)
    {
        using var stream = new MemoryStream();
        Serialize(source, stream);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public string Serialize(ISerializable source) => Serialize(source.ToDataObject().ToDataValue());

    public string Serialize(IEnumerable<ISerializable> source) => Serialize(source.ToDataValue());

    /// <summary>
    /// Reads <paramref name="source"/> as a <typeparamref name="T"/>; null when it holds none.
    /// </summary>
    public T? DeserializeObject<T>(string source) where T : class, ISerializable =>
        Deserialize(source).TryGetObject(out IDataObject data) && data.TryCreateInstance(out T value)
            ? value
            : null;
}
