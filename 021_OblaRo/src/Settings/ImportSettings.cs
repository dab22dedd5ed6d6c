/*
 * Holds import options: whether to back up and update existing records, how Bates numbers are
 * assigned and checked, the field delimiter, and which parts to include in settings. The delimiter
 * is chosen through DelimiterOptions, a list of four options whose lambdas read and write this
 * instance's Delimiter and CustomDelimiter. Because those lambdas capture their owner, each
 * instance builds its own list, both in SetDefaults and in CopyTo. SetDefaults resets only the
 * delimiters and the three include flags, and leaves the five update and Bates flags as they were.
 */
using System.IO;

namespace OblaRo.Settings;

public class ImportSettings : Settings<ImportSettings>
{
	public override void SetDefaults()
	{
		// The option lambdas close over this instance, so the list is rebuilt here rather than
		// shared.
		SetDelimiterOptions();
		Delimiter = DelimiterDefault;
		CustomDelimiter = CustomDelimiterDefault;
		
		IncludePreferencesInSettings = true;
		IncludeCaseHighlightersInSettings = true;
		IncludeCasePathsInSettings = true;
	}

	public override void CopyTo(ImportSettings destination, bool deepCopy = false)
	{
		destination.CreateBackupWhenUpdating = CreateBackupWhenUpdating;
		destination.UpdateExistingRecords = UpdateExistingRecords;
		destination.AssignBatesNumbersToEnd = AssignBatesNumbersToEnd;
		destination.SkipExistingBatesNumbers = SkipExistingBatesNumbers;
		destination.WarnOnDuplicateBatesNumbers = WarnOnDuplicateBatesNumbers;
		destination.CustomDelimiter = CustomDelimiter;
		destination.Delimiter = Delimiter;
		// The destination builds its own option list, bound to itself.
		destination.SetDelimiterOptions();
		destination.IncludePreferencesInSettings = IncludePreferencesInSettings;
		destination.IncludeCaseHighlightersInSettings = IncludeCaseHighlightersInSettings;
		destination.IncludeCasePathsInSettings = IncludeCasePathsInSettings;
	}

	private void SetDelimiterOptions()
	{
		// Each option's first lambda applies it and the second reports whether it is selected,
		// comparing without regard to case. Custom has a null value and ignores its argument.
		// Applying it copies CustomDelimiter into Delimiter, and it reports selected whenever the
		// two match. With the defaults, Delimiter "\t" selects Tab. Choosing Comma sets ",", which
		// also equals the default CustomDelimiter, so Comma and Custom both report selected.
		DelimiterOptions.SetItems([
			Option.Create("Tab", "\t", v => Delimiter = v, v => v.Equals(Delimiter, StringComparison.OrdinalIgnoreCase)),
			Option.Create("Pipe", "|", v => Delimiter = v, v => v.Equals(Delimiter, StringComparison.OrdinalIgnoreCase)),
			Option.Create("Comma", ",", v => Delimiter = v, v => v.Equals(Delimiter, StringComparison.OrdinalIgnoreCase)),
			Option.Create("Custom", (string?)null, v => Delimiter = CustomDelimiter, v => Delimiter.Equals(CustomDelimiter, StringComparison.OrdinalIgnoreCase))
		]);
	}
	
	public bool CreateBackupWhenUpdating { get => _createBackupWhenUpdating; set => Notifier.SetProperty(ref _createBackupWhenUpdating, value); }

	public bool UpdateExistingRecords { get => _updateExistingRecords; set => Notifier.SetProperty(ref _updateExistingRecords, value); }

	public bool AssignBatesNumbersToEnd { get => _assignBatesNumbersToEnd; set => Notifier.SetProperty(ref _assignBatesNumbersToEnd, value); }

	public bool SkipExistingBatesNumbers { get => _skipExistingBatesNumbers; set => Notifier.SetProperty(ref _skipExistingBatesNumbers, value); }

	public bool WarnOnDuplicateBatesNumbers { get => _warnOnDuplicateBatesNumbers; set => Notifier.SetProperty(ref _warnOnDuplicateBatesNumbers, value); }

	/// <summary>
	/// Changing this does not change Delimiter by itself. The new value is used only when the
	/// Custom option is applied.
	/// </summary>
	public string CustomDelimiter { get => _customDelimiter; set => Notifier.SetProperty(ref _customDelimiter, value); }

	public string Delimiter { get => _delimiter; set => Notifier.SetProperty(ref _delimiter, value); }

	/// <summary>
	/// This is get-only and created per instance, so copies never share an option list or its
	/// captured owner.
	/// </summary>
	public Options<string> DelimiterOptions { get; } = new Options<string>();

	public bool IncludePreferencesInSettings { get => _includePreferencesInSettings; set => Notifier.SetProperty(ref _includePreferencesInSettings, value); }

	public bool IncludeCaseHighlightersInSettings { get => _includeCaseHighlightersInSettings; set => Notifier.SetProperty(ref _includeCaseHighlightersInSettings, value); }

	public bool IncludeCasePathsInSettings { get => _includeCasePathsInSettings; set => Notifier.SetProperty(ref _includeCasePathsInSettings, value); }

	public static string CustomDelimiterDefault => ",";

	public static string DelimiterDefault => "\t";

	/// <summary>
	/// The field initializers use the same defaults as SetDefaults, so a fresh instance already has
	/// a tab delimiter and a comma custom delimiter.
	/// </summary>
	private string _customDelimiter = CustomDelimiterDefault;
	private string _delimiter = DelimiterDefault;
	private bool _createBackupWhenUpdating;
	private bool _updateExistingRecords;
	private bool _assignBatesNumbersToEnd;
	private bool _skipExistingBatesNumbers;
	private bool _warnOnDuplicateBatesNumbers;
	private bool _includePreferencesInSettings;
	private bool _includeCaseHighlightersInSettings;
	private bool _includeCasePathsInSettings;
}
