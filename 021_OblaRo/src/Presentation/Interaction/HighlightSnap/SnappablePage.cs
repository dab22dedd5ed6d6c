using OblaRo.Services.TextRecognition;

namespace OblaRo.Presentation.Interaction.HighlightSnap;

/// <summary>
/// An isolated page of words, shaped for paragraph-aware highlight snapping:
/// words grouped into lines, lines into blocks in reading order, and lines of
/// a block into paragraphs, with sentence ends marked per word.
/// </summary>
public sealed class SnappablePage
{
    /// A line that stops short of its block's right edge by more than this
    /// share of the block's width ends a sentence.
    public const float HardLineBreakShare = 0.25f;

    /// Word heights a space must span to be taken as a gutter; also the factor
    /// on line pitch and indent that starts a new paragraph.
    public const float GutterWordHeights = 1.5f;

    /// Median word gaps a space must span to be taken as a gutter.
    public const float GutterWordGaps = 3.0f;

    /// Word heights from which a gutter counts as wide.
    public const float WideGapWordHeights = 2.5f;

    /// Median word gaps from which a gutter counts as wide.
    public const float WideGapWordGaps = 5.0f;

    /// How many lines must witness a gutter.
    public const int GutterLines = 3;

    /// A block is running text when it has at least this many lines, with a
    /// median of at least this many words each.
    public const int RunningTextLines = 3;
    public const int RunningTextWords = 4;

    /// <summary>
    /// Indexed by word index in Words.
    /// </summary>
    private readonly bool[] _sentenceEnd;
    /// <summary>
    /// Indexed by block index in Blocks.
    /// </summary>
    private readonly bool[] _runningText;

    private SnappablePage(
        IReadOnlyList<Word> words, IReadOnlyList<Line> lines,
        IReadOnlyList<NormalizedBox> blocks, bool[] runningText,
        float medianWordHeight, float medianWordGap, float medianLinePitch,
        float gutterWidth, bool[] sentenceEnd)
    {
        Words = words;
        Lines = lines;
        Blocks = blocks;
        _runningText = runningText;
        MedianWordHeight = medianWordHeight;
        MedianWordGap = medianWordGap;
        MedianLinePitch = medianLinePitch;
        GutterWidth = gutterWidth;
        _sentenceEnd = sentenceEnd;
    }

    public IReadOnlyList<Word> Words { get; }
    public IReadOnlyList<Line> Lines { get; }

    /// The boxes of the page's blocks, in reading order; <c>Line.Block</c>
    /// indexes into this list.
    public IReadOnlyList<NormalizedBox> Blocks { get; }
    public bool IsEmpty => Words.Count == 0;

    /// Median word height in normalized units.
    public float MedianWordHeight { get; }
    public float MedianWordGap { get; }

    /// Median distance between the centers of consecutive lines within a block.
    public float MedianLinePitch { get; }

    /// How wide an empty space had to be (in normalized units) to split a band
    /// into columns.
    public float GutterWidth { get; }

    /// Whether there is a paragraph break after the line at <paramref name="index"/>
    /// (no break after the last one).
    public bool IsParagraphBreakAfter(int index) =>
        index + 1 < Lines.Count && Lines[index + 1].Paragraph != Lines[index].Paragraph;

    /// Whether the two lines lie in different paragraphs.
    public bool IsParagraphBreakBetween(int line, int other) =>
        Lines[line].Paragraph != Lines[other].Paragraph;

    /// Whether a sentence ends at the word with this index: by its own
    /// punctuation, a paragraph end, or a hard end of line (see
    /// <c>TextRules</c>).
    public bool EndsSentence(int wordIndex) => _sentenceEnd[wordIndex];

    /// Whether the block has enough lines and words per line to be running text.
    public bool IsRunningText(int block) => _runningText[block];

    /// Whether two boxes are in the same line — sharing vertical space by
    /// more than half the smaller height.
    public static bool SameBand(NormalizedBox a, NormalizedBox b) =>
        -Down(a, b) > 0.5f * Math.Min(a.Height, b.Height);

    /// The horizontal space between two boxes: negative when their x-ranges
    /// overlap.
    public static float Across(NormalizedBox a, NormalizedBox b) => Math.Max(a.X, b.X) - Math.Min(a.Right, b.Right);

