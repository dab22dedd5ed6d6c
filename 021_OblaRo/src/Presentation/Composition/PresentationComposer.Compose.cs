using System.Collections.Immutable;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Animation;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Media.Prefetch;
using OblaRo.Graphics.Media.Transcripts;
using OblaRo.Models;
using OblaRo.Presentation.Media.Navigation;
using OblaRo.Presentation.Media.Prefetch;
using OblaRo.Settings;
using static OblaRo.Graphics.Layout;

namespace OblaRo.Presentation.Composition;

using Composition = OblaRo.Graphics.Composition.Composition;

/// <summary>
/// Composes what records show: one pane a record, each with the media of the record, its
/// annotations and the strip of its siblings; a designation with its transcript band and the
/// media linked to it; the presentation background beneath.
/// </summary>
public partial class PresentationComposer
{
    private static readonly INavigationHintProvider NavigationHintProvider =
        new CompositeNavigationHintProvider(new DocumentNavigationHintProvider(), new SingleItemNavigationHintProvider());

    private static readonly IPrefetchHintProvider PrefetchHintProvider =
        new CompositePrefetchHintProvider([new DocumentPrefetchHintProvider()]);

    private int _transcriptRevision;

    private PresentationSettings Settings => _oblaRoContext.AppSettings.Presentation;

    public Task<Composition> Compose(IMediaRecord record, IRepository repository)
        => Compose(record, repository, SceneComposeContext.Initial);

    public async Task<Composition> Compose(IMediaRecord record, IRepository repository, SceneComposeContext sceneContext)
        => Compose(await LoadRecordSets(record, repository), sceneContext);

    public Composition Compose(IReadOnlyList<MediaRecordSet> recordSets)
        => Compose(recordSets, SceneComposeContext.Initial);

    public Composition Compose(IReadOnlyList<MediaRecordSet> recordSets, SceneComposeContext sceneContext)
    {
        var sets = recordSets.Where(s => !s.IsEmpty).ToList();
        if (sets.Count == 0)
        {
            return Composition.Empty;
        }

        var root = new VisualBuilder(SemanticKeys.Root()) { Layout = Layout.Root.Instance };
        var panes = new VisualBuilder(SemanticKeys.Panes()) { Layout = Anchored.Full };
        root.AddChild(panes);

        if (sets.Count > 1)
        {
            panes.EnsureSplitPanes(sets.Count, SplitterOrientation.Horizontal, Settings.SplitScreenGap);
        }
        else
        {
            panes.EnsureSinglePane();
        }

        var overlays = new VisualBuilder(SemanticKeys.Overlays()) { Layout = Anchored.Full };
        var parts = new ComposedParts();

        for (var i = 0; i < sets.Count; i++)
        {
            panes.TryGetPane(i, out var pane);
            ComposePane(pane!, i, sets[i], overlays, parts);
        }

        // A designation shown alone plays with its transcript beside it and the media linked to it.
        if (sets.Count == 1 && sets[0].MediaRecord is Designation designation)
        {
            ComposeDesignation(root, panes, designation, sceneContext, parts);
        }

        root.AddChild(overlays);

        var composition = new Composition
        {
            Root = root.Build(),
            MediaClockDriver = ComputeMediaClockDriver(root),
            NavigationHints = parts.Hints,
            ItemDisplayInfo = parts.Infos.ToImmutable(),
            PrefetchHints = [.. parts.Prefetch],
            IsPaneContentLocked = Settings.IsPaneContentLockedOnSave && sets.Any(s => s.MediaRecord is IAnnotationRecord),
            Tracks = [.. parts.Tracks],
        };

        return sceneContext.SuppressPresentationBackground
            ? composition
            : composition.WithPresentationBackground(Settings.Background, _oblaRoContext.Paths);
    }

