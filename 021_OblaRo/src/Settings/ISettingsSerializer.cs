using OblaRo.IO;

namespace OblaRo.Settings;

/// <summary>
/// The serializer that the application settings are given.
/// </summary>
public interface ISettingsSerializer : ISerializer
{
}
