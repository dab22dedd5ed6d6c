using OblaRo.Graphics.Animation;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Media.Prefetch;
using System.Collections.Immutable;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// Construction of cross-scene transition layers. The adapter builds a
/// transition and asks here to express it as ordinary composition content:
/// a child of the incoming root, played as a one-shot track. The layers
/// border the scene structure — they are never part of it.
/// </summary>
public static class SceneTransitions
{
    /// <summary>
    /// The key head of a freeze-frame snapshot layer, stamped by
    /// <see cref="WithSnapshotHandoff"/>.
    /// </summary>
    public const string SnapshotKeyHead = "scene-snapshot";

    /// <summary>
    /// The key head of an outgoing-scene fade layer, stamped by
    /// <see cref="WithOutgoingLayers"/>.
    /// </summary>
    public const string OutgoingKeyHead = "scene-outgoing";

    /// <summary>
    /// Whether a child key marks the chord-owned freeze-frame snapshot.
    /// </summary>
    public static bool IsSceneSnapshot(this SemanticKey key) =>
        key.Head == SnapshotKeyHead;

    /// <summary>
    /// The clock time a media clock begins at, under the authored
    /// end-position convention: absent means play to the end, which is
    /// position zero.
    /// </summary>
    public static TimeSpan GetClockBegin(SceneClock clock) =>
        clock is SceneClock.Media media &&
        media.EndPosition is { } end &&
        end >= media.Duration
            ? end - media.Duration
            : TimeSpan.Zero;

    /// <summary>
    /// Appends a one-shot-frame snapshot layer holding the outgoing
    /// composition's last frame, fading or wiping out over the handoff, and
    /// prefetches the frame at immediate priority. The track is keyed on
    /// the track-local cue clock, so its events hold their baked absolute
    /// clock times — the content keeps its clock positions across the
    /// handoff. The incoming root is untouched; the snapshot is an ordinary
    /// child visual.
    /// </summary>
    public static Composition WithSnapshotHandoff(
        this Composition composition,
        string snapshotPath,
        SceneTransition transition,
        SceneClock clock)
    {
        // For example, an end position of 10 s with a 4 s duration begins at 6 s. An end of 3 s
        // with the same duration begins at zero.
        var begin = GetClockBegin(clock);
        var frame = new MediaDescriptor.Image(snapshotPath);
        var end = begin + transition.Duration;

        // The key derives from the frame, so two handoffs of the same path produce equal keys.
        var layer = new Visual
        {
            Id = Id<Visual>.NextId(),
            Key = SemanticKey.Create(SnapshotKeyHead, frame.ToString()),
            Style = new Style { Fill = new Brush.Content() },
            Geometry = new Geometry.Content(),
            ClippingMask = new Geometry.Content(),
            // The image is stretched over the root box.
            Layout = new Layout.Fit(),
            // On top of everything the root draws.
            ZIndex = int.MaxValue,
            IsInteractive = false,
        };

        // The layer is transient: it reaches its spent state — fully wiped
        // (wipe) or transparent (fade) — over the transition, and is hidden
        // the instant the transition ends.
        var outEnd = new VisualPatch
        {
            VisualId = layer.Id,
            Opacity = transition.Wipe is { } wipe
                ? default(float?)
                : 0f,
            Reveal = transition.Wipe is { } shape
                ? new Reveal(shape, Progress: 1f, Feather: true)
                : default(Reveal?),
        };

        var builder = VisualBuilder.FromVisual(composition.Root);
        builder.AddChild(VisualBuilder.FromVisual(layer));

        // The cue track holds absolute clock times. The layer spends from begin to begin +
        // Duration and is hidden at that end.
        var track = new Track
        {
            Clock = ClockKeys.Cue,
            Events =
            [
                new TrackEvent(begin, outEnd, new Transition(
                    transition.Duration,
                    Easing.Linear,
                    TransitionKind.ToPatch)),
                new TrackEvent(end, new VisualPatch
                {
                    VisualId = layer.Id,
                    IsVisible = false,
                }),
            ],
        };

        // The track is appended, so tracks from earlier handoffs remain.
        return composition with
        {
            Root = builder.Build(),
            Tracks = composition.Tracks.Add(track),
            PrefetchHints = composition.PrefetchHints.Add(new PrefetchHint(
                frame,
                PrefetchPriority.Immediate)),
        };
    }

