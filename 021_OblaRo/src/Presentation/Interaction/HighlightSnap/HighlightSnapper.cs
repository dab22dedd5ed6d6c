using OblaRo.Graphics.Media;
using OblaRo.Services.TextRecognition;
using OblaRo.Settings;

using Mode = OblaRo.Settings.HighlightSnapMode;

namespace OblaRo.Presentation.Interaction.HighlightSnap;

/// <summary>
/// Knobs that don't belong in the bindable settings.
/// </summary>
public sealed record SnapOptions
{
   /// <summary>
   /// How far a highlight's edge may stretch into a gap between two words,
   /// as a fraction of the median gap. Zero makes the highlight hug exactly
   /// what's printed.
   /// </summary>
   public float GapClosing { get; init; } = 0.6f;

   /// <summary>
   /// How close two rows' edges have to be, as a fraction of the median word
   /// height, for those edges to count as one margin - and so to be drawn as
   /// one.
   /// </summary>
   public float EdgeAlignTolerance { get; init; } = 0.5f;

   /// <summary>How far from the anchor a press may land and still pick the word there, in median word heights.</summary>
   public float AnchorReach { get; init; } = 1.0f;
}

/// <summary>
/// Normalized, so drawing it means nothing until it's turned into pixels.
/// `Rows` holds one box per printed line; `Ranges` holds the word spans
/// the highlight covers, as page-wide word indices.
/// </summary>
public sealed record SnapResult(
   IReadOnlyList<NormalizedBox> Rows,
   IReadOnlyList<(int First, int Last)> Ranges)
{
   /// <summary>The first word the highlight covers, as a page-wide word index.</summary>
   public int FirstWord => Ranges[0].First;

   /// <summary>The last word the highlight covers, as a page-wide word index.</summary>
   public int LastWord => Ranges[^1].Last;

   /// <summary>The box around every row.</summary>
   public NormalizedBox Bounds => Rows.Skip(1).Aggregate(Rows[0], (a, row) => a.Union(row));
}

/// <summary>
/// Takes a pointer position and turns it into highlight geometry: the exact
/// span of words, expressed as one box per printed line of them.
/// </summary>
/// <remarks>
/// Geometry is computed in <c>[0,1]</c> page coordinates and only converted to
/// pixels by the caller.
/// </remarks>
public static class HighlightSnapper
{
   /// <summary>Turns a pointer press into geometry around the word under it. Null where there's no text there.</summary>
   public static SnapResult? Snap(SnappablePage page, float anchorX, float anchorY,
                                  float currentX, float currentY, Mode mode, SnapOptions? options = null)
   {
      // A null options falls back to the defaults, so callers may pass nothing and get a gap
      // closing of 0.6, an edge tolerance of 0.5 and a reach of one median word height.
      options ??= new SnapOptions();
      if (page.IsEmpty || mode == Mode.None)
         return null;

      // Reach scales with the page's median word height, so with the default of 1.0 and words 0.02
      // tall a press up to 0.02 from any word's box still picks that word.
      SnappablePage.Word? anchor = FindWord(page, anchorX, anchorY, options.AnchorReach * page.MedianWordHeight);
      return anchor is null ? null : Snap(page, anchor.Index, currentX, currentY, mode, options);
   }

   /// <summary>
   /// Turns a pointer press into geometry around the word at an index -
   /// which is how a stroke redrawn from its saved range gets the same shape
   /// it was given when it was drawn. Null where there's no text there.
   /// </summary>
   public static SnapResult? Snap(SnappablePage page, int anchorWord,
                                  float currentX, float currentY, Mode mode, SnapOptions? options = null)
   {
      options ??= new SnapOptions();
      // A saved anchor index that no longer fits the page's word list yields null instead of
      // throwing.
      if (page.IsEmpty || mode == Mode.None || anchorWord < 0 || anchorWord >= page.Words.Count)
         return null;

      SnappablePage.Word? current = NearestWord(page, page.Words[anchorWord], currentX, currentY);

      // A drag between lines in the same band of different columns takes the
      // rest of the anchor's line, the lines between, and the start of the
      // pointer's line. Anything else is just the span between its two words.
      List<(int First, int Last)>? along = AlongTheBand(page, page.Words[anchorWord], current);
      // Min and Max let the drag run either way; a pointer before the anchor still gives a range
      // with First no greater than Last.
      List<(int First, int Last)> ranges = along ?? [(Math.Min(anchorWord, current.Index), Math.Max(anchorWord, current.Index))];
      // Widening can make ranges overlap, for example two band spans that round out to one
      // sentence, so they are merged again after widening.
      ranges = Merged(ranges.Select(r => Widened(page, r, mode)));

      List<Row> rows = [];
      foreach ((int first, int last) in ranges)
         BuildRows(page, first, last, options, rows);

      // Gaps are closed before edges are aligned, because AlignRuns only joins rows that CloseGaps
      // has marked as Stacked.
      CloseGaps(page, rows);
      // The tolerance is in page units: 0.5 of a 0.02 median height lets edges up to 0.01 apart
      // snap together.
      AlignEdges(rows, options.EdgeAlignTolerance * page.MedianWordHeight);

      return new SnapResult(
         rows.Select(r => r.Box).ToList(),
         ranges);
   }

