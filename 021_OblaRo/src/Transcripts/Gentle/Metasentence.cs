using System.Text.RegularExpressions;

namespace OblaRo.Transcripts.Gentle;

/// <summary>
/// A transcript's text as the aligner sees it: its words in order, each with the form the
/// recognizer knows it by (or <see cref="OutOfVocabulary"/>), the form shown, and where it stands
/// in the text.
/// </summary>
public sealed class Metasentence
{
    /// <summary>The recognizer's word for anything it does not know.</summary>
    public const string OutOfVocabulary = "<unk>";

    /// <summary>A word: letters and digits, with apostrophes inside it ("don't", "o'clock").</summary>
    private static readonly Regex Word = new(@"[\p{L}\p{N}]+(?:['’][\p{L}\p{N}]+)*", RegexOptions.Compiled);

    private readonly List<string> _kaldi = [];
    private readonly List<string> _display = [];
    private readonly List<(int, int)> _offsets = [];

    public Metasentence(string text, ILexicon lexicon)
    {
        Text = text ?? string.Empty;
        foreach (Match match in Word.Matches(Text))
        {
            _display.Add(match.Value);
            _kaldi.Add(Normalize(match.Value, lexicon));
            _offsets.Add((match.Index, match.Index + match.Length));
        }
    }

    public string Text { get; }

    /// <summary>
    /// The word as the recognizer knows it: lower case with plain apostrophes, or
    /// <see cref="OutOfVocabulary"/>.
    /// </summary>
    public static string Normalize(string word, ILexicon lexicon)
    {
        var normal = word.ToLowerInvariant().Replace('’', '\'');
        return lexicon.Contains(normal) ? normal : OutOfVocabulary;
    }

    /// <summary>
    /// Reads a recognizer's word list: one word a line, any fields after it (its number) ignored.
    /// </summary>
    public static ILexicon LoadLexicon(TextReader reader)
    {
        var words = new HashSet<string>(StringComparer.Ordinal);
        while (reader.ReadLine() is { } line)
        {
            var word = line.Split((char[]?)null, 2, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (word is not null)
                words.Add(word);
        }

        return new Lexicon(words);
    }

    public IReadOnlyList<string> GetKaldiSequence() => _kaldi;

    public IReadOnlyList<string> GetDisplaySequence() => _display;

    /// <summary>Each word's start and end (exclusive) in <see cref="Text"/>.</summary>
    public IReadOnlyList<(int, int)> GetTextOffsets() => _offsets;

    private sealed class Lexicon(HashSet<string> words) : ILexicon
    {
        public bool Contains(string word) => words.Contains(word);

        public int Count => words.Count;
    }
}