    public async Task<Composition> ComposeIntoPane(Composition composition, int paneIndex, IMediaRecord record, IRepository repository)
    {
        var sets = (await LoadRecordSets(record, repository)).Where(s => !s.IsEmpty).ToList();
        if (sets.Count == 0)
        {
            return composition;
        }

        // Nothing shown yet, or no such pane: the record is composed on its own.
        var root = VisualBuilder.FromVisual(composition.Root);
        if (composition == Composition.Empty || !root.TryGetPaneContainer(out var panes) || !panes.TryGetPane(paneIndex, out var pane))
        {
            return Compose(sets, SceneComposeContext.Initial);
        }

        var overlays = root.FindFirstVisual(v => v.IsOverlays());
        if (overlays is null)
        {
            overlays = new VisualBuilder(SemanticKeys.Overlays()) { Layout = Anchored.Full };
            root.AddChild(overlays);
        }

        // The callouts of what the pane showed leave with it.
        root.RemoveCalloutOverlays([pane]);

        var parts = new ComposedParts { Hints = composition.NavigationHints };
        parts.Infos.AddRange(composition.ItemDisplayInfo);
        parts.Prefetch.AddRange(composition.PrefetchHints);

        ComposePane(pane, paneIndex, sets[0], overlays, parts);
        AssignUniqueMediaInstances(root, pane);

        return composition with
        {
            Root = root.Build(),
            MediaClockDriver = ComputeMediaClockDriver(root),
            NavigationHints = parts.Hints,
            ItemDisplayInfo = parts.Infos.ToImmutable(),
            PrefetchHints = [.. parts.Prefetch.DistinctBy(h => h.Descriptor)],
            IsPaneContentLocked = false,
        };
    }

    public Task<Playlist> ComposePlaylist(IScriptRecord script, IRepository repository)
        => ComposePlaylist(script, repository, PlaylistComposeOptions.Default);

    /// <summary>
    /// One entry a scene of the script, in the order it plays them; each composes its scene when
    /// the run comes to it.
    /// </summary>
    public async Task<Playlist> ComposePlaylist(IScriptRecord script, IRepository repository, PlaylistComposeOptions options)
    {
        if (!script.HasLoadedChildren)
        {
            await repository.Read(r => script.LoadChildren(r));
        }

        var scenes = ScriptScenes.GetScenes(script);
        var entries = ImmutableArray.CreateBuilder<PlaylistEntry>(scenes.Count);

        for (var i = 0; i < scenes.Count; i++)
        {
            var index = i;
            entries.Add(new PlaylistEntry
            {
                Label = scenes[i].GetLabel(),
                Tag = scenes[i],
                ComposeScene = (context, token) => ComposeScene(scenes, index, repository, options, context, token),
            });
        }

        return new Playlist { Entries = entries.MoveToImmutable() };
    }

    public Composition ComposeTranscriptText(string contentId, IReadOnlyList<TranscriptLine> lines, ScrollingTextSettings settings, MediaDisplayInfo displayInfo = null)
        => ComposeTranscriptText(contentId, lines, settings, displayInfo, 0f);

    /// <summary>
    /// The transcript text alone: published, it is scrolled by hand from its first line
    /// (<paramref name="manualLineOffset"/>); a scene's follows the scene's clock (null).
    /// </summary>
    private Composition ComposeTranscriptText(string contentId, IReadOnlyList<TranscriptLine> lines, ScrollingTextSettings settings, MediaDisplayInfo displayInfo,
        float? manualLineOffset)
    {
        if (lines.Count == 0)
        {
            return Composition.Empty;
        }

        var text = CreateTranscriptText(contentId, lines, settings, ClockKeys.Cue, manualLineOffset);
        var root = new VisualBuilder(SemanticKeys.Root()) { Layout = Layout.Root.Instance };
        var panes = new VisualBuilder(SemanticKeys.Panes()) { Layout = Anchored.Full };
        root.AddChild(panes);
        panes.EnsurePanes(1);
        panes.Children[0].AddChild(text);

        return new Composition
        {
            Root = root.Build(),
            ItemDisplayInfo = displayInfo is null
                ? ImmutableDictionary<Id<Visual>, MediaDisplayInfo>.Empty
                : ImmutableDictionary<Id<Visual>, MediaDisplayInfo>.Empty.Add(text.Id, displayInfo),
        }.WithPresentationBackground(Settings.Background, _oblaRoContext.Paths);
    }

    public VisualBuilder ComposeTimelineBand(TimelineScript script, DatabaseId selectedSceneId, SceneComposeContext context, DatabaseId hoveredSceneId = default)
    {
        var entries = TimelineBandComposer.GetEntries(script);
        var range = SceneOverrides.From(context.RunState).TimelineVisibleRange
            ?? TimelineBandComposer.GetDefaultVisibleRange(entries, DateTime.Now);

        return new TimelineBandComposer(_textMeasurer).Build(entries, range, selectedSceneId, hoveredSceneId);
    }