    /// <summary>
    /// Appends a HELD snapshot layer holding the outgoing composition's last
    /// frame under an arbitrary clock — the generalisation of
    /// <see cref="WithSnapshotHandoff"/>, which is locked to the track-local
    /// <c>cue</c> clock. The layer is stored in its spent state and driven by
    /// three track events on <paramref name="clock"/>:
    /// <list type="bullet">
    /// <item><description>at zero the layer becomes whole (wipe at zero
    /// progress, or full opacity);</description></item>
    /// <item><description>at <paramref name="ceiling"/> it moves to its spent
    /// state over <c>transition.Duration</c>;</description></item>
    /// <item><description>at <c>ceiling + transition.Duration</c> it is
    /// hidden.</description></item>
    /// </list>
    /// The frame is prefetched at immediate priority. The incoming root is
    /// untouched; the snapshot is an ordinary child visual.
    /// </summary>
    public static Composition WithHeldSnapshot(
        this Composition composition,
        string snapshotPath,
        SceneTransition transition,
        SemanticKey clock,
        TimeSpan ceiling)
    {
        var frame = new MediaDescriptor.Image(snapshotPath);

        // Stored spent, so the layer counts as gone unless its track holds it whole. For example,
        // with a ceiling of 5 s and a 2 s duration, the layer is whole from 0, spends from 5 s to
        // 7 s, and is hidden at 7 s.
        var layer = Spent(new Visual
        {
            Id = Id<Visual>.NextId(),
            Key = SemanticKey.Create(SnapshotKeyHead, frame.ToString()),
            Style = new Style { Fill = new Brush.Content() },
            Geometry = new Geometry.Content(),
            ClippingMask = new Geometry.Content(),
            Layout = new Layout.Fit(),
            ZIndex = int.MaxValue,
            IsInteractive = false,
        }, transition);

        var builder = VisualBuilder.FromVisual(composition.Root);
        builder.AddChild(VisualBuilder.FromVisual(layer));

        return composition with
        {
            Root = builder.Build(),
            PrefetchHints = composition.PrefetchHints.Add(new PrefetchHint(
                frame,
                PrefetchPriority.Immediate)),
            Tracks = composition.Tracks.Add(new Track
            {
                Clock = clock,
                Events =
                [
                    new TrackEvent(TimeSpan.Zero, WholePatch(layer.Id, transition)),
                    new TrackEvent(ceiling, SpentPatch(layer.Id, transition), new Transition(
                        transition.Duration,
                        Easing.Linear,
                        TransitionKind.ToPatch)),
                    new TrackEvent(ceiling + transition.Duration, new VisualPatch
                    {
                        VisualId = layer.Id,
                        IsVisible = false,
                    }),
                ],
            }),
        };
    }

    /// <summary>
    /// Releases every snapshot layer already in the composition: each layer
    /// is stored in its spent state and brought from whole to spent over the
    /// transition duration on <paramref name="clock"/>, then hidden. Earlier
    /// snapshot events are replaced.
    /// </summary>
    public static Composition WithSnapshotRelease(
        this Composition composition,
        SceneTransition transition,
        SemanticKey clock)
    {
        var children = composition.Root.Children;
        var enter = ImmutableArray.CreateBuilder<TrackEvent>();
        var leave = ImmutableArray.CreateBuilder<TrackEvent>();
        // FromPatch runs from the whole patch to each layer's stored spent state, which is set
        // just below.
        var fade = new Transition(transition.Duration, Easing.Linear, TransitionKind.FromPatch);

        // Only direct children of the root are scanned. A snapshot nested deeper is not released.
        for (var i = 0; i < children.Length; i++)
        {
            var child = children[i];
            if (!child.Key.IsSceneSnapshot())
            {
                continue;
            }

            children = children.SetItem(i, Spent(child, transition));
            enter.Add(new TrackEvent(TimeSpan.Zero, WholePatch(child.Id, transition), fade));
            leave.Add(new TrackEvent(transition.Duration, new VisualPatch
            {
                VisualId = child.Id,
                IsVisible = false,
            }));
        }

        // With no snapshot layer, the same instance is returned and the tracks are left alone.
        if (enter.Count == 0)
        {
            return composition;
        }

        // All enter events come first, then all hide events.
        enter.AddRange(leave);
        // Only Tracks change here, so the composition's Root can still be reused below. Events
        // aimed at the snapshot ids are dropped from every track, not just snapshot tracks.
        var released = composition.WithoutSnapshotEvents();
        return released with
        {
            Root = composition.Root with { Children = children },
            Tracks = released.Tracks.Add(new Track
            {
                Clock = clock,
                Events = enter.ToImmutable(),
            }),
        };
    }

