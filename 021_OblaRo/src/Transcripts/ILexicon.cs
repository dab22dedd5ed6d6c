namespace OblaRo.Transcripts;

/// <summary>
/// The words the speech recognizer knows.
/// </summary>
public interface ILexicon
{
    /// <summary>Whether <paramref name="word"/> (lower case) is a known word.</summary>
    bool Contains(string word);

    int Count { get; }
}
