/*
 * Converts ImportSettings for XML storage and back: the delimiter choice and its option list, the
 * record update and backup flags, the Bates numbering flags, and the flags for what a settings
 * file includes. The constructor snapshots every value, and CopyTo applies only those present. The
 * delimiter is handled first, so the option list can act on it afterwards.
 */
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Settings;

namespace OblaRo.Dto.Settings;

[XmlType("ImportSettings")]
public class ImportSettingsDto : DataTransferObject<ImportSettings>
{
    public ImportSettingsDto() { }

    public ImportSettingsDto(ImportSettings s)
    {
        // Null delimiter options are dropped before wrapping, so the stored list holds no null
        // entry.
        this.DelimiterOptions = s.DelimiterOptions.WhereNotNull().SelectToArray(o => OptionDto.Create(o));
        this.Delimiter = Dto.Create(s.Delimiter, false);
        this.CustomDelimiter = Dto.Create(s.CustomDelimiter, false);

        this.CreateBackupWhenUpdating = Dto.Create(s.CreateBackupWhenUpdating);
        this.UpdateExistingRecords = Dto.Create(s.UpdateExistingRecords);
        this.AssignBatesNumbersToEnd = Dto.Create(s.AssignBatesNumbersToEnd);
        this.SkipExistingBatesNumbers = Dto.Create(s.SkipExistingBatesNumbers);
        this.WarnOnDuplicateBatesNumbers = Dto.Create(s.WarnOnDuplicateBatesNumbers);

        this.IncludePreferencesInSettings = Dto.Create(s.IncludePreferencesInSettings);
        this.IncludeCaseHighlightersInSettings = Dto.Create(s.IncludeCaseHighlightersInSettings);
        this.IncludeCasePathsInSettings = Dto.Create(s.IncludeCasePathsInSettings);
    }

    public override void CopyTo(ImportSettings destination, bool deepCopy = false)
    {
        // Delimiter is copied before the option list is rebuilt, because the setter lambda passed
        // below can assign destination.Delimiter again.
        if (this.Delimiter.TryGetValue(out var delimiter))
            destination.Delimiter = delimiter;

        if (this.CustomDelimiter.TryGetValue(out var customDelimiter))
            destination.CustomDelimiter = customDelimiter;

        // The match lambda compares each option value with this DTO's Delimiter, and the setter
        // lambda writes a value into destination.Delimiter; whatever TryCreateEach does with them
        // happens after the direct copy above. The option list is replaced only when TryCreateEach
        // returns true; otherwise the destination's options stay as they are.
        if (OptionDto.TryCreateEach(
            this.DelimiterOptions, out var options, v => destination.Delimiter = v, v => (v == this.Delimiter)))
        {
            destination.DelimiterOptions.SetItems(options);
        }

        // Each flag from here on is applied only when its element was present, so a partial file
        // changes just the flags it names.
        if (this.CreateBackupWhenUpdating.TryGetValue(out var createBackup))
            destination.CreateBackupWhenUpdating = createBackup;

        if (this.UpdateExistingRecords.TryGetValue(out var updateExisting))
            destination.UpdateExistingRecords = updateExisting;

        if (this.AssignBatesNumbersToEnd.TryGetValue(out var assignBatesNumbersToEnd))
            destination.AssignBatesNumbersToEnd = assignBatesNumbersToEnd;

        if (this.SkipExistingBatesNumbers.TryGetValue(out var skipExistingBatesNumbers))
            destination.SkipExistingBatesNumbers = skipExistingBatesNumbers;

        if (this.WarnOnDuplicateBatesNumbers.TryGetValue(out var warnOnDuplicateBatesNumbers))
            destination.WarnOnDuplicateBatesNumbers = warnOnDuplicateBatesNumbers;

        if (this.IncludePreferencesInSettings.TryGetValue(out var includePreferences))
            destination.IncludePreferencesInSettings = includePreferences;

        if (this.IncludeCaseHighlightersInSettings.TryGetValue(out var includeHighlighters))
            destination.IncludeCaseHighlightersInSettings = includeHighlighters;

        if (this.IncludeCasePathsInSettings.TryGetValue(out var includeCasePaths))
            destination.IncludeCasePathsInSettings = includeCasePaths;
    }

    /// <summary>
    /// Both delimiter strings use StringDto rather than ValueDto, and the constructor creates them
    /// with a false second argument.
    /// </summary>
    public StringDto Delimiter { get; set; }
    public StringDto CustomDelimiter { get; set; }

    [XmlArrayItem("Delimiter")]
    public OptionDto<string>[] DelimiterOptions { get; set; }

    public ValueDto<bool> CreateBackupWhenUpdating { get; set; }
    public ValueDto<bool> UpdateExistingRecords { get; set; }
    public ValueDto<bool> AssignBatesNumbersToEnd { get; set; }
    public ValueDto<bool> SkipExistingBatesNumbers { get; set; }
    public ValueDto<bool> WarnOnDuplicateBatesNumbers { get; set; }
    public ValueDto<bool> IncludePreferencesInSettings { get; set; }
    public ValueDto<bool> IncludeCaseHighlightersInSettings { get; set; }
    public ValueDto<bool> IncludeCasePathsInSettings { get; set; }
}