    /// The vertical space between two boxes: negative when their y-ranges
    /// overlap.
    public static float Down(NormalizedBox a, NormalizedBox b) => Math.Max(a.Y, b.Y) - Math.Min(a.Bottom, b.Bottom);

    public static SnappablePage From(PageWords page)
    {
        // 1. The page's non-empty lines, without a leading line-number column.
        var lines = page.Lines.Select(l => l.Words).Where(w => w.Count > 0).ToList();
        lines = DropGutter(lines);
        var wordList = lines.SelectMany(l => l).ToList();
        // Despite its name, this holds the median word height, and every gap threshold below
        // scales from it. On a page with no words it falls back to 0.02 normalized units.
        var gutter = Median(wordList.Select(w => w.Box.Height)) ?? 0.02f;

        // The spaces between words of a line that are narrower than a gutter.
        var gaps = new List<float>();
        foreach (var entry in lines)
        {
            for (var n = 1; n < entry.Count; n++)
            {
                var hull = entry[n].Box.X - entry[n - 1].Box.Right;
                // Spaces of 1.5 word heights or more are left out, so column gutters do not
                // inflate the median word gap. Touching or overlapping words (zero or negative
                // space) are left out too.
                if (hull > 0.0f && hull < GutterWordHeights * gutter)
                {
                    gaps.Add(hull);
                }
            }
        }

        // Bands are split at gutters, the pieces chained into blocks, and the
        // blocks put into reading order.
        var median = Median(gaps) is { } measured ? measured : gutter * HardLineBreakShare;
        // Example: with word height 0.02 and median gap 0.005, the gutter width is max(0.03,
        // 0.015) = 0.03. The wide-gap width on the next line is max(0.05, 0.025) = 0.05.
        var gutterWidth = Math.Max(GutterWordHeights * gutter, GutterWordGaps * median);
        var wideGapWidth = Math.Max(WideGapWordHeights * gutter, WideGapWordGaps * median);
        var blocks = InReadingOrder(
            Chained(Segments(Bands(lines), gutterWidth, wideGapWidth, gutter)),
            0.5f * gutter);

        // 2. Every segment of every block, laid out block by block.
        var holder = new List<(Segment Section, int Band)>();
        for (var b = 0; b < blocks.Count; b++)
        {
            foreach (var segment in blocks[b].Segments)
            {
                holder.Add((segment, b));
            }
        }

        // The median line pitch within blocks.
        var pitches = new List<float>();
        for (var n = 1; n < holder.Count; n++)
        {
            if (holder[n].Band == holder[n - 1].Band)
            {
                pitches.Add(holder[n].Section.Box.CenterY - holder[n - 1].Section.Box.CenterY);
            }
        }
        pitches.Sort();
        // This takes the lower median, not an average. Without any in-block pairs it falls back to
        // 1.5 word heights.
        var pitch = pitches.Count > 0 ? pitches[(pitches.Count - 1) / 2] : gutter * GutterWordHeights;

        // A new paragraph starts with a new block, a wider line pitch or an indent.
        var paragraphOf = new int[holder.Count];
        var paragraph = 0;
        // The first line keeps paragraph 0 from the array's default.
        for (var n = 1; n < holder.Count; n++)
        {
            var section = holder[n].Section.Box;
            var previous = holder[n - 1].Section.Box;
            // Example: with a pitch of 0.03, a center step above 0.045 starts a paragraph. With
            // word height 0.02, an indent of more than 0.03 does as well.
            if (holder[n].Band != holder[n - 1].Band ||
                section.CenterY - previous.CenterY > GutterWordHeights * pitch ||
                section.X - previous.X > GutterWordHeights * gutter)
            {
                paragraph++;
            }

            paragraphOf[n] = paragraph;
        }

        var words = new List<Word>(wordList.Count);
        var pageLines = new List<Line>(holder.Count);
        for (var line = 0; line < holder.Count; line++)
        {
            var (section, band) = holder[line];
            var first = words.Count;
            var entry = new List<Word>(section.Words.Count);
            foreach (var w in section.Words)
            {
                // A word's Index is its position in words, and Line is its position in pageLines.
                // Later code indexes by both.
                var item = new Word(words.Count, line, w.Text, w.Box);
                words.Add(item);
                entry.Add(item);
            }

            // LastWord is inclusive.
            pageLines.Add(new Line(line, entry, section.Box, first, words.Count - 1, paragraphOf[line], band));
        }

        // Sentence ends: a hard line end, or what TextRules decides.
        var sentenceEnd = new bool[words.Count];
        for (var w = 0; w < words.Count; w++)
        {
            var next = w + 1 < words.Count ? words[w + 1] : null;
            var line = pageLines[words[w].Line];
            var block = blocks[line.Block].Box;
            // The width is floored at one word height, so a very narrow block does not turn nearly
            // every line end into a hard break.
            var width = Math.Max(block.Width, gutter);
            var paragraphEnd = next is not null && pageLines[next.Line].Paragraph != line.Paragraph;
            var lastWord = w == line.LastWord;
            // Example: for a block 0.4 wide, a line ending more than 0.1 short of the block's
            // right edge ends a sentence at its last word. The page's last word always ends one.
            var hardBreak = lastWord && (next is null || paragraphEnd ||
                block.Right - line.Box.Right > SnappablePage.HardLineBreakShare * width);
            sentenceEnd[w] = hardBreak || TextRules.EndsSentence(words[w].Text, next?.Text, paragraphEnd || lastWord);
        }

        return new SnappablePage(
            words,
            pageLines,
            blocks.Select(b => b.Box).ToList(),
            blocks.Select(b => b.Segments.Count >= RunningTextLines && Median(b.Segments.Select(s => (float)s.Words.Count)) >= RunningTextWords).ToArray(),
            gutter,
            median,
            pitch,
            gutterWidth,
            sentenceEnd);
    }