    /// <summary>
    /// The completed state of the chord-owned snapshot handoff layer — fully
    /// wiped (wipe) or transparent (fade), i.e. spent.
    /// </summary>
    private static Visual Spent(Visual layer, SceneTransition transition) => transition.Wipe is { } wipe
        ? layer with
        {
            Opacity = 1f,
            Style = layer.Style with
            {
                Reveal = new Reveal(wipe, Progress: 1f, Feather: true),
            },
        }
        : layer with
        {
            Opacity = 0f,
            Style = layer.Style with { Reveal = null },
        };

    /// <summary>
    /// The spent state as a PATCH — the reveal at full progress for a wipe,
    /// or zero opacity for a fade.
    /// </summary>
    private static VisualPatch SpentPatch(Id<Visual> layer, SceneTransition transition) => transition.Wipe is { } wipe
        ? new VisualPatch
        {
            VisualId = layer,
            Reveal = new Reveal(wipe, Progress: 1f, Feather: true),
        }
        : new VisualPatch
        {
            VisualId = layer,
            Opacity = 0f,
            Reveal = default(Reveal?),
        };

    /// <summary>
    /// The held-whole state as a PATCH — the reveal at zero progress for a
    /// wipe, or full opacity for a fade. Used by
    /// <see cref="WithHeldSnapshot"/> and <see cref="WithSnapshotRelease"/>
    /// for the initial event of their tracks.
    /// </summary>
    private static VisualPatch WholePatch(Id<Visual> layer, SceneTransition transition) => transition.Wipe is { } wipe
        ? new VisualPatch
        {
            VisualId = layer,
            Reveal = new Reveal(wipe, Progress: 0f, Feather: true),
        }
        : new VisualPatch
        {
            VisualId = layer,
            Opacity = 1f,
        };

    /// <summary>
    /// Removes every chord-owned snapshot layer and the track events that
    /// drive it, restoring the pre-handoff content. Returns the same
    /// composition when it holds no snapshot layer.
    /// </summary>
    public static Composition WithoutSnapshots(this Composition composition)
    {
        // Like the other snapshot helpers, this looks only at direct children of the root.
        var snapshots = composition.Root.Children
            .Where(c => c.Key.IsSceneSnapshot())
            .ToList();
        if (snapshots.Count == 0)
        {
            return composition;
        }

        var builder = VisualBuilder.FromVisual(composition.Root);
        // The matches are copied to a list before removal, so the builder's children are not
        // changed while they are enumerated.
        foreach (var child in builder.Children
                     .Where(c => c.Key.IsSceneSnapshot())
                     .ToList())
        {
            builder.RemoveChild(child);
        }

        // The snapshot events must be stripped from the original composition, whose root still
        // holds the snapshot children. WithoutSnapshotEvents finds ids from those children, so
        // calling it on the rebuilt root would find none and leave the events in place.
        return composition.WithoutSnapshotEvents() with { Root = builder.Build() };
    }

    /// <summary>
    /// Whether a key carries the <c>scene-outgoing</c> head.
    /// </summary>
    public static bool IsOutgoing(this SemanticKey key) =>
        key.Head == OutgoingKeyHead;

    /// <summary>
    /// This is an exact key match, whereas IsOutgoing matches any key with the outgoing head,
    /// including rekeyed copies.
    /// </summary>
    public static bool IsOutgoingSceneLayer(this SemanticKey key) =>
        key == OutgoingSceneLayerKey;