   /// <summary>
   /// The word under a row: one whose box contains the row's vertical centre
   /// and that the row covers at least half of. Where several qualify, the
   /// last one in page order when <paramref name="last"/> is set, otherwise
   /// the first. Null where the row covers no word.
   /// </summary>
   public static int? WordAt(SnappablePage page, NormalizedBox row, bool last)
   {
      int? best = null;
      // Only the row's vertical centre is tested, so a row that covers half of two stacked lines
      // picks the line its centre falls in.
      float center = row.Y + (row.Height / 2);
      foreach (SnappablePage.Word word in page.Words)
      {
         NormalizedBox box = word.Box;
         if (center < box.Y || center > box.Bottom)
            continue;
         // The horizontal overlap must be at least half the word's own width; a row that only
         // grazes a word's edge does not count as covering it.
         if (Math.Min(box.Right, row.Right) - Math.Max(box.X, row.X) < box.Width / 2)
            continue;

         // Strict, or the later axis would pick both words of a tie.
         if (best.HasValue && (last ? word.Index <= best.Value : word.Index >= best.Value))
            continue;
         // Page order decides ties, not distance, so the first or last word qualifying under the
         // row is returned.
         best = word.Index;
      }
      return best;
   }

   /// <summary>The word nearest a point, or null when none is within <paramref name="reach"/>.</summary>
   private static SnappablePage.Word? FindWord(SnappablePage page, float x, float y, float reach)
   {
      SnappablePage.Word? nearest = null;
      float best = float.MaxValue;
      foreach (SnappablePage.Word word in page.Words)
      {
         float distance = Distance(word.Box, x, y);
         if (distance < best)
         {
            best = distance;
            nearest = word;
         }
      }
      // The distance is zero inside a box, so a press inside any word always finds a word when
      // reach is zero or more.
      return best <= reach ? nearest : null;
   }

   /// <summary>
   /// The word nearest the point: first the line nearest it vertically (with
   /// some slack, preferring the line the pointer's column passes through),
   /// then the word on that line nearest it horizontally.
   /// </summary>
   /// <remarks>
   /// While the pointer is within the anchor's block horizontally and no other
   /// block overlapping it vertically stands in the way, only the anchor's
   /// block's lines take part - which is what holds a drag to the block it
   /// started in.
   /// </remarks>
   private static SnappablePage.Word? NearestWord(SnappablePage page, SnappablePage.Word anchor,
                                                  float x, float y)
   {
      // The anchor's own block is used as the home, even when the pointer is over a different
      // block.
      int home = page.Lines[anchor.Line].Block;
      bool Under(SnappablePage.Line candidate) => candidate.Block == home;

      // The block is read off the anchor rather than hit-tested.
      NormalizedBox block = page.Blocks[home];
      // The pointer stays held to the home block only while it is within the block's horizontal
      // span.
      bool homeBlock = x >= block.X && x <= block.Right;
      for (int b = 0; homeBlock && b < page.Blocks.Count; b++)
      {
         NormalizedBox box = page.Blocks[b];
         // Another block that spans the pointer's height and does not lie across from the home
         // block frees the drag to reach other blocks.
         homeBlock = b == home || y < box.Y || y > box.Bottom || SnappablePage.Across(box, block) >= 0;
      }

      // Only lines that can catch the pointer take part in *either* stage — the
      // distance and the truest-line choice.
      float best = float.MaxValue;
      // The best distance is found over the same candidate lines as the second pass, so the slack
      // below is measured against a line that can actually be picked.
      foreach (SnappablePage.Line line in page.Lines)
         if (!homeBlock || Under(line))
            best = Math.Min(best, VerticalDistance(line.Box, y));

      // Within this much of the nearest line, prefer the line the pointer's
      // *column* passes through.
      float slack = 0.25f * page.MedianWordHeight;

      SnappablePage.Line? nearestLine = null;
      float horizontal = float.MaxValue;
      foreach (SnappablePage.Line line in page.Lines)
      {
         // This filter must match the one above; if it were looser, no line could be within best
         // plus slack and nearestLine would stay null.
         if (homeBlock && !Under(line))
            continue;
         if (VerticalDistance(line.Box, y) > best + slack)
            continue;

         float distance = HorizontalDistance(line.Box, x);
         // Among lines within the slack, the one nearest the pointer horizontally wins, which
         // favours the column under the pointer over a slightly closer line in the next column.
         if (distance >= horizontal)
            continue;
         horizontal = distance;
         nearestLine = line;
      }

      SnappablePage.Word? result = null;
      float across = float.MaxValue;
      // nearestLine is not null here because the home block always holds the anchor's line, so
      // some line passes both passes.
      foreach (SnappablePage.Word word in nearestLine!.Words)
      {
         float distance = HorizontalDistance(word.Box, x);
         if (distance >= across)
            continue;
         across = distance;
         result = word;
      }
      return result;
   }

