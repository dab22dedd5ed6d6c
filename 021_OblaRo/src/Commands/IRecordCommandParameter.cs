using OblaRo.Collections;
using OblaRo.IO.Export;
using OblaRo.IO.Import;
using OblaRo.Models;

namespace OblaRo.Commands;

/// <summary>
/// Base for every command parameter that acts on a set of records.
/// </summary>
public partial interface IRecordCommandParameter
{
    /// <summary>Gets a list of records used to create or manipulate objects.</summary>
    IReadOnlyArray<IRecord> Records { get; }
}

/// <summary>
/// Declares the same Records member, so a type implementing both can satisfy both with one
/// property.
/// </summary>
public interface IHasRecords
{
    IReadOnlyArray<IRecord> Records { get; }
}

/// <summary>
/// The export format selects how the records are written out.
/// </summary>
public interface IExportCommandParameter : IRecordCommandParameter, IHasRecords
{
    ExportFormat Format { get; }
}

/// <summary>
/// The import format selects how each source path is read.
/// </summary>
public interface IImportCommandParameter : IRecordCommandParameter, IHasRecords
{
    ImportFormat Format { get; }

    /// <summary>Gets a list of the source paths to read data from.</summary>
    IReadOnlyArray<string> Paths { get; }
}

/// <summary>
/// Title and prompt are shown to the user when asking for the new value.
/// </summary>
public interface IEditRecordsCommandParameter : IRecordCommandParameter, IHasRecords
{
    string Title { get; }
    string Prompt { get; }

    /// <summary>Gets the field to be edited.</summary>
    EditRecordCommandField Field { get; }
}
