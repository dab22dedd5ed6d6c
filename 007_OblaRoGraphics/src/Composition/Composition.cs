/*
 * An immutable record bundling everything needed to render one frame state: a root visual,
 * animation tracks, an optional media clock driver key, prefetch hints, navigation hints,
 * per-visual media display info and a pane lock flag. Every member except Root defaults to empty,
 * null or false.
 */
using System.Collections.Immutable;
using OblaRo.Graphics.Animation;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Media.Prefetch;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// A complete graphics composition that can be rendered into a surface.
/// </summary>
public sealed record Composition
{
    /// <summary>
    /// This initializer runs for each instance built without an explicit Root, so each such
    /// instance calls Id&lt;Visual&gt;.NextId(). Empty holds the one root created when it was
    /// built.
    /// </summary>
    public Visual Root { get; init; } = new Visual
    {
        Id = Id<Visual>.NextId(),
        Key = SemanticKey.CreateRoot(),
        Layout = Layout.Root.Instance
    };

    public ImmutableArray<Track> Tracks { get; init; } = ImmutableArray<Track>.Empty;

    public SemanticKey? MediaClockDriver { get; init; }

    public ImmutableArray<PrefetchHint> PrefetchHints { get; init; } = ImmutableArray<PrefetchHint>.Empty;

    public NavigationHints NavigationHints { get; init; } = NavigationHints.Empty;

    public ImmutableDictionary<Id<Visual>, MediaDisplayInfo> ItemDisplayInfo { get; init; } =
        ImmutableDictionary<Id<Visual>, MediaDisplayInfo>.Empty;

    public bool IsPaneContentLocked { get; init; }

    public static Composition Empty { get; } = new();
}
