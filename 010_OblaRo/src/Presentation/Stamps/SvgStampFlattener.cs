using static OblaRo.Graphics.Geometry;
using OblaRo.Spatial;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
namespace OblaRo.Presentation.Stamps;

/// <summary>
/// Flattens SVG artwork into a stamp <see cref="OblaRo.Graphics.Geometry.Path"/>: the shapes'
/// fills and strokes united into one outline, scaled uniformly so that its larger side is
/// 1000 units.
///
/// What is not drawn is reported, not silently dropped: text, images, clip paths, masks,
/// filters, dashes, and gradient and pattern paint (<c>url(#…)</c> fills and strokes become
/// part of the solid shape). Curves are kept as curves; conics are written as quadratics.
/// </summary>
public static class SvgStampFlattener {
    /// <summary>The largest path, in segments, a stamp may have — a larger artwork is refused
    /// rather than stored.</summary>
    public const int MaxSegments = 20000;

    /// <summary>How many <c>&lt;use&gt;</c> indirections are followed before the file is
    /// refused — self-referencing symbols must not hang an import.</summary>
    private const int MaxUseDepth = 8;

    /// <summary>The longest name a stamp takes.</summary>
    private const int MaxNameLength = 64;

    /// <summary>
    /// DTDs are ignored and no resolver is set, so no external entity or file is loaded while
    /// parsing.
    /// </summary>
    private static readonly XmlReaderSettings ReaderSettings = new XmlReaderSettings {
        DtdProcessing = DtdProcessing.Ignore,
        XmlResolver = null,
        IgnoreComments = true,
        IgnoreProcessingInstructions = true,
        IgnoreWhitespace = true,
    };

    /// <summary>
    /// This pattern matches numbers that run together, so "1-2" yields 1 and -2, and ".5.5" yields
    /// .5 and .5.
    /// </summary>
    private static readonly Regex NumberList = new(@"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?", RegexOptions.Compiled);
    /// <summary>
    /// Group 1 is the function name and group 2 its argument text, with no nested parentheses.
    /// </summary>
    private static readonly Regex TransformFunction = new(@"([A-Za-z]+)\s*\(([^)]*)\)", RegexOptions.Compiled);

    // ------------------------------------------------------------------
    // Flattening.
    // ------------------------------------------------------------------

    /// <summary>
    /// Converts pasted or imported artwork into a closed path inside the unit box. Accepts an
    /// SVG document (<c>&lt;svg&gt;</c>) or bare SVG path data (<c>M 0 0 L …</c>). Bad input
    /// yields a result whose <see cref="StampImportResult.Error"/> says what was wrong.
    /// </summary>
    public static StampImportResult Flatten(string text) {
        if (string.IsNullOrWhiteSpace(text)) {
            return StampImportResult.Failed("There is nothing to import.");
        }
        var trimmed = text.Trim();
        // Anything that starts with '<' is treated as markup. Everything else is parsed as path
        // data.
        return trimmed.StartsWith('<') ? FlattenMarkup(trimmed) : FlattenPathData(trimmed);
    }

    /// <summary>
    /// A text stamp: <paramref name="text"/> set in <paramref name="typeface"/>, optionally
    /// enclosed in a border.
    /// </summary>
    /// <remarks>
    /// The outline is the text's glyph outlines, so the result is ordinary path data that does
    /// not depend on the font afterwards. Runs of whitespace, line breaks included, become
    /// single spaces, and the stamp's suggested name is the text clamped to
    /// <see cref="MaxNameLength"/>.
    /// </remarks>
    public static StampImportResult FromText(string text, SKTypeface typeface, TextStampBorder border) {
        var message = (text ?? string.Empty).Trim();
        // Whitespace, including tabs and line breaks, is collapsed so the single-line name and the
        // laid-out text agree.
        message = Regex.Replace(message, @"\s+", " ");
        if (message.Length == 0) {
            return StampImportResult.Failed("Type the stamp's text.");
        }

        const float sampleSize = 200f;     // the size the text is set at before normalisation
        using var font = new SKFont(typeface, sampleSize) { Subpixel = true };
        var glyphs = font.GetTextPath(message, SKPoint.Empty);
        // Text made only of characters without glyph outlines gives an empty path or zero-sized
        // bounds.
        if (glyphs is null || glyphs.IsEmpty || glyphs.TightBounds.Width <= 0f || glyphs.TightBounds.Height <= 0f) {
            glyphs?.Dispose();
            return StampImportResult.Failed("The text has no visible characters.");
        }
        // Winding is used so that overlapping glyphs, as in some scripts or with tight kerning, do
        // not cancel each other.
        glyphs.FillType = SKPathFillType.Winding;

        // The glyph outlines go in as one path; their counters (the hole of an 'o') are
        // rebuilt as holes by OrientForNonZero.
        var session = new Session();
        session.Paths.Add(glyphs);
        // Kept starts at 1 for the text. A border adds 1 more.
        session.Kept = 1;

        var metrics = font.Metrics;
        var bounds = glyphs.TightBounds;
        // The box spans Ascent → Descent vertically.
        var inked = new SKRect(bounds.Left, metrics.Ascent, bounds.Right, metrics.Descent);
        const float hPad = 56f;
        const float vPad = 20f;
        const float strokeWidth = 18f;

        if (border != TextStampBorder.None) {
            var frame = SKRect.Inflate(inked, hPad, vPad);
            // An ellipse through the corners of the box is √2 times the box's size.
            if (border == TextStampBorder.Ellipse) {
                // Inflating each side by (√2 − 1) / 2 of the width grows the whole width by (√2 −
                // 1), giving √2 times the original. A 100-unit frame gains about 20.7 units per
                // side and becomes about 141.4 wide.
                var grow = (MathF.Sqrt(2f) - 1f) / 2f;
                frame = SKRect.Inflate(frame, frame.Width * grow, frame.Height * grow);
            }
            var ring = SKRect.Inflate(frame, strokeWidth, strokeWidth);

            // Under EvenOdd, the region between the outer and inner rectangles or ovals is filled
            // and the inside stays open for the text.
            var box = new SKPath { FillType = SKPathFillType.EvenOdd };
            switch (border) {
                case TextStampBorder.Rectangle:
                    box.AddRect(ring);
                    box.AddRect(frame);
                    break;
                case TextStampBorder.RoundedRectangle:
                    const float corner = 60.000004f;
                    box.AddRoundRect(ring, corner, corner);
                    // The inner corner radius is the outer one minus the stroke width, so the
                    // rounded frame stays the same thickness around the bend. Clamping at zero
                    // keeps the radius from going negative.
                    box.AddRoundRect(frame, Math.Max(0f, corner - strokeWidth), Math.Max(0f, corner - strokeWidth));
                    break;
                case TextStampBorder.Ellipse:
                    box.AddOval(ring);
                    box.AddOval(frame);
                    break;
            }
            // Outer and inner ring under EvenOdd: the frame between them.
            session.Paths.Add(box);
            session.Kept += 1;
        }

        // The stamp's name is the message itself, clamped like every other one.
        var name = message.Length > MaxNameLength ? message[..MaxNameLength].TrimEnd() : message;
        return session.Finish(name);
    }

