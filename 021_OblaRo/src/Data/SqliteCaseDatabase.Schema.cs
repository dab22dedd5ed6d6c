using System.Data;

namespace OblaRo.Data;

/// <summary>
/// The schema steps of the case database; the schema itself is <see cref="CaseDatabaseSchema"/>.
/// </summary>
public partial class SqliteCaseDatabase
{
    /// <inheritdoc cref="CaseDatabaseSchema.SearchIndexObjects"/>
    private static IReadOnlyList<string> SearchIndexObjects => CaseDatabaseSchema.SearchIndexObjects;

    /// <inheritdoc cref="CaseDatabaseSchema.LegacySearchTriggers"/>
    private static IReadOnlyList<string> LegacySearchTriggers => CaseDatabaseSchema.LegacySearchTriggers;

    /// <inheritdoc cref="CaseDatabaseSchema.SearchIndexDdl"/>
    private static IReadOnlyList<string> SearchIndexDdl => CaseDatabaseSchema.SearchIndexDdl;

    /// <summary>Adds the Changes table (schema 1.10) with its indices.</summary>
    private void AddChangesTable() => AddTableWithIndices(RecordSourceLocation.Changes);

    /// <summary>Adds the Activity table (schema 1.17) with its indices.</summary>
    private void AddActivityTable() => AddTableWithIndices(RecordSourceLocation.Activity);

    private void AddTableWithIndices(RecordSourceLocation location)
    {
        using var connection = Connect(DatabaseAccess.Unspecified);
        using var cmd = connection.CreateCommand();
        CaseDatabaseSchema.CreateTable(cmd, location);
    }

    /// <summary>
    /// Drops and creates the indices of one table, e.g. after its columns were renamed.
    /// </summary>
    private static void RecreateIndices(RecordSourceLocation location, IDbCommand cmd)
        => CaseDatabaseSchema.CreateIndices(cmd, location, recreate: true);
}
