/*
 * Matches each expected transcript word against the recognized words using a word-level
 * edit-distance alignment, and carries timing, phones and confidence over to the words that match.
 * Align gathers the recognized words' text and the expected token sequence, gets an edit path from
 * WordDiff, and walks that path from front to back, emitting TranscribedWord entries. WordDiff
 * hands the work to Hirschberg, which splits the problem using linear-space cost vectors from
 * ComputeRowCosts or ComputeColumnCosts and solves small pieces with a full dynamic-programming
 * table. Every step appends to one shared list in back-to-front order, so the recursion must
 * handle the later half before the earlier one.
 */
using System;
using System.Collections.Generic;

namespace OblaRo.Transcripts.Gentle;

/// <summary>
/// Aligns transcribed phonetic word sequence against transcript text using Hirschberg's divide-and-conquer
/// algorithm.
/// </summary>
public static class DiffAlign
{
    /// <summary>Compute word-level alignment between transcribed and expected words.</summary>
    public static List<TranscribedWord> Align(
        IReadOnlyList<TranscribedWord> alignment,
        Metasentence ms,
        Action<float>? onProgress = null)
    {
        // A null transcript text becomes an empty string so the ordinal comparisons never see
        // null; these indexes match alignment one for one, which the Equal case relies on.
        var transcriptWords = new List<string>();
        foreach (var x in alignment)
            transcriptWords.Add(x.TranscriptText ?? string.Empty);

        // The kaldi sequence is the one compared; the display sequence and text offsets share its
        // indexing and supply the emitted text and character span.
        var other = ms.GetKaldiSequence();
        var expected = ms.GetDisplaySequence();
        var textOffsets = ms.GetTextOffsets();

        var globalAlignment = new List<TranscribedWord>();

        // Pre-compute path
        var path = WordDiff(transcriptWords, other);
        var pathStepCount = path.Count;

        // Progress callback values
        float progressCounter = 1.0f / pathStepCount;
        float lastProgressReport = 0.0f;

        // The path is collected in reverse order
        for (int pos = pathStepCount - 1; pos >= 0; pos--)
        {
            // NOTE: progress callback can only be monotonically increasing
            if (onProgress != null)
            {
                // Reporting before incrementing yields 0, 1/n, up to (n-1)/n, so no in-loop value
                // exceeds the final 1.0.
                onProgress(lastProgressReport);
                lastProgressReport += progressCounter;
            }

            // For Delete steps iOther can be a clamped placeholder, which is why the Delete check
            // comes before expected and textOffsets are indexed.
            var (op, iTrans, iOther) = path[pos];

            // Recognized words absent from the expected text produce no output; each expected
            // index occurs in exactly one Equal, Replace or Insert step, so the result holds one
            // entry per expected word, in order.
            if (op == Op.Delete)
            {
                // A transcribed word that is not in the expected text
                continue;
            }

            string displayWord = expected[iOther];
            int startOffset = textOffsets[iOther].Item1;
            int endOffset = textOffsets[iOther].Item2;

            switch (op)
            {
                case Op.Equal:
                {
                    var transcriptWord = transcriptWords[iTrans];
                    // Phones are copied into new TranscribedPhone objects, so the result holds its
                    // own phone instances rather than the input's.
                    var w = alignment[iTrans];
                    var phoneList = new List<TranscribedPhone>();
                    foreach (var p in w.Phones)
                        phoneList.Add(new TranscribedPhone { Phone = p.Phone, Duration = p.Duration });
                    var word = new TranscribedWord(
                        TranscriptionMatchLevel.FoundInTranscriptAndAudio,
                        startOffset, endOffset,
                        displayWord, transcriptWord,
                        phoneList,
                        w.TranscriptTimeRange,
                        w.ConfidenceScore);
                    globalAlignment.Add(word);
                    break;
                }
                // A replaced word keeps no audio data: the recognized word's timing, phones and
                // confidence are dropped and the expected word is marked transcript-only, exactly
                // like an insertion.
                case Op.Replace:
                case Op.Insert:
                {
                    var unalignedWord = new TranscribedWord(
                        TranscriptionMatchLevel.FoundInTranscriptOnly,
                        startOffset, endOffset,
                        displayWord, null,
                        null,
                        null,
                        null);
                    globalAlignment.Add(unalignedWord);
                    break;
                }
            }
        }

        if (onProgress != null)
            onProgress(1.0f);

        return globalAlignment;
    }

    /// <summary>
    /// Finds the shortest edit path between transcript words and expected words.
    /// Returns a list of (op, transcriptIndex, expectedIndex) representing the alignment path.
    /// </summary>
    private static List<(Op Op, int TranscriptIndex, int ExpectedIndex)> WordDiff(
        IReadOnlyList<string> transcriptWords,
        IReadOnlyList<string> expectedWords)
    {
        // Hirschberg fills the path from the last step to the first; Align reads it in the right
        // order by iterating from the end.
        var path = new List<(Op, int, int)>();
        Hirschberg(transcriptWords, 0, transcriptWords.Count,
                   expectedWords, 0, expectedWords.Count, path);
        return path;
    }

