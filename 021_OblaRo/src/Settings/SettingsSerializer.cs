namespace OblaRo.Settings;

/// <summary>
/// Registered as a singleton. Like the clipboard's serializer, all serialization behaviour comes from
/// IO.JsonSerializer.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(ISettingsSerializer))]
public class SettingsSerializer : IO.JsonSerializer, ISettingsSerializer { }