    private static readonly SemanticKey OutgoingSceneLayerKey =
        SemanticKey.Create(OutgoingKeyHead, "scene");
    private static readonly SemanticKey OutgoingPartLayerKey =
        SemanticKey.Create(OutgoingKeyHead, "part");

    /// <summary>
    /// Only the two layer keys match, not the rekeyed content inside a layer.
    /// </summary>
    private static bool IsOutgoingLayer(this SemanticKey key) =>
        key == OutgoingSceneLayerKey
        || key == OutgoingPartLayerKey;

    /// <summary>
    /// The outgoing content a transition layer is built from: the visual
    /// subtrees the outgoing composition held at one parent. Each contributor
    /// keeps its parent so the layer is placed where its source content was;
    /// the optional layout lets a layer take over the replaced area.
    /// </summary>
    public readonly record struct OutgoingContent(
        Id<Visual> Parent,
        ImmutableArray<Visual> Content,
        Layout? Layout = null);

    /// <summary>
    /// True when no visual in the given subtrees carries time-based media.
    /// Content with a running media clock cannot be faded out as a held
    /// layer.
    /// </summary>
    public static bool CanFadeOutLive(ImmutableArray<Visual> content) =>
        content.All(root => root.FindFirstVisual(
            v => v.Key.TryGetMediaDescriptor(out var descriptor)
                && descriptor.IsTimeBased()) is null);

    /// <summary>
    /// Arms the outgoing-content fade: one held layer per outgoing subtree,
    /// positioned as a child of the incoming content at the subtree's
    /// parent, fading out on a single track over the transition duration —
    /// the structural dual of <see cref="WithSnapshotHandoff"/>. Replaces any
    /// earlier armed fade.
    ///
    /// <paramref name="replacesScene"/> when the outgoing content is the
    /// whole scene root: the layer then carries the scene-layer key rather
    /// than the part-layer key.
    ///
    /// No layer is added when the duration is not positive, when any
    /// outgoing content holds time-based media or has a parent missing from
    /// the incoming composition, or when outgoing and incoming visuals share
    /// an id.
    /// </summary>
    public static Composition WithOutgoingLayers(
        this Composition composition,
        IReadOnlyList<OutgoingContent> outgoing,
        TimeSpan duration,
        SemanticKey clock,
        bool replacesScene = false)
    {
        // Earlier layers are removed before incomingIds is collected. Otherwise their ids would
        // count as incoming, and the replaced fade would survive beside the new one.
        composition = composition.WithoutOutgoingLayers();

        // One-shot events aimed at visuals the incoming composition does not
        // hold are dropped, together with any track they leave empty.
        var incomingIds = new HashSet<Id<Visual>>();
        CollectIds(composition.Root, incomingIds);
        // The tracks are rebuilt only when some one-shot event would actually be dropped, so an
        // untouched composition keeps its reference. This cleanup runs even when the duration
        // check below returns early.
        if (composition.Tracks.Any(t =>
                ClockKeys.IsOneShot(t.Clock)
                && t.Events.Any(e => !incomingIds.Contains(e.Patch.VisualId))))
        {
            composition = composition with
            {
                Tracks = [.. composition.Tracks.Select(t =>
                    !ClockKeys.IsOneShot(t.Clock)
                        ? t
                        : t with { Events = [.. t.Events.Where(e =>
                            incomingIds.Contains(e.Patch.VisualId))] })
                           .Where(t => !t.Events.IsEmpty)],
            };
        }

        if (duration <= TimeSpan.Zero)
        {
            return composition;
        }

        var layers = new Dictionary<Id<Visual>, List<Visual>>();
        var outgoingIds = new HashSet<Id<Visual>>();
        var enter = ImmutableArray.CreateBuilder<TrackEvent>();
        var leave = ImmutableArray.CreateBuilder<TrackEvent>();
        // FromPatch animates from the enter patch back to the stored state. The layer is stored
        // hidden at opacity zero, so it fades out. For example, with 500 ms it runs from opacity 1
        // at zero to 0 at 500 ms, and is hidden at 500 ms.
        var transition = new Transition(duration, Easing.Linear, TransitionKind.FromPatch);

        foreach (var item in outgoing)
        {
            // A default array counts as empty. Content already under an outgoing head is stripped,
            // so a layer never nests an earlier layer or its copies.
            var content = item.Content.IsDefaultOrEmpty
                ? ImmutableArray<Visual>.Empty
                : WithoutOutgoing(item.Content);
            if (content.IsEmpty)
            {
                continue;
            }
            // This is all or nothing. One item with time-based media or an unknown parent abandons
            // the whole fade, including items already processed.
            if (!CanFadeOutLive(content) || !incomingIds.Contains(item.Parent))
            {
                return composition;
            }

            foreach (var root in content)
            {
                CollectIds(root, outgoingIds);
            }

            // The layer is stored hidden and transparent, so it shows only while its track runs.
            var layer = new Visual
            {
                Id = Id<Visual>.NextId(),
                Key = replacesScene ? OutgoingSceneLayerKey : OutgoingPartLayerKey,
                Layout = item.Layout ?? Layout.Inherited.Instance,
                ZIndex = int.MaxValue,
                IsInteractive = false,
                IsVisible = false,
                Opacity = 0f,
                Children = [.. content.Select(Rekeyed)],
            };
            // Several layers can share a parent. They are added in the order of outgoing.
            if (!layers.TryGetValue(item.Parent, out var siblings))
            {
                layers[item.Parent] = siblings = [];
            }

            siblings.Add(layer);
            enter.Add(new TrackEvent(
                TimeSpan.Zero,
                new VisualPatch
                {
                    VisualId = layer.Id,
                    IsVisible = true,
                    Opacity = 1f,
                },
                transition));
            leave.Add(new TrackEvent(duration, new VisualPatch
            {
                VisualId = layer.Id,
                IsVisible = false,
            }));
        }

        // Rekeyed copies keep their source ids, so an outgoing id that is already in the incoming
        // tree would appear twice once the layers are added. In that case, or when every item was
        // empty, no layer is armed, but the earlier cleanup still stands.
        if (layers.Count == 0 || outgoingIds.Overlaps(incomingIds))
        {
            return composition;
        }

        enter.AddRange(leave);
        return composition with
        {
            Root = WithLayers(composition.Root, layers),
            Tracks = composition.Tracks.Add(new Track
            {
                Clock = clock,
                Events = enter.ToImmutable(),
            }),
            ItemDisplayInfo = composition.ItemDisplayInfo.RemoveRange(outgoingIds),
        };
    }

