using System.Globalization;
using OblaRo.Spatial;

namespace OblaRo.Plugins;

/// <summary>
/// The options a script gives for rendering an image.
///
/// A picture is sized by its <b>height</b> in pixels and <b>aspect</b> ratio, or, for a page of a
/// PDF, by a <b>dpi</b> that sizes the page to that resolution. With <c>cropToContent</c> left on,
/// the picture follows the shape of what is shown and is fitted into the canvas those settings
/// make. With <c>cropToContent</c> switched off, the picture is the canvas itself and the content
/// sits in the middle of it. A <c>width</c> scales the content to fit that many pixels across,
/// and together with a <c>height</c> into that box.
/// </summary>
public sealed record PluginImageOptions
{
    /// <summary>The result of giving no options at all.</summary>
    public static readonly PluginImageOptions Default = new();

    public const int DefaultHeight = 1080;

    /// <summary>The smallest width or height, in pixels.</summary>
    public const int MinDimension = 16;

    /// <summary>The largest width or height, in pixels.</summary>
    public const int MaxDimension = 6600;

    /// <summary>The smallest resolution a <see cref="Dpi"/> can be, in dots per inch.</summary>
    public const double MinDpi = 24;

    /// <summary>The largest resolution a <see cref="Dpi"/> can be, in dots per inch.</summary>
    public const double MaxDpi = 600;

    /// <summary>PNG, the default — it keeps the alpha channel.</summary>
    public const string FormatPng = "png";

    /// <summary>JPEG — smaller, but carries no alpha, so it is composited onto white.</summary>
    public const string FormatJpeg = "jpeg";

    /// <summary>The default JPEG quality, 1 to 100.</summary>
    public const int DefaultQuality = 85;

    /// <summary>The width of the picture, in pixels — clamped to <see cref="MinDimension"/> and
    /// <see cref="MaxDimension"/>. When <see cref="Height"/> is given too and content is not
    /// cropped, the picture takes the aspect the two make.</summary>
    public int? Width { get; init; }

    /// <summary>
    /// The height of the picture, in pixels — clamped to <see cref="MinDimension"/> and
    /// <see cref="MaxDimension"/>.
    /// </summary>
    public int? Height { get; init; }

    /// <summary>
    /// Dots per inch for a page of a PDF. Clamped to <see cref="MinDpi"/>–<see cref="MaxDpi"/>,
    /// and it cannot be given with <see cref="Width"/> or <see cref="Height"/>.
    /// </summary>
    public double? Dpi { get; init; }

    /// <summary>
    /// On a case <see cref="Document"/>, the page of its file to render.
    /// </summary>
    public int? Page { get; init; }

    /// <summary>
    /// Whether the picture follows the shape of its content — <b>default on</b>. Off, the size the
    /// picture is rendered at follows the options rather than the content, and the content sits
    /// letter-boxed in the middle of it.
    /// </summary>
    public bool CropToContent { get; init; } = true;

    /// <summary>
    /// The <c>W:H</c> ratio of the picture — a number, or a string like <c>"16:9"</c> — which,
    /// against <see cref="Height"/>, is what decides the size. With neither given the picture is
    /// 16:9 at <see cref="DefaultHeight"/>.
    /// </summary>
    public Aspect? Aspect { get; init; }

    /// <summary><see cref="FormatPng"/> (the default) or <see cref="FormatJpeg"/>.</summary>
    public string Format { get; init; } = FormatPng;

    /// <summary>The JPEG quality, 1 to 100; ignored for PNG.</summary>
    public int Quality { get; init; } = DefaultQuality;

    /// <summary>The options in a script's JSON object form — <c>{ width: 1920, height: 1080, dpi: 200, page: 1, cropToContent: true, aspect: "16:9", format: "jpeg", quality: 85 }</c>.</summary>
    /// <exception cref="ArgumentException">An option is misnamed or has a bad value — a mistake in
    /// the script, so the script sees it rather than a default being silently used.</exception>
    public static PluginImageOptions Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Default;

        using var document = System.Text.Json.JsonDocument.Parse(json);
        // A JSON null at the root counts the same as giving no options.
        if (document.RootElement.ValueKind is System.Text.Json.JsonValueKind.Undefined or System.Text.Json.JsonValueKind.Null)
            return Default;
        if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
            throw new ArgumentException("The render options must be an object, e.g. { height: 1080 }.");

        var options = Default;
        foreach (var property in document.RootElement.EnumerateObject())
        {
            var value = property.Value;
            // A null value leaves that option at its default rather than being rejected.
            if (value.ValueKind == System.Text.Json.JsonValueKind.Null)
                continue;

            // Each option is applied to a copy of the record, so a later duplicate key replaces an
            // earlier one.
            options = property.Name switch
            {
                "width" => options with { Width = Pixels(value, "width") },
                "height" => options with { Height = Pixels(value, "height") },
                "dpi" => options with { Dpi = Math.Clamp(Number(value, "dpi"), MinDpi, MaxDpi) },
                "page" => options with { Page = (int)Math.Round(Number(value, "page")) },
                "cropToContent" => options with
                {
                    CropToContent = value.ValueKind switch
                    {
                        System.Text.Json.JsonValueKind.True => true,
                        System.Text.Json.JsonValueKind.False => false,
                        _ => throw new ArgumentException("cropToContent must be true or false."),
                    },
                },
                "aspect" => options with { Aspect = ParseAspect(value) },
                "format" when value.ValueKind == System.Text.Json.JsonValueKind.String
                              && string.Equals(value.GetString(), FormatPng, StringComparison.OrdinalIgnoreCase)
                    => options with { Format = FormatPng },
                "format" when value.ValueKind == System.Text.Json.JsonValueKind.String
                              && (string.Equals(value.GetString(), FormatJpeg, StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(value.GetString(), "jpg", StringComparison.OrdinalIgnoreCase))
                    => options with { Format = FormatJpeg },
                "format" => throw new ArgumentException("format must be 'png' or 'jpeg'."),
                "quality" => options with { Quality = Math.Clamp((int)Math.Round(Number(value, "quality")), 1, 100) },
                var name => throw new ArgumentException($"Unknown render option '{name}'. The options are width, height, dpi, page, cropToContent, aspect, format and quality."),
            };
        }

        // The check runs after every property is read, so the order of the keys does not matter.
        if (options.Dpi != null && (options.Width != null || options.Height != null))
            throw new ArgumentException("Give a size as dpi or as width/height, not both.");

        return options;
    }

