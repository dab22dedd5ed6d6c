using OblaRo.Graphics;
using static OblaRo.Graphics.Layout;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// Geometry helpers for the designation renderer's root layout. They cover the scrolling-text band, the video area
/// beside it, nested areas, and re-expressing an area laid out in one band within another band.
/// </summary>
internal static class DesignationLayouts
{
    /// <summary>
    ///   The design model's page height, in points. <see cref="TextFraction"/> divides by it.
    /// </summary>
    public const float ModelHeight = 792f;

    /// <summary>
    ///   The video's width beside a side text band, in units of root height.
    /// </summary>
    public static readonly float SideVideoWidth = 0.6060606f;

    /// <summary>
    ///   The largest scrolling-text indent.
    /// </summary>
    public const float ScrollingTextMaxIndent = 108f;

    /// <summary>
    ///   The scrolling-text band's fraction of root height. This is the lines' height plus the vertical padding over
    ///   <see cref="ModelHeight"/>, clamped to <c>[0.08, 0.4]</c>. At least one line is counted.
    /// </summary>
    public static float TextFraction(float lineHeight, int lineCount, float paddingTop, float paddingBottom)
    {
        // A zero or negative line count still reserves one line, so an empty band never collapses
        // below one line of height.
        var contentLines = Math.Max(1, lineCount);
        // Worked number: 20-point lines, 3 lines and 12 points of padding each side give (60 + 24)
        // / 792, about 0.106, inside the clamp.
        var unclamped = (lineHeight * contentLines + paddingTop + paddingBottom) / ModelHeight;
        // The clamp keeps the band between 8% and 40% of root height whatever the font or line
        // count.
        return Math.Clamp(unclamped, 0.08f, 0.4f);
    }
    /// <summary>
    ///   The estimated height of one text line, in points, at <paramref name="fontSize"/> and
    ///   <paramref name="lineSpacing"/>.
    /// </summary>
    public static float LineHeight(float fontSize, float lineSpacing) => fontSize * lineSpacing * 1.29f;

    /// <summary>
    ///   The band's <see cref="Anchored"/> geometry for a text position and a band fraction.
    ///   <para>Above puts <paramref name="textFraction"/> of the height at the top. Any other position that is not a
    ///   side puts it at the bottom.</para>
    ///   <para>A side band spans the root's full height and leaves <see cref="SideVideoWidth"/> root heights of width
    ///   for the video.</para>
    /// </summary>
    public static Anchored BandArea(ScrollingTextPosition position, float textFraction) => position switch
    {
        ScrollingTextPosition.Above => new(new(0f, 0f, 1f, textFraction)),
        ScrollingTextPosition.Left => new(new(0f, 0f, 1f, 1f), RootHeightOffsets: new(0f, 0f, -SideVideoWidth, 0f)),
        ScrollingTextPosition.Right => new(new(0f, 0f, 1f, 1f), RootHeightOffsets: new(SideVideoWidth, 0f, -SideVideoWidth, 0f)),
        _ => new(new(0f, 1f - textFraction, 1f, textFraction)),
    };

    /// <summary>
    ///   The area a band leaves for the video. This is the remainder of the root along the axis the band does not span
    ///   fully. The result is <see cref="Anchored.Full"/> when the band spans both axes or neither.
    /// </summary>
    public static Anchored ContentAreaBeside(Anchored bandArea)
    {
        var bounds = bandArea.NormalizedBounds;
        var rootOffsets = bandArea.RootHeightOffsets;
        var atLeft = bounds.X == 0f && rootOffsets.X == 0f && bounds.Width == 1f && rootOffsets.Width == 0f;
        var atTop = bounds.Y == 0f && rootOffsets.Y == 0f && bounds.Height == 1f && rootOffsets.Height == 0f;
        // Equal flags mean the band covers the whole root or only part of both axes, so no single
        // remainder exists and the video takes the full root.
        if (atLeft == atTop) return Anchored.Full;
        float sizeFrac, sizeRoot, posFrac, posRoot;
        // The axis the band does not span fully is the one that is split, so its size and position
        // are read here.
        if (!atLeft) (sizeFrac, sizeRoot, posFrac, posRoot) = (bounds.Width, rootOffsets.Width, bounds.X, rootOffsets.X);
        else (sizeFrac, sizeRoot, posFrac, posRoot) = (bounds.Height, rootOffsets.Height, bounds.Y, rootOffsets.Y);
        float remFrac, remRoot;
        // A band starting at the origin leaves the remainder after it. A worked number: a top band
        // of 0.2 leaves a video at 0.2 with height 0.8, and root offsets are negated to match.
        if (posFrac == 0f && posRoot == 0f) (posFrac, posRoot, remFrac, remRoot) = (sizeFrac, sizeRoot, 1f - sizeFrac, -sizeRoot);
        else (posFrac, posRoot, remFrac, remRoot) = (0f, 0f, posFrac, posRoot);
        // The remainder is returned in the same split axis, with the other axis left at full span.
        if (!atLeft) return new(new(posFrac, 0f, remFrac, 1f), RootHeightOffsets: new(posRoot, 0f, remRoot, 0f));
        return new(new(0f, posFrac, 1f, remFrac), RootHeightOffsets: new(0f, posRoot, 0f, remRoot));
    }