    public Composition WithPaneInset(Composition composition)
        => PaneContentInset.Apply(composition, PaneContentInset.Thickness(Settings));

    /// <summary>
    /// The record sets a record shows, read with what composing them needs: a document shows its
    /// first page, and a page the pages beside it.
    /// </summary>
    private static async Task<IReadOnlyList<MediaRecordSet>> LoadRecordSets(IMediaRecord record, IRepository repository)
    {
        return await repository.Read(async r =>
        {
            if (record is Document document)
            {
                if (!document.HasLoadedChildren)
                {
                    await document.LoadChildren(r);
                }

                if (document.Children.FirstOrDefault() is { } first)
                {
                    record = first;
                }
            }

            var sets = await MediaRecordSet.Create(record, r);

            foreach (var set in sets)
            {
                var page = set.MediaRecord switch
                {
                    Page p => p,
                    Treatment { Parent: Page p } => p,
                    _ => null,
                };

                if (page?.Parent is { HasLoadedChildren: false } parent)
                {
                    await parent.LoadChildren(r);
                }

                // A designation shows its stored links, with what they link to.
                if (set.MediaRecord is Designation designation)
                {
                    await designation.LoadChildren(r);
                }
            }

            return sets;
        });
    }

    /// <summary>
    /// Fills a pane with the record's media: the scroller of the shown entry of its strip, the media
    /// in it, its annotations over the media and its callouts in the overlays.
    /// </summary>
    private void ComposePane(VisualBuilder pane, int paneIndex, MediaRecordSet set, VisualBuilder overlays, ComposedParts parts)
    {
        var record = set.MediaRecord!;
        var hints = NavigationHintProvider.GetHints(record, out var active);
        var descriptor = hints.GetHint(active)?.Media ?? record.ToDescriptor();

        foreach (var emptyScroller in pane.FindVisuals(v => v.IsScroller()).ToList())
        {
            emptyScroller.Parent?.RemoveChild(emptyScroller);
        }

        if (descriptor is null)
        {
            pane.AddChild(ScrollerComposer.CreateScroller(-1));
            return;
        }

        // The pane is named by what was asked to be shown: a scene stamps its own identity on the
        // media it plays.
        var info = (set.SceneRecord ?? set.ReferringRecord ?? record).ToDisplayInfo();
        if (hints.IsEmpty)
        {
            hints = new NavigationHintList([new NavigationHint(descriptor, info)]);
            active = 0;
        }
        else if (set.SceneRecord is not null && hints.GetHint(active) is { } shown)
        {
            hints = new NavigationHintList(hints.Items.SetItem(active, shown with { DisplayInfo = info }));
        }

        var scroller = ScrollerComposer.CreateScroller(hints.Items.Length > 1 ? active : -1);
        var media = ScrollerComposer.CreateMediaContent(descriptor);
        scroller.AddChild(media);
        pane.AddChild(scroller);

        if (record is IAnnotationRecord annotated)
        {
            var loaded = new AnnotationLoader(_mediaContext.Value.AudiovisualProbe).Load(annotated, media.Id);
            ApplyAnnotations(pane, scroller, media, loaded, overlays);
        }

        parts.Hints = parts.Hints.SetList(paneIndex, hints);
        parts.Infos[media.Id] = info;
        parts.Prefetch.Add(new PrefetchHint(descriptor, PrefetchPriority.Immediate, 0));
        parts.Prefetch.AddRange(PrefetchHintProvider.GetHints(record).Where(h => h.Descriptor != descriptor));
    }

    private static void ApplyAnnotations(VisualBuilder pane, VisualBuilder scroller, VisualBuilder media, AnnotationLoaderResult loaded, VisualBuilder overlays)
    {
        if (loaded.PrimaryMedia is { } primary)
        {
            media.Layout = primary.Layout ?? media.Layout;
            scroller.Layout = primary.ScrollLayout ?? scroller.Layout;
            if (primary.Mask is { } mask)
            {
                media.ClippingMask = mask;
            }

            media.AddChildren(primary.Annotations);
        }

        if (loaded.PaneLayout is { } paneLayout)
        {
            pane.Layout = paneLayout;
        }

        overlays.AddChildren(loaded.Overlays);
    }

