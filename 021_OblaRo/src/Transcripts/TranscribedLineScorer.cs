/*
 * Scores how well a line's transcript words were confirmed by audio, as a value from 0 to 1. Each
 * word gets a score and a duration weight, and the line score is the duration-weighted mean,
 * raised when the prior line scored high. Words the decoder marked as unknown earn partial credit.
 * That credit depends on the lexicon, neighbouring exact matches, a duration check and how many
 * unknowns came in a row. Options holds the tunable constants, and a null argument means the
 * defaults.
 */
namespace OblaRo.Transcripts;

public static class TranscribedLineScorer
{
    public static double Score(
        IReadOnlyList<TranscribedWord> words,
        float? priorLineScore,
        ILexicon lexicon,
        Options? opt = null)
    {
        opt ??= new Options();

        // A line in which no word has a transcript time range scores zero outright.
        if (words.Count == 0 || words.All(w => w.TranscriptTimeRange == null))
            return 0;

        double num = 0, den = 0;
        var consecutiveUnk = 0;

        for (int i = 0; i < words.Count; i++)
        {
            var w = words[i];

            // Skip FoundInAudioOnly
            if (w.MatchLevel == TranscriptionMatchLevel.FoundInAudioOnly)
                continue;

            // The weight is the word's timed duration in seconds, or an estimate from its phones
            // when it has no usable duration.
            var estDurTimeRange = w.TranscriptTimeRange?.Duration.TotalSeconds ?? 0.0;
            var estDur = Math.Max(0.0, estDurTimeRange);
            var dur = estDur > 1e-6 ? estDur : ImputeDurationSec(w, opt);
            var unkMarkers = w.DecodedText;
            // A word counts as unknown when its decoded text is one of the UnkMarkers, compared
            // without regard to case.
            bool isUnk = unkMarkers != null && opt.UnkMarkers.Contains(unkMarkers);

            double s;
            // Full credit needs both a transcript-and-audio match and identical text ignoring
            // case; such a word also ends any run of unknowns.
            if (w.MatchLevel == TranscriptionMatchLevel.FoundInTranscriptAndAudio &&
                string.Equals(w.DecodedText, w.TranscriptText, StringComparison.OrdinalIgnoreCase))
            {
                s = 1.0;
                consecutiveUnk = 0;
            }
            else if (isUnk)
            {
                var transcriptTextLower = w.TranscriptText?.ToLowerInvariant() ?? string.Empty;
                // With the defaults, a lexicon word decoded as unknown starts at 0.2, while a word
                // absent from the lexicon starts at 0.6.
                var baseProb = lexicon.Contains(transcriptTextLower) ? opt.BaseOovUnexpected : opt.BaseOovExpected;
                var bonusContext = NeighborStrong(words, i - 1) || NeighborStrong(words, i + 1) ? opt.BonusContext : 0.0;

                var phoneCount = Math.Max(1, w.Phones?.Count ?? 0);
                // phoneCount is at least 1, so the fallback of 4 phones is never used. Expected
                // time is phones × 90 ms, e.g. 5 phones give 0.45 s.
                var expected = (phoneCount > 0 ? phoneCount : 4) * opt.MsPerPhone / 1000.0;

                var durRef = estDur > 1e-6 ? estDur : expected;
                // With the defaults the band runs from 0.5× to 1.8× the expected time, e.g. 0.225
                // s to 0.81 s for 5 phones. When there is no timed duration, durRef equals the
                // expected time and always falls in band.
                var inBand = durRef >= expected * opt.DurLoFactor && durRef <= expected * opt.DurHiFactor;
                var bonusDur = inBand ? opt.BonusDuration : 0.0;

                s = Clamp01(baseProb + bonusContext + bonusDur);
                // By default, each earlier unknown in the current run multiplies the score by
                // 0.75. A word scoring 1.0 becomes 0.75 as the second unknown and 0.5625 as the
                // third.
                s *= Math.Pow(opt.ConsecutiveUnkDecay, consecutiveUnk);
                consecutiveUnk++;
            }
            else switch (w.MatchLevel)
            {
                // Any other word scores zero and breaks the run of unknowns, including a
                // transcript-and-audio match whose text differs.
                case TranscriptionMatchLevel.FoundInTranscriptOnly:
                    s = 0.0;
                    consecutiveUnk = 0;
                    break;
                default:
                    s = 0.0;
                    consecutiveUnk = 0;
                    break;
            }

            // Zero-scored words still add their duration to the denominator and pull the mean
            // down; e.g. 0.4 s at 1.0 and 0.2 s at 0 give 0.4 / 0.6 ≈ 0.67.
            num += s * dur;
            den += dur;
        }

        if (den <= 1e-9)
            return 0;

        var score = num / den;
        // A null prior score fails this comparison, so only a prior line at or above the High
        // quality threshold adds the bonus. The result is then clamped back to at most 1.
        if (priorLineScore >= TranscriptSyncQuality.High.GetMinScore())
            score += opt.PriorQualityBonus;

        return Clamp01(score);
    }

    private static bool NeighborStrong(IReadOnlyList<TranscribedWord> words, int idx)
    {
        if (idx < 0 || idx >= words.Count)
            return false;

        var w = words[idx];
        return w.MatchLevel == TranscriptionMatchLevel.FoundInTranscriptAndAudio &&
               string.Equals(w.DecodedText, w.TranscriptText, StringComparison.OrdinalIgnoreCase);
    }

    private static double ImputeDurationSec(TranscribedWord w, Options opt)
    {
        // With the defaults, 3 phones give 270 ms, and 10 phones give 900 ms, capped to 800 ms,
        // that is 0.8 s.
        var phones = w.Phones?.Count > 0 ? w.Phones.Count : TranscribedWord.EstimatePhoneCount(w.TranscriptText);
        var ms = phones * opt.MsPerPhone;
        ms = Math.Max(opt.MinTokenMs, Math.Min(ms, opt.MaxTokenMs));
        return ms / 1000.0;
    }

    private static double Clamp01(double x) => x < 0 ? 0 : (x > 1 ? 1 : x);

    /// <summary>
    /// Init-only tuning values: times are in milliseconds, while factors and bonuses are unitless.
    /// </summary>
    public sealed class Options
    {
        public double MsPerPhone { get; init; } = 90;
        public double MinTokenMs { get; init; } = 120;
        public double MaxTokenMs { get; init; } = 800;
        public double DurLoFactor { get; init; } = 0.50;
        public double DurHiFactor { get; init; } = 1.80;
        public double BaseOovExpected { get; init; } = 0.6;
        public double BaseOovUnexpected { get; init; } = 0.2;
        public double BonusContext { get; init; } = 0.20;
        public double BonusDuration { get; init; } = 0.20;
        public double PriorQualityBonus { get; init; } = 0.25;
        public double ConsecutiveUnkDecay { get; init; } = 0.75;
        public HashSet<string> UnkMarkers { get; init; } = new(StringComparer.OrdinalIgnoreCase) { "<unk>", "oov_s", "oov" };
    }
}
