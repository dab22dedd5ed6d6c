using OblaRo.Models;

namespace OblaRo.IO.Import;

/// <summary>
/// Represents the user's resolution for a library CLD import item whose incoming
/// media ID conflicts with an existing library record.
/// </summary>
/// <param name="Policy">
/// The import behavior to use for the conflicting record.
/// </param>
/// <param name="ExistingRecord">
/// The library record that currently owns the conflicting ID.
/// </param>
/// <param name="ImportedRecord">
/// The media record from the package being imported.
/// </param>
/// <param name="ImportedMediaId">
/// The original media ID found in the package and stored in the import alias map.
/// </param>
/// <param name="ApplyToAll">
/// Indicates whether the user chose to apply this response to the remaining
/// conflicts. Null when no explicit batch decision was made.
/// </param>
internal sealed record ConflictedIdImportResult(
    ConflictedIdImportPolicy Policy,
    IL1Media ExistingRecord,
    MediaRegistration ImportedRecord,
    MediaId ImportedMediaId,
    bool? ApplyToAll);
