using OblaRo.IO;

namespace OblaRo.Services;

/// <summary>
/// The serializer that the clipboard writes and reads records with.
/// </summary>
public interface IClipboardSerializer : ISerializer
{
}