    private enum Op
    {
        Equal, Insert, Delete, Replace
    }

    /// <summary>
    /// Recursively divides the alignment problem in half, computes costs from both ends,
    /// and joins paths at the optimal split.
    /// </summary>
    private static void Hirschberg(
        IReadOnlyList<string> a, int aStart, int aEnd,
        IReadOnlyList<string> b, int bStart, int bEnd,
        List<(Op, int, int)> revPath)
    {
        int aLen = aEnd - aStart;
        int bLen = bEnd - bStart;

        if (aLen == 0 && bLen == 0) return;

        // With no recognized words left, every expected word in the range is an insertion; the
        // recognized index is the word before aStart, clamped to 0, and serves only as a
        // placeholder.
        if (aLen == 0)
        {
            for (int rev = bLen - 1; rev >= 0; rev--)
                revPath.Add((Op.Insert, Math.Max(aStart - 1, 0), bStart + rev));
            return;
        }

        // With no expected words left, every recognized word in the range is a deletion, listed
        // last-first; the expected index is a clamped placeholder.
        if (bLen == 0)
        {
            for (int rev = aLen - 1; rev >= 0; rev--)
                revPath.Add((Op.Delete, aStart + rev, Math.Max(bStart - 1, 0)));
            return;
        }

        // Once either side has one word, the full table has only 2 × (other length + 1) cells, so
        // no further splitting is needed.
        if (aLen == 1 || bLen == 1)
        {
            // Base case: single-element - do full DP
            int rows = aLen;
            int cols = bLen;
            var opTable = new int[rows + 1][];
            var opCodeTable = new Op[rows + 1][];
            for (int r = 0; r <= rows; r++)
            {
                opTable[r] = new int[cols + 1];
                opCodeTable[r] = new Op[cols + 1];
                opTable[r][0] = r;
                if (r > 0) opCodeTable[r][0] = Op.Delete;
            }
            for (int c = 0; c <= cols; c++)
            {
                opTable[0][c] = c;
                if (c > 0) opCodeTable[0][c] = Op.Insert;
            }

            for (int r = 1; r <= rows; r++)
            {
                for (int c = 1; c <= cols; c++)
                {
                    bool isMatch = string.Equals(
                        a[aStart + r - 1],
                        b[bStart + c - 1],
                        StringComparison.Ordinal);

                    int matchCost = opTable[r - 1][c - 1] + (isMatch ? 0 : 1);
                    int deleteCost = opTable[r - 1][c] + 1;
                    int insertCost = opTable[r][c - 1] + 1;

                    // Ties go to the diagonal step, then deletion, then insertion, because only a
                    // strictly smaller cost replaces the current choice.
                    int best = matchCost;
                    Op bestOp = isMatch ? Op.Equal : Op.Replace;

                    if (deleteCost < best)
                    {
                        best = deleteCost;
                        bestOp = Op.Delete;
                    }
                    if (insertCost < best)
                    {
                        best = insertCost;
                        bestOp = Op.Insert;
                    }

                    opTable[r][c] = best;
                    opCodeTable[r][c] = bestOp;
                }
            }

            // Traceback
            int rr = rows, cc = cols;
            while (rr > 0 || cc > 0)
            {
                var traceOp = opCodeTable[rr][cc];

                if (rr > 0 && cc > 0 && (traceOp == Op.Equal || traceOp == Op.Replace))
                {
                    revPath.Add((traceOp, aStart + rr - 1, bStart + cc - 1));
                    rr--;
                    cc--;
                }
                else if (rr > 0 && (traceOp == Op.Delete || cc == 0))
                {
                    // Clamping keeps the expected index non-negative when a deletion falls before
                    // any expected word; Align never indexes with it.
                    revPath.Add((Op.Delete, aStart + rr - 1, Math.Max(bStart + cc - 1, 0)));
                    rr--;
                }
                else if (cc > 0 && (traceOp == Op.Insert || rr == 0))
                {
                    revPath.Add((Op.Insert, Math.Max(aStart + rr - 1, 0), bStart + cc - 1));
                    cc--;
                }
                else
                {
                    break;
                }
            }
        }
        else
        {
            // Divide: find optimal split point
            if (aLen >= bLen)
            {
                int midA = aLen / 2;
                int yA = aStart + midA;

                int[] costFromStart = ComputeRowCosts(a, aStart, yA, false, b, bStart, bEnd, false);
                // Both halves are passed reversed, so costFromEnd[k] is the cost of aligning a's
                // second half with the last k words of the b range.
                int[] costFromEnd = ComputeRowCosts(a, yA, aEnd, true, b, bStart, bEnd, true);

                int bestCost = int.MaxValue;
                int bestSplitB = 0;

                // Example: a=[x,y,z], b=[x,z] splits a after x; costFromStart=[1,0,1] and
                // costFromEnd=[2,1,1] give totals 2, 1, 3, so splitB=1 wins, pairing [x] with [x]
                // and [y,z] with [z].
                for (int splitB = 0; splitB <= bLen; splitB++)
                {
                    int combined = costFromStart[splitB] + costFromEnd[bLen - splitB];
                    // The strict comparison keeps the earliest split among equal totals.
                    if (combined < bestCost)
                    {
                        bestCost = combined;
                        bestSplitB = splitB;
                    }
                }

                // The later half is recursed first because revPath is built back-to-front;
                // swapping these calls would scramble the order Align reads.
                Hirschberg(a, yA, aEnd,
                           b, bStart + bestSplitB, bEnd,
                           revPath);
                Hirschberg(a, aStart, yA,
                           b, bStart, bStart + bestSplitB,
                           revPath);
            }
            else
            {
                // When b is longer, b is split at its midpoint instead and the matching a boundary
                // is found from column costs, mirroring the branch above.
                int midB = bLen / 2;
                int yB = bStart + midB;

                int[] costFromStart = ComputeColumnCosts(a, aStart, aEnd, false, b, bStart, yB, false);
                int[] costFromEnd = ComputeColumnCosts(a, aStart, aEnd, true, b, yB, bEnd, true);

                int bestCost = int.MaxValue;
                int bestSplitA = 0;

                for (int splitA = 0; splitA <= aLen; splitA++)
                {
                    int combined = costFromStart[splitA] + costFromEnd[aLen - splitA];
                    if (combined < bestCost)
                    {
                        bestCost = combined;
                        bestSplitA = splitA;
                    }
                }

                Hirschberg(a, aStart + bestSplitA, aEnd,
                           b, yB, bEnd,
                           revPath);
                Hirschberg(a, aStart, aStart + bestSplitA,
                           b, bStart, yB,
                           revPath);
            }
        }
    }

