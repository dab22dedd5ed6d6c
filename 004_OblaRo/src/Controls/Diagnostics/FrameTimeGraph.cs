/*
 * Renders a frame-time chart directly in OnRender, using dependency properties that hold a
 * FrameSeries and a set of brushes, each registered so that a new value forces a re-render. Each
 * render fits a plot inside fixed gutters and picks a vertical range from the budget and the
 * slowest sample. It then draws the axes, the dashed budget line and the edge labels, and walks
 * the samples. Sample times map with 0 at the right edge and minus the window length at the left
 * edge. Phase costs are stacked bottom-up through Stack, which returns each segment's top as the
 * next segment's base, and all text goes through Label for alignment.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Controls.Diagnostics {
    // Draws the last few seconds of frame times. Each captured pass's phase costs are stacked up the bars against a
    // dashed budget line, and late, GC and fault marks are added per frame. Nothing is drawn until the panel has room.
    // Colours default sensibly for the dark theme and can be set from XAML.
    public sealed class FrameTimeGraph : FrameworkElement {
        /// <summary>
        /// Registers a Brush-typed property on this class with the given default. AffectsRender
        /// means that assigning any colour, from code, a style or a binding, invalidates the visual
        /// and runs OnRender again.
        /// </summary>
        private static DependencyProperty Brush(string name, Brush fallback) =>
            DependencyProperty.Register (
                name,
                typeof (Brush),
                typeof (FrameTimeGraph),
                new FrameworkPropertyMetadata ( fallback,
                                                FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// AffectsRender reacts only when the property gets a different value, such as a new
        /// FrameSeries object. Changing the samples inside the same object does not count as a new
        /// value, so it does not trigger a redraw through this metadata.
        /// </summary>
        public static readonly DependencyProperty SeriesProperty =
            DependencyProperty.Register (
                "Series",
                typeof (FrameSeries),
                typeof (FrameTimeGraph),
                new FrameworkPropertyMetadata ( null,
                                                FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Foreground colours every text label drawn by Label, both the axis values and the
        /// empty-window message.
        /// </summary>
        public static readonly DependencyProperty ForegroundProperty = Brush ( "Foreground",
                                                                               Brushes.Gray );

        public static readonly DependencyProperty AxisBrushProperty = Brush ( "AxisBrush",
                                                                              Brushes.DimGray );

        public static readonly DependencyProperty BudgetBrushProperty = Brush ( "BudgetBrush",
                                                                                Brushes.Gold );

        public static readonly DependencyProperty EngineBrushProperty = Brush ( "EngineBrush",
                                                                                Brushes.SlateGray );

        public static readonly DependencyProperty PrepareBrushProperty = Brush ( "PrepareBrush",
                                                                                 Brushes.SteelBlue );

        public static readonly DependencyProperty RenderBrushProperty = Brush ( "RenderBrush",
                                                                                Brushes.DodgerBlue );

        public static readonly DependencyProperty PresentBrushProperty = Brush ( "PresentBrush",
                                                                                 Brushes.MediumPurple );

        public static readonly DependencyProperty CommitBrushProperty = Brush ( "CommitBrush",
                                                                                Brushes.LightSteelBlue );

        public static readonly DependencyProperty LateBrushProperty = Brush ( "LateBrush",
                                                                              Brushes.Orange );

        public static readonly DependencyProperty GcBrushProperty = Brush ( "GcBrush",
                                                                            Brushes.OrangeRed );

        public static readonly DependencyProperty FaultBrushProperty = Brush ( "FaultBrush",
                                                                               Brushes.Red );

        /// <summary>
        /// One typeface is shared by all instances, because every label uses the same face and only
        /// the text and size differ.
        /// </summary>
        private static readonly Typeface LabelTypeface = new Typeface ( "Segoe UI" );

        private const double LeftGutter = 36; // ms axis labels + 2px gap to the plot
        private const double TopGutter = 10; // 0 ms label clearance
        private const double BottomGutter = 14; // "now"/elapsed labels

        public FrameSeries Series {
            get => ( FrameSeries ) GetValue ( SeriesProperty );
            set => SetValue ( SeriesProperty, value );
        }

        public Brush Foreground {
            get => ( Brush ) GetValue ( ForegroundProperty );
            set => SetValue ( ForegroundProperty, value );
        }

        public Brush AxisBrush {
            get => ( Brush ) GetValue ( AxisBrushProperty );
            set => SetValue ( AxisBrushProperty, value );
        }

        public Brush BudgetBrush {
            get => ( Brush ) GetValue ( BudgetBrushProperty );
            set => SetValue ( BudgetBrushProperty, value );
        }

        public Brush EngineBrush {
            get => ( Brush ) GetValue ( EngineBrushProperty );
            set => SetValue ( EngineBrushProperty, value );
        }

        public Brush PrepareBrush {
            get => ( Brush ) GetValue ( PrepareBrushProperty );
            set => SetValue ( PrepareBrushProperty, value );
        }

        public Brush RenderBrush {
            get => ( Brush ) GetValue ( RenderBrushProperty );
            set => SetValue ( RenderBrushProperty, value );
        }

        public Brush PresentBrush {
            get => ( Brush ) GetValue ( PresentBrushProperty );
            set => SetValue ( PresentBrushProperty, value );
        }

        public Brush CommitBrush {
            get => ( Brush ) GetValue ( CommitBrushProperty );
            set => SetValue ( CommitBrushProperty, value );
        }

        public Brush LateBrush {
            get => ( Brush ) GetValue ( LateBrushProperty );
            set => SetValue ( LateBrushProperty, value );
        }

        public Brush GcBrush {
            get => ( Brush ) GetValue ( GcBrushProperty );
            set => SetValue ( GcBrushProperty, value );
        }

        public Brush FaultBrush {
            get => ( Brush ) GetValue ( FaultBrushProperty );
            set => SetValue ( FaultBrushProperty, value );
        }

        protected override void OnRender ( DrawingContext dc ) {
            base.OnRender ( dc );
            double width = ActualWidth;
            double height = ActualHeight;
            // With a 36 px left gutter and 24 px of top and bottom gutters, the panel must be
            // wider than 46 px and taller than 34 px. Otherwise nothing is drawn at all, including
            // the axes.
            if ( width <= LeftGutter + 10 || height <= TopGutter + BottomGutter + 10 )
                return;
            double plotLeft = LeftGutter;
            // The 2 px held back on the right keep right-aligned text such as "now" from touching
            // the element's edge.
            double plotWidth = width - LeftGutter - 2;
            double plotTop = TopGutter;
            double plotHeight = height - TopGutter - BottomGutter;
            double plotBottom = plotTop + plotHeight;
            // PixelsPerDip is passed to every FormattedText, so the labels are laid out for the
            // monitor the element is on.
            double dpi = VisualTreeHelper.GetDpi ( this ).PixelsPerDip;
            // The axis pen is built fresh on each render, so a changed AxisBrush takes effect on
            // the next pass.
            Pen axisPen = FrozenPen ( AxisBrush, 1 );
            dc.DrawLine ( axisPen, new Point ( plotLeft, plotTop ), new Point ( plotLeft, plotBottom ) );
            dc.DrawLine ( axisPen, new Point ( plotLeft, plotBottom ), new Point ( plotLeft + plotWidth, plotBottom ) );
            FrameSeries series = Series;
            double budget = series?.BudgetMs ?? ( 1000.0 / 60.0 ); // 60 fps until a series exists
            double windowSeconds = series?.WindowSeconds ?? 10;
            double yMax = budget * 2;                               // the y range adapts to the worst visible frame below
            // The lambda captures the variable yMax, not its current value. The adjustments made a
            // few lines below are therefore already in effect by the time Y is first called, which
            // happens while drawing the budget line.
            double Y ( double ms ) =>
                plotBottom -
                Math.Min ( ms, yMax ) /
                yMax *
                plotHeight; // clamp to the range for the lines; stacked bars may overflow it to show an overrun
            // Seconds are expected to be zero or negative. For example, with a 10 s window and a
            // 400 px plot, a sample at -2.5 s lands at plotLeft + 300, a sample at 0 lands on the
            // right edge, and -10 lands on the axis.
            double X ( double seconds ) => plotLeft + plotWidth + seconds / windowSeconds * plotWidth;
            // Each frame gets 15% headroom. With a 16.67 ms budget, yMax starts at 33.3; a 40 ms
            // frame raises it to 46, so the tallest bar stops below the top. yMax only grows here,
            // never shrinks.
            if ( series != null )
                for ( int i = 0; i < series.Count; i++ )
                    yMax = Math.Max ( yMax, series.Samples [ i ].FrameMs * 1.15 );
            // The 4 ms floor only matters for very small budgets, and it keeps the divisions in Y
            // and Stack away from zero.
            yMax = Math.Max ( yMax, 4 );
            // Budget line + the axis's three anchors.
            Pen budgetPen = FrozenPen ( BudgetBrush,
                                        thickness: 1,
                                        dashes: DashStyles.Dash );
            // Because yMax is at least twice the budget, this line always sits at or below half
            // the plot height, leaving room above it for overruns.
            dc.DrawLine ( budgetPen,
                          new Point ( plotLeft, Y ( budget ) ),
                          new Point ( plotLeft + plotWidth, Y ( budget ) ) );
            // The numeric labels are formatted with the current culture, so the decimal separator
            // follows the user's settings.
            Label ( dc,
                    string.Format (
                        "{0:0.0}",
                        budget ),
                    plotLeft - 3,
                    Y ( budget ),
                    dpi,
                    alignRight: true );
            // The top label shows the final yMax rounded to whole milliseconds, so it moves
            // whenever a slow frame widens the range.
            Label ( dc,
                    string.Format (
                        "{0:0}",
                        yMax ),
                    plotLeft - 3,
                    plotTop,
                    dpi,
                    alignRight: true );
            Label ( dc,
                    "0 ms",
                    plotLeft - 3,
                    plotBottom,
                    dpi,
                    alignRight: true );
            // The left-edge label names the window length with a minus sign, matching X's mapping
            // of the oldest times to the axis.
            Label ( dc,
                    "−" +
                    string.Format (
                            "{0:0}",
                            windowSeconds ) +
                    " s",
                    plotLeft + 2,
                    plotBottom + 2,
                    dpi,
                    alignRight: false,
                    below: true );
            Label ( dc,
                    "now",
                    plotLeft + plotWidth,
                    plotBottom + 2,
                    dpi,
                    alignRight: true,
                    below: true );
            // An empty or missing series still gets the axes, budget line and labels. Only the
            // bars and marks are skipped, in favour of a centred message.
            if ( series == null || series.Count == 0 ) {
                Label ( dc,
                        "no passes in the window",
                        plotLeft + plotWidth / 2,
                        plotTop + plotHeight / 2,
                        dpi,
                        alignRight: false,
                        below: false,
                        centered: true );
                return;
            }
            double barWidth = Math.Max ( 1, plotWidth / ( windowSeconds * 60 ) ); // ~60 fps' worth of pixels per bar, at
                                                                                 // least 1
            Brush engineBrush = EngineBrush;
            Brush prepareBrush = PrepareBrush;
            Brush renderBrush = RenderBrush;
            Brush presentBrush = PresentBrush;
            Brush commitBrush = CommitBrush;
            // Only the first Count entries of Samples are drawn. Taking each one by ref reads the
            // struct in place rather than copying it per frame.
            for ( int i = 0; i < series.Count; i++ ) {
                ref FrameSample sample = ref series.Samples [ i ];
                double x = X ( sample.TimeSeconds );
                double railY = plotTop - 6; // the late/GC marks live above the plot, on their own little lane
                // The fault band spans the full plot height and is drawn first, so any phase bars
                // of the same frame are painted over it.
                if ( ( sample.Flags & FrameSampleFlags.Faulted ) != 0 )
                    dc.DrawRectangle ( FaultBrush,
                                       null,
                                       new Rect ( x - barWidth / 2,
                                                  plotTop,
                                                  barWidth,
                                                  plotHeight ) );
                // The phases stack in a fixed order: engine, prepare, render, present, commit.
                // Each one starts where the previous one ended, and only frames flagged Rendered
                // get bars. The commit segment's return value is ignored because nothing is
                // stacked on top of it.
                if ( ( sample.Flags & FrameSampleFlags.Rendered ) != 0 ) {
                    double bottom = plotBottom;
                    bottom = Stack ( dc,
                                     engineBrush,
                                     x,
                                     bottom,
                                     sample.EngineMs,
                                     barWidth,
                                     yMax,
                                     plotHeight );
                    bottom = Stack ( dc,
                                     prepareBrush,
                                     x,
                                     bottom,
                                     sample.PrepareMs,
                                     barWidth,
                                     yMax,
                                     plotHeight );
                    bottom = Stack ( dc,
                                     renderBrush,
                                     x,
                                     bottom,
                                     sample.RenderMs,
                                     barWidth,
                                     yMax,
                                     plotHeight );
                    bottom = Stack ( dc,
                                     presentBrush,
                                     x,
                                     bottom,
                                     sample.PresentMs,
                                     barWidth,
                                     yMax,
                                     plotHeight );
                    Stack ( dc,
                            commitBrush,
                            x,
                            bottom,
                            sample.CommitMs,
                            barWidth,
                            yMax,
                            plotHeight );
                }

                // The late tick is a 2 x 4 px mark centred on x. Its top is 6 px above the plot,
                // in the top gutter, so it never overlaps the bars.
                if ( ( sample.Flags & FrameSampleFlags.Late ) != 0 )
                    dc.DrawRectangle ( LateBrush,
                                       null,
                                       new Rect ( x - 1,
                                                  railY,
                                                  2,
                                                  4 ) );
                // Heavy takes precedence, so a frame flagged both Gc2 and Gc01 gets only the
                // larger dot.
                if ( ( sample.Flags & FrameSampleFlags.Gc2 ) != 0 )
                    dc.DrawEllipse ( GcBrush,
                                     null,
                                     new Point ( x,
                                                 railY + 2 ),
                                     3,
                                     3 );
                else if ( ( sample.Flags & FrameSampleFlags.Gc01 ) != 0 )
                    dc.DrawEllipse ( GcBrush,
                                     null,
                                     new Point ( x,
                                                 railY + 2 ),
                                     1.5,
                                     1.5 );
            }
        }

        /// <summary>
        /// When the brush allows it, the pen is frozen, which makes it unchangeable and cheaper for
        /// WPF to render. If the brush cannot be frozen, the pen is returned unfrozen but is still
        /// usable.
        /// </summary>
        private static Pen FrozenPen ( Brush brush, double thickness, DashStyle dashes = null ) {
            Pen pen = new Pen ( brush, thickness );
            if ( dashes != null )
                pen.DashStyle = dashes;
            if ( pen.CanFreeze )
                pen.Freeze();
            return pen;
        }

        /// <summary>
        /// Draws one phase segment upward from bottom and returns its top, which becomes the next
        /// phase's base. Each segment is clamped to yMax on its own, so a stack of several large
        /// phases can rise past plotTop.
        /// </summary>
        private static double Stack (
            DrawingContext dc,
            Brush brush,
            double x,
            double bottom,
            double ms,
            double barWidth,
            double yMax,
            double plotHeight ) {
            // The height is proportional to ms out of yMax. For example, 8 ms with yMax 32 on a
            // 200 px plot gives 50 px.
            double height = Math.Min ( ms,
                                       yMax ) /
                            yMax *
                            plotHeight;
            // Segments of 0.2 px or less are not drawn, but their height is still subtracted
            // below, so the bases of the segments above stay exact.
            if ( height > 0.2 )
                dc.DrawRectangle ( brush,
                                   null,
                                   new Rect ( x - barWidth / 2,
                                              bottom -
                                              height,
                                              barWidth,
                                              height ) );
            return bottom - height;
        }

        /// <summary>
        /// Draws text at 10 px in Foreground. x and y act as an anchor: the flags choose whether
        /// the text's right edge, left edge or centre sits on x, and whether its top or its middle
        /// sits on y.
        /// </summary>
        private void Label (
            DrawingContext dc,
            string text,
            double x,
            double y,
            double dpi,
            bool alignRight,
            bool below = false,
            bool centered = false ) {
            FormattedText formatted = new FormattedText ( text,
                                                          CultureInfo.CurrentUICulture,
                                                          FlowDirection.LeftToRight,
                                                          LabelTypeface,
                                                          emSize: 10,
                                                          foreground: Foreground,
                                                          pixelsPerDip: dpi );
            // Horizontally, centered takes precedence over alignRight. Vertically, below puts the
            // text's top at y; otherwise the text is centred on y, whether or not centered is set.
            Point location = new Point ( centered ?
                                             x -
                                             formatted.Width /
                                             2 :
                                             alignRight ?
                                                 x -
                                                 formatted.Width :
                                                 x,
                                         below    ?
                                             y :
                                             centered ?
                                                 y -
                                                 formatted.Height /
                                                 2 :
                                                 y -
                                                 formatted.Height /
                                                 2 );
            dc.DrawText ( formatted,
                          location );
        }
    }
}
