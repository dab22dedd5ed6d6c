#nullable enable
using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Graphics;

/// <summary>
/// Pair of decorations that can be attached to line endpoints.
/// </summary>
/// <param name="Head">Decoration to apply at the head (start) of the line</param>
/// <param name="Tail">Decoration to apply at the tail (end) of the line</param>
public sealed record LineDecorations(LineDecoration? Head, LineDecoration? Tail)
{
    /// <summary>
    /// Gets a <see cref="LineDecorations"/> instance with no decorations.
    /// </summary>
    public static LineDecorations None { get; } = new(Head: null, Tail: null);
}