    private static double Number(System.Text.Json.JsonElement value, string name)
    {
        // Zero, negative, non-finite and non-number values are all rejected here. Because of this,
        // page, quality and the sizes can never come from a value below 1 before they are rounded.
        if (value.ValueKind != System.Text.Json.JsonValueKind.Number || !value.TryGetDouble(out var number)
            || !double.IsFinite(number) || number <= 0)
        {
            throw new ArgumentException($"{name} must be a positive number.");
        }
        return number;
    }

    private static int Pixels(System.Text.Json.JsonElement value, string name) =>
        (int)Math.Clamp(Math.Round(Number(value, name)), MinDimension, MaxDimension);

    private static Aspect ParseAspect(System.Text.Json.JsonElement value)
    {
        if (value.ValueKind == System.Text.Json.JsonValueKind.Number)
            return new Aspect((float)Math.Clamp(Number(value, "aspect"), 0.1, 10));

        // A string that is not in the shape of two numbers, or a value that is neither a string
        // nor a number, falls through to the exception below.
        var parts = value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString()!.Split(':', 'x', 'X', '/')
            : [];
        if (parts.Length == 2
            && float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var wide)
            && float.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var high)
            && wide > 0 && high > 0)
        {
            // The ratio is kept between 0.1 and 10, the same range as the numeric form.
            return new Aspect((float)Math.Clamp(wide / high, 0.1, 10));
        }
        throw new ArgumentException("aspect must be a ratio (1.7778) or a string like '16:9'.");
    }

    /// <summary>
    /// The canvas's height and aspect: the aspect given, else the one width and height make when
    /// content is not cropped, else 16:9; the height given, else one derived from the width, else
    /// the default.
    /// </summary>
    internal (int Height, Aspect Aspect) Canvas()
    {
        // Width and height set the aspect only when the content is not cropped. When it is cropped
        // they act as a fitting box instead, as shown in ContentSize.
        var aspect = Aspect ?? (!CropToContent && Width is not null && Height is not null
            ? new Aspect(Width.Value, Height.Value)
            : Spatial.Aspect.Ratio16x9);
        // With only a width, the height follows from it and the aspect: a width of 1920 at 16:9
        // gives a height of 1080. The result is clamped again, so a width of 16 at 16:9 gives 9
        // and is raised to the minimum of 16.
        var height = Height ?? (Width is { } width ? (int)Math.Round(width / aspect.Ratio) : DefaultHeight);
        return (Math.Clamp(height, MinDimension, MaxDimension), aspect);
    }

    /// <summary>
    /// The pixel size of a picture of content with the given aspect, fitted into the canvas — or,
    /// with a <see cref="Dpi"/>, the size of the page, <paramref name="pointSize"/>, at that
    /// resolution. Scaled down so neither side exceeds <see cref="MaxDimension"/>.
    /// </summary>
    internal SizeI ContentSize(double contentAspect, Size? pointSize = null)
    {
        double width, height;
        if (Dpi is { } dpi)
        {
            var size = pointSize ?? throw new ArgumentException("dpi applies to the pages of a PDF — give this record's size as width or height.");
            // A PDF point is 1/72 inch, so a 612×792 point page at 150 dpi comes out 1275×1650
            // pixels.
            width = size.Width / 72.0 * dpi;
            height = size.Height / 72.0 * dpi;
        }
        else
        {
            var (canvasHeight, aspect) = Canvas();
            // Content narrower than the canvas fills the canvas's height, and wider content fills
            // its width. On a 1080-high 16:9 canvas, a 0.75 page comes out 810×1080 and a 2.0
            // still comes out 1920×960.
            if (contentAspect <= aspect.Ratio)
            {
                height = canvasHeight;
                width = height * contentAspect;
            }
            else
            {
                width = canvasHeight * aspect.Ratio;
                height = width / contentAspect;
            }
            if (Width is { } boxWide)
            {
                // The content is scaled, up or down, to the largest size that fits the width box
                // and, when there is one, the height box. Without a height box only the width
                // decides, because double.MaxValue never wins the Min.
                var fit = Math.Min(boxWide / width, Height is { } boxHigh ? boxHigh / height : double.MaxValue);
                width *= fit;
                height *= fit;
            }
        }

        // The scale never rises above 1, so this step only shrinks. Both sides shrink together,
        // which keeps the shape: 600 dpi on a 612×792 page gives 5100×6600 and is left as it is.
        var scale = Math.Min(1, (double)MaxDimension / Math.Max(width, height));
        return new SizeI(
            Math.Max(1, (int)Math.Round(width * scale)),
            Math.Max(1, (int)Math.Round(height * scale)));
    }
}
