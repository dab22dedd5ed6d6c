using System.Text;

namespace OblaRo.IO;

/// <summary>
/// A line of a tagged text file. Bracketed fields such as "[ID=A12]" are tags, offered to
/// <see cref="ProcessTagField"/>; the rest of the line is its text, split into data fields at
/// the file's delimiters. A bracketed field that is no known tag stays part of the text.
/// </summary>
public abstract class TaggedTextLine : TextLine
{
    protected override bool Parse(string text, TextFile file)
    {
        Clear();

        var data = new StringBuilder(text.Length);
        int position = 0;
        while (position < text.Length)
        {
            int open = text.IndexOf('[', position);
            int close = open < 0 ? -1 : text.IndexOf(']', open + 1);
            if (close < 0)
            {
                data.Append(text, position, text.Length - position);
                break;
            }

            data.Append(text, position, open - position);
            if (!ProcessTagField(text.Substring(open + 1, close - open - 1)))
                data.Append(text, open, close - open + 1);
            position = close + 1;
        }

        Text = data.ToString().Trim();
        if (Text.Length > 0)
            DataFields.AddRange(TextLineFields.Split(Text, file));
        return true;
    }

    public override void Clear()
    {
        base.Clear();
        DataFields.Clear();
    }

    /// <summary>
    /// Takes one bracketed field (without its brackets); false when it is no tag of this line kind.
    /// </summary>
    protected abstract bool ProcessTagField(string strTagField);

    public abstract bool HasTaggedData { get; }

    public TextLineFields DataFields { get; } = new();

    public bool HasDataFields => DataFields.Count > 0;

    /// <summary>
    /// A line holding only tags is not empty.
    /// </summary>
    public override bool IsEmpty => base.IsEmpty && !HasTaggedData;
}