   /// <summary>How far a point is from a box, vertically - zero when inside it.</summary>
   private static float VerticalDistance(NormalizedBox box, float y) =>
      Math.Max(0, Math.Max(box.Y - y, y - box.Bottom));

   /// <summary>How far a point is from a box, horizontally - zero when inside it.</summary>
   private static float HorizontalDistance(NormalizedBox box, float x) =>
      Math.Max(0, Math.Max(box.X - x, x - box.Right));

   /// <summary>The straight-line distance from a point to a box - zero when it's inside.</summary>
   private static float Distance(NormalizedBox box, float x, float y) =>
      MathF.Sqrt(MathF.Pow(HorizontalDistance(box, x), 2) + MathF.Pow(VerticalDistance(box, y), 2));

   /// <summary>
   /// The spans a drag covers when its two words sit on different lines of the
   /// same band, in left-to-right order, or <c>null</c> where the words share a
   /// line, the lines aren't in one band, or both lines are running text.
   ///
   /// The spans are the rest of the left line from its word, every line in the
   /// band between the two, and the right line up to its word.
   /// </summary>
   private static List<(int First, int Last)>? AlongTheBand(SnappablePage page,
                                                            SnappablePage.Word anchor,
                                                            SnappablePage.Word current)
   {
      // Two lines of running text in the same band are treated as ordinary reading order, so a
      // plain index span is used instead of per-column spans.
      if (anchor.Line == current.Line ||
          !SnappablePage.SameBand(page.Lines[anchor.Line].Box, page.Lines[current.Line].Box) ||
          (page.IsRunningText(page.Lines[anchor.Line].Block) && page.IsRunningText(page.Lines[current.Line].Block)))
         return null;

      // The two words, left to right.
      float anchorLeft = page.Lines[anchor.Line].Box.X;
      (SnappablePage.Word left, SnappablePage.Word right) = anchorLeft <= page.Lines[current.Line].Box.X
         ? (anchor, current) : (current, anchor);

      // The left and right lines are chosen by line X, not by word order, so the spans come out
      // left to right even when the drag runs right to left.
      SnappablePage.Line leftLine = page.Lines[left.Line];
      SnappablePage.Line rightLine = page.Lines[right.Line];

      var spans = new List<(int First, int Last)> { (left.Index, leftLine.LastWord) };
      // Middle lines must share the band with both ends and lie strictly between their left edges,
      // so lines from an unrelated band at the same X are left out.
      foreach (SnappablePage.Line line in page.Lines
                  .Where(l => l.Box.X > leftLine.Box.X && l.Box.X < rightLine.Box.X &&
                              SnappablePage.SameBand(l.Box, leftLine.Box) &&
                              SnappablePage.SameBand(l.Box, rightLine.Box))
                  .OrderBy(l => l.Box.X))
         spans.Add((line.FirstWord, line.LastWord));
      spans.Add((rightLine.FirstWord, right.Index));
      return spans;
   }

