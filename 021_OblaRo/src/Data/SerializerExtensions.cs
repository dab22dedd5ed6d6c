using System.Text;
using OblaRo.IO;

namespace OblaRo.Data;

public static class SerializerExtensions
{
    /// <summary>
    /// <paramref name="value"/> as the serializer's text (UTF-8), the form a database column keeps.
    /// </summary>
    public static string Serialize(this ISerializer serializer, DataValue value)
    {
        using var stream = new MemoryStream();
        serializer.Serialize(value, stream);
        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
