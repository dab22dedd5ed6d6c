/*
 * Wraps a read-only list of transcribed lines as a whole transcript. It compares transcripts word
 * by word and exports the aligned words as CSV rows. Equality and hashing rely on
 * TranscribedWord's own Equals and GetHashCode, so they ignore confidence scores.
 */
using System.Globalization;
using System.Text;

namespace OblaRo.Transcripts;

public sealed class Transcription
{
    public Transcription(IReadOnlyList<TranscribedLine> lines) => Lines = lines;

    public IReadOnlyList<TranscribedLine> Lines { get; }

    public bool Equals(Transcription? other)
    {
        if (other is null)
        {
            return false;
        }

        if (Lines is null && other.Lines is null)
        {
            return true;
        }

        if (Lines is null || other.Lines is null || Lines.Count != other.Lines.Count)
        {
            return false;
        }

        // Lines are compared index by index through their word lists only. The static
        // object.Equals call dispatches to TranscribedWord.Equals and treats two null words as
        // equal.
        for (int i = 0; i < Lines.Count; i++)
        {
            TranscribedLine a = Lines[i], b = other.Lines[i];

            if (a.Words.Count != b.Words.Count)
            {
                return false;
            }

            for (int j = 0; j < a.Words.Count; j++)
            {
                if (!Equals(a.Words[j], b.Words[j]))
                {
                    return false;
                }
            }
        }

        return true;
    }

    public string ToCsv()
    {
        // Wraps a field in double quotes when it contains a quote, comma, CR or LF, and doubles
        // any inner quotes. For example, he said "hi" becomes "he said ""hi""".
        static string EscapeCsv(string m)
        {
            if (m.Contains('"') || m.Contains(',') || m.Contains('\n') || m.Contains('\r'))
            {
                return '"' + m.Replace("\"", "\"\"") + '"';
            }

            return m;
        }

        if (Lines is null || Lines.Count == 0)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();

        foreach (TranscribedLine line in Lines)
        {
            foreach (TranscribedWord word in line.Words)
            {
                // don't export words that are suppressed
                if (word.MatchLevel == TranscriptionMatchLevel.None)
                {
                    continue;
                }

                // Each row has six columns in this order: transcript text, decoded text, begin
                // seconds, end seconds, match-level code, and confidence. Numbers use invariant
                // culture with up to eight decimals, and missing values become empty fields. No
                // header row is written.
                var parts = new string[]
                {
                    word.TranscriptText ?? string.Empty,
                    word.DecodedText ?? string.Empty,
                    word.TranscriptTimeRange?.Begin.TotalSeconds.ToString("0.########", CultureInfo.InvariantCulture) ?? string.Empty,
                    word.TranscriptTimeRange?.End.TotalSeconds.ToString("0.########", CultureInfo.InvariantCulture) ?? string.Empty,
                    word.MatchLevel.GetCode(),
                    word.ConfidenceScore?.ToString("0.########", CultureInfo.InvariantCulture) ?? string.Empty
                };

                sb.Append(string.Join(",", parts.Select(EscapeCsv)));
                // Rows end with a bare LF, whatever the platform's newline is.
                sb.Append('\n');
            }
        }

        return sb.ToString();
    }

    public override bool Equals(object? obj) => Equals(obj as Transcription);

    /// <summary>
    /// Combines every word's hash in line order. Line boundaries are not hashed, which keeps the
    /// result consistent with Equals because equal transcripts have the same words in the same
    /// order.
    /// </summary>
    public override int GetHashCode()
    {
        var hc = new HashCode();

        foreach (TranscribedLine line in Lines)
        {
            foreach (TranscribedWord word in line.Words)
            {
                hc.Add(word);
            }
        }

        return hc.ToHashCode();
    }
}
