/*
 * Holds one word's alignment result, meaning its transcript text, decoded text, phones, time
 * range, character offsets and confidence, and provides operations on it. Shift moves the word in
 * time or text position. SwapAlignment exchanges the recognition results between two words.
 * Corresponds matches words by text and by closeness in time. Value equality covers every field
 * except ConfidenceScore. Static helpers estimate syllable and phone counts from raw text with two
 * generated regexes.
 */
using System.Text.RegularExpressions;

namespace OblaRo.Transcripts;

/// <summary>
///     Generic transcribed word - used for transcription, alignment or recognition
/// </summary>
public sealed partial class TranscribedWord : IEquatable<TranscribedWord>
{
    /// <summary>
    /// Delegates to the full constructor, so a new word starts at match level None with an empty
    /// phone list.
    /// </summary>
    public TranscribedWord() : this(TranscriptionMatchLevel.None, default, default, default, default, default, default, default) { }

    public TranscribedWord(TranscriptionMatchLevel result = TranscriptionMatchLevel.None, int? startOffset = default, int? endOffset = default, string? transcriptText = default, string? decodedText = default, List<TranscribedPhone>? phones = default, TimeRange? timeRange = default, float? confidenceScore = default)
    {
        MatchLevel = result;
        StartOffset = startOffset;
        EndOffset = endOffset;
        TranscriptText = transcriptText;
        DecodedText = decodedText;
        // Phones is never null after construction, because a missing list becomes an empty one.
        Phones = phones ?? [];
        TranscriptTimeRange = timeRange;
        ConfidenceScore = confidenceScore;
    }

    /// <summary>
    /// A word counts as successful only when it was found in both the transcript and the audio.
    /// </summary>
    public bool Success => MatchLevel == TranscriptionMatchLevel.FoundInTranscriptAndAudio;
    public bool NotFoundInAudio => MatchLevel == TranscriptionMatchLevel.FoundInTranscriptOnly;

    public TranscriptionMatchLevel MatchLevel { get; set; }

    public int? StartOffset { get; set; }
    public int? EndOffset { get; set; }
    public string? TranscriptText { get; set; }
    public string? DecodedText { get; set; }
    public List<TranscribedPhone> Phones { get; set; }

    public TimeRange? TranscriptTimeRange { get; set; }
    public float? ConfidenceScore { get; set; }

    /// <summary>
    /// Mutates this instance in place and returns it so calls can be chained. A null argument, or a
    /// null field, leaves that part unchanged.
    /// </summary>
    public TranscribedWord Shift(TimeSpan? time = null, int? offset = null)
    {
        if (time.HasValue)
        {
            if (TranscriptTimeRange.HasValue)
            {
                TranscriptTimeRange = TranscriptTimeRange.Value.Offset(time.Value);
            }
        }

        if (offset.HasValue)
        {
            if (StartOffset.HasValue)
            {
                StartOffset += offset;

                // EndOffset only moves together with StartOffset, so a word with no start offset
                // keeps its end offset unshifted.
                if (EndOffset.HasValue)
                {
                    EndOffset += offset;
                }
            }
        }

        return this;
    }

    /// <summary>
    /// Swaps only the recognition results (match level, decoded text, phones, time range,
    /// confidence) with the other word. StartOffset, EndOffset and TranscriptText stay with their
    /// own words.
    /// </summary>
    public void SwapAlignment(TranscribedWord other)
    {
        (other.MatchLevel, MatchLevel) = (MatchLevel, other.MatchLevel);
        (other.DecodedText, DecodedText) = (DecodedText, other.DecodedText);
        (other.Phones, Phones) = (Phones, other.Phones);
        (other.TranscriptTimeRange, TranscriptTimeRange) = (TranscriptTimeRange, other.TranscriptTimeRange);
        (other.ConfidenceScore, ConfidenceScore) = (ConfidenceScore, other.ConfidenceScore);
    }

    /// <summary>
    ///     Check whether this word corresponds to another word from the transcript.
    ///     They must be positioned nearly at the same time and be the same word.
    /// </summary>
    /// <param name="other">The other word to compare it to.</param>
    /// <returns>True if the words are the same and roughly the same position.</returns>
    public bool Corresponds(TranscribedWord other)
    {
        // words must be the same
        if (!string.Equals(TranscriptText, other.TranscriptText, StringComparison.Ordinal))
        {
            return false;
        }

        // words must have a transcript time
        if (!TranscriptTimeRange.HasValue || !other.TranscriptTimeRange.HasValue)
        {
            return false;
        }

        // The begin-time gap is measured against the sum of both durations, so longer words
        // tolerate a larger absolute gap.
        double duration = TranscriptTimeRange.Value.Duration.TotalSeconds + other.TranscriptTimeRange.Value.Duration.TotalSeconds;

        // zero duration - can't compare offsets reliably
        if (duration <= 0d)
        {
            return false;
        }

        double delay = Math.Abs(TranscriptTimeRange.Value.Begin.TotalSeconds - other.TranscriptTimeRange.Value.Begin.TotalSeconds) / duration;
        // For example, begins at 1.00s and 1.05s with durations of 0.5s each give 0.05 / 1.0 =
        // 0.05, which is below 0.1, so the words correspond.
        return delay < 0.1d; // should be roughly the same position
    }