    /// <summary>The child area <paramref name="fraction"/> of <paramref name="area"/>.</summary>
    public static Anchored Sub(Anchored area, Extent fraction)
    {
        var bounds = area.NormalizedBounds;
        var rootOffsets = area.RootHeightOffsets;
        // Normalized terms scale by the parent's normalized size, so a half-width child of a
        // 0.6-wide area is 0.3 wide.
        var fractionExtents = new Extent(
            bounds.X + fraction.X * bounds.Width,
            bounds.Y + fraction.Y * bounds.Height,
            fraction.Width * bounds.Width,
            fraction.Height * bounds.Height);
        // Root-height terms scale the same way, by the parent's root-height size, so both
        // components of a mixed area stay consistent.
        var rootExtents = new RootHeightTerms(
            rootOffsets.X + fraction.X * rootOffsets.Width,
            rootOffsets.Y + fraction.Y * rootOffsets.Height,
            fraction.Width * rootOffsets.Width,
            fraction.Height * rootOffsets.Height);
        return new(fractionExtents, RootHeightOffsets: rootExtents);
    }

    /// <summary>
    ///   Re-expresses <paramref name="layout"/>, authored in band <paramref name="from"/>, within band
    ///   <paramref name="to"/>. Its position and size relative to the band are kept.
    ///   <para>Each axis is measured by the normalized terms of <paramref name="from"/>. When those are zero, the root
    ///   terms are used instead, and when both are zero the axis maps to zero.</para>
    ///   <para>When the bands are equal, <paramref name="layout"/> is returned unchanged.</para>
    /// </summary>
    public static Anchored Remap(Anchored layout, Anchored from, Anchored to)
    {
        // Returning early keeps the layout's values bit-for-bit and skips the divisions below.
        if (from.Equals(to)) return layout;
        var bounds = layout.NormalizedBounds;
        var rootOffsets = layout.RootHeightOffsets;
        var fromBounds = from.NormalizedBounds;
        var fromRootOffsets = from.RootHeightOffsets;
        // The layout is first turned into fractions of the source band, then placed into the
        // target band by Sub.
        var fractionExtents = new Extent(
            Position(bounds.X, rootOffsets.X, fromBounds.X, fromRootOffsets.X, fromBounds.Width, fromRootOffsets.Width),
            Position(bounds.Y, rootOffsets.Y, fromBounds.Y, fromRootOffsets.Y, fromBounds.Height, fromRootOffsets.Height),
            Size(bounds.Width, rootOffsets.Width, fromBounds.Width, fromRootOffsets.Width),
            Size(bounds.Height, rootOffsets.Height, fromBounds.Height, fromRootOffsets.Height));
        return Sub(to, fractionExtents);

        // Normalized terms win when the source band has a normalized size, because a band's size
        // may be expressed purely in root-height terms; a zero size on both maps to zero instead
        // of dividing by zero.
        static float Position(float posN, float posO, float fromPosN, float fromPosO, float fromSizeN, float fromSizeO) =>
            fromSizeN == 0f ? (fromSizeO == 0f ? 0f : (posO - fromPosO) / fromSizeO) : (posN - fromPosN) / fromSizeN;

        static float Size(float sizeN, float sizeO, float fromSizeN, float fromSizeO) =>
            fromSizeN == 0f ? (fromSizeO == 0f ? 0f : sizeO / fromSizeO) : sizeN / fromSizeN;
    }

    /// <summary>
    ///   The content area of a split-screen link, which is the part of the root opposite the video.
    ///   <para>With a side text band, it is the part above or below the video. Otherwise it is the part left or right
    ///   of the video.</para>
    ///   <para>The result is <c>null</c> when the video is invisible or its position has no such side.</para>
    /// </summary>
    public static Anchored? LinkSplitLayout(DesignationSettings settings)
    {
        // An invisible video leaves no opposite piece.
        if (settings.VideoSize == VideoSizePreset.Invisible) return null;
        var videoFraction = settings.VideoSize.ToScaleFactor();
        var videoNormalizedOffset = settings.VideoPosition.ToNormalizedOffset(settings.VideoSize);
        if (settings.ScrollingTextSettings.Position.IsBeside())
        {
            // With a side band, a top video leaves the strip below it: its offset plus its size up
            // to the bottom edge.
            if (settings.VideoPosition.IsTop()) return new(new(0f, videoNormalizedOffset.Y + videoFraction, 1f, 1f - videoNormalizedOffset.Y - videoFraction));
            // A bottom video leaves the strip from the top down to where the video begins.
            if (settings.VideoPosition.IsBottom()) return new(new(0f, 0f, 1f, videoNormalizedOffset.Y));
            // A side band with a video neither at top nor bottom has no vertical piece to offer.
            return null;
        }
        // Right video: the opposite piece is left of the video.
        if (settings.VideoPosition.IsRight()) return new(new(0f, 0f, videoNormalizedOffset.X, 1f));
        // Left video: the opposite piece is right of the video.
        if (settings.VideoPosition.IsLeft()) return new(new(videoNormalizedOffset.X + videoFraction, 0f, 1f - videoNormalizedOffset.X - videoFraction, 1f));
        // A centred video has neither a left nor a right piece.
        return null;
    }
}