    private sealed class Band
    {
        public NormalizedBox Box;
        public readonly List<NormalizedBox> Members = new();
        public readonly List<TextWord> Words = new();
    }

    private sealed class Segment
    {
        public required IReadOnlyList<TextWord> Words;
        public required NormalizedBox Box;
        public Segment? Next;
        public bool HasPrevious;
    }

    private sealed class Block
    {
        public NormalizedBox Box;
        public readonly List<Segment> Segments = new();
    }

    /// Groups lines into bands: a line joins the first band it shares a row
    /// with and whose members are all beside it, not over it. Each band's
    /// words are sorted left to right, and the bands top to bottom.
    private static List<Band> Bands(List<IReadOnlyList<TextWord>> lines)
    {
        var bands = new List<Band>();
        foreach (var words in lines)
        {
            var box = TextLine.Of(words).Box;
            // Across being zero or more for every member means the new line overlaps none of them
            // horizontally. Stacked or overlapping lines in one row therefore go to separate
            // bands.
            var band = bands.FirstOrDefault(b => SameBand(b.Box, box) && b.Members.All(m => Across(m, box) >= 0.0f));
            if (band is null)
            {
                band = new Band { Box = box };
                bands.Add(band);
            }
            else
            {
                band.Box = band.Box.Union(box);
            }

            band.Members.Add(box);
            band.Words.AddRange(words);
        }

        foreach (var band in bands)
        {
            // Sorting happens only after all lines have joined, since a band's words come from
            // several lines.
            band.Words.Sort((a, b) => a.Box.X.CompareTo(b.Box.X));
        }

        return bands.OrderBy(b => b.Box.CenterY).ToList();
    }

    /// Splits each band at its gutters (see <see cref="IsGutter"/> for what
    /// counts as one).
    private static List<Segment> Segments(List<Band> bands, float gutter, float wideGap, float medianWordHeight)
    {
        // How far from a band its gutter's witnesses may lie: a few times the
        // median pitch between bands.
        var pitches = new List<float>();
        for (var n = 1; n < bands.Count; n++)
        {
            var pitch = bands[n].Box.CenterY - bands[n - 1].Box.CenterY;
            // Center steps under half a word height come from bands in nearly the same row and are
            // not counted as pitch.
            if (pitch > 0.5f * medianWordHeight)
            {
                pitches.Add(pitch);
            }
        }

        const float PitchTimes = 4f;
        // Example: with a band pitch of 0.03, witnesses may lie up to 0.12 away.
        var reach = PitchTimes * (Median(pitches) is { } measured ? measured : medianWordHeight * GutterWordHeights);

        var segments = new List<Segment>();
        for (var band = 0; band < bands.Count; band++)
        {
            var words = bands[band].Words;
            var from = 0;
            // A band always has at least one word, because empty lines were filtered out before
            // banding.
            var end = words[0].Box.Right;
            for (var index = 1; index < words.Count; index++)
            {
                var left = words[index].Box.X;
                // The cheap width test runs first. IsGutter's witness search only runs for spaces
                // at least a gutter wide.
                if (left - end >= gutter && IsGutter(bands, band, index, end, left, left - end >= wideGap, gutter, reach))
                {
                    segments.Add(SegmentOf(words, from, index));
                    from = index;
                }

                // The end is the furthest right edge so far, not the previous word's edge.
                // Otherwise a short word overlapped by a longer one would open a false gap.
                end = Math.Max(end, words[index].Box.Right);
            }

            segments.Add(SegmentOf(words, from, words.Count));
        }

        return segments;
    }

