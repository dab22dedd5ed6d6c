namespace OblaRo.IO;

/// <summary>
/// A plain text file.
/// </summary>
public class TextFile : FileBase
{
    public TextFile(string path, IFileManager fileManager) : base(path, fileManager)
    {
    }
}