    /// <summary>Bare path data, taken as one shape.</summary>
    private static StampImportResult FlattenPathData(string data) {
        var combined = SKPath.ParseSvgPathData(data);
        if (combined is null || combined.IsEmpty) {
            return StampImportResult.Failed("The text is not SVG path data (an M … Z drawing sequence).");
        }
        // Bare path data keeps its own default fill rule. No style applies to it.
        var session = new Session { Paths = { combined }, Kept = 1 };
        return session.Finish(suggestedName: null);
    }

    private static StampImportResult FlattenMarkup(string markup) {
        XDocument document;
        try {
            using var reader = XmlReader.Create(new System.IO.StringReader(markup), ReaderSettings);
            document = XDocument.Load(reader);
        } catch (XmlException exception) {
            return StampImportResult.Failed("The file is not valid SVG: " + exception.Message);
        }

        var root = document.Root;
        if (root is null || root.Name.LocalName != "svg") {
            return StampImportResult.Failed("The file is not an SVG document (its root element is not <svg>).");
        }

        var session = new Session();
        session.IndexIds(root);
        session.ReadStyleSheets(root);
        session.Visit(root, Style.Default, SKMatrix.Identity, useDepth: 0);
        return session.Finish(SuggestName(root));
    }

    private static string? SuggestName(XElement root) {
        // Only a title that is a direct child of the root is used, and the root's id is the
        // fallback.
        var title = root.Elements().FirstOrDefault(e => e.Name.LocalName == "title")?.Value;
        var label = string.IsNullOrWhiteSpace(title) ? root.Attribute("id")?.Value : title;
        if (string.IsNullOrWhiteSpace(label)) {
            return null;
        }
        label = Regex.Replace(label.Trim(), @"\s+", " ");
        return label.Length <= MaxNameLength ? label : label[..MaxNameLength].TrimEnd();
    }

    // ------------------------------------------------------------------
    // SVG value parsing (lengths, numbers, transforms).
    // ------------------------------------------------------------------

    /// <summary>An invariant-culture float, with 'none'-style and junk values as null.</summary>
    private static float? ParseNumber(string? text) =>
        text is not null && float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && float.IsFinite(value)
            ? value
            : null;

    /// <summary>
    /// A CSS/SVG length reduced to user units. Relative units (<c>%</c>, <c>em</c>, <c>ex</c>)
    /// depend on a viewport or font and are rejected (null) rather than guessed — a stamp's
    /// artwork must be self-contained.
    /// </summary>
    private static float? ParseLength(string? text) {
        if (text is null) {
            return null;
        }
        var value = text.Trim().ToLowerInvariant();
        var (unit, scale) = value switch {
            _ when value.EndsWith("px") => ("px", 1f),              // CSS px is 1/96 in, i.e. 1 user unit
            _ when value.EndsWith("pt") => ("pt", 4f / 3f),         // 1pt = 1/72 in
            _ when value.EndsWith("pc") => ("pc", 16f),             // 1pc = 1/6 in
            _ when value.EndsWith("mm") => ("mm", 96f / 25.4f),
            _ when value.EndsWith("cm") => ("cm", 96f / 2.54f),
            _ when value.EndsWith("in") => ("in", 96f),
            _ when value.EndsWith('%') || value.EndsWith("em") || value.EndsWith("ex") => ("", float.NaN),
            _ => ("", 1f),                                           // a bare user-unit number
        };
        if (float.IsNaN(scale)) {
            return null;
        }
        // With no unit, the unit string is empty and ^0 keeps the whole text. Relative units have
        // already returned null before this point, so they are never sliced.
        return ParseNumber(value[..^unit.Length]) is { } number ? number * scale : null;
    }

