using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using OblaRo.Media;

namespace OblaRo.Plugins
{
	using JsonSerializer = System.Text.Json.JsonSerializer;
	/// <summary>
	/// Permissions an extension can request (its `manifest.json` `permissions`).
	/// <see cref="All"/> lists the current names; older spellings are folded into them by
	/// <see cref="Normalize"/>.
	/// </summary>
	public static class PluginPermissionNames
	{
		/// <summary>Read data from the open case.</summary>
		public const string CaseRead = "case:read";

		/// <summary>Open and read the case's media files.</summary>
		public const string MediaRead = "media:read";

		/// <summary>Save files into the extension kind's own folder — the case's reports or exports folder.</summary>
		public const string OutputWrite = "output:write";

		/// <summary>Run FFmpeg on the case's media files, with the extension's own arguments.</summary>
		public const string FFmpegRun = "ffmpeg:run";

		/// <summary>The permissions <c>manifest.json</c> may list.</summary>
		public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
		{
			CaseRead,
			MediaRead,
			OutputWrite,
			FFmpegRun,
		};

		/// <summary>Permission names earlier builds used, mapped to their current names.</summary>
		private static readonly IReadOnlyDictionary<string, string> Legacy = new Dictionary<string, string>(StringComparer.Ordinal)
		{
			["export"] = OutputWrite,
			["export:write"] = OutputWrite,
			["report:write"] = OutputWrite,
			["media:read:pdf"] = MediaRead,
			["media:read:transcripts"] = MediaRead,
			["media:read:av"] = MediaRead,
			["services:rasterize"] = MediaRead,
		};

		/// <summary>
		/// True when the name is a known capability — a current one, or an older spelling that
		/// <see cref="Normalize"/> still accepts.
		/// </summary>
		public static bool IsKnown(string permission) => All.Contains(permission) || Legacy.ContainsKey(permission);

		/// <summary>
		/// The current name for a permission: known names as-is, earlier spellings folded forward.
		/// </summary>
		public static string Normalize(string permission) => Legacy.TryGetValue(permission, out string? current) ? current : permission;

		/// <summary>
		/// Human-readable description for a permission, used on the plugin options screen.
		/// The kind lets <c>output:write</c> name the folder the extension saves into.
		/// </summary>
		public static string Describe(string permission, ExtensionKind? kind = null)
			=> Normalize(permission) switch
			{
				CaseRead => "Read data from the open case",
				MediaRead => "Open and read the case's media files",
				OutputWrite => kind switch
				{
					ExtensionKind.Report => "Save files into the case's reports folder",
					ExtensionKind.Export => "Save files into the case's exports folder",
					_ => "Save files into the case's reports or exports folder",
				},
				FFmpegRun => "Run FFmpeg on the case's media files, with the extension's own arguments",
				_ => permission,
			};
	}

	/// <summary>
	/// A report or export contributed by a plugin.
	/// </summary>
	public sealed class PluginReportContribution
	{
		/// <summary>Identifier of the contribution — unique within the extension.</summary>
		[JsonPropertyName("id")]
		public string Id { get; init; } = null!;

		/// <summary>Name shown to the user.</summary>
		[JsonPropertyName("name")]
		public string Name { get; init; } = null!;

		/// <summary>Path to the JavaScript entry file, relative to the extension folder.</summary>
		[JsonPropertyName("entry")]
		public string Entry { get; init; } = null!;

		/// <summary>Optional JSON file holding the settings form for this report.</summary>
		[JsonPropertyName("settingsForm")]
		public string? SettingsForm { get; init; }
	}

	/// <summary>
	/// Groups a manifest's "contributes" section; reports and exports share one contribution shape,
	/// and either list may be absent.
	/// </summary>
	public sealed class PluginContributions
	{
		[JsonPropertyName("reports")]
		public IReadOnlyList<PluginReportContribution>? Reports { get; init; }

		[JsonPropertyName("exports")]
		public IReadOnlyList<PluginReportContribution>? Exports { get; init; }
	}

	/// <summary>
	/// A plugin's `manifest.json`.
	/// </summary>
	public sealed class PluginManifest
	{
		/// <summary>
		/// Must be non-blank and hold only lowercase ASCII letters, digits, '.' and '-'; Validate
		/// enforces this, not the deserializer.
		/// </summary>
		[JsonPropertyName("id")]
		public string Id { get; init; } = null!;

