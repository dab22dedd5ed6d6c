namespace OblaRo.Web.Contracts.V1.Import;

/// <summary>
/// Represents the result of an import operation, indicating how many records were successfully imported.
/// </summary>
public sealed record ImportResponse(int ImportedCount);