    /// <summary>An SVG point list (<c>points="x,y x,y"</c>) — pairs separated by any mix of
    /// commas and whitespace.</summary>
    private static SKPoint[] ParsePoints(string? text) {
        if (string.IsNullOrWhiteSpace(text)) {
            return Array.Empty<SKPoint>();
        }
        var values = NumberList.Matches(text).Select(m => float.Parse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
        // An odd count of numbers leaves the last one unpaired, and it is ignored. For example,
        // "1,2 3" gives a single point.
        var points = new SKPoint[values.Length / 2];
        for (var index = 0; index < points.Length; index++) {
            points[index] = new SKPoint(values[2 * index], values[2 * index + 1]);
        }
        return points;
    }

    /// <summary>The combined matrix of an SVG <c>transform</c> attribute — functions
    /// concatenated left to right.</summary>
    private static SKMatrix ParseTransform(string? text) {
        var matrix = SKMatrix.Identity;
        if (string.IsNullOrWhiteSpace(text)) {
            return matrix;
        }
        foreach (Match function in TransformFunction.Matches(text)) {
            var arguments = NumberList.Matches(function.Groups[2].Value)
                .Select(m => float.Parse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
            // The function name is lower-cased so that skewX and skewY match the lower-case
            // patterns. Any name or argument count not listed contributes nothing to the matrix.
            SKMatrix? step = (function.Groups[1].Value.ToLowerInvariant(), arguments) switch {
                ("matrix", { Length: 6 } a) => new SKMatrix(a[0], a[2], a[4], a[1], a[3], a[5], 0, 0, 1),
                ("translate", { Length: >= 1 } a) => SKMatrix.CreateTranslation(a[0], a.Length > 1 ? a[1] : 0),
                ("scale", { Length: >= 1 } a) => SKMatrix.CreateScale(a[0], a.Length > 1 ? a[1] : a[0]),
                ("rotate", { Length: 1 } a) => SKMatrix.CreateRotationDegrees(a[0]),
                ("rotate", { Length: 3 } a) => SKMatrix.CreateRotationDegrees(a[0], a[1], a[2]),
                ("skewx", { Length: 1 } a) => SKMatrix.CreateSkew(MathF.Tan(a[0] * MathF.PI / 180), 0),
                ("skewy", { Length: 1 } a) => SKMatrix.CreateSkew(0, MathF.Tan(a[0] * MathF.PI / 180)),
                _ => null,
            };
            if (step is { } applied) {
                // Concat(matrix, step) post-multiplies. Functions written later therefore act on
                // the points first, which matches SVG's left-to-right reading of transform lists.
                matrix = SKMatrix.Concat(matrix, applied);
            }
        }
        return matrix;
    }

    // ------------------------------------------------------------------
    // Output.
    // ------------------------------------------------------------------

    /// <summary>
    /// Rounds to 3 decimal places and turns a negative zero into zero — a path never needs
    /// the sign.
    /// </summary>
    private static float Round(float value) {
        var rounded = MathF.Round(value, 3);
        // MathF.Round can produce -0. Comparing with 0f catches -0 as well, so "-0" is never
        // written.
        return rounded == 0f ? 0f : rounded;
    }

    private static string Format(float value) => Round(value).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Serialises the path as SVG path data: repeated commands are left implicit, numbers are
    /// rounded to 3 decimal places, and conics are written as quadratics.
    /// </summary>
    private static string Emit(SKPath path) {
        var data = new StringBuilder(path.VerbCount * 16);
        char last = '\0';
        // Repeated commands are written once, so "L 1 2 L 3 4" comes out as "L1 2 3 4". The check
        // compares only with the last command written.
        void Command(char command) {
            if (command != last) {
                data.Append(command);
                last = command;
            }
        }
        void Point(SKPoint point) {
            // A number written straight after another number needs a separating space. A command
            // letter separates on its own.
            if (data.Length > 0 && (char.IsAsciiDigit(data[^1]) || data[^1] == '.')) {
                data.Append(' ');                   // '-' opens the next number by itself
            }
            data.Append(Format(point.X)).Append(' ').Append(Format(point.Y));
        }

        using var raw = path.CreateRawIterator();
        var points = new SKPoint[4];
        last = '\0';
        while (raw.Next(points) is var verb && verb != SKPathVerb.Done) {
            switch (verb) {
                case SKPathVerb.Move:
                    Command('M');
                    Point(points[0]);
                    break;
                case SKPathVerb.Line:
                    Command('L');
                    Point(points[1]);
                    break;
                case SKPathVerb.Quad:
                    Command('Q');
                    Point(points[1]);
                    Point(points[2]);
                    break;
                case SKPathVerb.Conic: {
                    // SVG has no conic command: the conic is expanded into quadratics.
                    var quads = SKPath.ConvertConicToQuads(points[0], points[1], points[2],
                        raw.ConicWeight(), pow2: 2);
                    // ConvertConicToQuads returns the start point followed by control/end pairs.
                    // With pow2 = 2 that is 4 quadratics in 9 points, so pairs are read from index
                    // 1 onward.
                    for (var index = 1; index + 1 < quads.Length; index += 2) {
                        Command('Q');
                        Point(quads[index]);
                        Point(quads[index + 1]);
                    }
                    break;
                }
                case SKPathVerb.Cubic:
                    Command('C');
                    Point(points[1]);
                    Point(points[2]);
                    Point(points[3]);
                    break;
                case SKPathVerb.Close:
                    // A repeated close draws nothing extra.
                    if (last != 'Z') {
                        data.Append('Z');
                        last = 'Z';
                    }
                    break;
            }
        }
        return data.ToString();
    }

    /// <summary>
    /// One flattening of one file: the accumulated contours in user space, the references by
    /// id, and the things that were not drawn.
    /// </summary>
    private sealed class Session {
        public readonly List<SKPath> Paths = new();
        public int Kept;

        private readonly List<StampImportDrop> _dropped = new();
        private readonly List<string> _warnings = new();
        private readonly HashSet<string> _warned = new();
        private readonly Dictionary<string, XElement> _byId = new();
        private readonly Dictionary<string, Dictionary<string, string>> _classRules = new();
        private int _usesFollowed;

        public void IndexIds(XElement root) {
            foreach (var element in root.DescendantsAndSelf()) {
                if (element.Attribute("id")?.Value is { Length: > 0 } id) {
                    // TryAdd keeps the first element carrying a duplicate id. Later ones cannot be
                    // reached by use.
                    _byId.TryAdd(id, element);
                }
            }
        }

        /// <summary>
        /// Class-based styling (<c>class="stampstroke"</c> with <c>.stampstroke { … }</c> in a
        /// <c>&lt;style&gt;</c> element) is read into the same style machinery as inline
        /// presentation attributes. Rules are imported as plain class selectors — one
        /// declaration block may name several (<c>.a, .b { … }</c>) — while anything richer
        /// (descendant, attribute or pseudo selectors) is dropped with a warning.
        /// </summary>
        public void ReadStyleSheets(XElement root) {
            foreach (var style in root.Descendants().Where(e => e.Name.LocalName == "style")) {
                // Comments are removed before rules are matched, so braces or commas inside a
                // comment cannot split or invent rules.
                var css = Regex.Replace(style.Value, @"/\*.*?\*/", string.Empty, RegexOptions.Singleline);
                foreach (Match rule in Regex.Matches(css, @"([^{}]+)\{([^}]*)\}")) {
                    var declarations = ParseDeclarations(rule.Groups[2].Value);
                    foreach (var selector in rule.Groups[1].Value.Split(',')) {
                        var name = selector.Trim();
                        // Only a lone class selector such as ".a" is accepted. Selectors like "g
                        // .a", "rect" or ".a:hover" fail the match.
                        var plain = Regex.Match(name, @"^\.([A-Za-z_][\w-]*)$");
                        if (!plain.Success) {
                            // An empty piece, as left by a trailing comma, is skipped without a
                            // warning.
                            if (name.Length > 0) {
                                Warn("Some style rules in the file were not understood and were ignored.");
                            }
                            continue;
                        }
                        if (!_classRules.TryGetValue(plain.Groups[1].Value, out var bucket)) {
                            _classRules[plain.Groups[1].Value] = bucket = new Dictionary<string, string>();
                        }
                        foreach (var (property, value) in declarations) {
                            // A later rule for the same class overrides an earlier one property by
                            // property, and all style elements share one table.
                            bucket[property] = value;
                        }
                    }
                }
            }
        }

        public void Visit(XElement element, Style inherited, SKMatrix parentMatrix, int useDepth) {
            var name = element.Name.LocalName;
            // Skipping these elements also skips everything inside them, so shapes defined only in
            // defs or clipPath appear only through use.
            if (name is "defs" or "mask" or "desc" or "symbol" or "marker" or "filter" or "script" or "pattern" or "clipPath" or "metadata" or "linearGradient" or "radialGradient" or "title" or "style" or "foreignObject") {
                // Not drawn on their own: defs and symbols draw only when referenced, the rest
                // never draw, and a foreignObject's whole subtree is skipped.
                return;
            }

            var style = ResolveStyle(element, inherited);
            // display:none prunes the whole subtree. visibility:hidden, by contrast, is checked
            // per shape in AddShape.
            if (style.DisplayNone) {
                return;
            }
            // A fully transparent element hides its whole subtree, whatever the children say.
            if (style.Opacity <= 0) {
                return;
            }
            if (element.Attribute("clip-path") is not null || element.Attribute("mask") is not null || style.HasClipOrMask) {
                Warn("Clipping paths and masks were ignored.");
            }
            if (element.Attribute("filter") is not null || style.HasFilter) {
                Warn("Filters (shadows, blurs) were ignored.");
            }
            // The parent matrix is outermost and the element's own transform is innermost, the
            // same order as nesting.
            var matrix = SKMatrix.Concat(parentMatrix, ParseTransform(element.Attribute("transform")?.Value));

            switch (name) {
                case "svg": {
                    // A nested <svg>'s x/y is a plain offset of its content (width/height
                    // viewBox scaling is not applied), so the artwork keeps its coordinates.
                    if (element.Parent is not null) {
                        var x = ParseLength(element.Attribute("x")?.Value) ?? 0f;
                        var y = ParseLength(element.Attribute("y")?.Value) ?? 0f;
                        matrix = SKMatrix.Concat(matrix, SKMatrix.CreateTranslation(x, y));
                    }
                    VisitChildren(element, style, matrix, useDepth);
                    break;
                }
                case "switch":
                case "a":             // a link draws only its content
                case "g":
                    VisitChildren(element, style, matrix, useDepth);
                    break;
                case "circle" or "path" or "rect" or "line" or "ellipse" or "polygon" or "polyline":
                    AddShape(element, name, style, matrix);
                    break;
                case "use":
                    VisitUse(element, style, matrix, useDepth);
                    break;
                case "text" or "textPath" or "tspan":
                    Drop(name, "Text is not supported. Convert the text to outlines in your editor and import again.");
                    break;
                case "image":
                    Drop(name, "Images are not supported. A stamp is a vector shape.");
                    break;
                default:
                    Drop(name, "The <" + name + "> element is not supported.");
                    break;
            }
        }

        private void VisitChildren(XElement element, Style style, SKMatrix matrix, int useDepth) {
            foreach (var child in element.Elements()) {
                Visit(child, style, matrix, useDepth);
            }
        }

        private void VisitUse(XElement use, Style style, SKMatrix matrix, int useDepth) {
            // The depth grows by one per use followed, so a symbol that uses itself stops after
            // MaxUseDepth levels.
            if (useDepth >= MaxUseDepth) {
                Drop("use", "Reused symbols are nested too deeply.");
                return;
            }
            // Copies across the whole file are counted too, so repeated reuse cannot multiply
            // beyond what a stamp could hold.
            if (++_usesFollowed > MaxSegments) {
                Drop("use", "Symbols are reused too many times.");
                return;
            }

            var href = use.Attributes().FirstOrDefault(a => a.Name.LocalName == "href")?.Value?.Trim();
            // Only same-document fragment references ("#id") resolve. References to other files,
            // and ids that do not exist, are dropped.
            if (href is null || !href.StartsWith('#') || !_byId.TryGetValue(href[1..], out var target)) {
                Drop("use", "The reused symbol could not be found in the file. Expand symbols in your editor and import again.");
                return;
            }

            var x = ParseLength(use.Attribute("x")?.Value) ?? 0f;
            var y = ParseLength(use.Attribute("y")?.Value) ?? 0f;
            var translated = SKMatrix.Concat(matrix, SKMatrix.CreateTranslation(x, y));

            if (target.Name.LocalName is "symbol" or "svg") {
                // The viewBox, width and height of a referenced symbol are not applied; its
                // content is drawn as-is under the symbol's own transform.
                var symbolStyle = ResolveStyle(target, style);
                if (!symbolStyle.DisplayNone && symbolStyle.Opacity > 0) {
                    var symbolMatrix = SKMatrix.Concat(translated, ParseTransform(target.Attribute("transform")?.Value));
                    VisitChildren(target, symbolStyle, symbolMatrix, useDepth + 1);
                }
            } else {
                // A non-symbol target goes through Visit, which applies its own transform and
                // style. Targets inside defs are reached this way even though defs are skipped in
                // the tree walk.
                Visit(target, style, translated, useDepth + 1);
            }
        }

        private void AddShape(XElement element, string name, Style style, SKMatrix matrix) {
            // Hidden shapes are left out without being recorded as dropped.
            if (style.Hidden) {
                return;
            }
            using var local = BuildLocalPath(element, name, out var problem);
            if (local is null) {
                if (problem is not null) {
                    Drop(name, problem);
                }
                return;
            }

            var kept = 0;
            if (style.HasFill) {
                if (style.Fill.StartsWith("url(", StringComparison.OrdinalIgnoreCase)) {
                    Warn("Gradient and pattern fills were flattened into the solid stamp shape.");
                }
                // The fill is a copy, so the untransformed local path is still available for
                // stroking below.
                var fill = new SKPath(local) { FillType = style.EvenOdd ? SKPathFillType.EvenOdd : SKPathFillType.Winding };
                fill.Transform(matrix);
                Paths.Add(fill);
                kept++;
            }
            if (style.HasStroke) {
                if (style.Stroke.StartsWith("url(", StringComparison.OrdinalIgnoreCase)) {
                    Warn("Gradient and pattern strokes were flattened into the solid stamp shape.");
                }
                if (style.Dashed) {
                    Warn("Dashed strokes were made solid.");
                }
                using var paint = new SKPaint {
                    Style = SKPaintStyle.Stroke,
                    StrokeWidth = style.StrokeWidth,
                    StrokeCap = style.Cap,
                    StrokeJoin = style.Join,
                    StrokeMiter = style.MiterLimit,
                };
                // The stroke is outlined in local coordinates and then transformed. A non-uniform
                // scale therefore stretches the stroke width along with the shape.
                var outline = paint.GetFillPath(local);
                if (outline is { IsEmpty: false }) {
                    outline.FillType = SKPathFillType.Winding;
                    outline.Transform(matrix);
                    Paths.Add(outline);
                    kept++;
                } else {
                    outline?.Dispose();
                }
            }

            // Kept counts elements, not paths. A shape with both fill and stroke counts once.
            if (kept > 0) {
                Kept++;
            } else {
                Drop(name, "The shape has neither a fill nor a stroke, so it is invisible.");
            }
        }

        /// <summary>The shape's geometry without its transform, curves kept as curves. Null
        /// for an element without geometry, with a reason where the element cannot be
        /// read.</summary>
        private SKPath? BuildLocalPath(XElement e, string name, out string? problem) {
            problem = null;
            switch (name) {
                case "path": {
                    var data = e.Attribute("d")?.Value;
                    if (string.IsNullOrWhiteSpace(data)) {
                        return null;
                    }
                    var path = SKPath.ParseSvgPathData(data);
                    if (path is null || path.IsEmpty) {
                        path?.Dispose();
                        problem = "The path data could not be read.";
                        return null;
                    }
                    return path;
                }
                case "rect": {
                    if (!TryLengths(e, out var x, out var y, ("x", 0f), ("y", 0f)) ||
                        !TryLengths(e, out var width, out var height, ("width", 0f), ("height", 0f))) {
                        problem = "Relative units (%, em, ex) are not supported.";
                        return null;
                    }
                    // A rect with zero or negative width or height yields no geometry and gives no
                    // reason.
                    if (width <= 0 || height <= 0) {
                        return null;
                    }
                    var radiusX = ParseLength(e.Attribute("rx")?.Value);
                    var radiusY = ParseLength(e.Attribute("ry")?.Value);
                    // A missing rx falls back to ry and the reverse, and each radius is clamped to
                    // half its side. With rx = 30 and width 40, the corner radius becomes 20.
                    var rx = Math.Clamp(radiusX ?? radiusY ?? 0f, 0f, width / 2);
                    var ry = Math.Clamp(radiusY ?? radiusX ?? 0f, 0f, height / 2);
                    var rect = new SKPath();
                    var bounds = SKRect.Create(x, y, width, height);
                    if (rx > 0 || ry > 0) {
                        rect.AddRoundRect(bounds, rx, ry);
                    } else {
                        rect.AddRect(bounds);
                    }
                    return rect;
                }
                case "circle": {
                    if (!TryLengths(e, out var cx, out var cy, ("cx", 0f), ("cy", 0f))) {
                        problem = "Relative units (%, em, ex) are not supported.";
                        return null;
                    }
                    var r = ParseLength(e.Attribute("r")?.Value) ?? 0f;
                    if (r <= 0) {
                        return null;
                    }
                    var circle = new SKPath();
                    circle.AddCircle(cx, cy, r);
                    return circle;
                }
                case "ellipse": {
                    if (!TryLengths(e, out var cx, out var cy, ("cx", 0f), ("cy", 0f)) ||
                        !TryLengths(e, out var rx, out var ry, ("rx", 0f), ("ry", 0f))) {
                        problem = "Relative units (%, em, ex) are not supported.";
                        return null;
                    }
                    if (rx <= 0 || ry <= 0) {
                        return null;
                    }
                    var ellipse = new SKPath();
                    ellipse.AddOval(SKRect.Create(cx - rx, cy - ry, rx * 2, ry * 2));
                    return ellipse;
                }
                case "line": {
                    if (!TryLengths(e, out var x1, out var y1, ("x1", 0f), ("y1", 0f)) ||
                        !TryLengths(e, out var x2, out var y2, ("x2", 0f), ("y2", 0f))) {
                        problem = "Relative units (%, em, ex) are not supported.";
                        return null;
                    }
                    // Open: only a stroke gives the line an area.
                    var line = new SKPath();
                    line.MoveTo(x1, y1);
                    line.LineTo(x2, y2);
                    return line;
                }
                case "polygon" or "polyline": {
                    var points = ParsePoints(e.Attribute("points")?.Value);
                    // With fewer than two points there is no segment to draw.
                    if (points.Length < 2) {
                        return null;
                    }
                    var polygon = new SKPath();
                    polygon.AddPoly(points, close: name == "polygon");
                    return polygon;
                }
            }
            return null;
        }

        private static bool TryLengths(XElement e, out float a, out float b, (string, float) first, (string, float) second) {
            a = first.Item2;
            b = second.Item2;
            // An absent attribute keeps its default. A present attribute that cannot be read as a
            // length fails the whole pair.
            if (e.Attribute(first.Item1)?.Value is { } aText) {
                if (ParseLength(aText) is { } value) {
                    a = value;
                } else {
                    return false;
                }
            }
            if (e.Attribute(second.Item1)?.Value is { } bText) {
                if (ParseLength(bText) is { } value) {
                    b = value;
                } else {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The element's style over its inherited one, in CSS cascade order: inherited →
        /// presentation attributes → class rules → inline <c>style</c>. Only the properties a
        /// stamp can reproduce are read.
        /// </summary>
        private Style ResolveStyle(XElement element, Style inherited) {
            var style = inherited.Inherit();
            foreach (var attribute in element.Attributes()) {
                // Only presentation attributes in no namespace are read.
                if (attribute.Name.Namespace == XNamespace.None && Style.IsStyleProperty(attribute.Name.LocalName)) {
                    style.Apply(attribute.Name.LocalName, attribute.Value);
                }
            }
            if (element.Attribute("class")?.Value is { } classes) {
                // Classes apply in the order they are listed in the attribute, so a later class
                // overrides an earlier one.
                foreach (var name in classes.Split(' ', StringSplitOptions.RemoveEmptyEntries)) {
                    if (_classRules.TryGetValue(name, out var rule)) {
                        foreach (var (property, value) in rule) {
                            style.Apply(property, value);
                        }
                    }
                }
            }
            if (element.Attribute("style")?.Value is { } css) {
                foreach (var (property, value) in ParseDeclarations(css)) {
                    style.Apply(property, value);
                }
            }
            return style;
        }

        /// <summary>The <c>prop:value</c> pairs of a CSS declaration list, lower-cased on the
        /// property, with a trailing <c>!important</c> stripped from the value.</summary>
        private static List<(string Property, string Value)> ParseDeclarations(string css) {
            var pairs = new List<(string, string)>();
            foreach (var declaration in css.Split(';', StringSplitOptions.RemoveEmptyEntries)) {
                var colon = declaration.IndexOf(':');
                // A declaration without a colon, or one that starts with a colon, names no
                // property and is skipped.
                if (colon <= 0) {
                    continue;
                }
                var property = declaration[..colon].Trim().ToLowerInvariant();
                var value = declaration[(colon + 1)..].Trim();
                if (value.EndsWith("!important", StringComparison.OrdinalIgnoreCase)) {
                    // The 10 characters removed are the length of "!important".
                    value = value[..^10].Trim();
                }
                if (property.Length > 0 && value.Length > 0) {
                    pairs.Add((property, value));
                }
            }
            return pairs;
        }

        private void Drop(string element, string reason) => _dropped.Add(new StampImportDrop(element, reason));

        private void Warn(string message) {
            // Each warning text is reported once, however many elements trigger it.
            if (_warned.Add(message)) {
                _warnings.Add(message);
            }
        }

        // ------------------------------------------------------------------
        // Normalisation.
        // ------------------------------------------------------------------

        /// <summary>
        /// Unions the collected contours, normalises to the unit box and assembles the
        /// result. Consumes and disposes the working paths.
        /// </summary>
        public StampImportResult Finish(string? suggestedName) {
            try {
                // Paths is empty when no shape produced a fill or a stroke.
                if (Paths.Count == 0) {
                    return Fail("The file contains no shapes a stamp can use.");
                }

                // Each working path carries its own fill rule (EvenOdd or Winding). The union
                // turns them into one outline whose fill rule no longer matters once it is
                // reoriented.
                using var united = Union(Paths);                // overlapping shapes become one outline
                // The union's contours arrive in whatever direction the boolean operation left
                // them; OrientForNonZero rebuilds the path so that holes, found by nesting
                // parity, stay holes under a nonzero fill.
                using var oriented = OrientForNonZero(united);
                var bounds = oriented.TightBounds;
                if (oriented.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0) {
                    return Fail("The file contains no shapes with area (only lines without a stroke, or empty shapes).");
                }

                // Uniform scale into the 1000-unit box, keeping the artwork's aspect ratio.
                var scale = 1000f / Math.Max(bounds.Width, bounds.Height);
                var normalised = oriented;
                // SKMatrix.Concat(scale, translate) applies the translation first, so the
                // artwork's top-left corner moves to the origin before scaling. For bounds from x
                // 200 to 700 and y 50 to 300, the scale is 1000 / 500 = 2: x 200 maps to 0, x 700
                // maps to 1000, and y 300 maps to 500.
                normalised.Transform(SKMatrix.Concat(SKMatrix.CreateScale(scale, scale), SKMatrix.CreateTranslation(-bounds.Left, -bounds.Top)));

                // Artwork too fine to cover a single pixel of a coarse raster has no area.
                if (!CoversAnyPixel(normalised)) {
                    return Fail("The file contains no shapes with area (only lines without a stroke, or empty shapes).");
                }
                // The segment limit is checked on the final, normalised outline, after union and
                // reorientation.
                if (normalised.VerbCount > MaxSegments) {
                    return Fail($"The artwork is too detailed for a stamp ({normalised.VerbCount:N0} segments; the limit is {MaxSegments:N0}). Simplify it in your editor and import again.");
                }

                var data = Emit(normalised);
                var box = normalised.TightBounds;
                // The result's origin is always (0, 0) because of the translation, and the extent
                // is rounded the same way as the emitted numbers.
                var extent = new Extent(0, 0, Round(box.Width), Round(box.Height));
                return new StampImportResult {
                    Path = new OblaRo.Graphics.Geometry.Path(data, extent),
                    SuggestedName = suggestedName,
                    ShapesKept = Kept,
                    Dropped = _dropped.ToArray(),
                    Warnings = _warnings.ToArray(),
                };
            } finally {
                // Every working path is disposed whatever the outcome, including the glyph and
                // border paths handed over by FromText.
                foreach (var path in Paths) {
                    path.Dispose();
                }
                Paths.Clear();
            }
        }

        private StampImportResult Fail(string error) => new() {
            Error = error,
            ShapesKept = Kept,
            Dropped = _dropped.ToArray(),
            Warnings = _warnings.ToArray(),
        };

        /// <summary>
        /// Rebuilds <paramref name="source"/> with winding under which its contours paint as
        /// their nesting depth says (odd depth = hole), for a nonzero fill. Each contour is
        /// classified by how many of the others contain its start point, then added as it is
        /// or reversed.
        /// </summary>
        private static SKPath OrientForNonZero(SKPath source) {
            var contours = SplitContours(source);
            var result = new SKPath { FillType = SKPathFillType.Winding };
            try {
                for (var i = 0; i < contours.Count; i++) {
                    var (contour, start) = contours[i];
                    // The number of other contours containing a contour's start point gives its
                    // depth. An even depth is filled outline and an odd depth is a hole, as in the
                    // letter 'o'.
                    var parityContainers = 0;
                    for (var j = 0; j < contours.Count; j++) {
                        if (j != i && contours[j].Path.Contains(start.X, start.Y)) {
                            parityContainers++;
                        }
                    }
                    var counterClockwise = SignedArea(contour) > 0;
                    var outerFilled = parityContainers % 2 == 0;
                    // Filled contours run one way, holes the other.
                    if (counterClockwise == outerFilled) result.AddPath(contour, SKPathAddMode.Append);
                    else result.AddPathReverse(contour);
                }
                return result;
            } finally {
                foreach (var (probe, _) in contours) {
                    probe.Dispose();
                }
            }
        }

        /// <summary>Splits <paramref name="source"/> into standalone closed contours, each with
        /// its first point.</summary>
        private static List<(SKPath Path, SKPoint Start)> SplitContours(SKPath source) {
            var result = new List<(SKPath, SKPoint)>();
            SKPath? current = null;
            var start = SKPoint.Empty;
            using (var iterator = source.CreateRawIterator()) {
                var points = new SKPoint[4];
                while (iterator.Next(points) is var verb && verb != SKPathVerb.Done) {
                    switch (verb) {
                        case SKPathVerb.Move:
                            // A contour that reaches the next Move without a Close is closed
                            // anyway, so every piece has an area for the containment test.
                            if (current is not null) { current.Close(); result.Add((current, start)); }
                            current = new SKPath { FillType = SKPathFillType.Winding };
                            start = points[0];
                            current.MoveTo(points[0]);
                            break;
                        case SKPathVerb.Line: current?.LineTo(points[1]); break;
                        case SKPathVerb.Quad: current?.QuadTo(points[1], points[2]); break;
                        case SKPathVerb.Conic: current?.ConicTo(points[1], points[2], iterator.ConicWeight()); break;
                        case SKPathVerb.Cubic: current?.CubicTo(points[1], points[2], points[3]); break;
                        case SKPathVerb.Close:
                            if (current is not null) { current.Close(); result.Add((current, start)); current = null; }
                            break;
                    }
                }
                // A final contour without a Close is flushed here.
                if (current is not null) { current.Close(); result.Add((current, start)); }
            }
            return result;
        }

        /// <summary>Shoelace signed area of the walked outline (positive counterclockwise in
        /// this y-down space, visually clockwise — one fixed convention, whatever its name).</summary>
        private static float SignedArea(SKPath contour) {
            using var iterator = contour.CreateRawIterator();
            var points = Enumerable.Range(0, 4).Select(_ => SKPoint.Empty).ToArray();
            var vertices = new List<SKPoint>();
            while (iterator.Next(points) is var verb && verb != SKPathVerb.Done) {
                switch (verb) {
                    case SKPathVerb.Move: vertices.Add(points[0]); break;
                    case SKPathVerb.Line: vertices.Add(points[1]); break;
                    case SKPathVerb.Quad or SKPathVerb.Conic: vertices.Add(points[1]); vertices.Add(points[2]); break;
                    case SKPathVerb.Cubic: vertices.Add(points[1]); vertices.Add(points[2]); vertices.Add(points[3]); break;
                }
            }
            double sum = 0;
            for (var index = 0; index < vertices.Count; index++) {
                var current = vertices[index];
                // The index wraps around so the last vertex connects back to the first. Control
                // points stand in for the curve, which is enough to tell direction apart.
                var next = vertices[(index + 1) % vertices.Count];
                sum += (double)current.X * next.Y - (double)next.X * current.Y;
            }
            return (float)(sum / 2);
        }

        /// <summary>Rasterises the normalised outline onto a 128×128 grid and reports whether
        /// any pixel is covered.</summary>
        private static bool CoversAnyPixel(SKPath normalized) {
            using var bitmap = new SKBitmap(new SKImageInfo(128, 128, SKColorType.Alpha8, SKAlphaType.Premul));
            using var canvas = new SKCanvas(bitmap);
            canvas.Clear(SKColors.Transparent);
            // The 1000-unit box is drawn on 128 pixels, about 7.8 units per pixel. Antialiasing
            // lets even a thin sliver leave a non-zero alpha value.
            canvas.Scale(128f / 1000f);
            using var paint = new SKPaint { IsAntialias = true, Color = SKColors.Black, Style = SKPaintStyle.Fill };
            canvas.DrawPath(normalized, paint);
            var pixels = bitmap.GetPixelSpan();
            for (var index = 0; index < pixels.Length; index++) {
                if (pixels[index] != 0) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Overlapping shapes become one outline: the union of all collected
        /// paths.</summary>
        private static SKPath Union(List<SKPath> paths) {
            var simplified = new List<SKPath>(paths.Count);
            foreach (var path in paths) {
                // Each input is simplified first; where that fails, the shape goes in unchanged.
                var s = path.Simplify();
                // If simplification fails or comes back empty, the input is copied so that the
                // finally block can dispose every entry uniformly.
                if (s is null || s.IsEmpty) {
                    s?.Dispose();
                    s = new SKPath(path);
                }
                simplified.Add(s);
            }
            try {
                // A copy is made because the simplified inputs are all disposed in the finally
                // block.
                var result = new SKPath(simplified[0]);
                for (var index = 1; index < simplified.Count; index++) {
                    if (result.Op(simplified[index], SKPathOp.Union) is { } united) {
                        result.Dispose();
                        result = united;
                    } else {
                        // A failed union: appending the shape still draws it rather than
                        // losing it.
                        result.AddPath(simplified[index], SKPathAddMode.Append);
                    }
                }
                // The final simplify removes overlaps left behind by the appended fallback shapes.
                // When it fails, the unsimplified result is returned instead.
                var unified = result.Simplify();
                if (unified is null || unified.IsEmpty) {
                    unified?.Dispose();
                    return result;
                }
                result.Dispose();
                return unified;
            } finally {
                foreach (var s in simplified) {
                    s.Dispose();
                }
            }
        }
    }

    // ------------------------------------------------------------------
    // Presentation styling.
    // ------------------------------------------------------------------

    /// <summary>
    /// The SVG presentation subset a stamp can carry: paint, stroke geometry, fill rule and
    /// visibility. Inherited properties are copied down the tree; everything else reads as a
    /// fresh start.
    /// </summary>
    private sealed class Style {
        public string Fill = "black";          // SVG's initial fill paint
        public string Stroke = "none";
        public float StrokeWidth = 1f;
        public bool EvenOdd;
        public SKStrokeCap Cap = SKStrokeCap.Butt;
        public SKStrokeJoin Join = SKStrokeJoin.Miter;
        public float MiterLimit = 4f;
        public bool Dashed;
        public bool Hidden;                    // visibility: hidden|collapse
        public bool DisplayNone;               // display:none — the subtree is not rendered
        public bool HasClipOrMask;
        public bool HasFilter;
        public float FillOpacity = 1f;
        public float StrokeOpacity = 1f;
        public float Opacity = 1f;

        /// <summary>
        /// A new instance is returned on every call, so the default is never shared between visits.
        /// </summary>
        public static Style Default => new();
        /// <summary>
        /// A url(#…) paint counts as a fill. Only none and transparent, or an opacity of zero,
        /// remove it.
        /// </summary>
        public bool HasFill => !IsNone(Fill) && FillOpacity > 0 && Opacity > 0;
        public bool HasStroke => !IsNone(Stroke) && StrokeOpacity > 0 && Opacity > 0 && StrokeWidth > 0;

        private static bool IsNone(string paint) => paint.Equals("none", StringComparison.OrdinalIgnoreCase)
            || paint.Equals("transparent", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// display, opacity and the clip, mask and filter flags are not inherited, matching CSS.
        /// Every new element starts over with display shown and full group opacity.
        /// </summary>
        public Style Inherit() => new() {
            Fill = Fill, Stroke = Stroke, StrokeWidth = StrokeWidth, EvenOdd = EvenOdd,
            Cap = Cap, Join = Join, MiterLimit = MiterLimit, Dashed = Dashed, Hidden = Hidden,
            FillOpacity = FillOpacity, StrokeOpacity = StrokeOpacity,
        };

        private static readonly HashSet<string> Properties = new(StringComparer.Ordinal) {
            "fill", "stroke", "stroke-width", "fill-rule", "stroke-linecap", "stroke-linejoin",
            "stroke-miterlimit", "stroke-dasharray", "display", "visibility", "opacity",
            "fill-opacity", "stroke-opacity", "clip-path", "mask", "filter",
        };

        public static bool IsStyleProperty(string name) => Properties.Contains(name);

        public void Apply(string property, string value) {
            value = value.Trim();
            // Returning early keeps whatever value was copied down from the parent.
            if (value.Equals("inherit", StringComparison.OrdinalIgnoreCase)) {
                return;                        // the inherited value already copied down stands
            }
            switch (property) {
                case "fill": Fill = value; break;
                case "stroke": Stroke = value; break;
                // A width that cannot be read keeps the value already in effect.
                case "stroke-width" when ParseLength(value) is { } w: StrokeWidth = w; break;
                case "fill-rule": EvenOdd = value.Equals("evenodd", StringComparison.OrdinalIgnoreCase); break;
                case "stroke-linecap":
                    Cap = value.ToLowerInvariant() switch {
                        "round" => SKStrokeCap.Round,
                        "square" => SKStrokeCap.Square,
                        _ => SKStrokeCap.Butt,
                    };
                    break;
                case "stroke-linejoin":
                    Join = value.ToLowerInvariant() switch {
                        "round" => SKStrokeJoin.Round,
                        "bevel" => SKStrokeJoin.Bevel,
                        _ => SKStrokeJoin.Miter,
                    };
                    break;
                // A miter limit that cannot be read also keeps the value already in effect.
                case "stroke-miterlimit" when ParseNumber(value) is { } m: MiterLimit = m; break;
                case "stroke-dasharray": Dashed = !value.Equals("none", StringComparison.OrdinalIgnoreCase); break;
                case "display": DisplayNone = value.Equals("none", StringComparison.OrdinalIgnoreCase); break;
                case "visibility": Hidden = value.Equals("hidden", StringComparison.OrdinalIgnoreCase)
                    || value.Equals("collapse", StringComparison.OrdinalIgnoreCase); break;
                // An opacity that cannot be read resets to fully opaque, not to the inherited
                // value.
                case "opacity": Opacity = ParseNumber(value) ?? 1f; break;
                case "fill-opacity": FillOpacity = ParseNumber(value) ?? 1f; break;
                case "stroke-opacity": StrokeOpacity = ParseNumber(value) ?? 1f; break;
                // These flags only ever turn on. A later "none" does not clear an earlier clip or
                // mask.
                case "mask" or "clip-path": HasClipOrMask |= !value.Equals("none", StringComparison.OrdinalIgnoreCase); break;
                case "filter": HasFilter |= !value.Equals("none", StringComparison.OrdinalIgnoreCase); break;
            }
        }
    }
}
