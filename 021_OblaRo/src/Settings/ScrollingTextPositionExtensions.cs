/*
 * Extension methods on ScrollingTextPosition that treat only Left and Right as beside positions
 * and derive defaults from that: beside gives 6 lines at font size 25, any other position gives 3
 * lines at 40.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Collections;
using OblaRo.Graphics;
using OblaRo.Graphics.Interaction;

namespace OblaRo.Settings;

public static class ScrollingTextPositionExtensions
{
    public const float SideVideoWidth = 480.0f;

    public static bool IsBeside(this ScrollingTextPosition position)
    {
        return position is ScrollingTextPosition.Left or ScrollingTextPosition.Right;
    }

    public static int DefaultLineCount(this ScrollingTextPosition position)
    {
        return position.IsBeside() ? 6 : 3;
    }

    public static float DefaultFontSize(this ScrollingTextPosition position)
    {
        return position.IsBeside() ? 25.0f : 40.0f;
    }
}
