/*
 * A file of no specific kind, which uses only the base behavior.
 */
namespace OblaRo.IO;

public class UnknownFile : FileBase
{
    public UnknownFile(string path, IFileManager fileManager) : base(path, fileManager)
    { }
}