		[JsonPropertyName("name")]
		public string Name { get; init; } = null!;

		[JsonPropertyName("version")]
		public string Version { get; init; } = null!;

		[JsonPropertyName("description")]
		public string? Description { get; init; }

		/// <summary>Earliest app version the extension works with.</summary>
		[JsonPropertyName("minAppVersion")]
		public string? MinAppVersion { get; init; }

		/// <summary>
		/// Raw names as written; may include older spellings, which PermissionSet folds into
		/// current names.
		/// </summary>
		[JsonPropertyName("permissions")]
		public IReadOnlyList<string>? Permissions { get; init; }

		/// <summary>Whether the extension generates a file or converts one: <c>"report"</c> (the default) or <c>"export"</c>.</summary>
		[JsonPropertyName("kind")]
		public string? Kind { get; init; }

		/// <summary>Media types the selection must be of for the extension to be offered (names of <see cref="MediaType"/>; empty means any).</summary>
		[JsonPropertyName("inputMediaTypes")]
		public IReadOnlyList<string>? InputMediaTypes { get; init; }

		/// <summary>What the extension is: <c>"report"</c> (the default) or <c>"export"</c>.</summary>
		[JsonIgnore]
		public ExtensionKind ExtensionKind => TryParseKind(Kind, out ExtensionKind kind) ? kind : ExtensionKind.Report;

		/// <summary>The media types the extension can work on; empty means it doesn't care.</summary>
		[JsonIgnore]
		public IReadOnlySet<MediaType> InputMediaTypeSet => (InputMediaTypes ?? [])
			.Select(name => TryParseMediaType(name, out MediaType type) ? type : MediaType.None)
			.Where(type => type != MediaType.None)
			.ToHashSet();

		/// <summary>Entry file name, relative to the extension folder.</summary>
		[JsonPropertyName("main")]
		public string Main { get; init; } = "main.js";

		/// <summary>
		/// Null when the manifest has no "contributes" section; Reports then yields an empty list.
		/// </summary>
		[JsonPropertyName("contributes")]
		public PluginContributions? Contributes { get; init; }

		/// <summary>
		/// Every contributed generator — reports and exports have the same manifest shape
		/// (id · name · entry · settingsForm).
		/// </summary>
		[JsonIgnore]
		public IReadOnlyList<PluginReportContribution> Reports =>
			[.. (Contributes?.Reports ?? []), .. (Contributes?.Exports ?? [])];

		/// <summary>Requested permissions, normalised.</summary>
		[JsonIgnore]
		public IReadOnlySet<string> PermissionSet => (Permissions ?? [])
			.Select(PluginPermissionNames.Normalize)
			.ToHashSet(StringComparer.Ordinal);

		/// <summary>Whether the extension can work on these media types. An empty selection never satisfies a restricted extension.</summary>
		public bool Accepts(IEnumerable<MediaType> selectedMediaTypes)
		{
			// Recomputed on every access, so take it once here rather than per comparison.
			IReadOnlySet<MediaType> input = InputMediaTypeSet;
			// An unrestricted extension accepts any selection, including an empty one.
			if (input.Count == 0) return true;
			HashSet<MediaType> selected = selectedMediaTypes.ToHashSet();
			// Every selected type must be allowed: a restriction of {Pdf} rejects a selection of
			// {Pdf, Image}.
			return selected.Count > 0 && selected.IsSubsetOf(input);
		}

		/// <summary>
		/// Null, empty or whitespace counts as valid and yields Report, matching the documented
		/// default; only a named, defined value is accepted otherwise.
		/// </summary>
		public static bool TryParseKind(string? name, out ExtensionKind kind)
		{
			// Set first so a failed parse still leaves the default in the out value.
			kind = ExtensionKind.Report;
			return string.IsNullOrWhiteSpace(name)
				// Surrounding space is fine, but a leading digit is a number, which
				// Enum.TryParse would accept as a value rather than a name.
				|| (Enum.TryParse(name.Trim(), ignoreCase: true, out kind)
					&& Enum.IsDefined(kind) && !char.IsAsciiDigit(name.Trim()[0]));
		}

		/// <summary>Every real (non-<see cref="MediaType.None"/>) media type.</summary>
		public static IReadOnlyList<MediaType> KnownMediaTypes { get; } =
			Enum.GetValues<MediaType>().Where(type => type != MediaType.None).ToArray();

