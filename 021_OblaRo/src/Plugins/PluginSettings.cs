using System.Text.Json;
using System.Text.Json.Serialization;

namespace OblaRo.Plugins
{
	using JsonSerializer = System.Text.Json.JsonSerializer;
	/// <summary>
	/// One field of a plugin's settings form (`settingsForm` of its manifest).
	/// </summary>
	public sealed class PluginFormField
	{
		/// <summary>
		/// Key under which the field's value is stored; nothing here checks for presence or
		/// uniqueness.
		/// </summary>
		[JsonPropertyName("name")]
		public string? Name { get; init; }

		[JsonPropertyName("label")]
		public string? Label { get; init; }

		/// <summary>Control type; <c>"string"</c> by default.</summary>
		[JsonPropertyName("type")]
		public string? Type { get; init; } = "string";

		/// <summary>
		/// Options for a choice control; ignored by types that take free input.
		/// </summary>
		[JsonPropertyName("choices")]
		public IReadOnlyList<string>? Choices { get; init; }

		/// <summary>JSON default of the control — a string, number, bool, or <c>null</c>.</summary>
		[JsonPropertyName("default")]
		public JsonElement? Default { get; init; }
	}

	/// <summary>
	/// A plugin's settings form, parsed from the file a contribution names in "settingsForm".
	/// </summary>
	public sealed class PluginFormDefinition
	{
		[JsonPropertyName("title")]
		public string? Title { get; init; }

		[JsonPropertyName("fields")]
		public IReadOnlyList<PluginFormField>? Fields { get; init; }

		/// <summary>Parses a settings form; returns null when the JSON is malformed.</summary>
		public static PluginFormDefinition? TryParse(string json, out string? parseError)
		{
			// Stays null on success; a null result with no error means the JSON was the literal
			// null.
			parseError = null;
			try
			{
				// Same lenient options as manifests: comments and trailing commas are allowed and
				// property names match case-insensitively.
				return JsonSerializer.Deserialize<PluginFormDefinition>(json, new JsonSerializerOptions
				{
					PropertyNameCaseInsensitive = true,
					ReadCommentHandling = JsonCommentHandling.Skip,
					AllowTrailingCommas = true,
				});
			}
			catch (JsonException exception)
			{
				// Only JsonException is caught; I/O and other failures belong to the caller.
				parseError = exception.Message;
				return null;
			}
		}
	}
}
