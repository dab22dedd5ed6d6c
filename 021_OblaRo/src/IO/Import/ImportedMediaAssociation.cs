namespace OblaRo.IO.Import;

/// <summary>
///     Whether to associate media with imported documents
///     that share the client file number.
/// </summary>
/// <seealso cref="Importer.MediaOption"/>
/// <seealso cref="CaseAnalyzer.AssociateDocumentsToMedia"/>
public enum ImportedMediaAssociation
{
    /// <summary>
    ///     Not specified.
    /// </summary>
    Unspecified,

    /// <summary>
    ///     Ignore media files.
    /// </summary>
    IgnoreMediaFoundInCaseFolder,

    /// <summary>
    ///     Attempt to associate media files with document files.
    /// </summary>
    AssociateMediaFoundInCaseFolder
}