		/// <summary>
		/// Succeeds only for a real, named media type; None is rejected even though it is defined,
		/// so a manifest cannot list it.
		/// </summary>
		public static bool TryParseMediaType(string? name, out MediaType mediaType)
		{
			mediaType = MediaType.None;
			string? n = name?.Trim();
			// Enum.TryParse resolves numeric strings as enum values; a manifest names media
			// types, so digits and signs are never a name.
			return !string.IsNullOrEmpty(n) && !char.IsAsciiDigit(n[0]) && n[0] != '-'
				&& Enum.TryParse(n, ignoreCase: true, out mediaType) && Enum.IsDefined(mediaType) && mediaType != MediaType.None;
		}

		/// <summary>
		/// Shared and never mutated, so the options' cached metadata is built once for every
		/// manifest parsed.
		/// </summary>
		private static readonly JsonSerializerOptions ParseOptions = new()
		{
			PropertyNameCaseInsensitive = true,
			ReadCommentHandling = JsonCommentHandling.Skip,
			AllowTrailingCommas = true,
		};

		/// <summary>Parses a manifest; returns null when the JSON is malformed.</summary>
		public static PluginManifest? TryParse(string json, out string? parseError)
		{
			// Stays null on success; a null result with a null error means the JSON was the
			// literal null.
			parseError = null;
			try
			{
				// Only JsonException is caught; other exceptions propagate to the caller.
				return JsonSerializer.Deserialize<PluginManifest>(json, ParseOptions);
			}
			catch (JsonException exception)
			{
				parseError = exception.Message;
				return null;
			}
		}

		/// <summary>
		/// Used only to list the valid choices in error messages.
		/// </summary>
		private static IEnumerable<string> KnownMediaTypeNames => KnownMediaTypes.Select(static t => t.ToString());

		/// <summary>Problems with the manifest (terse, imperative). Empty when valid.</summary>
		public IReadOnlyList<string> Validate()
		{
			// Collects every problem rather than stopping at the first, so an author sees all of
			// them at once.
			var problems = new List<string>();
			if (string.IsNullOrWhiteSpace(Id)) problems.Add("'id' is required.");
			else if (!Id.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c is '-' or '.'))
				problems.Add("'id' may only contain lowercase letters, digits, '.' and '-' (got '" + Id + "').");

			if (string.IsNullOrWhiteSpace(Name)) problems.Add("'name' is required.");
			// Rejects any ".." substring, which also rejects otherwise harmless names such as
			// "a..js".
			if (string.IsNullOrWhiteSpace(Main) || Main.Contains(".."))
				problems.Add("'main' must be a relative file name inside the extension folder.");

			foreach (string permission in Permissions ?? [])
			{
				// Checks the raw name, so older spellings pass here and are folded forward by
				// Normalize.
				if (!PluginPermissionNames.IsKnown(permission))
					problems.Add($"Unknown permission '{permission}'. Known: {string.Join(", ", PluginPermissionNames.All.Order())}.");
			}
			// Reuses the default-tolerant parse: a missing kind passes, an unknown or numeric one
			// fails.
			if (!TryParseKind(Kind, out _)) problems.Add("Unknown kind '" + Kind + "'. Known: report, export.");
			foreach (string name in InputMediaTypes ?? [])
			{
				if (!TryParseMediaType(name, out _))
					problems.Add($"Unknown media type '{name}' in 'inputMediaTypes'. Known: {string.Join(", ", KnownMediaTypeNames)}.");
			}

			// Ids are compared ignoring case, so "Summary" and "summary" count as duplicates;
			// reports and exports share one id space.
			var reportIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (PluginReportContribution report in Reports)
			{
				// A contribution missing a field is not added to the id set, so it never triggers
				// a duplicate report as well.
				if (string.IsNullOrWhiteSpace(report.Id) || string.IsNullOrWhiteSpace(report.Name) || string.IsNullOrWhiteSpace(report.Entry))
					problems.Add("Each report contribution needs 'id', 'name' and 'entry'.");
				else if (!reportIds.Add(report.Id))
					problems.Add("Duplicate report id '" + report.Id + "'.");

				// Checked even when the contribution failed the required-field check, so both
				// problems can be reported.
				if (report.SettingsForm is { } form && (form.Contains("..") || Path.IsPathRooted(form)))
					problems.Add("Report '" + report.Id + "': 'settingsForm' must be a relative path inside the extension folder.");
			}

			return problems;
		}
	}
}
