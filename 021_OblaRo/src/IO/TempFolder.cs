namespace OblaRo.IO;

/// <summary>
/// A uniquely named folder under the application's temp folder, deleted with everything in it
/// when disposed.
/// </summary>
public class TempFolder : IDisposable
{
    public TempFolder(IFileManager fileManager) : this("_oblaro_", fileManager)
    {
    }

    public TempFolder(string prefix, IFileManager fileManager)
    {
        FileManager = fileManager;
        Path = System.IO.Path.Combine(fileManager.Paths.TempFolder, prefix + Guid.NewGuid().ToString("N"));
        fileManager.EnsureFolder(Path);
    }

    /// <summary>
    /// A path in this folder for <paramref name="filename"/> that no file takes yet.
    /// </summary>
    public string GetFirstAvailableFilePath(string filename) =>
        FileManager.GetFirstAvailableFilePath(System.IO.Path.Combine(Path, filename));

    /// <summary>
    /// A new, unused path in this folder with the given extension (".png").
    /// </summary>
    public string GetFirstAvailableFilePathWithExtension(string extension) =>
        GetFirstAvailableFilePath(Guid.NewGuid().ToString("N") + extension);

    private TempFolder(IFileManager fileManager, string path)
    {
        FileManager = fileManager;
        Path = path;
    }

    /// <summary>
    /// A folder of this name inside this one, created when missing; it is deleted with this one.
    /// </summary>
    public TempFolder AddSubfolder(string name) => new(FileManager, EnsureSubfolder(name));

    /// <summary>
    /// The path of a subfolder, created when missing.
    /// </summary>
    protected string EnsureSubfolder(string name)
    {
        var path = System.IO.Path.Combine(Path, name);
        FileManager.EnsureFolder(path);
        return path;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_isDisposed)
            return;
        _isDisposed = true;

        // A file still held open elsewhere keeps the folder; it is left for the next cleanup.
        try
        {
            if (Directory.Exists(Path))
                Directory.Delete(Path, recursive: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    public IFileManager FileManager { get; }

    public string Path { get; }

    private bool _isDisposed;
}
