using System.Xml;
using System.Xml.Serialization;

namespace OblaRo.IO;

/// <summary>
/// Reads and writes objects as XML files with the XmlSerializer.
/// </summary>
public static class XmlUtil
{
    /// <summary>
    /// Reads the file at <paramref name="path"/> as a <typeparamref name="T"/>; a file that does not
    /// hold one throws.
    /// </summary>
    public static T Load<T>(string path)
    {
        using var stream = File.OpenRead(path);
        using var reader = XmlReader.Create(stream);
        var value = new XmlSerializer(typeof(T)).Deserialize(reader);
        return value is T result
            ? result
            : throw new FileFormatException($"'{path}' does not hold a {typeof(T).Name}.");
    }

    /// <summary>
    /// Writes <paramref name="value"/> to <paramref name="path"/>, creating its folder. The file is
    /// written beside the target first and then moved over it, so a failed write leaves the old
    /// file intact.
    /// </summary>
    public static void Save<T>(T value, string path, IFileManager fileManager)
    {
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder))
            fileManager.EnsureFolder(folder);

        var temp = path + ".tmp";
        using (var stream = File.Create(temp))
        using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true }))
        {
            new XmlSerializer(typeof(T)).Serialize(writer, value);
        }

        File.Move(temp, path, overwrite: true);
    }
}