    /// <summary>
    /// A designation's scene: its video keyed as the designation video, the transcript band beside
    /// it unless the scene suppresses it, its stored links each at its time, and the linked media
    /// the scene carries.
    /// </summary>
    private void ComposeDesignation(VisualBuilder root, VisualBuilder panes, Designation designation, SceneComposeContext sceneContext, ComposedParts parts)
    {
        var video = panes.FindFirstVisual(v => v.IsMedia());
        if (video is null)
        {
            return;
        }

        // The video's frame (its scroller) is wrapped, so what hides it hides the whole frame, and
        // the export places the wrapper against the pane.
        var frame = video.Parent!;
        var pane = frame.Parent!;
        pane.RemoveChild(frame);
        var designationVideo = new VisualBuilder(SemanticKeys.DesignationVideo()) { Layout = Anchored.Full };
        designationVideo.AddChild(frame);
        pane.AddChild(designationVideo);

        var carry = sceneContext.LinkedMedia is null ? null : LinkedMediaCarry.From(sceneContext.LinkedMedia);
        designationVideo.IsVisible = carry is not { IsVideoHidden: true };

        var text = _oblaRoContext.AppSettings.Designations.ScrollingTextSettings;
        if (!sceneContext.SuppressTranscriptBand && text.IsVisible && carry is not { IsTextHidden: true }
            && designation.GetDesignationLines(false) is { Count: > 0 } lines)
        {
            var format = text.TextStyle.Format;
            var fraction = DesignationLayouts.TextFraction(DesignationLayouts.LineHeight(format.FontSize, text.LineSpacing), text.LineCount,
                text.Padding.Top, text.Padding.Bottom);
            var bandArea = DesignationLayouts.BandArea(text.Position, fraction);

            // The band is the transcript text itself, which the video export pipes as a moving band; it follows the
            // designation video's own clock, on which its lines are synced.
            var band = CreateTranscriptText($"designation/{designation.Barcode}", lines, text, video.Key);
            band.Key = SemanticKeys.TranscriptBand();
            band.Layout = bandArea;
            band.ClipToLayoutBounds = true;
            root.AddChild(band);
            panes.Layout = DesignationLayouts.ContentAreaBeside(bandArea);
        }

        // While a linked document shows, the video takes the designation settings' size and position (the Invisible size
        // hiding it) in the area above the band, moved up for a middle or bottom position so that it stays above the band.
        var settings = _oblaRoContext.AppSettings.Designations;
        var hidesVideo = settings.VideoSize == VideoSizePreset.Invisible;
        var area = (Anchored)panes.Layout;
        var size = settings.VideoSize.ToScaleFactor();
        var height = size / area.NormalizedBounds.Height;
        var beside = new Anchored(new(settings.VideoPosition.ToNormalizedOffset(settings.VideoSize).X,
            settings.VideoPosition.IsBottom() ? 1 - height : settings.VideoPosition.IsMiddle() ? (1 - height) / 2 : 0, size, height));
        if (carry is not null && !sceneContext.SuppressAuthoredLinks)
        {
            designationVideo.Layout = beside;
            designationVideo.IsVisible &= !hidesVideo;
        }

        // The stored links within the designation's range, in time order: each shows what it links to on the video's
        // clock, with its own Hide Video and Hide Text, from its time until the next link, a clear link showing nothing.
        var showsLinks = !sceneContext.SuppressAuthoredLinks && _oblaRoContext.AppSettings.Designations.EnableDocumentLinks;
        var links = designation.Children.ReadOnly.Where(l => showsLinks && !l.IsDeleted && designation.TimeRange.Contains(l.StartTime)).OrderBy(l => l.StartTime).ToList();
        var events = new List<TrackEvent>();
        for (var i = 0; i < links.Count; i++)
        {
            if (links[i] is not { Attachment: IChildMediaRecord record, Attributes: var linked } || linked?.Unlink == true)
            {
                continue;
            }

            var shown = ComposeLinkedMedia(root, linked?.HideText == true ? Anchored.Full : area, new LinkedMediaCarry(record, linked?.IsSplitScreen == true), parts);
            shown.IsVisible = false;
            During(shown, true);
            During(designationVideo, linked?.HideVideo == true || hidesVideo ? false : null, beside);
            During(linked?.HideText == true ? root.FindFirstVisual(v => v.Key.Head == SemanticKeys.Heads.TranscriptBand) : null, false);

            void During(VisualBuilder? visual, bool? isVisible, Layout? layout = null)
            {
                if (visual is null)
                {
                    return;
                }

                events.Add(new TrackEvent(links[i].StartTime, new VisualPatch(visual.Id, IsVisible: isVisible, Layout: layout)));
                if (i + 1 < links.Count)
                {
                    events.Add(new TrackEvent(links[i + 1].StartTime, new VisualPatch(visual.Id, IsVisible: !isVisible, Layout: layout is null ? null : visual.Layout)));
                }
            }
        }

        if (events.Count > 0)
        {
            parts.Tracks.Add(new Track { Clock = video.Key, Events = [.. events.OrderBy(e => e.Position)] });
        }

        if (carry is not null && !sceneContext.SuppressAuthoredLinks)
        {
            ComposeLinkedMedia(root, area, carry, parts);
        }
    }