    private static Segment SegmentOf(List<TextWord> words, int from, int to)
    {
        var section = words.GetRange(from, to - from);
        return new Segment { Words = section, Box = TextLine.Of(section).Box };
    }

    /// A space before the word at <paramref name="word"/> is a gutter when it
    /// is wide and not led by a label, or when enough lines — this band and
    /// nearby bands above and below, each keeping a clear strip through it that
    /// is not led by a label — witness it.
    private static bool IsGutter(List<Band> bands, int index, int word, float left, float right, bool wide, float gutter, float reach)
    {
        var own = !IsLedByLabel(bands[index].Words, word, gutter);
        if (wide && own)
        {
            return true;
        }

        var witnesses = own ? 1 : 0;
        // The outer loop searches downward (step 1) and then upward (step -1). Both loops stop as
        // soon as GutterLines witnesses are found.
        for (var step = 1; step >= -1 && witnesses < GutterLines; step -= 2)
        {
            var center = bands[index].Box.CenterY;
            for (var neighbour = index + step; neighbour >= 0 && neighbour < bands.Count && witnesses < GutterLines; neighbour += step)
            {
                var band = bands[neighbour];
                // Reach is measured from the last witness rather than from this band. A chain of
                // witnesses can therefore extend beyond one reach from the starting band.
                if (Math.Abs(band.Box.CenterY - center) > reach)
                {
                    break;
                }

                var (start, finish, first) = Clear(band.Words, left, right);
                // A neighbour without a clear strip at least a gutter wide ends the search in that
                // direction. Bands beyond it are not consulted.
                if (finish - start < gutter)
                {
                    break;
                }

                // The strip narrows to this band's clear part, so all witnesses share one common
                // vertical channel.
                left = start;
                right = finish;

                // A band whose strip splits its words, and not after a label,
                // witnesses the gutter.
                if (first > 0 && first < band.Words.Count && !IsLedByLabel(band.Words, first, gutter))
                {
                    witnesses++;
                    center = band.Box.CenterY;
                }
            }
        }

        return witnesses >= GutterLines;
    }

    /// The widest horizontal strip the band has clear of its words between two
    /// bounds, as its left and right edges and the index of the first word
    /// right of it (equal to the words' count when the strip is right of all
    /// of them).
    private static (float Left, float Right, int First) Clear(List<TextWord> words, float left, float right)
    {
        // The search starts from a zero-width strip at the left bound. A band with no room between
        // the bounds returns a width below the gutter.
        var best = (Left: left, Right: left, First: 0);
        var obstacle = float.NegativeInfinity;
        // Running the index up to the word count also covers the strip after the last word.
        // Because the words are sorted by X, the obstacle is the furthest right edge so far.
        for (var index = 0; index <= words.Count; index++)
        {
            var next = index < words.Count ? words[index].Box.X : float.PositiveInfinity;
            var l = Math.Max(left, obstacle);
            var r = Math.Min(right, next);
            var free = r - l;
            if (free > best.Right - best.Left)
            {
                best = (l, r, index);
            }

            if (index < words.Count)
            {
                obstacle = Math.Max(obstacle, words[index].Box.Right);
            }
        }

        return best;
    }

