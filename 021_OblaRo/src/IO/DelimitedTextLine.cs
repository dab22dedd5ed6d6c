namespace OblaRo.IO;

/// <summary>
/// A text line split into tokens at the delimiters of its file (a tab unless the file is a
/// <see cref="TaggedTextFile"/> naming others). Empty tokens keep their place.
/// </summary>
public class DelimitedTextLine : TextLine
{
    protected override bool Parse(string text, TextFile file)
    {
        base.Parse(text, file);
        Tokens = IsEmpty ? [] : TextLineFields.Split(text, file);
        return true;
    }

    public override void Clear()
    {
        base.Clear();
        Tokens = [];
    }

    public IReadOnlyList<string> Tokens { get; private set; } = [];
}
