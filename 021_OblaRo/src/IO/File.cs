/*
 * Provides the common base for file objects and event arguments that carry one file or several.
 * The path is normalized once through the file manager at construction, and existence and size are
 * queried from it on each access.
 */
namespace OblaRo.IO;

// ------ FILE

public abstract class FileBase : ObservableObject, IFile
{
    protected FileBase(string path, IFileManager fileManager)
    {
        FileManager = fileManager;
        // The file name is taken from the prepared path, not the raw input.
        Path = FileManager.PreparePath(path);
        Filename = System.IO.Path.GetFileName(Path);
    }

    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        if (other is not FileBase otherFile) { return false; }

        // Equivalence ignores the tolerance and compares paths with the manager's path comparer.
        return FileManager.Paths.Comparer.Equals(this.Path, otherFile.Path);
    }

    protected virtual void VerifyFile(CancellationToken token = default)
    {
        if (!this.Exists)
        {
            throw new FileNotFoundException("Invalid file path.", this.Path);
        }
    }

    public IFileManager FileManager { get; }
    public bool Exists => FileManager.IsFile(Path);
    public string Path { get; }
    public string Filename { get; }
    /// <summary>
    /// A missing file reports size 0 instead of throwing.
    /// </summary>
    public long FileSize => Exists ? new FileInfo(Path).Length : 0;
}

public class FileEventArgs : ItemsEventArgs<IFile>
{
    public FileEventArgs(IFile item) : base(item)
    { }

    public FileEventArgs(IReadOnlyArray<IFile> items) : base(items)
    { }
}