    public override string ToString() => $"Word(Word={TranscriptText}; Aligned={DecodedText})";

    #region Equality

    /// <summary>
    /// ConfidenceScore is left out of equality, so two words that differ only in confidence compare
    /// equal. Phones are compared element by element through PhonesEqual.
    /// </summary>
    public bool Equals(TranscribedWord? other) => other is not null && MatchLevel == other.MatchLevel && StartOffset == other.StartOffset && EndOffset == other.EndOffset && string.Equals(TranscriptText, other.TranscriptText, StringComparison.Ordinal) && string.Equals(DecodedText, other.DecodedText, StringComparison.Ordinal) && Nullable.Equals(TranscriptTimeRange, other.TranscriptTimeRange) && PhonesEqual(Phones, other.Phones);

    public override bool Equals(object? obj) => Equals(obj as TranscribedWord);

    /// <summary>
    /// Hashes the same fields that Equals compares, including each phone's Phone and Duration in
    /// order, which keeps the hash consistent with equality.
    /// </summary>
    public override int GetHashCode()
    {
        var hc = new HashCode();
        hc.Add(MatchLevel);
        hc.Add(StartOffset);
        hc.Add(EndOffset);
        hc.Add(TranscriptText, StringComparer.Ordinal);
        hc.Add(DecodedText, StringComparer.Ordinal);
        hc.Add(TranscriptTimeRange);

        if (Phones is not null)
        {
            foreach (TranscribedPhone phone in Phones)
            {
                hc.Add(phone.Phone, StringComparer.Ordinal);
                hc.Add(phone.Duration);
            }
        }

        return hc.ToHashCode();
    }

    /// <summary>
    /// Lists are equal if they are the same instance, or if they have the same length and matching
    /// Phone (ordinal) and Duration at every index. A null list is equal only to another null list.
    /// </summary>
    private static bool PhonesEqual(List<TranscribedPhone>? a, List<TranscribedPhone>? b)
    {
        if (ReferenceEquals(a, b))
        {
            return true;
        }

        if (a is null || b is null || a.Count != b.Count)
        {
            return false;
        }

        for (int i = 0; i < a.Count; i++)
        {
            if (!string.Equals(a[i].Phone, b[i].Phone, StringComparison.Ordinal))
            {
                return false;
            }

            if (!Nullable.Equals(a[i].Duration, b[i].Duration))
            {
                return false;
            }
        }

        return true;
    }

    #endregion

    #region Syllables

    /// <summary>
    ///     Estimates number of phones in a word from its estimated number of syllables,
    ///     which counts contiguous vowel groups. See: https://en.wikipedia.org/wiki/Syllable
    /// </summary>
    public static int EstimatePhoneCount(string? text)
    {
        int numSyllables = EstimateSyllableCount(text);
        if (numSyllables == 0)
        {
            return 0;
        }

        // Allows 2.5 phones per syllable with a floor of 3. Math.Round rounds halves to even, so 1
        // syllable gives round(2.5) = 2, which is raised to 3. Two syllables give 5 and three give
        // round(7.5) = 8. Only null text yields 0.
        return (int)Math.Max(3, Math.Round(2.5 * numSyllables));
    }

    public static int EstimateSyllableCount(string? text)
    {
        if (text is null)
        {
            return 0;
        }

        text = text.ToLowerInvariant();
        int numContiguoustVowelGroups = GetVowelGroupRegex().Matches(text).Count;
        int numDigitGroups = GetDigitGroupRegex().Matches(text).Count;
        // Non-null text always counts at least one syllable, even with no vowels. Each individual
        // digit adds one more, because the digit pattern matches single characters. For example,
        // "abc123" gives 1 vowel group plus 3 digits, for 4.
        return Math.Max(1, numContiguoustVowelGroups) + numDigitGroups;
    }

    [GeneratedRegex("[aeiouy]+")]
    private static partial Regex GetVowelGroupRegex();

    [GeneratedRegex("[0-9]")]
    private static partial Regex GetDigitGroupRegex();

    #endregion
}