    /// <summary>
    /// Removes every outgoing-content layer and its fade track.
    /// </summary>
    public static Composition WithoutOutgoingLayers(this Composition composition)
    {
        var layerIds = new HashSet<Id<Visual>>();
        // Layers can sit under any parent, so the whole tree is searched, not just the root's
        // children.
        foreach (var visual in composition.Root.FindVisuals(v => v.Key.IsOutgoingLayer()))
        {
            layerIds.Add(visual.Id);
        }
        if (layerIds.Count == 0)
        {
            return composition;
        }

        // This strips every visual carrying the outgoing head, not only the two layer keys. The
        // root itself is never tested, and emptied tracks are dropped.
        return composition with
        {
            Root = WithoutOutgoing(composition.Root),
            Tracks = [.. composition.Tracks
                .Select(t => t with { Events = [.. t.Events
                    .Where(e => !layerIds.Contains(e.Patch.VisualId))] })
                .Where(t => !t.Events.IsEmpty)],
        };
    }

    /// <summary>
    /// Removes both chord-owned transition artifacts: snapshot layers and
    /// outgoing-content layers, with their tracks.
    /// </summary>
    public static Composition WithoutTransitionLayers(this Composition composition)
    {
        composition = composition.WithoutOutgoingLayers();
        var result = composition.WithoutSnapshots();
        // Reference equality means no snapshot was present. The prefetch hints are then kept,
        // though outgoing layers may have been removed.
        if (ReferenceEquals(result, composition))
        {
            return composition;
        }

        // Once the snapshot layers are discarded, every prefetch hint naming
        // one of their frames is dead work and is dropped. Other hints remain
        // untouched.
        var frames = composition.Root.Children
            .Where(c => c.Key.IsSceneSnapshot() && c.Key.Descriptor is not null)
            .Select(c => c.Key.Descriptor!)
            .ToHashSet();
        return result with
        {
            PrefetchHints = [.. result.PrefetchHints
                .Where(h => !frames.Contains(h.Descriptor))],
        };
    }