    /// <summary>
    /// The linked media of the designation, within <paramref name="area"/> (above its band): beside
    /// the video in split screen, otherwise under it, each of its parts in a linked pane of its own.
    /// </summary>
    private VisualBuilder ComposeLinkedMedia(VisualBuilder root, Anchored area, LinkedMediaCarry carry, ComposedParts parts)
    {
        var contentKey = carry.Record.Barcode;
        var layout = carry.IsSplitScreen ? GetLinkSplitLayout(_oblaRoContext.AppSettings.Designations) ?? Anchored.Full : Anchored.Full;
        var container = new VisualBuilder(SemanticKeys.LinkedDocument(contentKey)) { Layout = layout, ClipToLayoutBounds = true };
        var linkedPanes = new VisualBuilder(SemanticKeys.LinkedPanes(contentKey)) { Layout = area };
        container.AddChild(linkedPanes);

        var recordParts = carry.Parts;
        for (var i = 0; i < recordParts.Count; i++)
        {
            if (recordParts[i].ToDescriptor() is not { } descriptor)
            {
                continue;
            }

            var linkedPane = new VisualBuilder(SemanticKeys.LinkedPane(contentKey, i))
            {
                Layout = recordParts.Count > 1 ? new UniformSplit(SplitterOrientation.Horizontal, i, recordParts.Count, Settings.SplitScreenGap) : Anchored.Full,
                ClipToLayoutBounds = true,
            };
            var scroller = ScrollerComposer.CreateScroller(-1);
            var media = ScrollerComposer.CreateMediaContent(descriptor);
            scroller.AddChild(media);
            linkedPane.AddChild(scroller);
            linkedPanes.AddChild(linkedPane);

            parts.Infos[linkedPane.Id] = recordParts[i].ToDisplayInfo();
            parts.Prefetch.Add(new PrefetchHint(descriptor, PrefetchPriority.Immediate, 0));
        }

        parts.Infos[container.Id] = carry.Record.ToDisplayInfo();
        root.InsertChild(root.Children.Count(v => v.IsLinkedDocument()), container);
        return container;
    }