    /// Whether the word at <paramref name="word"/> is led by a label: the run
    /// of closely spaced words before it is at most two list labels, or at
    /// most four words ending in a colon.
    private static bool IsLedByLabel(List<TextWord> words, int word, float gutter)
    {
        // The run before the word reaches back until a space of gutter width.
        var from = word - 1;
        // The walk stops at index 0. Callers only pass a word index of 1 or more, so the run is
        // never empty.
        while (from > 0 && words[from].Box.X - words[from - 1].Box.Right < gutter)
        {
            from--;
        }

        // Whether everything before the run is a list label too.
        var alike = true;
        for (var index = 0; index < from; index++)
        {
            alike &= TextRules.IsListLabel(words[index].Text, true);
        }

        var labelled = word - from;
        var column = true;
        for (var index = from; index < word; index++)
        {
            column &= TextRules.IsListLabel(words[index].Text, alike);
        }

        // && binds tighter than ||. The result is true for a run of at most two list labels, or
        // for a run of at most four words whose last word ends in a colon.
        return labelled <= 2 && column ||
               labelled <= RunningTextWords && words[word - 1].Text.EndsWith(':');
    }

    /// Joins segments that are each other's only neighbour below and above
    /// into blocks.
    private static List<Block> Chained(List<Segment> segments)
    {
        foreach (var section in segments)
        {
            var below = Neighbours(section, segments, true);
            // Segments are linked only when each is the other's single neighbour. Each segment
            // therefore gets at most one Next and one previous. Because Next always lies lower by
            // center, walking a chain always ends.
            if (below.Count != 1)
            {
                continue;
            }

            var above = Neighbours(below[0], segments, false);
            if (above.Count == 1 && ReferenceEquals(above[0], section))
            {
                section.Next = below[0];
                below[0].HasPrevious = true;
            }
        }

        var blocks = new List<Block>();
        foreach (var head in segments)
        {
            if (head.HasPrevious)
            {
                continue;
            }

            var block = new Block { Box = head.Box };
            for (Segment? section = head; section is not null; section = section.Next)
            {
                block.Segments.Add(section);
                block.Box = block.Box.Union(section.Box);
            }

            blocks.Add(block);
        }

        return blocks;
    }

    /// The segments overlapping <paramref name="of"/> horizontally on the
    /// given side that are the nearest one or share its band.
    private static List<Segment> Neighbours(Segment of, List<Segment> segments, bool below)
    {
        Segment? nearest = null;
        var found = new List<Segment>();
        foreach (var section in segments)
        {
            // Skipped here are the segment itself, segments that do not overlap it horizontally (a
            // non-negative Across), and segments in its own row.
            if (ReferenceEquals(section, of) || Across(section.Box, of.Box) >= 0.0f || SameBand(section.Box, of.Box))
            {
                continue;
            }

            if (below ? section.Box.CenterY <= of.Box.CenterY : section.Box.CenterY >= of.Box.CenterY)
            {
                continue;
            }

            found.Add(section);
            if (nearest is not null &&
                (below ? section.Box.Y >= nearest.Box.Y : section.Box.Bottom <= nearest.Box.Bottom))
            {
                continue;
            }

            nearest = section;
        }

        if (nearest is null)
        {
            return found;
        }

        // Only the nearest segment and those in its row are kept. Two columns lying under a wide
        // segment give a count of 2, so that segment is not chained.
        found.RemoveAll(s => !ReferenceEquals(s, nearest) && !SameBand(s.Box, nearest.Box));
        return found;
    }

    /// The page's blocks in reading order (see <see cref="Precedes"/>).
    private static List<Block> InReadingOrder(List<Block> blocks, float tolerance)
    {
        // This presort fixes the tie-breaking in the topological order, and the order picked when
        // a cycle is broken.
        blocks = blocks.OrderBy(b => b.Box.Y).ThenBy(b => b.Box.X).ToList();

        // A topological order over the pairwise precedence constraints.
        var count = blocks.Count;
        if (count < 2)
        {
            return blocks;
        }

        var followers = new List<int>[count];
        var difficulty = new int[count];
        for (var a = 0; a < count; a++)
        {
            followers[a] = new List<int>();
            for (var b = 0; b < count; b++)
            {
                if (a != b && Precedes(blocks, a, b, tolerance))
                {
                    followers[a].Add(b);
                    difficulty[b]++;
                }
            }
        }

        // The earliest unlisted block with all of its predecessors listed is
        // listed next; on a cycle, the earliest unlisted block.
        var ordered = new List<Block>(count);
        var listed = new bool[count];
        while (ordered.Count < count)
        {
            var next = -1;
            for (var index = 0; index < count && next < 0; index++)
            {
                if (!listed[index] && difficulty[index] == 0)
                {
                    next = index;
                }
            }

            // When every remaining block still has unlisted predecessors, the precedence has a
            // cycle. The first unlisted block in presort order is taken, so the loop always
            // finishes.
            next = next < 0 ? Array.IndexOf(listed, false) : next;
            listed[next] = true;
            ordered.Add(blocks[next]);
            foreach (var after in followers[next])
            {
                difficulty[after]--;
            }
        }

        return ordered;
    }

