/*
 * Scores a parsed result with three ratios: how much source text it captured, how often
 * neighbouring lines follow each other in numbering, and how even the line counts of its interior
 * pages are. Score attaches a score holding the prior before any check, so a result with no lines
 * gets only the prior set.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace OblaRo.IO.Import.Transcripts
{
    /// <summary>
    /// Scores a transcript parse result across page boundaries.
    /// </summary>
    public static class TranscriptParseScorer
    {
        /// <summary>
        /// Evaluates the score of a <see cref="TranscriptParseResult"/>.
        /// </summary>
        public static void Score(TranscriptParseResult result, TranscriptSourceDocument doc, double prior)
        {
            var score = new TranscriptParseScore { Prior = prior };
            result.Score = score;

            if (result.Lines.Count == 0)
            {
                return;
            }

            score.Coverage = ComputeCoverage(result, doc);
            // When StructureIsFabricated is set, consistency is zero and the numbering is not
            // examined.
            score.Consistency = result.StructureIsFabricated ? 0 : ComputeConsistency(result);
            score.PageShape = ComputePageShape(result);
        }

        /// <summary>
        /// Coverage: captured source text vs. available source text.
        /// </summary>
        private static double ComputeCoverage(TranscriptParseResult result, TranscriptSourceDocument doc)
        {
            // Source length counts the trimmed characters of lines that are neither empty nor
            // header or footer; captured length includes prefixes, and the ratio is capped at 1.
            double sourceLength = doc.Lines.Where(l => !l.IsEmpty && !l.IsHeaderOrFooter)
                                            .Sum(l => Math.Max(0, l.Text.Trim().Length));
            if (sourceLength == 0)
            {
                return 0;
            }

            double capturedLength = result.Lines.Sum(l => l.Text.Length + l.Prefix.Length);
            return Math.Min(1.0, capturedLength / sourceLength);
        }

        /// <summary>
        /// Consistency: fraction of adjacent parsed lines forming a contiguous sequence across pages.
        /// </summary>
        private static double ComputeConsistency(TranscriptParseResult result)
        {
            var lines = result.Lines;
            if (lines.Count < 2)
            {
                return lines.Count == 1 ? 1.0 : 0;
            }

            int contiguous = 0;
            for (int i = 1; i < lines.Count; i++)
            {
                TranscriptParsedLine prev = lines[i - 1], cur = lines[i];
                bool sameTranscriptPage = cur.Page == prev.Page && cur.Line == prev.Line + 1;
                // A pair is contiguous when the line rises by one on the same page, or the page
                // rises by one and the new line is 3 or less: (1,1),(1,2),(2,1),(2,5) scores 2 of
                // 3.
                bool nextTranscriptPage = cur.Page == prev.Page + 1 && cur.Line <= 3;
                if (sameTranscriptPage || nextTranscriptPage)
                {
                    contiguous++;
                }
            }

            return (double)contiguous / (lines.Count - 1);
        }

        /// <summary>
        /// Page shape: coefficient-of-variation of interior page line counts.
        /// </summary>
        private static double ComputePageShape(TranscriptParseResult result)
        {
            var pageCounts = result.Lines.GroupBy(l => l.Page)
                                         .OrderBy(g => g.Key)
                                         .Select(g => g.Max(l => l.Line))
                                         .ToList();
            // Each page is sized by its highest line number and the first and last pages are left
            // out; with two or fewer pages nothing is left, and the score is 1.
            if (pageCounts.Count <= 2)
            {
                return 1.0;
            }

            var interior = pageCounts.Skip(1).Take(pageCounts.Count - 2).ToList();
            double mean = interior.Average();
            if (mean <= 0)
            {
                return 0;
            }

            // The score is 1 minus twice the population coefficient of variation, floored at 0:
            // interior sizes 25, 25, 20 give a mean of 23.3, a deviation of 2.36 and a score of
            // about 0.80.
            double sd = Math.Sqrt(interior.Sum(s => (s - mean) * (s - mean)) / interior.Count);
            double coefficient = sd / mean;
            return Math.Max(0, 1.0 - (coefficient * 2.0));
        }
    }
}
