using System.Globalization;
using System.Text;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Spatial;
using OblaRo.Settings;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// Builds the text keys that identify what a designation renders. A changed key means the designation must be rendered
/// again.
/// </summary>
public static class DesignationSceneSignature
{
    /// <summary>
    /// The renderer-relevant shape of a designation. The key covers:
    /// <list type="bullet">
    ///   <item>the time range, playback rate, video and scroll flags, and highlighter;</item>
    ///   <item>the edited lines;</item>
    ///   <item>each link's id, start, attachment and flags;</item>
    ///   <item>the saved video zoom, when a file manager is given.</item>
    /// </list>
    /// </summary>
    public static string Compute(Designation designation, IFileManager fileManager)
    {
        var key = new StringBuilder();
        var attributes = designation.Attributes;
        var timeRange = designation.TimeRange;
        // Ticks keep the full time precision, and the separators keep adjacent numbers from
        // running together.
        key.Append(timeRange.Begin.Ticks).Append('-').Append(timeRange.End.Ticks).Append('|');
        // Invariant culture keeps the rate's decimal separator the same on every machine, so keys
        // compare equal across locales; a missing attributes object keys as rate 1 with flags off.
        key.Append((attributes?.PlaybackRate ?? 1f).ToString(CultureInfo.InvariantCulture))
            .Append('|').Append(attributes?.HideVideo == true ? 'H' : 'h').Append(attributes?.ScrollText == true ? 'T' : 't')
            .Append('|').Append(designation.Limit?.HighlighterId ?? 0)
            .Append('|').Append(HashEditedLines(attributes?.EditedLines));
        // Links are keyed in child order, so reordering links changes the key.
        foreach (var link in ((IHasReadOnly<Link>)designation.Children).ReadOnly) {
            var linkAttributes = link.Attributes;
            key.Append('|').Append(link.AutoId)
                .Append(':').Append(link.StartTime.Ticks)
                .Append(':').Append(link.Attachment?.DatabaseId)
                .Append(':').Append(linkAttributes?.Unlink == true ? 'U' : '-')
                .Append(linkAttributes?.HideVideo == true ? 'V' : '-')
                .Append(linkAttributes?.HideText == true ? 'X' : '-')
                .Append(linkAttributes?.IsSplitScreen == true ? 'S' : '-');
        }
        // The saved video zoom: two designations on one file differ only by it, so it keys the frame.
        if (fileManager is not null) {
            // The zoom section appears only with a file manager, so keys built with and without
            // one never match.
            key.Append("|Z:");
            if (DesignationVideoZoom.TryReadSavedZoom(designation, fileManager, out var zoom)) AppendExtent(key, zoom);
            else key.Append('0');
        }
        return key.ToString();
    }

    /// <summary>
    /// The key for the edited lines, which is <c>"0"</c> when there are none.
    /// <para>Otherwise it is the line count, then a 32-bit FNV-1a hash over each line's page-line number, prefix and
    /// text, with each field ended by a separator byte.</para>
    /// </summary>
    public static string HashEditedLines(IReadOnlyList<TranscriptLine> lines)
    {
        // Null and empty lists share the key "0".
        if (lines is null || lines.Count == 0) return "0";
        // FNV-1a 32-bit offset basis; the multiplier below is the FNV prime, and the arithmetic
        // wraps in unchecked uint.
        var hash = 2166136261u;
        foreach (var line in lines) {
            Fold(line.PageLine.PgLn.ToString(CultureInfo.InvariantCulture));
            Fold(line.Prefix);
            Fold(line.Text);
        }
        // The count prefix separates lists whose hashes collide but whose lengths differ; the hash
        // is fixed at eight hex digits.
        return lines.Count.ToString(CultureInfo.InvariantCulture) + ":" + hash.ToString("x8");

        void Fold(string s)
        {
            // A null field hashes like an empty one, so the two are indistinguishable.
            var text = s ?? string.Empty;
            for (var i = 0; i < text.Length; i++)
                hash = (hash ^ text[i]) * 16777619u;
            // The terminator byte after each field keeps "ab"+"c" and "a"+"bc" from folding to the
            // same hash.
            hash = (hash ^ 31u) * 16777619u;
        }
    }

