namespace OblaRo.IO.Export;

/// <summary>
///     Represents the resouces to be in a file system export package.
/// </summary>
public enum PackageResource
{
    /// <summary>
    /// Each member names one file or folder that an export package can contain.
    /// </summary>
    ManifestFile,
    SettingsFile,
    NotebooksFolder,
    TreatmentsFolder,
    DocumentsFolder
}
