using System.Text.Json;
using System.Text.Json.Serialization;
using OblaRo.Drawing;

namespace OblaRo.Settings;

/// <summary>
/// Reads and writes the <see cref="UserInterfaceState"/> as JSON, in the file
/// <see cref="IO.Paths.DefaultUserInterfaceFile"/> names.
/// </summary>
public static class UserInterfaceFile
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        // Only stored values are written; a placement's Bounds is worked out from them.
        IgnoreReadOnlyProperties = true,
        Converters = { new ColorConverter() }
    };

    /// <summary>
    /// A missing file gives an empty state, as on the first launch.
    /// </summary>
    public static UserInterfaceState Read(string path)
    {
        if (!File.Exists(path))
            return new UserInterfaceState();

        return JsonSerializer.Deserialize<UserInterfaceState>(File.ReadAllText(path), Options) ?? new UserInterfaceState();
    }

    public static void Write(string path, UserInterfaceState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(state, Options));
    }

    /// <summary>
    /// A colour as its "#AARRGGBB" text.
    /// </summary>
    private sealed class ColorConverter : JsonConverter<Color>
    {
        public override Color Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => Color.Parse(reader.GetString()!);

        public override void Write(Utf8JsonWriter writer, Color value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString());
    }
}
