namespace OblaRo.Web;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Tolerant enum converter that also accepts numeric JSON values, while
/// writing enum values using the configured <see cref="JsonNamingPolicy"/>.
/// </summary>
/// <remarks>
/// The built-in <see cref="JsonStringEnumConverter"/> rejects numbers entirely.
/// Reads accept both representations; writes prefer the member name.
/// </remarks>
public sealed class TolerantJsonStringEnumConverter : JsonConverterFactory {
    private readonly JsonNamingPolicy? _namingPolicy;

    /// <param name="namingPolicy">
    /// The naming policy used by the hosting <see cref="JsonSerializerOptions"/>.
    /// </param>
    public TolerantJsonStringEnumConverter(JsonNamingPolicy? namingPolicy = null) {
        _namingPolicy = namingPolicy;
    }

    /// <inheritdoc />
    public override bool CanConvert(Type typeToConvert) {
        return typeToConvert.IsEnum;
    }

    /// <inheritdoc />
    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) {
        Type converterType = typeof(TolerantEnumConverter<>).MakeGenericType(typeToConvert);
        // The inner converter's constructor takes the naming policy, so the policy is passed as
        // the single constructor argument.
        return (JsonConverter)Activator.CreateInstance(converterType, _namingPolicy)!;
    }

    private sealed class TolerantEnumConverter<TEnum> : JsonConverter<TEnum>
        where TEnum : struct, Enum {
        /// <summary>
        /// Case-insensitive lookup lets "Red", "red" and "RED" all map to the same member.
        /// </summary>
        private readonly Dictionary<string, TEnum> _readMap = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<TEnum, string> _writeMap = new();

        public TolerantEnumConverter(JsonNamingPolicy? namingPolicy) {
            foreach (TEnum value in Enum.GetValues<TEnum>()) {
                string name = value.ToString();
                string labelForWrite = namingPolicy?.ConvertName(name) ?? name;
                // Both the policy-converted label and the raw member name are accepted; the raw
                // name is written second and wins if two members clash.
                _readMap[labelForWrite] = value;
                _readMap[name] = value;
                // Aliased members sharing a value end up with the label of the last member
                // enumerated.
                _writeMap[value] = labelForWrite;
            }
        }

        public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
            switch (reader.TokenType) {
                case JsonTokenType.String:
                    string? label = reader.GetString();
                    if (label is not null && _readMap.TryGetValue(label, out TEnum value)) {
                        return value;
                    }
                    // Unknown or null strings read as default instead of throwing.
                    return default;
                case JsonTokenType.Number when reader.TryGetInt64(out long numeric):
                    if (!Enum.TryParse(numeric.ToString(CultureInfo.InvariantCulture), out TEnum candidate)) {
                        return default;
                    }
                    // Numbers that match no declared member also read as default, except for flags enums.
                    return Enum.IsDefined(candidate) || typeof(TEnum).IsDefined(typeof(FlagsAttribute), false) ? candidate : default;
                default:
                    // Any other token, such as a boolean or a non-integer number, reads as
                    // default.
                    return default;
            }
        }

        public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options) {
            if (_writeMap.TryGetValue(value, out string? label)) {
                writer.WriteStringValue(label);
                return;
            }
            // Values with no declared name, such as combined flags, are written as numbers.
            writer.WriteNumberValue(Convert.ToInt64(value));
        }
    }
}
