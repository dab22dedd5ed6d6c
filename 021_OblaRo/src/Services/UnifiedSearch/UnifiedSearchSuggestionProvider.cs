using System.Diagnostics;
using System.IO;
using System.Text.Json;
using OblaRo.Commands;
using OblaRo.ViewModels;

namespace OblaRo.Services.UnifiedSearch;

/// <summary>
/// Maps a natural-language request onto a behavioral command (e.g. "next page please" →
/// "Next Page") using the on-device language model constrained to the eligible commands'
/// names. Commands choose their own eligibility via <see cref="ICommand.SearchHints" /> and
/// <see cref="ICommand.CanExecute" />, so new commands take part without changes here.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IUnifiedSearchSuggestionProvider))]
public class UnifiedSearchSuggestionProvider(ILocalLanguageService language, ICommands commands) : IUnifiedSearchSuggestionProvider
{
	// The sentinel keeps "nothing plausible" representable without forcing a bad guess;
	// the model is told to pick it rather than approximate.
	private const string NoneSentinel = "(none)";

	// Suggestions need real intent, not a keystroke or a bare noun ("zero") that the
	// model would otherwise stretch into whatever command is nearest.
	private const int MinQueryLength = 8;

	// Pause before running the model, so a newer query cancels this one before it starts.
	private static readonly TimeSpan _debounce = TimeSpan.FromMilliseconds(350);

	private const string Instructions =
		"You match a user's natural-language request to one command from OblaRo, a trial presentation " +
		"application used in courtrooms. Choose the single command that best fulfills the request. " +
		"If no command plausibly fulfills it, choose \"(none)\".";

	private readonly ILocalLanguageService _language = language;
	private readonly ICommands _commands = commands;

	// Snapshot per session.
	private bool _enabled;
	// First-registered wins when two commands share a display name.
	private readonly Dictionary<string, ICommand> _eligibleByName = new(StringComparer.OrdinalIgnoreCase);
	// Hints can carry numbers (minutes, a keyboard shortcut) that numeric coercion would
	// corrupt into decimals, so the catalog rides in the prompt instead of the schema.
	private string _instructions = Instructions;

	/// <inheritdoc />
	public string GroupName => "Suggested";

	/// <inheritdoc />
	public int GroupOrder => 5;

	/// <inheritdoc />
	public string FilterName => GroupName;

	/// <inheritdoc />
	public bool IsAvailable => _enabled;

	/// <inheritdoc />
	public void BeginSession()
	{
		// This is recomputed every session. When it is false, the eligible set and instructions
		// from an earlier session stay as they were, and Search returns before using them.
		_enabled = Globals.HasFeature_UnifiedSearch_Suggestions && _language.IsAvailable;
		if (!_enabled)
			return;

		// The set is cleared first so that a command that can no longer run since the last session
		// drops out.
		_eligibleByName.Clear();
		foreach (var command in _commands.All)
		{
			// The browse command can't act on one request; any command it names is found
			// and ranked on its own.
			if (command is IShowUnifiedSearchViewCommand)
				continue;

			// Excluded candidates never reach the model, so it can't waste its pick on a
			// command that can't run now.
			if (!command.CanExecute())
				continue;

			_eligibleByName.TryAdd(command.DisplayName, command);
		}

		var hints = _eligibleByName.Values
			.Where(c => !string.IsNullOrWhiteSpace(c.SearchHints))
			.Select(c => $"- {c.DisplayName}: {c.SearchHints}")
			.ToList();

		// Without any hints, the base instructions are sent alone. The list covers eligible
		// commands only.
		_instructions = hints.Count == 0
			? Instructions
			: $"{Instructions}\n\nWhat some commands mean (name: related phrases):\n{string.Join("\n", hints)}";
	}

	/// <inheritdoc />
	public async Task<IReadOnlyList<UnifiedSearchResultViewModel>> Search(string query, CancellationToken ct)
	{
		query = query.Trim();
		// A space is required, so one long word never counts as a request. "zoom in" has 7
		// characters and is rejected; "zoom in please" passes.
		if (!_enabled || query.Length < MinQueryLength || !query.Contains(' '))
			return [];

		// One candidate, after a pause: if a newer query cancels this one within the
		// debounce, the model never runs.
		await Task.Delay(_debounce, ct);

		var command = await ParseCommand(query, ct);
		if (command is null)
			return [];

		return
		[
			new UnifiedSearchResultViewModel(
				command.DisplayName,
				"Suggested",
				GroupName,
				() => command.Execute())
		];
	}

	private async Task<ICommand?> ParseCommand(string query, CancellationToken ct)
	{
		// With no eligible commands, the enum holds only the sentinel, so the model can only
		// answer none.
		var schema = BuildSchema(_eligibleByName.Keys.Append(NoneSentinel));
		var started = Stopwatch.StartNew();
		var json = await _language.GenerateStructured(
			_instructions,
			query,
			schema,
			ct);

		Log.Info($"UnifiedSearch: suggest \"{query}\" -> {json ?? "<null>"} ({started.ElapsedMilliseconds}ms)");
		if (json is null)
			return null;

		try
		{
			using var doc = JsonDocument.Parse(json);
			// A root that isn't an object, or a value that isn't a string, throws here and ends in
			// the catch as a null result.
			var name = doc.RootElement.TryGetProperty("command", out var value) ? value.GetString() : null;
			// The sentinel check is exact, but the lookup ignores case. A name outside the
			// eligible set also yields null.
			return name is not null && name != NoneSentinel
				? _eligibleByName.GetValueOrDefault(name)
				: null;
		}
		catch (Exception ex)
		{
			Log.Info($"UnifiedSearch: could not parse suggestion result ({ex.Message}).");
			return null;
		}
	}

	// A closed enum (vs. no-schema free-form) keeps the model from inventing commands and
	// makes the failure path a null result rather than an unmatchable string.
	private static string BuildSchema(IEnumerable<string> commandNames)
	{
		using var stream = new MemoryStream();
		using (var writer = new Utf8JsonWriter(stream))
		{
			writer.WriteStartObject();
			writer.WriteString("type", "object");

			writer.WriteStartObject("properties");

			writer.WriteStartObject("command");
			writer.WriteString("type", "string");
			writer.WriteString("description", "The command that best fulfills the user's request");
			writer.WriteStartArray("enum");
			foreach (var name in commandNames)
				writer.WriteStringValue(name);
			writer.WriteEndArray();
			writer.WriteEndObject();

			writer.WriteEndObject();

			writer.WriteStartArray("required");
			writer.WriteStringValue("command");
			writer.WriteEndArray();

			writer.WriteEndObject();
		}

		// The writer is disposed first so its buffered output is flushed into the stream before
		// the bytes are read.
		return System.Text.Encoding.UTF8.GetString(stream.ToArray());
	}
}
