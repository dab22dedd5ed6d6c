namespace OblaRo.IO.Import;

internal enum ConflictedIdImportPolicy
{
    /// <summary>
    /// Choose the action taken when an imported record's ID already exists.
    /// </summary>
    IncrementIdAndAddNew,
    KeepIdAndAddNew, // requires database table id columns be non-unique when forming transaction
    ReplaceExisting,
    UseExisting,
}
