namespace OblaRo.Controls.Composition;

/// <summary>
/// The axis a resize cursor's arrows point along; <see cref="All"/> is the four-way move cursor.
/// </summary>
public enum ResizeCursorDirection
{
    Horizontal,
    Vertical,
    DiagonalNwSe,
    DiagonalNeSw,
    All,
}
