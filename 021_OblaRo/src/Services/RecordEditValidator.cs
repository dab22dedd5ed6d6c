using OblaRo.Comparers;
using OblaRo.Models;
using OblaRo.Data;
using OblaRo.Collections;

namespace OblaRo.Services;

/// <summary>
/// Validation results for a media record's ID that is about to be saved.
/// </summary>
public sealed class RecordIdValidation
{
    internal RecordIdValidation(string id, bool isEmpty, bool isInvalidFormat, bool isInUse)
    {
        Id = id;
        IsEmpty = isEmpty;
        IsInvalidFormat = isInvalidFormat;
        IsInUse = isInUse;
    }

    /// <summary>The candidate ID that was validated (trimmed).</summary>
    public string Id { get; }

    public bool IsEmpty { get; }
    public bool IsInvalidFormat { get; }
    public bool IsInUse { get; }

    /// <summary>
    /// Null unless the ID is in use, so callers can show the conflicting value directly.
    /// </summary>
    public string? IdInConflict => IsInUse ? Id : null;

    public bool IsValid => !IsEmpty && !IsInvalidFormat && !IsInUse;
}

/// <summary>
/// Validation results for a media record's name that is about to be saved.
/// </summary>
public sealed class RecordNameValidation
{
    internal RecordNameValidation(string name, bool isInUse)
    {
        Name = name;
        IsInUse = isInUse;
    }

    /// <summary>The candidate name that was validated (trimmed).</summary>
    public string Name { get; }

    /// <summary>
    /// Trimming happened before construction, so a whitespace-only candidate arrives here as empty.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Name);
    public bool IsInUse { get; }

    public string? NameInConflict => IsInUse ? Name : null;
}

/// <summary>
/// The outcome of checking a record's edits for collisions with other media (names,
/// IDs or Bates numbers) in the case. Shared by the record editors' save flows.
/// </summary>
public sealed class RecordEditConflicts
{
    internal RecordEditConflicts(
        string? name,
        string? batesNumber,
        bool conflictsWithName,
        bool conflictsWithId,
        bool conflictsWithBatesNumber,
        int nameConflictCount,
        int batesNumberConflictCount)
    {
        Name = name;
        BatesNumber = batesNumber;
        ConflictsWithName = conflictsWithName;
        ConflictsWithId = conflictsWithId;
        ConflictsWithBatesNumber = conflictsWithBatesNumber;
        NameConflictCount = nameConflictCount;
        BatesNumberConflictCount = batesNumberConflictCount;
    }

    public string? Name { get; }
    public string? BatesNumber { get; }

    public bool ConflictsWithName { get; }
    public bool ConflictsWithId { get; }
    public bool ConflictsWithBatesNumber { get; }

    public int NameConflictCount { get; }
    public int BatesNumberConflictCount { get; }

    public bool HasAny => ConflictsWithName || ConflictsWithId || ConflictsWithBatesNumber;

    public string Message
    {
        get
        {
            if (!HasAny)
                return string.Empty;

            string message = "The ";

            // The message names both fields only when each check found a match; with just one, it
            // quotes the conflicting value.
            if (BatesNumberConflictCount > 0 && NameConflictCount > 0)
                message += "name and Bates number conflict";
            else if (BatesNumberConflictCount > 0)
                message += $"Bates number '{BatesNumber}' conflicts";
            else
                message += $"name '{Name}' conflicts";

            // Counts drive the wording, while HasAny alone decides whether any message is
            // produced.
            return message + $" with existing media.{Str.Nl2}" +
                $"This may cause unexpected results when retrieving media by ID, Name, or Bates number.{Str.Nl2}" +
                "Do you want to continue saving your changes?";
        }
    }

    /// <summary>
    /// Shared result for edits with nothing to check; HasAny is false, so ConfirmConflicts returns
    /// true without a dialog.
    /// </summary>
    public static readonly RecordEditConflicts None = new(null, null, false, false, false, 0, 0);
}

/// <summary>
/// Conflict detection used by the record editors before saving a record's ID, name,
/// or Bates number.
/// </summary>
public static class RecordEditValidator
{
    /// <summary>
    /// Validates a candidate record ID: format (unless the record is a deposition)
    /// and uniqueness across L1 media in the case and the disallowed IDs.
    /// </summary>
    public static async Task<RecordIdValidation> ValidateId(
        IRepositoryReadContext repo,
        IRecord? record,
        string? candidateId,
        IReadOnlyArray<string>? disallowedIds = null)
    {
        var id = candidateId?.Trim() ?? string.Empty;
        var isEmpty = string.IsNullOrWhiteSpace(id);

        // Depositions skip the barcode format check but are still checked for uniqueness.
        var isInvalidFormat = !isEmpty && record is not Deposition && !BarcodeHelper.IsValidId(id);

        bool? inUse = null;

        if (!isEmpty)
        {
            var filter = new RecordFilterList(
                new MediaTypeInFilter(MediaRecord.AllMediaTypes),
                new L1BarcodeFilter(id));

            var existingL1 = await repo.Select<IL1Media>(new RecordRange(filter));

            // A match on the record's own primary key is not a conflict, so re-saving an unchanged
            // ID passes.
            inUse = existingL1.Any(m => m.PrimaryKey != record?.PrimaryKey);

            // The disallowed list is consulted only when the repository found no clash, using the
            // same barcode comparison as elsewhere.
            if (!inUse.Value && disallowedIds is { Count: > 0 })
                inUse = disallowedIds.Any(d => BarcodeComparer.Default.Equals(d, id));
        }

        return new(id, isEmpty, isInvalidFormat, inUse ?? false);
    }