    /// <summary>
    /// Compute two rows of the NW matrix (optionally reversed) and return the final row.
    /// </summary>
    private static int[] ComputeRowCosts(
        IReadOnlyList<string> a, int aStart, int aEnd, bool aReverse,
        IReadOnlyList<string> b, int bStart, int bEnd, bool bReverse)
    {
        int rows = aEnd - aStart;
        int cols = bEnd - bStart;

        // Only the previous row is kept, so memory stays linear in the length of the b range.
        var prevRow = new int[cols + 1];
        for (int c = 0; c <= cols; c++) prevRow[c] = c;

        for (int r = 1; r <= rows; r++)
        {
            var currentRow = new int[cols + 1];
            currentRow[0] = r;

            for (int c = 1; c <= cols; c++)
            {
                // With reversal, row r reads a from the range's end backwards, which turns a
                // suffix alignment into a prefix computation.
                int aIdx = aReverse ? (aEnd - r) : (aStart + r - 1);
                int bIdx = bReverse ? (bEnd - c) : (bStart + c - 1);
                bool isMatch = string.Equals(a[aIdx], b[bIdx], StringComparison.Ordinal);

                int matchCost = prevRow[c - 1] + (isMatch ? 0 : 1);
                int deleteCost = prevRow[c] + 1;
                int insertCost = currentRow[c - 1] + 1;
                currentRow[c] = Math.Min(matchCost, Math.Min(deleteCost, insertCost));
            }

            prevRow = currentRow;
        }

        // Entry c is the edit distance between the whole a range and the first c words of the b
        // range, or the last c when bReverse is set.
        return prevRow;
    }

    /// <summary>
    /// Compute two columns of the NW matrix (optionally reversed) and return the final column.
    /// </summary>
    private static int[] ComputeColumnCosts(
        IReadOnlyList<string> a, int aStart, int aEnd, bool aReverse,
        IReadOnlyList<string> b, int bStart, int bEnd, bool bReverse)
    {
        int rows = aEnd - aStart;
        int cols = bEnd - bStart;

        // Only the previous column is kept, so memory stays linear in the length of the a range.
        var prevCol = new int[rows + 1];
        for (int r = 0; r <= rows; r++) prevCol[r] = r;

        for (int c = 1; c <= cols; c++)
        {
            var currentCol = new int[rows + 1];
            currentCol[0] = c;

            for (int r = 1; r <= rows; r++)
            {
                int aIdx = aReverse ? (aEnd - r) : (aStart + r - 1);
                int bIdx = bReverse ? (bEnd - c) : (bStart + c - 1);
                bool isMatch = string.Equals(a[aIdx], b[bIdx], StringComparison.Ordinal);

                int matchCost = prevCol[r - 1] + (isMatch ? 0 : 1);
                int deleteCost = prevCol[r] + 1;
                int insertCost = currentCol[r - 1] + 1;
                currentCol[r] = Math.Min(matchCost, Math.Min(deleteCost, insertCost));
            }

            prevCol = currentCol;
        }

        // Entry r is the edit distance between the first r words of the a range, or the last r
        // when reversed, and the whole b range.
        return prevCol;
    }
}