    private static Composition WithoutSnapshotEvents(this Composition composition)
    {
        var snapshotIds = composition.Root.Children
            .Where(c => c.Key.IsSceneSnapshot())
            .Select(s => s.Id)
            .ToHashSet();
        if (snapshotIds.Count == 0)
        {
            return composition;
        }

        var tracks = composition.Tracks
            .Select(t => t with
            {
                Events = [.. t.Events.Where(e => !snapshotIds.Contains(e.Patch.VisualId))],
            })
            .Where(t => !t.Events.IsEmpty);
        return composition with { Tracks = [.. tracks] };
    }

    /// <summary>
    /// Recursion depth equals tree depth. The ids of the root and all descendants are collected.
    /// </summary>
    private static void CollectIds(Visual visual, HashSet<Id<Visual>> ids)
    {
        ids.Add(visual.Id);
        foreach (var child in visual.Children)
        {
            CollectIds(child, ids);
        }
    }

    /// <summary>
    /// Ids are kept and only the key changes, which is why WithOutgoingLayers rejects overlapping
    /// ids. The whole subtree becomes non-interactive.
    /// </summary>
    private static Visual Rekeyed(Visual visual) => visual with
    {
        Key = SemanticKey.Parse($"{OutgoingKeyHead}:::{visual.Key.Value}"),
        IsInteractive = false,
        Children = visual.Children.IsEmpty
            ? visual.Children
            : [.. visual.Children.Select(Rekeyed)],
    };

    /// <summary>
    /// Drops outgoing content from the visuals and their subtrees. When
    /// nothing is dropped the same array is returned, so the no-outgoing
    /// composition keeps reference equality.
    /// </summary>
    private static ImmutableArray<Visual> WithoutOutgoing(
        ImmutableArray<Visual> visuals)
    {
        ImmutableArray<Visual>.Builder? builder = null;
        for (var i = 0; i < visuals.Length; i++)
        {
            var source = visuals[i];
            // A null result marks a dropped visual. Other visuals are stripped recursively.
            var stripped = source.Key.IsOutgoing() ? null : WithoutOutgoing(source);
            // The builder is created on the first change only, and the unchanged prefix of i items
            // is copied in.
            if (builder is null && !ReferenceEquals(stripped, source))
            {
                builder = ImmutableArray.CreateBuilder<Visual>(visuals.Length);
                builder.AddRange(visuals, i);
            }
            if (builder is not null && stripped is not null)
            {
                builder.Add(stripped);
            }
        }

        // When nothing changed, the input array is returned.
        return builder?.ToImmutable() ?? visuals;
    }

    /// <summary>
    /// The visual with outgoing content stripped from its subtree.
    /// Returns the same reference when nothing under it was outgoing.
    /// </summary>
    private static Visual WithoutOutgoing(Visual visual)
    {
        if (visual.Children.IsEmpty)
        {
            return visual;
        }
        var filtered = WithoutOutgoing(visual.Children);
        // ImmutableArray equality compares the underlying array, so an unchanged child list keeps
        // the same visual.
        return filtered == visual.Children
            ? visual
            : visual with { Children = filtered };
    }

    /// <summary>
    /// Depth-first. The layers for a parent go after its existing children. Every parent id was
    /// checked against the incoming tree before this is called.
    /// </summary>
    private static Visual WithLayers(
        Visual visual,
        Dictionary<Id<Visual>, List<Visual>> layers)
    {
        var children = visual.Children;
        for (var i = 0; i < children.Length; i++)
        {
            var filtered = WithLayers(children[i], layers);
            if (!ReferenceEquals(filtered, children[i]))
            {
                children = children.SetItem(i, filtered);
            }
        }
        if (layers.TryGetValue(visual.Id, out var added))
        {
            children = children.AddRange(added);
        }

        // With no layer under this subtree, the same instance is returned.
        return children == visual.Children
            ? visual
            : visual with { Children = children };
    }
}