   /// <summary>
   /// Rounds a drag out to what will read once highlighted - see
   /// `HighlightSnapMode` for what the choices mean: the whole sentence, or
   /// every line of the paragraph around the range.
   /// </summary>
   private static (int First, int Last) Widened(SnappablePage page, (int First, int Last) range, Mode mode) =>
      mode switch
      {
         Mode.Sentence => (SentenceStart(page, range.First), SentenceEnd(page, range.Last)),
         Mode.Paragraph => (page.Lines[ParagraphFirstLine(page, page.Words[range.First].Line)].FirstWord,
                            page.Lines[ParagraphLastLine(page, page.Words[range.Last].Line)].LastWord),
         _ => range,
      };

   /// <summary>Ranges in page order, with overlapping ranges joined - two ranges sharing a word are one span.</summary>
   private static List<(int First, int Last)> Merged(IEnumerable<(int First, int Last)> ranges)
   {
      var merged = new List<(int First, int Last)>();
      // Sorting by First first means each range can only overlap the last merged one, so one pass
      // is enough.
      foreach ((int First, int Last) range in ranges.OrderBy(r => r.First))
      {
         // Ranges that touch only at a shared word are joined; adjacent ranges such as (3,5) and
         // (6,8) are kept apart.
         if (merged.Count > 0 && range.First <= merged[^1].Last)
            merged[^1] = (merged[^1].First, Math.Max(merged[^1].Last, range.Last));
         else
            merged.Add(range);
      }
      return merged;
   }

   /// <summary>
   /// The word that starts the sentence the index is in. Reads back over line
   /// and block boundaries - a sentence carries on into the next line of text.
   /// </summary>
   private static int SentenceStart(SnappablePage page, int index)
   {
      // Scanning stops at word zero even without a sentence end, so the first sentence starts at
      // the first word.
      while (index > 0 && !page.EndsSentence(index - 1))
         index--;
      return index;
   }

   /// <summary>The word that ends the sentence the index is in - see `SentenceStart`.</summary>
   private static int SentenceEnd(SnappablePage page, int index)
   {
      // The last word ends the final sentence even when it has no sentence ending.
      while (index < page.Words.Count - 1 && !page.EndsSentence(index))
         index++;
      return index;
   }

   /// <summary>
   /// The first line of the paragraph the index's line is in - reads back
   /// while the line before shares its paragraph key.
   /// </summary>
   private static int ParagraphFirstLine(SnappablePage page, int line)
   {
      // Only adjacent lines are compared, so a paragraph key that appears again after a different
      // key starts a new paragraph.
      while (line > 0 && page.Lines[line - 1].Paragraph == page.Lines[line].Paragraph)
         line--;
      return line;
   }

   /// <summary>The last line of the paragraph the index's line is in - see `ParagraphFirstLine`.</summary>
   private static int ParagraphLastLine(SnappablePage page, int line)
   {
      while (line < page.Lines.Count - 1 && page.Lines[line + 1].Paragraph == page.Lines[line].Paragraph)
         line++;
      return line;
   }

   /// <summary>
   /// One row per printed line from `first` through `last`, each clamped to
   /// the part of that line the range falls on, stretched into the gaps beside
   /// it by the gap-closing allowance but never past the line's own box.
   /// </summary>
   private static void BuildRows(SnappablePage page, int first, int last, SnapOptions options,
                                 List<Row> rows)
   {
      // With the default 0.6 and a median gap of 0.01, each edge may stretch 0.006 into a gap, and
      // never past the line's box.
      float gap = options.GapClosing * page.MedianWordGap;

      int lastLine = page.Words[last].Line;
      for (int index = page.Words[first].Line; index <= lastLine; index++)
      {
         SnappablePage.Line line = page.Lines[index];
         // Lines between the ends keep their whole width; only the first and last lines are cut at
         // the range's words.
         int lineFirst = Math.Max(first, line.FirstWord);
         int lineLast = Math.Min(last, line.LastWord);
         float left = Math.Max(line.Box.X, page.Words[lineFirst].Box.X - gap);
         float right = Math.Min(line.Box.Right, page.Words[lineLast].Box.Right + gap);

         // Each row takes its line's full height, so rows on one line share a top and a bottom
         // whatever the words' heights.
         rows.Add(new Row { Line = index, Box = new NormalizedBox(left, line.Box.Y, right - left, line.Box.Height).Clamp() });
      }
   }