    /// <summary>
    ///   The renderer-relevant slice of the designation settings.
    ///   <para>It covers the video position and size, the begin-playback, document-link and split-screen toggles, and
    ///   the <see cref="ScrollingTextSettings"/> of both bands.</para>
    ///   <para>The band settings include layout, timing, padding, text styles and background colours.</para>
    /// </summary>
    public static string ComputeSettings(DesignationSettings designations, ScrollingTextSettings transcriptText)
    {
        var settings = new StringBuilder();
        settings.Append((int)designations.VideoPosition).Append('|').Append((int)designations.VideoSize).Append('|')
            .Append(designations.BeginPlaybackWhenPresenting ? 'B' : 'b')
            .Append(designations.EnableDocumentLinks ? 'L' : 'l')
            .Append(designations.UseSplitScreenForDynamicLinks ? 'S' : 's');
        // Both bands' styling folds in.
        settings.Append("|band:");
        // Each band is tagged so equal styling in the two bands cannot shift into each other.
        AppendScrollingText(settings, designations.ScrollingTextSettings);
        settings.Append("|text:");
        AppendScrollingText(settings, transcriptText);
        return settings.ToString();
    }

    private static void AppendScrollingText(StringBuilder settings, ScrollingTextSettings s)
    {
        settings.Append(s.IsVisible ? 'V' : 'v').Append(s.UseHighlighterColor ? 'H' : 'h')
            .Append(s.ShowAdjacentDesignationText ? 'A' : 'a').Append(s.UseSmoothScrolling ? 'M' : 'm')
            .Append(s.IncludePageLines ? 'P' : 'p')
            .Append('|').Append(s.LineCount).Append('|').Append(s.EmphasizedLineCount).Append('|')
            .Append(s.LineSpacing.ToString(CultureInfo.InvariantCulture)).Append('|')
            .Append((int)s.Position).Append('|').Append((int)s.CurrentLinePosition).Append('|')
            .Append(s.LineTransitionDuration.Ticks).Append('|').Append(s.LineTransitionOffset.Ticks).Append('|')
            .Append(s.PageLineGapWidth.ToString(CultureInfo.InvariantCulture)).Append('|')
            .Append(s.ScrollingTextStepSize.ToString(CultureInfo.InvariantCulture)).Append('|')
            .Append(s.SpeakerOutdent.ToString(CultureInfo.InvariantCulture)).Append('|');
        AppendThickness(settings, s.Padding);
        settings.Append('|');
        AppendTextStyle(settings, s.TextStyle);
        settings.Append('|');
        AppendTextStyle(settings, s.EmphasizedTextStyle);
        // Only the fill's predominant colour is keyed, and a missing fill keys as 0.
        settings.Append('|').Append(s.BackgroundFill?.PredominantColor?.Argb ?? 0)
            .Append('|').Append(s.EmphasizedBackgroundFill?.PredominantColor?.Argb ?? 0);
    }

    private static void AppendTextStyle(StringBuilder settings, TextStyle style)
    {
        var format = style.Format;
        // Colour, family, size, weight and italic are the only style parts in the key.
        settings.Append(style.Fill?.PredominantColor?.Argb ?? 0).Append(':').Append(format.FontFamily).Append(':')
            .Append(format.FontSize.ToString(CultureInfo.InvariantCulture)).Append(':').Append((int)format.Weight)
            .Append(format.IsItalic ? 'I' : 'i');
    }

    private static void AppendThickness(StringBuilder settings, Thickness t)
    {
        settings.Append(t.Left.ToString(CultureInfo.InvariantCulture)).Append(',')
            .Append(t.Top.ToString(CultureInfo.InvariantCulture)).Append(',')
            .Append(t.Right.ToString(CultureInfo.InvariantCulture)).Append(',')
            .Append(t.Bottom.ToString(CultureInfo.InvariantCulture));
    }

    // Round-trip ("R") formatting, so that distinct zooms never share a key.
    private static void AppendExtent(StringBuilder sb, Extent e) =>
        sb.Append(e.Left.ToString("R", CultureInfo.InvariantCulture)).Append(',')
            .Append(e.Top.ToString("R", CultureInfo.InvariantCulture)).Append(',')
            .Append(e.Width.ToString("R", CultureInfo.InvariantCulture)).Append(',')
            .Append(e.Height.ToString("R", CultureInfo.InvariantCulture));
}