    /// Whether block <paramref name="a"/> should be read before
    /// <paramref name="b"/>: the upper one when they overlap horizontally,
    /// otherwise the left one unless a third block lies between them
    /// vertically.
    private static bool Precedes(List<Block> blocks, int a, int b, float tolerance)
    {
        var actual = blocks[a].Box;
        var next = blocks[b].Box;
        if (Across(actual, next) < 0)
        {
            // Overlapping x-ranges: the upper block comes first.
            return actual.Y < next.Y || (actual.Y == next.Y && a < b);
        }

        if (actual.X > next.X)
        {
            return false;
        }

        for (var other = 0; other < blocks.Count; other++)
        {
            var box = blocks[other].Box;
            // Only third blocks that overlap both blocks horizontally can separate them, such as a
            // full-width block spanning two columns.
            if (other == a || other == b || Across(box, actual) >= 0 || Across(box, next) >= 0)
            {
                continue;
            }

            // If such a block lies vertically between the two, within the tolerance,
            // left-before-right does not apply. Their order is then left to other constraints.
            if (box.Y >= actual.Bottom - tolerance && box.Bottom <= next.Y + tolerance ||
                box.Y >= next.Bottom - tolerance && box.Bottom <= actual.Y + tolerance)
            {
                return false;
            }
        }

        return true;
    }

    /// Removes a leading line-number column when most lines start with a line
    /// number and those numbers' right edges line up.
    private static List<IReadOnlyList<TextWord>> DropGutter(List<IReadOnlyList<TextWord>> lines)
    {
        // Pages with fewer than three lines are never stripped.
        if (lines.Count < 3)
        {
            return lines;
        }

        var labels = lines.Where(l => TextRules.IsLineNumber(l[0].Text)).ToList();
        // At least three lines, and at least 60% of them, must start with a line number.
        if (labels.Count < 3 || labels.Count < 0.6 * lines.Count)
        {
            return lines;
        }

        // The numbers must be right-aligned within a word height.
        var rights = labels.Select(l => l[0].Box.Right).ToList();
        // The value is never null here, because labels holds at least three lines.
        var medianRight = Median(rights)!.Value;
        var tolerance = Median(labels.Select(l => l[0].Box.Height))!.Value;
        if (rights.Any(r => Math.Abs(r - medianRight) > tolerance))
        {
            return lines;
        }

        var kept = new List<IReadOnlyList<TextWord>>(lines.Count);
        foreach (var entry in lines)
        {
            if (TextRules.IsLineNumber(entry[0].Text) && Math.Abs(entry[0].Box.Right - medianRight) <= tolerance)
            {
                // A line consisting only of its number is dropped entirely.
                if (entry.Count > 1)
                {
                    kept.Add(entry.Skip(1).ToList());
                }

                continue;
            }

            kept.Add(entry);
        }

        return kept;
    }

    /// The median of the values, or null when there are none.
    internal static float? Median(IEnumerable<float> values)
    {
        var sorted = values.OrderBy(v => v).ToList();
        if (sorted.Count == 0)
        {
            return null;
        }

        var middle = sorted.Count / 2;
        // An even count averages the two middle values. Example: {1, 2, 4, 5} gives 3.
        return sorted.Count % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2.0f;
    }

    public sealed record Word(int Index, int Line, string Text, NormalizedBox Box);

    /// One line of a block with its words; the word range indexes into
    /// <see cref="SnappablePage.Words"/>.
    public sealed record Line(int Index, IReadOnlyList<Word> Words, NormalizedBox Box, int FirstWord, int LastWord, int Paragraph, int Block);
}