   /// <summary>
   /// Joins consecutive rows that overlap vertically by more than half the
   /// smaller height and sit closer than the gutter, and marks the rest as
   /// stacked where the lower one continues the upper - moving the seam
   /// between stacked rows so they meet, unless a paragraph break lies between
   /// them and they don't overlap.
   /// </summary>
   private static void CloseGaps(SnappablePage page, List<Row> rows)
   {
      int i = 0;
      while (i + 1 < rows.Count)
      {
         Row upper = rows[i], lower = rows[i + 1];
         // Down is negated so that a positive overhang means the rows overlap vertically.
         float overhang = -SnappablePage.Down(upper.Box, lower.Box);
         float across = SnappablePage.Across(upper.Box, lower.Box);

         if (overhang > 0.5f * Math.Min(upper.Box.Height, lower.Box.Height) &&
             across < page.GutterWidth)
         {
            // One line torn in two: join the rows.
            upper.Box = upper.Box.Union(lower.Box);
            // The merged row takes the lower row's line, so the next comparison runs against the
            // line it actually reaches.
            upper.Line = lower.Line;
            rows.RemoveAt(i + 1);
            // i is not advanced, so the merged row is checked again against the next one, which
            // lets a line torn into three parts join up.
            continue;
         }

         bool below = lower.Box.CenterY > upper.Box.CenterY;
         // A row stacks when it sits lower and either overlaps horizontally or is the next line of
         // the same block.
         lower.Stacked = below && (across < 0 ||
            (lower.Line == upper.Line + 1 && page.Lines[lower.Line].Block == page.Lines[upper.Line].Block));

         // A paragraph break keeps its visible gap unless the rows already overlap.
         if (lower.Stacked && (overhang > 0f || !page.IsParagraphBreakBetween(upper.Line, lower.Line)))
            Meet(upper, lower);

         i++;
      }
   }

   /// <summary>
   /// Moves the seam between two rows to halfway between the upper row's
   /// bottom and the lower row's top, kept within the two rows' span.
   /// </summary>
   private static void Meet(Row upper, Row lower)
   {
      // The clamp keeps both heights from going negative when the rows overlap a great deal.
      float meet = Math.Clamp((upper.Box.Bottom + lower.Box.Y) / 2, upper.Box.Y, lower.Box.Bottom);
      upper.Box = new NormalizedBox(upper.Box.X, upper.Box.Y, upper.Box.Width, meet - upper.Box.Y);
      lower.Box = new NormalizedBox(lower.Box.X, meet, lower.Box.Width, lower.Box.Bottom - meet);
   }

   /// <summary>
   /// Left and right edges of stacked rows that sit within
   /// <paramref name="tolerance"/> of being the same are the same, so the
   /// margin is drawn as one line.
   /// </summary>
   private static void AlignEdges(List<Row> rows, float tolerance)
   {
      // Left edges move out to the leftmost and right edges to the rightmost in each run, so
      // aligning only ever grows a row.
      AlignRuns(rows, tolerance, r => r.Box.X, (r, x) => r.Box = new NormalizedBox(x, r.Box.Y, r.Box.Right - x, r.Box.Height), Math.Min);
      AlignRuns(rows, tolerance, r => r.Box.Right, (r, right) => r.Box = new NormalizedBox(r.Box.X, r.Box.Y, right - r.Box.X, r.Box.Height), Math.Max);
   }

   /// <summary>
   /// A run is compared against its first row's edge, not the last one, so small steps cannot add
   /// up to drift past the tolerance.
   /// </summary>
   private static void AlignRuns(List<Row> rows, float tolerance, Func<Row, float> edge, Action<Row, float> setEdge, Func<float, float, float> pick)
   {
      int i = 0;
      while (i < rows.Count)
      {
         float first = edge(rows[i]);
         float left = first;
         int j = i;
         while (j + 1 < rows.Count && rows[j + 1].Stacked &&
                Math.Abs(edge(rows[j + 1]) - first) <= tolerance)
         { j++; left = pick(left, edge(rows[j])); }
         // A row with no stacked neighbour in tolerance is left unchanged.
         if (j > i)
            for (int k = i; k <= j; k++)
               setEdge(rows[k], left);
         i = j + 1;
      }
   }

   /// <summary>
   /// A highlight row being built: the printed line it came from, its box,
   /// and whether it stacks under the row before it.
   /// </summary>
   private sealed class Row
   {
      /// <summary>
      /// Fields are required so that every Row is created with a line and a box; Stacked starts
      /// false and is set by CloseGaps.
      /// </summary>
      public required int Line;
      public required NormalizedBox Box;
      public bool Stacked;
   }
}
