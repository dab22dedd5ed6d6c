/*
 * Turns a slice of transcript lines into scrollable text rows. ScrollingTextRange pairs the lines
 * with an optional time window. ScrollingTextRangeContainer lays them out as fixed-height rows,
 * building one entry per line in its constructor. GetDrawings finds the rows a vertical span
 * touches with a binary search, then creates each row's text and page:line drawings on first
 * request and caches them on the entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Spatial;
using OblaRo.Transcripts;

namespace OblaRo.Drawing
{
    /// <summary>
    /// Immutable description of a slice of transcript lines, with the time window and highlighter
    /// used when showing them.
    /// </summary>
    public class ScrollingTextRange
    {
        public ScrollingTextRange(IReadOnlyList<TranscriptLine> lines, ISceneRecord scene = null)
            : this(lines, TimeRange.Empty, TimeSpan.Zero, null, false, scene)
        {
        }
        
        /// <summary>
        /// When linesTime is empty, the three time properties keep their defaults. Otherwise the
        /// window is shifted to start at beginTime: lines at 10s–25s with beginTime 3s give a
        /// LinesTimeOffset of 7s and a TimeRange of 3s–18s.
        /// </summary>
        public ScrollingTextRange(IReadOnlyList<TranscriptLine> lines, TimeRange linesTime, TimeSpan beginTime, Highlighter highlighter, bool useForKeyFrames,
                                  ISceneRecord scene = null)
        {
            UseForKeyFrames = useForKeyFrames;
            Lines = lines.ToReadOnly();
            Highlighter = highlighter;
            
            if (!linesTime.IsEmpty)
            {
                LinesTimeRange = linesTime;
                LinesTimeOffset = linesTime.Begin - beginTime;
                TimeRange = new TimeRange(beginTime, beginTime + linesTime.Duration);
            }

            Scene = scene;
        }

        public ISceneRecord Scene { get; }
        public IReadOnlyArray<TranscriptLine> Lines { get; }
        public Highlighter Highlighter { get; }
        public TimeRange LinesTimeRange { get; }
        public TimeSpan LinesTimeOffset { get; }
        public TimeRange TimeRange { get; }
        public bool UseForKeyFrames { get; }
    }

    public class ScrollingTextRangeContainer : ScrollingTextContainer
    {
        public ScrollingTextRangeContainer(ScrollingTextRange range, TextStyle textStyle, bool showPageLines,
                                           Size rowSize, Point relativeLineOffset, float digitWidth, float pgLnSeparatorWidth, float pgLnGapWidth, float speakerOutdent,
                                           ICanvasContext ctx) : base(ctx)
        {
            Range = range;
            RowHeight = rowSize.Height;
            TextStyle = textStyle;
            ShowPageLines = showPageLines;
            RelativeLineOffset = relativeLineOffset;
            DigitWidth = digitWidth;
            PgLnSeparatorWidth = pgLnSeparatorWidth;
            PageLineGapWidth = pgLnGapWidth;
            SpeakerOutdent = speakerOutdent;
            // Entries must be built after RowHeight and RelativeLineOffset are set, since
            // CreateEntries reads them.
            Entries = CreateEntries();
            // An empty line list gives a MaxPage of 1.
            MaxPage = range.Lines.Select(l => l.Page).DefaultIfEmpty(1).Max();
            // One row wide and as tall as all rows together; 40 lines at height 20 give a height
            // of 800.
            Shape = new Shapes.Rectangle(0, 0, 
                rowSize.Width,
                rowSize.Height * range.Lines.Count);
        }
        /// <summary>
        /// Moves the span into this container's own Y by subtracting Layout.Y, then returns
        /// drawings for every row from the span's start row to its end row. With Layout.Y 100,
        /// RowHeight 20 and no line offset, 150–210 becomes 50–110, which selects rows 2 through 5.
        /// </summary>
        public IReadOnlyArray<TextDrawing> GetDrawings(Range yRange)
        {
            yRange = new Range(yRange.Begin - Layout.Y, yRange.End - Layout.Y);
            var entries = Entries;
            
            if (entries.Count == 0) 
                return ReadOnlyArray<TextDrawing>.Empty;
            
            // Ends that fall outside all rows clamp to the first or last row, so a span running
            // past either end still selects the nearest rows.
            var beginIndex = FindEntryIndex(yRange.Begin, 0, entries.Count - 1);
            var count = FindEntryIndex(yRange.End, 0, entries.Count - 1) - beginIndex + 1;
            
            return entries.Skip(beginIndex).Take(count).SelectMany(GetDrawings).ToReadOnly();
        }
        
        /// <summary>
        /// Recursive binary search over Entries[beginIndex..endIndex] for the row whose YRange
        /// contains y; it relies on entries being in Y order, which CreateEntries produces by
        /// adding rows top to bottom.
        /// </summary>
        private int FindEntryIndex(float y, int beginIndex, int endIndex)
        {
            if (Entries.Count == 0)         
                return -1;
            
            var span = endIndex - beginIndex;
            
            // Small spans are scanned linearly, including the empty ones left when the search
            // narrows past an end. A y before the first row or after the last clamps to that row,
            // and any other miss is treated as unexpected.
            if (span <= 3)
            {
                for (var i = beginIndex; i <= endIndex; i++)
                {
                    var entry = Entries[i];
                    if (entry.YRange.Contains(y))
                        return i;
                }

                if (y <= Entries.First().YRange.Begin) 
                    return 0;
                
                if (y >= Entries.Last().YRange.End)    
                    return Entries.Count - 1;

                Guard.ThrowUnexpected();
                return 0;
            }

            var middleIndex = (endIndex + beginIndex) / 2;
            var middleEntry = Entries[middleIndex];

            if (middleEntry.YRange.Contains(y))
                return middleIndex;

            // The middle row starts below y, so the search continues in the earlier rows;
            // otherwise y lies past it and the later rows are searched.
            if (middleEntry.YRange.Begin > y)
                return FindEntryIndex(y, beginIndex, middleIndex - 1);

            return FindEntryIndex(y, middleIndex + 1, endIndex);
        }
        
        //override the layout because the Y-position is based on the Y-layout 
        //of this drawing...which changes as the visible area of the scrolling 
        //transcript changes.
        private IEnumerable<TextDrawing> GetDrawings(ScrollingTextDrawingEntry entry)
        {
            var line      = entry.Line;
            var textDrwg  = entry.TextDrawing;
            var pgLnDrwg  = entry.PgLnDrawing;
            var xOffset   = entry.LayoutOffset.X;

            // Drawings are created once per entry; later calls reuse the ones cached on the entry.
            if (textDrwg == null)
            {
                // Lines without a speaker caption are shifted right by SpeakerOutdent, which
                // leaves captioned lines outdented.
                if (SpeakerOutdent > 0 && !line.HasSpeakerCaption())
                    xOffset += SpeakerOutdent;
                
                if (ShowPageLines && pgLnDrwg == null)
                {
                    //when rendering page/line, we want a bit of space between 
                    //number & separator and separator & text, so we'll make 
                    //the separator "two digits wide" and shift the x-origin
                    //of the text to skip over any "empty" digits at the end of
                    //the entire page/line text, and put the rest to the text.

                    var twoDigitWidth      = DigitWidth * 2;
                    var pageNumberWidth    = line.Page.CountDigits() * DigitWidth;
                    var maxPageNumberWidth = MaxPage.CountDigits() * DigitWidth;
                    var xDiff      = maxPageNumberWidth - pageNumberWidth;
                    var text       = $"{line.Page}:{line.Line:00}";
                    var xOrigin    = entry.LayoutOffset.X + xDiff;
                    xOffset       += xDiff + pageNumberWidth + PgLnSeparatorWidth + twoDigitWidth + PageLineGapWidth;

                    pgLnDrwg = new TextDrawing(text)
                    {
                        IsVisible = false,
                        Layout    = new PositionedLayout { X = xOrigin, Y = entry.LayoutOffset.Y },
                        ZIndex    = entry.ZIndex,
                    };

                    // Style values are copied into the drawing's own style object instead of
                    // sharing TextStyle.
                    TextStyle.CopyTo(pgLnDrwg.Style);
                    entry.PgLnDrawing = pgLnDrwg;
                }

                textDrwg = new TextDrawing(line.PrefixedText)
                {
                    IsVisible = false,
                    Layout    = new PositionedLayout { X = xOffset, Y = entry.LayoutOffset.Y },
                    ZIndex    = entry.ZIndex,
                };

                TextStyle.CopyTo(textDrwg.Style);
                entry.TextDrawing = textDrwg;
            }

            if (textDrwg != null && pgLnDrwg != null)
                return new[] { pgLnDrwg, textDrwg };

            return textDrwg?.Yield() ?? pgLnDrwg?.Yield() ?? Array.Empty<TextDrawing>();
        }

        /// <summary>
        /// Rows stack downward from RelativeLineOffset, one RowHeight apart. The z-index counts
        /// down from 999999, so each line has a higher z-index than the lines after it.
        /// </summary>
        private IReadOnlyArray<ScrollingTextDrawingEntry> CreateEntries()
        {
            var entries = new List<ScrollingTextDrawingEntry>(Range.Lines.Count);
            var yOffset = RelativeLineOffset.Y;
            var zOffset = 999999;
            
            foreach (var line in Range.Lines)
            {
                var offset = new Point(RelativeLineOffset.X, yOffset);
                var entry  = new ScrollingTextDrawingEntry(line, zOffset--, offset, RowHeight);
                entries.Add(entry);
                yOffset += RowHeight;
            }

            return entries.AsReadOnlyArray();
        }

        public float RowHeight { get; private set; }
        public float PageLineGapWidth { get; private set; }
        public float DigitWidth { get; private set; }
        public float PgLnSeparatorWidth { get; private set; }
        public float SpeakerOutdent { get; private set; }

        private int MaxPage { get; }
        private Point RelativeLineOffset { get; }
        private bool ShowPageLines { get; }
        private TextStyle TextStyle { get; }
        private IReadOnlyArray<ScrollingTextDrawingEntry> Entries { get; set; }

        public ScrollingTextRange Range { get; }

        //this does a "partial cache" of the current chunk of text, seems to be ok
        
        private class ScrollingTextDrawingEntry
        {
            /// <summary>
            /// YRange runs from the row's top offset to one RowHeight below it; offset Y 40 with
            /// height 20 gives 40–60.
            /// </summary>
            public ScrollingTextDrawingEntry(TranscriptLine line, int zIndex, Point offset, float rowHeight)
            {
                Line = line;
                ZIndex = zIndex;
                LayoutOffset = offset;
                YRange  = new Range(LayoutOffset.Y, LayoutOffset.Y + rowHeight);
            }

            public Range YRange { get; }
            public int ZIndex { get; }
            public Point LayoutOffset { get; }
            public TranscriptLine Line { get; }
            public TextDrawing PgLnDrawing { get; set; }
            public TextDrawing TextDrawing { get; set; }
        }
    }
}