    /// <summary>
    /// Validates a candidate record name: uniqueness across L1 media (only for media
    /// records, never deposition names) and the disallowed names.
    /// </summary>
    public static async Task<RecordNameValidation> ValidateName(
        IRepositoryReadContext repo,
        IRecord? record,
        string? candidateName,
        bool checkInUse,
        IReadOnlyArray<string>? disallowedNames = null)
    {
        var name = candidateName?.Trim() ?? string.Empty;

        bool? inUse = null;

        // A null record never reaches the PrimaryKey access because it fails the IMediaRecord
        // test.
        if (checkInUse && record is IMediaRecord && !string.IsNullOrWhiteSpace(name))
        {
            var existing = await repo.Select<IL1Media>(
                new RecordRange(new MediaNameInFilter(name)));

            inUse = existing.Any(m => m.PrimaryKey != record.PrimaryKey);

            if (!inUse.Value && disallowedNames is { Count: > 0 })
                inUse = disallowedNames.Any(d => d.Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        return new(name, inUse ?? false);
    }

    public static async Task<RecordEditConflicts> FindConflicts(
        IRepositoryReadContext repo,
        IRecord? record,
        string? name,
        string? batesNumber)
    {
        string? bates = batesNumber?.Trim();
        var checkBates = !string.IsNullOrEmpty(bates);

        string? trimmedName = name?.Trim();
        // Name conflicts are checked only for media records; a Bates number is checked for any
        // record.
        var checkName = !string.IsNullOrEmpty(trimmedName) && record is IMediaRecord;

        if (!checkBates && !checkName)
            return RecordEditConflicts.None;

        var conflictsWithName = false;
        var conflictsWithId = false;
        var conflictsWithBates = false;
        int batesConflictCount = 0;
        int nameConflictCount = 0;

        if (checkBates)
        {
            var others = await FindOthers(repo, record, bates!);

            // A Bates number is checked against other media's names, IDs and Bates numbers, since
            // a search by any of these could return the wrong item.
            int byName = others.Count(c => MediaNameComparer.Default.Equals(c.Name, bates));
            int byId = others.Count(c => BarcodeComparer.Default.Equals(c.Barcode, bates));
            int byBates = others.OfType<IL2Media>().Count(c => BarcodeComparer.Default.Equals(c.BatesNumber, bates));

            conflictsWithName |= byName > 0;
            conflictsWithId |= byId > 0;
            conflictsWithBates |= byBates > 0;

            // A record matching in several fields is counted once per field, so the count can
            // exceed the number of records.
            batesConflictCount = byName + byId + byBates;
        }

        if (checkName)
        {
            var others = await FindOthers(repo, record, trimmedName!);

            int byName = others.Count(c => MediaNameComparer.Default.Equals(c.Name, trimmedName));
            // A name is also checked against IDs because a lookup by either value could hit the
            // other record.
            int byId = others.Count(c => BarcodeComparer.Default.Equals(c.Barcode, trimmedName));

            conflictsWithName |= byName > 0;
            conflictsWithId |= byId > 0;

            nameConflictCount = byName + byId;
        }

        return new(
            checkName ? trimmedName : null,
            checkBates ? bates : null,
            conflictsWithName,
            conflictsWithId,
            conflictsWithBates,
            nameConflictCount,
            batesConflictCount);
    }

    /// <summary>
    /// Shows the standard conflict confirmation dialog. Returns true when the user
    /// chooses to continue saving.
    /// </summary>
    public static async Task<bool> ConfirmConflicts(
        INavigationService navigationService,
        RecordEditConflicts conflicts)
    {
        if (!conflicts.HasAny)
            return true;

        var dialog = navigationService.CreateMessageDialog();

        dialog.Configure(
            conflicts.Message,
            "Conflict",
            "Yes, Save Changes",
            "No, Go Back");

        dialog.ButtonOrder = MessageBoxButtonOrder.ConfirmationFirst;
        dialog.Icon = MessageBoxIcon.Warning;

        // Any result other than Yes, including closing the dialog, counts as going back.
        return await dialog.ShowDialog() == DialogResult.Yes;
    }

    /// <summary>
    /// Media records matching the query, excluding the one being edited (by identity).
    /// </summary>
    private static async Task<IReadOnlyArray<IMediaRecord>> FindOthers(
        IRepositoryReadContext repo, IRecord? record, string query)
    {
        var found = await repo.Find(query);

        return found
            .Where(c => record is null || !c.IsEquivalent(record))
            .ToReadOnly();
    }
}
