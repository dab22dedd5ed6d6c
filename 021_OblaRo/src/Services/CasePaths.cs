using OblaRo.Models;

namespace OblaRo.Services;

/// <summary>
/// The folders of an open case: each media folder is the one the case settings map it to, relative
/// to the case folder unless the mapping is absolute, or else the default folder inside the case folder.
/// </summary>
public class CasePaths(string caseFolder, string database, IEnumerable<CaseFolderPath> folderPaths) : ICasePaths
{
    public string AudiovisualsFolder => GetAbsoluteFolderPath(OblaRo.CaseFolder.Audiovisuals);
    public string SynchedVideosFolder => GetAbsoluteFolderPath(OblaRo.CaseFolder.SynchedVideos);
    public string TranscriptsFolder => GetAbsoluteFolderPath(OblaRo.CaseFolder.Transcripts);
    public string DocumentsFolder => GetAbsoluteFolderPath(OblaRo.CaseFolder.Documents);
    public string ExportsFolder => GetAbsoluteFolderPath(OblaRo.CaseFolder.Exports);
    public string NativeFolder => GetAbsoluteFolderPath(OblaRo.CaseFolder.Native);
    public string ReportsFolder => GetAbsoluteFolderPath(OblaRo.CaseFolder.Reports);
    public string TreatmentsFolder => GetAbsoluteFolderPath(OblaRo.CaseFolder.Treatments);
    public string ModelsFolder => GetAbsoluteFolderPath(OblaRo.CaseFolder.Models);
    // Backups are written beside the case database.
    public string BackupFolder => Path.GetDirectoryName(database)!;
    public string CaseFolder => caseFolder;
    public string CaseFolderLocation => caseFolder;
    public string Database => database;

    public string GetAbsoluteFolderPath(CaseFolder folder) =>
        GetMapped(folder) is { Path: { Length: > 0 } path } mapped
            ? (mapped.IsRelative ? Path.Combine(caseFolder, path) : path)
            : Path.Combine(caseFolder, folder.GetDefaultRelativeFolderPath());

    public bool IsRemapped(CaseFolder folder) =>
        GetMapped(folder) is { Path: { Length: > 0 } }
        && !string.Equals(Path.GetFullPath(GetAbsoluteFolderPath(folder)),
            Path.GetFullPath(Path.Combine(caseFolder, folder.GetDefaultRelativeFolderPath())), StringComparison.OrdinalIgnoreCase);

    private CaseFolderPath? GetMapped(CaseFolder folder) => folderPaths.FirstOrDefault(p => p.Folder == folder);
}
