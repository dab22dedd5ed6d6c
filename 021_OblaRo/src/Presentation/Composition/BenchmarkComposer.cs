/*
 * Builds a fixed synthetic document page as a visual tree: a title, generated body lines with
 * periodic highlight bars, a ruled table, a redaction bar, a signature stroke and a right-aligned
 * stamp. An optional cue-clocked track zooms into the page, pans across it and returns.
 * ComposePage wraps BuildPage under a root, and ComposeZoomAndPan finds that same page by PageKey
 * to aim its patches at it. BuildPage moves one running y coordinate down the page, so the order
 * in which children are added sets their vertical positions. Words come from a seeded random
 * stream and every width comes from Measure, so the layout repeats for the same measurer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using OblaRo.Graphics;
using OblaRo.Graphics.Animation;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Text;
using OblaRo.Media;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Composition;

/// <summary>A reproducible document page used to benchmark rendering and camera motion.</summary>
public sealed class BenchmarkComposer
{
    public static readonly SemanticKey PageKey = SemanticKey.Create("benchmark", "page");
    public static readonly TimeSpan ZoomDuration = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan PanDuration = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Six seconds in all: the zoom runs from 0 to 2 s, the pan from 2 to 4 s, and the return,
    /// which also uses ZoomDuration, from 4 to 6 s.
    /// </summary>
    public static TimeSpan ZoomAndPanDuration => ZoomDuration + PanDuration + ZoomDuration;

    /// <summary>
    /// Page width in units where the page height is 1, about 0.773; every x coordinate below uses
    /// these units.
    /// </summary>
    public const float PageWidth = 17f / 22f;

    public const int BodyLines = 40;
    public const int HighlightCount = 6;

    /// <summary>
    /// Font sizes are in page-height units, and Measure's fallback scales directly from them.
    /// </summary>
    private static readonly TextFormat BodyFormat = new(FontFamily.SourceSans, 0.0152f, TextWeight.Normal, false, false, false, TextAlign.Left);
    private static readonly TextFormat TitleFormat = new(FontFamily.SourceSans, 0.024f, TextWeight.Bold, false, false, false, TextAlign.Left);
    private static readonly TextFormat BatesFormat = new(FontFamily.CourierNew, 0.012f, TextWeight.Normal, false, false, false, TextAlign.Left);

    private static readonly Style PageStyle = new()
    {
        Fill = new Brush.SolidColor(Colors.White),
        Stroke = new Stroke(new Brush.SolidColor(new Color(255, 176, 176, 176)), 15e-4f),
    };

    private static readonly Style TextStyle = new()
    {
        Fill = new Brush.SolidColor(new Color(255, 32, 32, 32)),
    };

    private static readonly Style HighlightStyle = new()
    {
        Fill = new Brush.SolidColor(new Color(112, 255, 224, 0)),
    };

    private static readonly Style RuleStyle = new()
    {
        Fill = Brush.Empty.Instance,
        Stroke = new Stroke(new Brush.SolidColor(new Color(255, 96, 96, 96)), 12e-4f),
    };

    private static readonly Style PenStyle = new()
    {
        Fill = Brush.Empty.Instance,
        Stroke = new Stroke(new Brush.SolidColor(new Color(255, 16, 48, 160)), 40e-4f),
    };

    private static readonly Style RedactionStyle = new()
    {
        Fill = new Brush.SolidColor(Colors.Black),
    };

    /// <summary>
    /// When this is null, Measure estimates text sizes from the character count.
    /// </summary>
    private readonly ITextMeasurer? _textMeasurer;

    public BenchmarkComposer(ITextMeasurer? textMeasurer)
    {
        _textMeasurer = textMeasurer;
    }

    /// <summary>The static benchmark page without any animation.</summary>
    public OblaRo.Graphics.Composition.Composition ComposePage()
    {
        VisualBuilder root = new(SemanticKeys.Root())
        {
            Layout = Layout.Root.Instance,
        };
        root.AddChild(BuildPage());
        return new OblaRo.Graphics.Composition.Composition { Root = root.Build() };
    }

    /// <summary>Zoom into a content region, pan to another region, then return to the full page.</summary>
    public OblaRo.Graphics.Composition.Composition ComposeZoomAndPan()
    {
        OblaRo.Graphics.Composition.Composition composition = ComposePage();
        // The page is found by its key rather than kept from BuildPage, so the patches target the
        // Id the built tree actually holds.
        Visual page = composition.Root.FindFirstVisual(PageKey)
            ?? throw new InvalidOperationException("The benchmark page is missing from its own composition.");
        Transition zoom = new(ZoomDuration, Easing.EaseInOut, TransitionKind.ToPatch);
        Transition pan = new(PanDuration, Easing.EaseInOut, TransitionKind.ToPatch);
        Transition back = new(ZoomDuration, Easing.EaseInOut, TransitionKind.ToPatch);

        // Each event starts when the previous transition ends, so the three patches play back to
        // back. The first two fit to regions starting at 0.04 and 0.50, each 0.46 wide and tall,
        // and the last restores the full fit.
        TrackEvent[] events =
        [
            new(TimeSpan.Zero, new VisualPatch(page.Id, Layout: Fit(new Extent(0.04f, 0.04f, 0.46f, 0.46f))), zoom),
            new(ZoomDuration, new VisualPatch(page.Id, Layout: Fit(new Extent(0.50f, 0.50f, 0.46f, 0.46f))), pan),
            new(ZoomDuration + PanDuration,
                new VisualPatch(page.Id, Layout: Layout.Fit.Full), back),
        ];
        // The copy replaces any existing tracks with this single Cue-clocked track.
        return composition with
        {
            Tracks = [new Track { Clock = ClockKeys.Cue, Events = [.. events] }],
        };
    }

    /// <summary>The showcase composition played over the given clip.</summary>
    public static OblaRo.Graphics.Composition.Composition ComposeVideo(string clipPath) =>
        ShowcaseComposer.Compose(clipPath);

    private static Layout.Fit Fit(Extent range) => new()
    {
        FitRange = new Viewport(range),
    };

    private VisualBuilder BuildPage()
    {
        // The geometry and the clipping mask use the same rectangle, so children that extend past
        // the page edges are clipped to it.
        VisualBuilder page = new(PageKey)
        {
            Layout = new Layout.Fit(),
            Geometry = new Geometry.Rectangle(new Extent(0, 0, PageWidth, 1)),
            ClippingMask = new Geometry.Rectangle(new Extent(0, 0, PageWidth, 1)),
            Style = PageStyle,
            IsInteractive = false,
        };
        // Running vertical cursor. The title sits at 0.070, the body starts at 0.115 and each line
        // adds 0.0205, so after 40 lines the cursor is at 0.935.
        float y = 0.070f;
        // The fixed seed makes the generated words the same on every run. Every later draw depends
        // on how many draws came before it.
        SentenceStream words = new(20260928);
        page.AddChild(Text("title", "IN THE MATTER OF THE PRESENTATION BENCHMARK", TitleFormat, 0.08f, y));
        y += 0.045f;

        int highlightStride = 7;
        for (int line = 0; line < BodyLines; line++)
        {
            // Text fits between 0.080 margins on both sides, giving about 0.613 of usable width.
            string value = words.NextLine(PageWidth - 0.160f, BodyFormat, Measure);
            if (line % highlightStride == 2)
            {
                // The bar is measured from the finished line. It starts 0.004 left of the text's x
                // of 0.080 and is 0.008 wider, so it pads the text by 0.004 on each side. It
                // begins 0.002 above the line and is exactly one line pitch tall.
                float width = Measure(value, BodyFormat).Width;
                page.AddChild(new VisualBuilder(SemanticKey.Create("benchmark", "highlight", line.ToString()))
                {
                    Geometry = new Geometry.Rectangle(new Extent(0.076f, y - 2e-3f, width + 8e-3f, 0.0205f)),
                    Style = HighlightStyle,
                    IsInteractive = false,
                });
            }
            page.AddChild(Text($"line{line}", value, BodyFormat, 0.080f, y));
            y += 0.0205f;
        }

        y += 0.020f;
        float contentWidth = PageWidth - 0.160f;
        // Nine horizontal rules bound eight rows of 0.018 each. Five vertical rules bound four
        // equal columns.
        for (int row = 0; row <= 8; row++)
        {
            float gridY = y + row * 0.018f;
            page.AddChild(Rule($"row{row}", new Point(0.080f, gridY), new Point(0.080f + contentWidth, gridY)));
        }
        for (int col = 0; col <= 4; col++)
        {
            float gridX = 0.080f + col * contentWidth / 4;
            page.AddChild(Rule($"col{col}", new Point(gridX, y), new Point(gridX, y + 8 * 0.018f)));
        }
        for (int row = 0; row < 8; row++)
        {
            for (int col = 0; col < 4; col++)
            {
                // Cells take words in row-major order from the same stream as the body, two in the
                // first column and one in each other column. Any change to the body's draws
                // therefore changes every cell.
                string cellText = words.NextWords(col == 0 ? 2 : 1);
                page.AddChild(Text($"cell{row}-{col}", cellText, BodyFormat,
                    0.080f + col * contentWidth / 4 + 0.006f, y + row * 0.018f + 0.002f));
            }
        }
        // Moves the cursor past the eight table rows plus a 0.030 gap.
        y += 8 * 0.018f + 0.030f;

        page.AddChild(new VisualBuilder(SemanticKey.Create("benchmark", "redaction"))
        {
            Geometry = new Geometry.Rectangle(new Extent(0.080f, y, 0.280f, 0.020f)),
            Style = RedactionStyle,
            IsInteractive = false,
        });

        // The stroke box starts 0.010 above the redaction bar's top and is 0.260 wide by 0.050
        // tall.
        page.AddChild(new VisualBuilder(SemanticKey.Create("benchmark", "signature"))
        {
            Geometry = new Geometry.Polyline([.. Signature(0.42f, y - 0.010f, 0.260f, 0.050f)]),
            Style = PenStyle,
            IsInteractive = false,
        });

        // Right-aligned: x is the right margin at PageWidth − 0.080 minus the measured stamp
        // width.
        page.AddChild(Text("bates", "BENCH-000001", BatesFormat,
            (PageWidth - 0.080f) - Measure("BENCH-000001", BatesFormat).Width, 0.955f));

        return page;
    }

    /// <summary>
    /// Sizing the boundary from Measure makes the text geometry match the space the text occupies.
    /// The name keeps the keys distinct.
    /// </summary>
    private VisualBuilder Text(string name, string text, TextFormat format, float x, float y)
    {
        Size size = Measure(text, format);
        return new VisualBuilder(SemanticKey.Create("benchmark", "text", name))
        {
            Geometry = new Geometry.TextBoundary(text, format, new Extent(x, y, size.Width, size.Height)),
            Style = TextStyle,
            IsInteractive = false,
        };
    }

    private static VisualBuilder Rule(string name, Point head, Point tail) =>
        new(SemanticKey.Create("benchmark", "rule", name))
        {
            Geometry = new Geometry.Line(head, tail),
            Style = RuleStyle,
            IsInteractive = false,
        };

    /// <summary>
    /// Fallback example: 10 characters at size 0.0152 give a width of 0.076 and a height of
    /// 0.01824.
    /// </summary>
    private Size Measure(string text, TextFormat format) =>
        _textMeasurer is { } measurer
            ? measurer.MeasureText(text, format).Size
            : new Size(text.Length * format.FontSize * 0.5f, format.FontSize * 1.2f);

    /// <summary>
    /// Yields 121 points as t goes from 0 to 1. A fast wave of 3.5 cycles shrinks from amplitude 1
    /// to 0.4, and a slow ±0.30 drift rides on it. The height factor therefore ranges from −0.3 to
    /// 1.3, so the stroke can leave its nominal box.
    /// </summary>
    private static IEnumerable<Point> Signature(float x, float y, float width, float height)
    {
        const int pointCount = 120;
        for (int index = 0; index <= pointCount; index++)
        {
            float t = index / (float)pointCount;
            float stroke = MathF.Sin(t * MathF.PI * 7f) * (1f - 0.6f * t);
            float baseline = MathF.Sin(t * MathF.PI * 2.5f) * 0.30f;
            yield return new Point(x + t * width, y + height * (0.5f + 0.5f * stroke + baseline));
        }
    }

    /// <summary>
    /// Holds one Random shared by all calls, so each call advances the sequence seen by later
    /// calls.
    /// </summary>
    private sealed class SentenceStream
    {
        private static readonly string[] Words =
        [
            "the","witness","testified","that","exhibit","was","delivered",
            "on","morning","of","meeting","and","counsel","objected","to",
            "foundation","court","overruled","objection","document","shows",
            "invoice","dated","received","by","defendant","plaintiff","contends",
            "agreement","signed","without","review","record","reflects",
            "payment","made","within","thirty","days","as","required",
            "under","section","contract","deposition","transcript","page",
            "line","marked","identification","admitted","into","evidence","jury",
            "instructed",
        ];
        private readonly Random _random;

        public SentenceStream(int seed) => _random = new Random(seed);

        /// <summary>
        /// A count of 0 gives an empty string.
        /// </summary>
        public string NextWords(int count)
        {
            StringBuilder builder = new();
            for (int index = 0; index < count; index++)
            {
                if (index > 0)
                    builder.Append(' ');
                builder.Append(Words[_random.Next(Words.Length)]);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Greedily adds words until the candidate line is wider than maxWidth. The word that
        /// overflows is dropped, but it has already used its random draws.
        /// </summary>
        public string NextLine(float maxWidth, TextFormat format, Func<string, TextFormat, Size> measure)
        {
            StringBuilder line = new();
            bool startsSentence = true;
            while (true)
            {
                string word = Words[_random.Next(Words.Length)];
                if (startsSentence)
                {
                    // Capitalises the first letter; the list holds no empty word.
                    word = char.ToUpperInvariant(word[0]) + word[1..];
                    startsSentence = false;
                }
                // About one word in nine ends a sentence, which makes the next accepted word start
                // with a capital.
                string sentenceWord = _random.Next(9) == 0 ? word + "." : word;
                string next = line.Length == 0 ? sentenceWord : line + " " + sentenceWord;
                // The first word is accepted whatever its width, so the returned line is never
                // empty.
                if (line.Length > 0 && measure(next, format).Width > maxWidth)
                    break;
                line.Clear().Append(next);
                startsSentence = sentenceWord.EndsWith('.');
            }
            return line.ToString();
        }
    }
}