    /// <summary>
    /// The scene at <paramref name="index"/> as its run plays it: a scene without media shows the
    /// transcript of its group, any other what it is attached to. Media plays out its clock; a
    /// still holds for the scene's wait.
    /// </summary>
    private async Task<PlaylistScene> ComposeScene(IReadOnlyList<ISceneRecord> scenes, int index, IRepository repository, PlaylistComposeOptions options,
        SceneComposeContext context, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        var scene = scenes[index];
        var settings = _oblaRoContext.AppSettings;
        context = context with
        {
            SuppressAuthoredLinks = context.SuppressAuthoredLinks || options.SuppressAuthoredLinks,
            SuppressTranscriptBand = context.SuppressTranscriptBand || options.SuppressTranscriptBand,
            SuppressPresentationBackground = context.SuppressPresentationBackground || options.SuppressPresentationBackground,
        };

        if (ScriptScenes.IsTextOnly(scene))
        {
            var group = ScriptScenes.GetTextOnlyGroup(scenes, index);
            var lines = group.Select(s => s.Attachment).OfType<Designation>().SelectMany(d => d.GetDesignationLines(false)).ToList();
            var composed = ComposeTranscriptText($"transcript-text/{scene.Barcode}", lines, Settings.TranscriptTextSettings, scene.ToDisplayInfo(), null);
            var span = lines.Count == 0 ? TimeSpan.Zero : lines.Max(l => l.VideoStopTime) - lines.Min(l => l.VideoStartTime);

            return new PlaylistScene
            {
                Composition = composed,
                Clock = new SceneClock.Fixed(span),
                AutoPlayOnLoad = PlaylistPolicies.AutoPlaysOnLoad(scene, false, settings.Designations, settings.Audiovisuals),
                HoldAfterEnd = scene.HoldAfterEnd,
            };
        }

        var composition = await Compose(scene, repository, context);
        // A timeline's event shows with the timeline's band beneath it.
        if (scene is TimelineScene { Parent: { } timeline })
        {
            composition = composition with { Root = TimelineBandComposer.WithBand(composition.Root, ComposeTimelineBand(timeline, scene.DatabaseId, context)) };
        }

        var isMediaDriven = composition.MediaClockDriver is not null;
        SceneClock clock = composition.MediaClockDriver is { } driver
            ? driver.TryGetMediaDescriptor(out var media) && media is MediaDescriptor.Clip clip ? new SceneClock.Media(clip.TimeRange.Duration, clip.TimeRange.End) : new SceneClock.Media(scene.TimeRange.Duration)
            : new SceneClock.Fixed(scene.WaitTime);

        return new PlaylistScene
        {
            Composition = composition,
            Clock = clock,
            AutoAdvance = scene.Attributes?.IsAutoAdvance != false && (isMediaDriven || scene.WaitTime > TimeSpan.Zero),
            AutoPlayOnLoad = PlaylistPolicies.AutoPlaysOnLoad(scene, isMediaDriven, settings.Designations, settings.Audiovisuals),
            HoldAfterEnd = scene.HoldAfterEnd,
        };
    }

    /// <summary>
    /// A transcript text registered with the renderer under a new revision, styled as the
    /// scrolling text settings ask and scrolled by <paramref name="clock"/>, or by hand from
    /// <paramref name="manualLineOffset"/> when given.
    /// </summary>
    private VisualBuilder CreateTranscriptText(string contentId, IReadOnlyList<TranscriptLine> lines, ScrollingTextSettings settings, SemanticKey clock,
        float? manualLineOffset = null)
    {
        var revision = Interlocked.Increment(ref _transcriptRevision);

        TranscriptContentStore.Register(new TranscriptContent
        {
            ContentId = contentId,
            Revision = revision,
            Lines = [.. lines.Select(l => new TranscriptContentLine(l.Page, l.Line, l.Text ?? string.Empty, new TimeRange(l.VideoStartTime, l.VideoStopTime)))],
        });

        var foreground = settings.TextStyle.Fill?.PredominantColor?.ToObsidian() ?? Colors.Black;

        return new VisualBuilder(SemanticKeys.TranscriptText())
        {
            Style = new Style
            {
                Fill = new Brush.Transcript
                {
                    ContentId = contentId,
                    Revision = revision,
                    Clock = clock,
                    Format = settings.TextStyle.Format.ToObsidian(),
                    ScrollOffset = settings.LineTransitionOffset,
                    ScrollDuration = settings.LineTransitionDuration,
                    ManualLineOffset = manualLineOffset,
                    Background = settings.BackgroundFill?.PredominantColor?.ToObsidian() ?? Colors.Transparent,
                    Foreground = settings.EmphasizedTextStyle.Fill?.PredominantColor?.ToObsidian() ?? foreground,
                    DimmedForeground = foreground,
                    EmphasizedBackground = settings.EmphasizedBackgroundFill?.PredominantColor?.ToObsidian() ?? Colors.Transparent,
                    EmphasizedLines = settings.EmphasizedLineCount,
                    VisibleLines = settings.LineCount,
                    IncludePageLines = settings.IncludePageLines,
                    PageLineGap = settings.PageLineGapWidth,
                    MaxIndent = settings.SpeakerOutdent,
                    Padding = settings.Padding,
                },
            },
            Geometry = new Geometry.LayoutBounds(),
            Layout = Anchored.Full,
        };
    }

    /// <summary>What composing the panes gathers for the composition.</summary>
    private sealed class ComposedParts
    {
        public NavigationHints Hints { get; set; } = NavigationHints.Empty;

        public ImmutableDictionary<Id<Visual>, MediaDisplayInfo>.Builder Infos { get; } = ImmutableDictionary.CreateBuilder<Id<Visual>, MediaDisplayInfo>();

        public List<PrefetchHint> Prefetch { get; } = [];

        public List<Track> Tracks { get; } = [];
    }
}
