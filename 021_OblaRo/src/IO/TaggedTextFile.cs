using OblaRo.Collections;

namespace OblaRo.IO;

/// <summary>
/// A text file whose lines carry bracketed tags ("[ID=A12]") and delimited data fields.
/// </summary>
public class TaggedTextFile : TextFile
{
    public TaggedTextFile(string path, IFileManager fileManager) : base(path, fileManager)
    {
    }

    /// <summary>
    /// The strings that separate the data fields of a line; a tab unless set.
    /// </summary>
    public IReadOnlyArray<string> Delimiter { get; set; } = "\t".AsReadOnlyArrayOf();
}
