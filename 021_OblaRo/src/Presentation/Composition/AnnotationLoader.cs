/*
 * Turns a treatment XML file into drawable annotation visuals: one LoadedMedia per composed media,
 * a flat list of overlay visuals and an optional pane layout, bundled in an
 * AnnotationLoaderResult. A record's file is found and deserialized first. The loader then picks
 * one of two readers: the obsidian sidecar while its fingerprint still matches the v4 subtree, and
 * otherwise the v4 annotations. Sidecars of rotated videos older than schema 1.2 are first
 * remapped onto the upright picture; this changes the deserialized object in place and marks it
 * 1.3, so a second load of the same object skips the remap. Callouts expand into several linked
 * visuals that refer to one another by generated ids through portals, proxies and connectors, and
 * each finished list goes to ZIndexBands for arranging.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using OblaRo.Collections;
using OblaRo.Dto;
using OblaRo.Dto.Drawing;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Text;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Spatial;
using AnnotationDto = OblaRo.Dto.Drawing.AnnotationDto;
using BrushDto = OblaRo.Dto.Drawing.BrushDto;
using EffectDto = OblaRo.Dto.Drawing.EffectDto;
using ShapeDto = OblaRo.Dto.Drawing.ShapeDto;
using StrokeDto = OblaRo.Dto.Drawing.StrokeDto;
using TreatmentDto = OblaRo.Dto.Drawing.TreatmentDto;
using ViewportDto = OblaRo.Dto.Drawing.ViewportDto;
using ArrowheadDto = OblaRo.Dto.Graphics.ArrowheadDto;
using GeometryDto = OblaRo.Dto.Graphics.GeometryDto;
using MediaDto = OblaRo.Dto.Graphics.MediaDto;
using ObsidianXml = OblaRo.Dto.Graphics.ObsidianXml;
using PaneDto = OblaRo.Dto.Graphics.PaneDto;
using SidecarAnnotationDto = OblaRo.Dto.Graphics.AnnotationDto;
using SidecarBrushDto = OblaRo.Dto.Graphics.BrushDto;
using SidecarLayoutDto = OblaRo.Dto.Graphics.LayoutDto;
using SidecarStyleDto = OblaRo.Dto.Graphics.StyleDto;
using UnderlayDto = OblaRo.Dto.Graphics.UnderlayDto;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// The optional probe is the loader's only captured state, and only the rotated-video remap uses
/// it; without a probe, such sidecars load exactly as written.
/// </summary>
[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
public class AnnotationLoader(IAudiovisualProbe? probe = null)
{
    /// <summary>
    /// Loads annotations from a treatment file associated with media.
    /// Returns an empty result if the treatment file doesn't exist or can't be read.
    /// </summary>
    public AnnotationLoaderResult Load(IAnnotationRecord record, Id<Visual> mediaId)
        => Load(record, [mediaId]);

    /// <summary>
    /// As above, for a pane of one OR MORE composed media.
    /// </summary>
    public AnnotationLoaderResult Load(IAnnotationRecord record, IReadOnlyList<Id<Visual>> mediaIds)
    {
        // A record for which TryReadTreatment yields no object ends the load here with the shared
        // empty result, before any media descriptor is built.
        if (!TryReadTreatment(record, out var dto)) return AnnotationLoaderResult.Empty;

        // Only time-based media consult this, to remap a treatment that was saved
        // against a video's unrotated frame.
        var media = record.ToDescriptor();

        // Both record overloads meet here; the single-media overload only wraps its id in a
        // one-element list.
        return Load(dto, media, mediaIds);
    }

    /// <summary>
    /// Reads the deserialized treatment file behind a record -- the shared preamble of
    /// <see cref="Load(IAnnotationRecord, Id{Visual})"/> and
    /// <see cref="Load(TreatmentDto, MediaDescriptor, Id{Visual})"/>.
    /// </summary>
    public bool TryReadTreatment(IAnnotationRecord record, [NotNullWhen(true)] out TreatmentDto? dto)
    {
        // Only a path that TryGetTreatmentPath confirms as an existing .xml file reaches
        // XmlUtil.Load; every other path leaves dto null.
        dto = TryGetTreatmentPath(record, out var treatmentPath, out _)
            ? XmlUtil.Load<TreatmentDto>(treatmentPath)
            : null;
        // The result is tied to dto itself rather than to the path lookup, which keeps the
        // NotNullWhen contract: a file that exists but deserializes to null also reports false.
        return dto is not null;
    }

    /// <summary>
    /// Reads the scroll layouts of the pane strips from a deserialized treatment file. Prefers
    /// the v5 obsidian sidecar; falls back to a single default strip for legacy files.
    /// </summary>
    public ImmutableArray<Layout.Scrolling> ReadScrollStrip(TreatmentDto dto)
    {
        // Staleness is not logged here, because Load logs it for the same file. Each sidecar media
        // slot yields one strip, in slot order. A slot whose scroll layout is missing or of
        // another kind, such as Fit, still gets a default Scrolling strip, so the result has
        // exactly as many entries as there are slots.
        if (TryGetPreferredSidecar(dto, out var sidecar, logStaleness: false)
            && sidecar.Media is { Length: > 0 } strips)
            return [.. strips.Select(m => CreateSidecarLayout(m.ScrollLayout) as Layout.Scrolling ?? new Layout.Scrolling())];

        // Reached when there is no sidecar, when it is stale or empty, or when it has no media
        // slots, so the result always has at least one strip.
        return [new Layout.Scrolling()]; // legacy file: a single default strip
    }

    /// <summary>
    /// Loads annotations from an already-deserialized treatment file. The media
    /// descriptor tells the reader what content the treatment is aligned over, so
    /// saves made against the unrotated frame of a sideways video load right.
    /// </summary>
    public AnnotationLoaderResult Load(TreatmentDto dto, MediaDescriptor media, Id<Visual> mediaId)
        => Load(dto, media, [mediaId]);

    /// <summary>
    /// As above, for a pane of one OR MORE composed media: the v5 obsidian sidecar
    /// parts each into its own strip; a v4 file is one annotation set over the pane's
    /// sole (primary) media.
    /// </summary>
    public AnnotationLoaderResult Load(TreatmentDto dto, MediaDescriptor media,
        IReadOnlyList<Id<Visual>> mediaIds)
    {
        // A null, empty or stale sidecar sends the whole load to the v4 reader; only this call
        // asks for those cases to be logged.
        if (!TryGetPreferredSidecar(dto, out var sidecar, logStaleness: true))
            return LoadV4(dto, media, mediaIds);

        // Must run before LoadSidecar: it rewrites the sidecar's fit range, mask and annotation
        // geometry strings in place, and LoadSidecar parses the rewritten strings.
        RemapSidewaysVideoSidecar(dto, sidecar, media);
        return LoadSidecar(sidecar, media, mediaIds);
    }

    // One-time correction of a sidecar older than schema 1.2 saved over a rotated video:
    // when the stored media bounds have the transposed aspect of the displayed picture,
    // the primary media's fit range, its mask and its annotations' geometry are mapped
    // onto the upright picture. Bounds that match neither aspect are kept as written.
    // In memory only; the sidecar is marked 1.3.
    private void RemapSidewaysVideoSidecar(TreatmentDto dto, PaneDto sidecar, MediaDescriptor media)
    {
        // Skipped when there is no probe, for media that is not time-based, and for sidecars
        // already at schema 1.2 or later, which includes one this method has already marked 1.3.
        // Version parsing needs at least major.minor, so a missing version or a bare "1" counts as
        // older.
        if (probe is null || !media.IsTimeBased() || IsSchemaAtLeast(sidecar.Version, 1, 2))
            return;

        var media0 = sidecar.PrimaryMedia;
        // Annotations come from the primary media slot; a sidecar without per-media annotations
        // falls back to the pane-level list, the same choice LoadSidecar makes for slot 0.
        var annotations = media0?.Annotations ?? sidecar.Annotations ?? [];

        // When there is no layout, mask or annotation to remap, the media file is never probed.
        if (media0 is null || (media0.Layout is null && media0.Mask is null && annotations.Length == 0))
            return;

        // The size the drawn content had: the full size of the v4 stored media viewport.
        if (dto.Media?.Layout?.FitRange?.FullSize is not { } storedFullSize
            || !storedFullSize.TryGetValue(out var displaySize)
            || displaySize.Width <= 0f || displaySize.Height <= 0f) return;

        IAudiovisualInfo info;

        try
        {
            // Probing opens the media file and can throw; any exception is logged and the
            // treatment loads unchanged instead of failing the whole load.
            info = probe.GetMediaInfo(media.Path);
        }
        catch (Exception ex)
        {
            Log.Info($"Could not probe '{media.Path}' for a treatment's displayed size " +
                     $"({ex.Message}); loading the treatment as written.");

            return;
        }

        var video = info.VideoStream;

        // Only a video stream with a positive size whose orientation is marked rotated is
        // considered; anything else loads as written.
        if (video is null || video.Width <= 0 || video.Height <= 0
                          || !video.IsOrientationRotated)
            return;

        var storedAspect = (float)video.Width / video.Height;
        // The frame's width over height equals the stored frame aspect, so pictureAspect does not
        // depend on the height constant, but the remapped geometry ends up in this frame's units.
        var sidewaysFrame = new Extent(792f * storedAspect, 792f);

        // For a tipped content rotation, the frame is replaced by its TipBounds before the aspects
        // are compared.
        if (ContentRotation.IsTipped(new Angle(media.GetRotationDegrees(), AngleUnits.Degrees)))
            sidewaysFrame = ContentRotation.TipBounds(sidewaysFrame);

        var pictureAspect = sidewaysFrame.Width / sidewaysFrame.Height;
        var storedMediaAspect = displaySize.Width / displaySize.Height;

        // Stored bounds that already match the picture need no remap; the sidecar is left
        // untouched and its version is not changed.
        if (AspectsAgree(storedMediaAspect, pictureAspect)) return;

        // Only bounds that match the transposed aspect, within AspectsAgree's 1% tolerance, are
        // treated as saved sideways and remapped.
        if (!AspectsAgree(storedMediaAspect, 1 / pictureAspect))
        {
            Log.Info($"Treatment on '{Path.GetFileName(media.Path)}' records media bounds " +
                     $"{ObsidianXml.Format(displaySize)} that match neither the displayed " +
                     $"picture nor its stored frame; loading the treatment as written.");

            return;
        }

        // The centered part of the stored media bounds that has the picture's aspect.
        var mediaRect = storedMediaAspect > pictureAspect
            ? new Extent((displaySize.Width - displaySize.Height * pictureAspect) / 2, 0,
                displaySize.Height * pictureAspect, displaySize.Height)
            : new Extent(0, (displaySize.Height - displaySize.Width / pictureAspect) / 2,
                displaySize.Width, displaySize.Width / pictureAspect);

        // Stored media rect -> sideways frame: a shift to the rect's corner, then the
        // scale from the rect's width onto the frame's.
        var scale = sidewaysFrame.Width / mediaRect.Width;
        // Example: with stored bounds of 1920×1080 and a picture aspect of 0.5625, the stored
        // aspect of 1.778 is the wider one, so mediaRect is 607.5 wide (1080 × 0.5625) at x =
        // 656.25 ((1920 − 607.5) / 2). The map shifts by (−656.25, 0) and then scales by the frame
        // width over 607.5. One factor serves both axes because the rect and the frame share one
        // aspect.
        ITransform map = Matrix.Multiply(
            Matrix.CreateTranslationMatrix(new Vector(-mediaRect.X, -mediaRect.Y)),
            Matrix.CreateScaleMatrix(new Vector(scale), Point.Origin));

        // Only a Fit layout with a parseable range is rewritten. Its range is a fraction of the
        // stored bounds, so it is scaled to pixels, mapped, and divided by the frame size to
        // become a fraction of the upright frame again.
        if (media0.Layout is { Kind: "Fit" } displayLayout
            && ObsidianXml.TryParseExtent(displayLayout.FitRange, out var displayRange))
        {
            var rectPx = new Extent(displayRange.X * displaySize.Width,
                displayRange.Y * displaySize.Height, displayRange.Width * displaySize.Width,
                displayRange.Height * displaySize.Height).Transform(map);

            // Example with the rect above: a full range (0, 0, 1, 1) becomes pixels (0, 0, 1920,
            // 1080) and normalizes to about (−1.08, 0, 3.16, 1). The sides outside the centered
            // rect fall outside the frame.
            displayLayout.FitRange = ObsidianXml.Format(new Extent(rectPx.X / sidewaysFrame.Width,
                rectPx.Y / sidewaysFrame.Height, rectPx.Width / sidewaysFrame.Width,
                rectPx.Height / sidewaysFrame.Height));
        }

        // The mask and every annotation geometry go through the same map; RemapGeometry ignores a
        // missing mask.
        RemapGeometry(media0.Mask, map);

        foreach (var annotation in annotations)
            RemapGeometry(annotation.Geometry, map);

        // Marking the version in memory is what makes the remap run only once per deserialized
        // object; this method writes nothing back to disk.
        sidecar.Version = "1.3";

        Log.Info($"Treatment on '{Path.GetFileName(media.Path)}' was saved against the sideways " +
                 $"frame of a rotated video ({ObsidianXml.Format(displaySize)}); remapped to " +
                 $"the upright picture ({ObsidianXml.Format(sidewaysFrame.Size)}).");
    }

    // Whether a sidecar's schema version is at least major.minor; an unparsable
    // version counts as older.
    private static bool IsSchemaAtLeast(string? version, int major, int minor) =>
        Version.TryParse(version, out var v) && v >= new Version(major, minor);

    /// <summary>
    /// The tolerance is 1% of the larger aspect. For example, 1.78 and 1.77 differ by 0.01, within
    /// 0.0178, so they agree; 1.78 and 1.75 differ by 0.03 and do not.
    /// </summary>
    private static bool AspectsAgree(float a, float b) =>
        Math.Abs(a - b) <= 0.01f * Math.Max(a, b);

    // Bounds, path points and corner radii through a media mapping.
    private static void RemapGeometry(GeometryDto? geometry, ITransform map)
    {
        if (geometry is null) return;

        // Bounds, points and corner radii are each rewritten only when their string parses; an
        // absent or unparsable field keeps its stored text.
        if (ObsidianXml.TryParseExtent(geometry.Bounds, out var bounds))
            geometry.Bounds = ObsidianXml.Format(bounds.Transform(map));

        // An empty point list is left as it is rather than reformatted.
        if (Point.TryParseEach(geometry.Points, out var points) && points.Count > 0)
            geometry.Points = ObsidianXml.FormatPoints(map.Transform(points));

        if (ObsidianXml.TryParseSize(geometry.CornerRadius, out var radii))
            geometry.CornerRadius = ObsidianXml.Format(map.Transform(radii));
    }

    /// <summary>
    /// The obsidian sidecar, when authoritative: present, non-empty, and matching the
    /// fingerprint of the v4 subtree.
    /// </summary>
    private static bool TryGetPreferredSidecar(TreatmentDto dto,
        [NotNullWhen(true)] out PaneDto? sidecar, bool logStaleness)
    {
        sidecar = dto.Obsidian;

        if (sidecar is null) return false;

        // A non-empty sidecar is used only while its stored fingerprint equals one computed from
        // the current v4 subtree; a mismatch is treated as stale.
        if (!sidecar.IsEmpty)
        {
            if (sidecar.Fingerprint == ObsidianXml.ComputeV4Fingerprint(dto)) return true;

            if (logStaleness)
                Log.Warning("Treatment file's obsidian tree is stale (v4 subtree was edited elsewhere); " +
                            "using the v4 annotations.");
        }
        else if (logStaleness && dto.Annotations?.Length > 0)
        {
            // This is logged only when the v4 subtree has annotations; an empty sidecar over an
            // empty v4 tree falls back silently.
            Log.Warning("Treatment file's obsidian tree is empty but the v4 subtree is not " +
                        "(unreadable sidecar?); using the v4 annotations.");
        }

        // The out value is cleared on every false path, so callers never receive a rejected
        // sidecar.
        sidecar = null;
        return false;
    }

    /// <summary>
    /// Builds at most one LoadedMedia from the v4 tree. Every annotation lands on the first media
    /// id, and any further ids get nothing.
    /// </summary>
    private AnnotationLoaderResult LoadV4(TreatmentDto dto, MediaDescriptor media,
        IReadOnlyList<Id<Visual>> mediaIds)
    {
        // The pane layout comes from the v4 parent layout and is returned even when there is no
        // media to host annotations.
        var layout = dto.ParentLayout is { } parentLayout ? CreateLayout(parentLayout) : null;

        // Nothing to host the annotations: header only (the empty-shell case).
        if (mediaIds.Count == 0)
            return new AnnotationLoaderResult([], [], layout);

        var annotations = new List<VisualBuilder>();
        var overlays = new List<VisualBuilder>();

        // Each annotation is its own visual over the primary media; a callout
        // additionally adds overlay visuals and, optionally, a veil.
        var mediaId = mediaIds[0];
        // Tracks the most recently added veil so it can be hidden when a later callout adds its
        // own.
        VisualBuilder? previousPopup = null;

        // Annotations are visited in ascending ZIndex; OrderBy is stable, so equal indices keep
        // their order in the file.
        foreach (var annotationDto in (dto.Annotations ?? []).OrderBy(d => d.ZIndex))
        {
            // The veil under ONE annotation's popup, null where it has none.
            annotations.Add(CreateAnnotation(annotationDto, media, mediaId,
                out var annotationOverlays, out var veil));

            // The overlays of every annotation share one list, which is arranged as a whole after
            // the loop.
            overlays.AddRange(annotationOverlays);

            if (veil is not null)
            {
                // Only the latest veil stays visible, so veils don't stack.
                if (previousPopup is not null) previousPopup.IsVisible = false;

                // The veil goes into the media's annotation list right after its source figure, so
                // a callout's media-layer parts stay adjacent.
                annotations.Add(veil);
                previousPopup = veil;
            }
        }

        // Arranging must follow the loop because it works over the complete lists; media children
        // and overlay children are arranged separately.
        ZIndexBands.ArrangeMediaChildren(annotations);
        ZIndexBands.ArrangeOverlayChildren(overlays);

        // The v4 format stores no scroll layout, camera, viewport, background, environment or
        // hidden nodes, so those stay null. The mask is checked against the v4 media layout, whose
        // full size can make it redundant.
        var element = new LoadedMedia(
            MediaId: mediaId,
            Annotations: [.. annotations],
            Layout: dto.Media?.Layout is { } mediaLayout ? CreateLayout(mediaLayout) : null,
            ScrollLayout: null,
            Mask: dto.Media?.Shape is { } shape ? CreateMediaMask(shape, dto.Media.Layout, media) : null,
            Camera: null,
            Viewport: null,
            Background: null,
            Environment: null,
            CustomEnvironment: null,
            HiddenNodes: null);

        // The result holds at most this one media part, with the overlays of all its annotations.
        return new AnnotationLoaderResult([element], [.. overlays], layout);
    }

    /// <summary>
    /// Returns null when the mask adds nothing, so the media loads without a mask.
    /// </summary>
    private Geometry? CreateMediaMask(ShapeDto shapeDto, LayoutDto? layoutDto, MediaDescriptor media)
    {
        var geometry = CreateGeometry(shapeDto);

        // v4 media-rect convention: a time-based media's stored rect frames the full content,
        // so a rectangle exactly covering it is the implicit layout bounds.
        if (media.IsTimeBased() && geometry is Geometry.Rectangle rect
                                && layoutDto?.FitRange?.FullSize is { } fullSize
                                && fullSize.TryGetValue(out var stored)
                                && !stored.IsEquivalentToZero()
                                && rect.Bounds.IsEquivalent(new Extent(0, 0, stored.Width, stored.Height),
                                    Tolerance.Offset(0.5f)))
            return null;

        // Example: with a stored full size of 1920×1080, a rectangle at (0, 0, 1920, 1080), or one
        // off by less than the 0.5 tolerance, returns null. A rectangle inset by ten pixels, any
        // non-rectangle, still media or a zero full size keeps the geometry.
        return geometry;
    }

    // The sidecar part each annotation is drawn from: its media slot, if any -- a
    // pre-multi-media sidecar carries none, so its annotations part into the first.
    private AnnotationLoaderResult LoadSidecar(PaneDto sidecar, MediaDescriptor media,
        IReadOnlyList<Id<Visual>> mediaIds)
    {
        // Receives one entry per hosted slot, in slot order. Slots whose media id is empty add
        // none, so parts can be shorter than slots.
        var overlays = new List<VisualBuilder>();
        var parts = new List<LoadedMedia>();
        var slots = sidecar.Media ?? [];

        // A sidecar without per-media slots keeps its annotations at pane level; one blank slot
        // lets the loop run once, and CreateSidecarMedia then takes them from the pane.
        if (slots.Length == 0 && sidecar.Annotations is { Length: > 0 })
            slots = [new MediaDto()];

        // A slot the pane no longer composes would otherwise be dropped silently.
        if (slots.Length > mediaIds.Count)
            Log.Warning($"Treatment carries {slots.Length} media but the pane composed {mediaIds.Count}; " +
                        "the extra media were not loaded.");

        // Slots pair with media ids by position, and the loop stops at the shorter list, so extra
        // media ids also get no part.
        for (var i = 0; i < Math.Min(slots.Length, mediaIds.Count); i++)
        {
            var slot = slots[i];

            // Only slot 0 receives the pane as a fallback, so pane-level annotations never repeat
            // on later media.
            if (!mediaIds[i].IsEmpty)
                CreateSidecarMedia(slot, i == 0 ? sidecar : null, media, mediaIds[i], overlays, parts);
        }

        // Overlays from all slots are arranged together here; each slot's annotations were already
        // arranged in CreateSidecarMedia.
        ZIndexBands.ArrangeOverlayChildren(overlays);

        // The pane layout is null when the sidecar has none or its kind is unknown.
        return new AnnotationLoaderResult([.. parts], [.. overlays],
            CreateSidecarLayout(sidecar.PaneLayout));
    }

    /// <summary>
    /// Appends one LoadedMedia for a slot. It builds the slot's annotations and carries over the
    /// slot's layouts, mask, camera and display settings, changed only by parsing.
    /// </summary>
    private void CreateSidecarMedia(MediaDto slot, PaneDto? legacy, MediaDescriptor mediaDescriptor,
        Id<Visual> mediaId, List<VisualBuilder> overlays, List<LoadedMedia> media)
    {
        var annotations = new List<VisualBuilder>();

        // The slot's own annotations win, even an empty array; the pane list is used only when the
        // slot's list is null. Both are ordered by ZIndex, as on the v4 path.
        foreach (var dto in (slot.Annotations ?? legacy?.Annotations ?? []).OrderBy(a => a.ZIndex))
        {
            // A callout composes several parts: its source, its veil, its popup and overlays.
            if (dto.Callout is not null)
                CreateSidecarCallout(dto, mediaDescriptor, mediaId, annotations, overlays);
            else if (CreateSidecarGeometry(dto.Geometry) is not { } geometry)
                // Never guess a geometry: an unknown kind is skipped with the reason on the log.
                Log.Warning($"Skipping obsidian annotation of unknown kind '{dto.Kind}'.");
            else
                annotations.Add(new VisualBuilder(SemanticKeys.Annotation(dto.Kind ?? "Unknown"))
                {
                    ReferenceId = dto.Id,
                    ZIndex = dto.ZIndex,
                    Geometry = geometry,
                    Style = FillGroupKeys.WithComposite(WithBackdropGroup(dto.Kind, CreateSidecarStyle(dto.Style)))
                });
        }

        // Arranged before the LoadedMedia is built, so the arrangement is already in place when
        // the list is captured below.
        ZIndexBands.ArrangeMediaChildren(annotations);

        Extent? viewport = null;

        // An absent or unparsable viewport string leaves the viewport null.
        if (ObsidianXml.TryParseExtent(slot.Viewport, out var viewportBounds))
            viewport = viewportBounds;

        // Declared up front because TryParse fills it inside the object initializer below.
        var hiddenNodes = default(ModelNodeSet);

        // An empty or whitespace custom environment, an unknown environment name (names match
        // ignoring case) and an empty hidden-node set all become null, so consumers see null for
        // anything unset. A background is built from its string whenever one is present.
        media.Add(new LoadedMedia(
            MediaId: mediaId,
            Annotations: [.. annotations],
            Layout: CreateSidecarLayout(slot.Layout),
            ScrollLayout: CreateSidecarLayout(slot.ScrollLayout),
            Mask: slot.Mask is { } maskDto ? CreateSidecarGeometry(maskDto) : null,
            Camera: slot.Camera is { } cameraDto
                ? new ModelCamera(cameraDto.Yaw, cameraDto.Pitch, cameraDto.Distance,
                    cameraDto.PanX, cameraDto.PanY)
                : null,
            Viewport: viewport,
            Background: slot.Background is { } background ? new Color(background) : null,
            Environment: System.Enum.TryParse(slot.Environment, ignoreCase: true, out ModelEnvironment environment)
                ? environment
                : null,
            CustomEnvironment: string.IsNullOrWhiteSpace(slot.CustomEnvironment)
                ? null
                : slot.CustomEnvironment,
            HiddenNodes: ModelNodeSet.TryParse(slot.HiddenNodes, out hiddenNodes) && !hiddenNodes.IsEmpty
                ? hiddenNodes
                : null));
    }

    /// <summary>
    /// Expands a sidecar callout into parts. The source figure and an optional veil go into the
    /// media's annotations; an optional connector, an optional source overlay and the popup go into
    /// the overlays, with the popup last.
    /// </summary>
    private void CreateSidecarCallout(SidecarAnnotationDto dto, MediaDescriptor media, Id<Visual> mediaId,
        List<VisualBuilder> annotations, List<VisualBuilder> overlays)
    {
        // A fresh id per callout puts all its parts under one part key, while each part's
        // ReferenceId points back to the single annotation.
        var annotationId = Id<Visual>.NextId();
        var partKey = SemanticKeys.AnnotationPart(annotationId, media);
        // An unparsable or unknown source geometry becomes empty geometry instead of dropping the
        // callout.
        var sourceGeometry = CreateSidecarGeometry(dto.Geometry) ?? Geometry.Empty.Instance;

        // The portals, the proxy and the connector below all refer to this figure's Id, so it must
        // exist before them.
        var sourceFigure = new VisualBuilder(partKey)
        {
            ReferenceId = dto.Id,
            Geometry = sourceGeometry,
            Style = CreateSidecarStyle(dto.Style),
            Layout = Layout.Inherited.Instance,
            IsInteractive = false,
            ZIndex = ZIndexBands.FirstSlot(800_000)
        };

        // Added before the early return below, so a callout without a popup window still keeps its
        // source figure.
        annotations.Add(sourceFigure);

        var callout = dto.Callout!; // callers gate on presence

        // Without a parseable popup window, the veil, connector, source overlay and popup are all
        // skipped.
        if (!ObsidianXml.TryParseExtent(callout.PopupWindow, out var popupWindow))
            return;

        // The VEIL: sits in the annotation layer, below the popup in the overlay layer.
        if (callout.VeilStyle is { } veilDto)
        {
            var veilStyle = CreateSidecarStyle(veilDto);
            // A veil starts hidden when the callout marks it hidden; it sits in the 900,000 band
            // of the annotation layer.
            annotations.Add(new VisualBuilder(partKey)
            {
                ReferenceId = dto.Id,
                // A non-inverted backdrop covers the layout bounds; any other veil
                // takes the source's shape.
                Geometry = veilStyle.Fill is Brush.Backdrop { Invert: false }
                    ? Geometry.LayoutBounds.Instance
                    : sourceGeometry,
                Style = veilStyle,
                Layout = Layout.Inherited.Instance,
                IsInteractive = false,
                IsVisible = !callout.IsVeilHidden,
                ZIndex = ZIndexBands.FirstSlot(900_000)
            });
        }

        // The POPUP WINDOW: the popup style, filled with a portal onto the source and
        // anchored by document-relative bounds.
        var popupFigure = new VisualBuilder(partKey)
        {
            ReferenceId = dto.Id,
            Geometry = PopupGeometry(sourceGeometry),
            Style = CreateSidecarStyle(callout.PopupStyle) with
            {
                Fill = new Brush.Portal(mediaId, sourceFigure.Id, "annotationPart")
            },
            Layout = new Layout.Anchored(popupWindow, Space: Layout.AnchorSpace.Document)
        };

        // The popup's z-index is 500,000 plus the annotation's offset inside its own band, clamped
        // to 0–99,999, so popups always fall between 500,000 and 599,999.
        popupFigure.ZIndex = 500_000
                             + Math.Clamp(dto.ZIndex - ZIndexBands.BandOf(dto.ZIndex), 0, 99_999);

        // The connector joins the source to the popup.
        if (callout.ConnectorStyle is { } connectorDto)
        {
            // The connector's geometry is defined by the two figure ids, so it follows the source
            // and the popup wherever each is laid out.
            overlays.Add(new VisualBuilder(SemanticKeys.AnnotationPart(annotationId))
            {
                ReferenceId = dto.Id,
                Geometry = new Geometry.Connector(sourceFigure.Id, popupFigure.Id),
                Style = CreateSidecarStyle(connectorDto),
                Layout = Layout.Inherited.Instance,
                IsInteractive = false,
                ZIndex = ZIndexBands.FirstSlot(100_000)
            });
        }

        // The source overlay: the source's shape, showing the source through a portal.
        if (callout.SourceOverlayStyle is { } sourceDto)
        {
            // Its Proxy layout places it wherever the source figure is laid out, and its portal
            // fill shows that figure's content.
            overlays.Add(new VisualBuilder(partKey)
            {
                ReferenceId = dto.Id,
                Geometry = sourceGeometry,
                Style = CreateSidecarStyle(sourceDto)
                    with { Fill = new Brush.Portal(mediaId, sourceFigure.Id, "annotationPart") },
                Layout = new Layout.Proxy(sourceFigure.Id),
                IsInteractive = false,
                ZIndex = ZIndexBands.FirstSlot(300_000)
            });
        }

        // LAST in the annotation's own overlay group.
        overlays.Add(popupFigure);
    }

    /// <summary>
    /// Returns null for a null DTO and for any kind it cannot build; callers skip the annotation or
    /// substitute empty geometry.
    /// </summary>
    private static Geometry? CreateSidecarGeometry(GeometryDto? dto)
    {
        if (dto is null) return null;

        // A failed parse leaves bounds at their default, and the kinds that use bounds are still
        // built with it.
        ObsidianXml.TryParseExtent(dto.Bounds, out var bounds);

        var points = ImmutableArray<Point>.Empty;

        if (Point.TryParseEach(dto.Points, out var parsedPoints))
            points = [.. parsedPoints];

        // A kind whose when-guard fails is not an error: it leaves the switch and reaches the
        // polygon fallback below. For example, a Line with a single point returns null, while an
        // unknown kind with three points draws as a triangle.
        switch (dto.Kind)
        {
            case "Rectangle":
                return ObsidianXml.TryParseSize(dto.CornerRadius, out var cornerRadius)
                    ? new Geometry.Rectangle(bounds, cornerRadius)
                    : new Geometry.Rectangle(bounds);
            case "Ellipse":
                return new Geometry.Ellipse(bounds);
            // A line joins the first and last points, and any points between them are dropped.
            case "Line" when points.Length >= 2:
                return new Geometry.Line(points[0], points[^1]);
            // A Polygon, Polyline or TriangleStrip is built even from zero points.
            case "Polygon":
                return new Geometry.Polygon(points);
            case "Polyline":
                return new Geometry.Polyline(points);
            case "TriangleStrip":
                return new Geometry.TriangleStrip(points);
            // The rows must parse; the corner radius is optional and stays at its default when
            // missing.
            case "RectangleUnion" when ObsidianXml.TryParseExtents(dto.Rows, out var rows):
                ObsidianXml.TryParseSize(dto.CornerRadius, out var unionRadius);
                return new Geometry.RectangleUnion(rows, unionRadius);
            case "Path" when dto.PathData is not null:
                return new Geometry.Path(dto.PathData, bounds);
            case "TextBoundary" when dto.Text is { } text:
                // Missing text fields take defaults: empty content, the default font family,
                // normal weight and left alignment.
                return new Geometry.TextBoundary(text.Content ?? string.Empty,
                    new TextFormat(
                        FontFamily.Create(text.FontFamily ?? TextFormat.Default.FontFamily.PersistedName),
                        text.FontSize,
                        ObsidianXml.ParseEnum(text.Weight, TextWeight.Normal),
                        text.IsItalic,
                        text.IsStrikeThrough,
                        text.IsUnderlined,
                        ObsidianXml.ParseEnum(text.Alignment, TextAlign.Left)),
                    bounds);
        }

        // Any other kind with enough points draws as its polygon.
        return points.Length >= 3 ? new Geometry.Polygon(points) : null;
    }

    // An inverted focus backdrop without a group joins the shared "focus" group.
    private static Style WithBackdropGroup(string? kind, Style style) =>
        kind == "Focus" && style.Fill is Brush.Backdrop { Invert: true, Group: null } backdrop
            ? style with { Fill = backdrop with { Group = "focus" } }
            : style;

    /// <summary>
    /// Fields the sidecar omits take defaults: SrcOver blending, an empty fill, no line decorations
    /// and no underlay. A stroke is set only when present, with rounded joints by default.
    /// </summary>
    private static Style CreateSidecarStyle(SidecarStyleDto? dto)
    {
        if (dto is null) return Style.Empty;

        // Opacity is taken as stored, with no default applied here. A single arrowhead gives
        // decorations whose other end is null.
        var style = new Style
        {
            Opacity = dto.Opacity,
            BlendMode = ObsidianXml.ParseEnum(dto.BlendMode, BlendMode.SrcOver),
            Fill = CreateSidecarBrush(dto.Fill) ?? Brush.Empty.Instance,
            LineDecorations = dto.HeadDecoration is not null || dto.TailDecoration is not null
                ? new LineDecorations(CreateSidecarArrowhead(dto.HeadDecoration),
                    CreateSidecarArrowhead(dto.TailDecoration))
                : LineDecorations.None,
            Underlay = CreateSidecarUnderlay(dto.Underlay)
        };

        if (dto.Stroke is { } stroke)
        {
            style = style with
            {
                Stroke = new Stroke(CreateSidecarBrush(stroke.Brush) ?? Brush.Empty.Instance, stroke.Thickness,
                    ObsidianXml.ParseEnum(stroke.JointStyle, OblaRo.Graphics.StrokeJointStyle.Rounded))
            };
        }

        return style;
    }

    /// <summary>
    /// An absent arrowhead yields null, which leaves that end of the line undecorated.
    /// </summary>
    private static LineDecoration? CreateSidecarArrowhead(ArrowheadDto? dto) =>
        dto is not null
            ? new LineDecoration.Arrowhead(dto.WidthScale, dto.LengthScale, dto.IndentRatio, dto.MaxLengthPercent)
            : null;

    private static Underlay? CreateSidecarUnderlay(UnderlayDto? dto)
    {
        if (dto is null) return null;

        // A missing color falls back to one fixed default shared by both underlay kinds.
        var color = new Color(dto.Color ?? "#FF000000");

        switch (dto.Kind)
        {
            case "Shadow":
                // The offset is stored as "x,y". Anything other than exactly two comma-separated
                // parts, or a part that fails to parse, gives 0 on that axis: "3,4" gives (3, 4),
                // "3" gives (0, 0) and "3,a" gives (3, 0).
                var offset = dto.Offset?.Split(',');
                var offsetX = offset is { Length: 2 } && ObsidianXml.TryParse(offset[0], out float x) ? x : 0f;
                var offsetY = offset is { Length: 2 } && ObsidianXml.TryParse(offset[1], out float y) ? y : 0f;
                return new Underlay.Shadow(color, dto.Blur, new Vector(offsetX, offsetY));
            case "Glow":
                return new Underlay.Glow(color, dto.Blur, dto.Spread);
            // Unknown underlay kinds are dropped.
            default:
                return null;
        }
    }

    private static Brush? CreateSidecarBrush(SidecarBrushDto? dto)
    {
        if (dto is null) return null;

        // Unknown or missing kinds yield null, which callers replace with the empty brush.
        switch (dto.Kind)
        {
            case "SolidColor":
                return new Brush.SolidColor(new Color(dto.Color ?? "#FFFFFFFF"));
            case "Content":
                return new Brush.Content();
            case "Blur":
                // Blur and Pixelate read the same strength, tint and invert fields.
                return new Brush.Blur(dto.Strength, new Color(dto.Color ?? "#00000000"), dto.Invert);
            case "Pixelate":
                return new Brush.Pixelate(dto.Strength, new Color(dto.Color ?? "#00000000"), dto.Invert);
            case "LinearGradient":
                // A gradient needs at least one begin point and one end point, and only the first
                // of each is used; if either is missing, the whole brush is dropped.
                if (!Point.TryParseEach(dto.GradientBegin, out var begin) || begin.Count == 0
                    || !Point.TryParseEach(dto.GradientEnd, out var end) || end.Count == 0)
                    return null;

                // Missing stops give an empty stop list, and a stop without a color takes a fixed
                // default.
                ImmutableArray<Brush.LinearGradient.Stop> stops =
                [
                    .. (dto.Stops ?? []).Select(s =>
                        new Brush.LinearGradient.Stop(new Color(s.Color ?? "#FFFFFFFF"), s.Offset))
                ];

                return new Brush.LinearGradient(begin[0], end[0], stops);
            default:
                return null;
        }
    }

    private static Layout? CreateSidecarLayout(SidecarLayoutDto? dto)
    {
        // A null DTO reaches the default case and returns null.
        switch (dto?.Kind)
        {
            case "Fit":
                // A fit range that fails to parse leaves the default Extent.
                ObsidianXml.TryParseExtent(dto.FitRange, out var fitRange);
                return new Layout.Fit
                {
                    FitRange = new Viewport(fitRange),
                    ScaleMode = ObsidianXml.ParseEnum(dto.ScaleMode, ScaleMode.Proportional),
                    HorizontalAlign = ObsidianXml.ParseEnum(dto.HorizontalAlign, HorizontalAlign.Center),
                    VerticalAlign = ObsidianXml.ParseEnum(dto.VerticalAlign, VerticalAlign.Middle)
                };
            case "UniformSplit":
                return new Layout.UniformSplit(
                    ObsidianXml.ParseEnum(dto.Orientation, SplitterOrientation.Vertical),
                    dto.Index, dto.Count, dto.GapSize);
            case "Anchored":
                // An Anchored layout without parseable bounds becomes null, while a Scrolling
                // layout without a range falls back to a default Scrolling layout.
                return ObsidianXml.TryParseExtent(dto.Bounds, out var bounds)
                    ? new Layout.Anchored(bounds)
                    : null;
            case "Scrolling":
                return ObsidianXml.TryParseRange(dto.Range, out var range)
                    ? new Layout.Scrolling(range)
                    : new Layout.Scrolling();
            case "Inherited":
                return Layout.Inherited.Instance;
            default:
                return null;
        }
    }

    /// <summary>
    /// Maps a v4 layout. Unlike the sidecar reader, it never returns null: unknown types, and a Fit
    /// missing its fit value or range, become Inherited.
    /// </summary>
    private Layout CreateLayout(LayoutDto dto, Id<Visual>? sourceVisualId = null)
    {
        // Split layouts default to index 0 of a count of 1, and the gap is fixed at 20 because the
        // v4 DTO carries none.
        var index = dto.Index?.HasValue == true ? dto.Index.Value : 0;
        var count = dto.Count?.HasValue == true ? dto.Count.Value : 1;
        var gapSize = 20f;

        switch (dto.Type)
        {
            // Both the Fit value and a viewport built from the fit range must succeed, or this
            // case is skipped and the default returns Inherited. Alignments cross between the two
            // enum types by member name, so the names must match.
            case "Fit" when ValueDtoExtensions.TryGetValue(dto.Fit, out OblaRo.Drawing.Fit fit)
                            && EnumerableExtensions.TryCreate(dto.FitRange,
                                out OblaRo.Drawing.Shapes.Viewport? fitRange):
                return new Layout.Fit
                {
                    ScaleMode = fit == OblaRo.Drawing.Fit.Stretched ? ScaleMode.Stretched : ScaleMode.Proportional,
                    FitRange = new Viewport(fitRange.NormalizedBounds),
                    HorizontalAlign = ValueDtoExtensions.TryGetValue(dto.HorizontalAlign,
                        out OblaRo.Drawing.HorizontalAlign horizontalAlign)
                        ? Enum.Parse<HorizontalAlign>(horizontalAlign.ToString())
                        : HorizontalAlign.Center,
                    VerticalAlign = ValueDtoExtensions.TryGetValue(dto.VerticalAlign,
                        out OblaRo.Drawing.VerticalAlign verticalAlign)
                        ? Enum.Parse<VerticalAlign>(verticalAlign.ToString())
                        : VerticalAlign.Middle
                };
            case "Full":
                return Layout.Inherited.Instance;
            case "Proxy":
                // Only the legacy callout's source layout passes an id, so a Proxy type reached
                // from any other call throws.
                return new Layout.Proxy(sourceVisualId ?? throw new ArgumentNullException(nameof(sourceVisualId)));
            case "SplitHorizontal":
                return new Layout.UniformSplit(SplitterOrientation.Horizontal, index, count, gapSize);
            case "SplitVertical":
                return new Layout.UniformSplit(SplitterOrientation.Vertical, index, count, gapSize);
            default:
                return Layout.Inherited.Instance;
        }
    }

    /// <summary>
    /// A non-callout annotation becomes one visual with no overlays and no veil; a missing style,
    /// shape or layout falls back to an empty style, empty geometry and an inherited layout.
    /// </summary>
    private VisualBuilder CreateAnnotation(AnnotationDto dto, MediaDescriptor media, Id<Visual> mediaId,
        out IReadOnlyList<VisualBuilder> overlays, out VisualBuilder? veil)
    {
        if (dto.Type == "Callout")
            return CreateCalloutAnnotation(dto, media, mediaId, out overlays, out veil);

        overlays = [];
        veil = null;

        return new VisualBuilder(SemanticKeys.Annotation(dto.Type ?? "Unknown"))
        {
            ReferenceId = dto.Id,
            ZIndex = dto.ZIndex,
            Style = FillGroupKeys.WithComposite(dto.Style is { } style ? CreateStyle(style, dto) : Style.Empty),
            Geometry = dto.Shape is { } shape ? CreateGeometry(shape, dto) : Geometry.Empty.Instance,
            Layout = dto.Layout is { } layout ? CreateLayout(layout) : Layout.Inherited.Instance
        };
    }

    // A v4 callout with a shape and a Fit viewport becomes a source figure, a popup
    // window anchored over the viewport, an optional connector and a source overlay;
    // any other v4 callout takes the legacy form.
    private VisualBuilder CreateCalloutAnnotation(AnnotationDto dto, MediaDescriptor media, Id<Visual> mediaId,
        out IReadOnlyList<VisualBuilder> overlays, out VisualBuilder? veil)
    {
        // Set first because both legacy fallbacks below return without a veil.
        veil = null;

        if (dto.Shape is not { } shape)
            return CreateLegacyCalloutAnnotation(dto, media, out overlays);

        var sourceGeometry = CreateGeometry(shape, dto);

        // The popup window is derived from the shape's bounds, so a callout whose layout is not a
        // usable Fit also takes the legacy form.
        if (ComputePopupWindow(dto, sourceGeometry.Bounds) is not { } popupWindow)
            return CreateLegacyCalloutAnnotation(dto, media, out overlays);

        var annotationId = Id<Visual>.NextId();
        // The part key includes the media descriptor, which ties every part to the media being
        // loaded.
        var partKey = SemanticKeys.AnnotationPart(annotationId, media);

        // Its style is empty: the visible stroke and shadows belong to the overlays below, which
        // show this figure through portals.
        var sourceFigure = new VisualBuilder(partKey)
        {
            ReferenceId = dto.Id,
            Geometry = sourceGeometry,
            Style = Style.Empty,
            Layout = Layout.Inherited.Instance,
            IsInteractive = false,
            ZIndex = ZIndexBands.FirstSlot(800_000)
        };

        // Returned through the out parameter; LoadV4 adds it to the media's annotations and hides
        // any earlier veil.
        veil = CreateV4Veil(dto, partKey, sourceGeometry);

        // The popup reuses the annotation's stroke, takes its shadow from the annotation's own
        // effects, and follows the same z-index band rule as the sidecar popup. PopupGeometry
        // turns a 200×100 rectangle with 20×10 corners into layout bounds with radii of (0.1,
        // 0.1).
        var popupFigure = new VisualBuilder(partKey)
        {
            ReferenceId = dto.Id,
            Geometry = PopupGeometry(sourceGeometry),
            Style = new Style
            {
                Fill = new Brush.Portal(mediaId, sourceFigure.Id, "annotationPart"),
                Stroke = dto.Style?.Stroke is { } popupStroke ? CreateStroke(popupStroke) : Stroke.None,
                Underlay = CreateV4Underlay(dto.Effects)
            },
            Layout = new Layout.Anchored(popupWindow, Space: Layout.AnchorSpace.Document),
            ZIndex = 500_000 + Math.Clamp(dto.ZIndex - ZIndexBands.BandOf(dto.ZIndex), 0, 99_999)
        };

        // Filled in the order connector, source overlay, popup, so the popup comes last among this
        // annotation's overlays.
        var overlayList = new List<VisualBuilder>();

        if (dto.Connector is { } connector)
        {
            overlayList.Add(new VisualBuilder(SemanticKeys.AnnotationPart(annotationId))
            {
                ReferenceId = dto.Id,
                Geometry = new Geometry.Connector(sourceFigure.Id, popupFigure.Id),
                Style = connector.Style is { } connectorStyle
                    ? AlongConnectorFlow(CreateStyle(connectorStyle, dto))
                    : Style.Empty,
                Layout = Layout.Inherited.Instance,
                IsInteractive = false,
                ZIndex = ZIndexBands.FirstSlot(100_000)
            });
        }

        // The source overlay has the same stroke as the popup but takes its shadow from the
        // source's effects, not the annotation's.
        overlayList.Add(new VisualBuilder(partKey)
        {
            ReferenceId = dto.Id,
            Geometry = sourceGeometry,
            Style = new Style
            {
                Fill = new Brush.Portal(mediaId, sourceFigure.Id, "annotationPart"),
                Stroke = dto.Style?.Stroke is { } sourceStroke ? CreateStroke(sourceStroke) : Stroke.None,
                Underlay = CreateV4Underlay(dto.Source?.Effects)
            },
            Layout = new Layout.Proxy(sourceFigure.Id),
            IsInteractive = false,
            ZIndex = ZIndexBands.FirstSlot(300_000)
        });

        overlayList.Add(popupFigure);
        overlays = overlayList;

        // The source figure is what LoadV4 adds to the media's annotations; the popup and the
        // source overlay travel through the overlays instead.
        return sourceFigure;
    }

    // The v4 media effects of a callout (an overlay tint and a blur) become an inverted
    // blur veil over the source's shape; null when neither is set.
    private static VisualBuilder? CreateV4Veil(AnnotationDto dto, SemanticKey partKey, Geometry sourceGeometry)
    {
        // Starts with a transparent tint and no blur, so absent effects leave nothing to draw.
        var tint = Colors.Transparent;
        var blurRadius = 0f;

        // Later Overlay or Blur effects overwrite earlier ones, so the last of each kind wins;
        // other types and unparsable values are ignored.
        foreach (var effect in dto.MediaEffects ?? [])
        {
            if (effect.Type == "Overlay" && ValueDtoExtensions.TryGetValue(effect.Color, out OblaRo.Drawing.Color color))
                tint = DrawingExtensions.ToObsidian(color);
            else if (effect.Type == "Blur" && ValueDtoExtensions.TryGetValue(effect.BlurRadius, out float radius))
                blurRadius = radius;
        }

        // No veil when the tint has zero alpha and the radius is not positive; either one alone is
        // enough to create a veil.
        if (tint.A == 0 && blurRadius <= 0f) return null;

        // Example: an Overlay with a translucent color and no Blur gives an inverted blur brush of
        // radius 0 with that tint, drawn over the source's shape.
        return new VisualBuilder(partKey)
        {
            ReferenceId = dto.Id,
            Geometry = sourceGeometry,
            Style = new Style { Fill = new Brush.Blur(blurRadius, tint, true) },
            Layout = Layout.Inherited.Instance,
            IsInteractive = false,
            ZIndex = ZIndexBands.FirstSlot(900_000)
        };
    }

    // A connector's gradients run along its flow axis.
    private static Style AlongConnectorFlow(Style style) =>
        style with
        {
            Fill = AlongConnectorFlow(style.Fill),
            Stroke = style.Stroke with { Brush = AlongConnectorFlow(style.Stroke.Brush) }
        };

    /// <summary>
    /// Only linear gradients are re-aimed; every other brush passes through unchanged.
    /// </summary>
    private static Brush AlongConnectorFlow(Brush brush) =>
        brush is Brush.LinearGradient gradient
            ? gradient with { Begin = new Point(0f, 0f), End = new Point(0f, 1f) }
            : brush;

    /// <summary>
    /// Only the first DropShadow effect counts; later shadows and other effect types are ignored.
    /// </summary>
    private static Underlay? CreateV4Underlay(EffectDto[]? effects)
    {
        var shadowDto = effects?.FirstOrDefault(e => e.Type == "DropShadow");

        if (shadowDto is null) return null;

        // The DTO is copied into a drawing-model shadow so the shared ToObsidian conversion can
        // build the underlay.
        var shadow = new OblaRo.Drawing.Effects.DropShadowEffect();
        shadowDto.CopyTo(shadow, false);

        return DrawingExtensions.ToObsidian((OblaRo.Drawing.Effects.Effect)shadow);
    }

    // The popup window fills the annotation's shape: rectangles keep their corner
    // radii as shape fractions; every other shape fills the layout bounds.
    private static Geometry PopupGeometry(Geometry sourceGeometry) =>
        sourceGeometry is Geometry.Rectangle { CornerRadius: { IsEmpty: false } radius } rect
                        && rect.Bounds.Width > 0 && rect.Bounds.Height > 0
            ? new Geometry.LayoutBounds(new Size(
                radius.Width / rect.Bounds.Width, radius.Height / rect.Bounds.Height))
            : Geometry.LayoutBounds.Instance;

    // The popup window's anchor, the shape's bounds as a fraction of the annotation's
    // Fit viewport. Null when the annotation has no Fit viewport, the viewport is
    // degenerate, or the shape bounds are invalid.
    private static Extent? ComputePopupWindow(AnnotationDto dto, Extent shapeBounds)
    {
        // Only a Fit layout whose fit range yields a viewport gives a popup window; null sends the
        // caller to the legacy form.
        if (dto.Layout is not { Type: "Fit" } layout
            || !EnumerableExtensions.TryCreate(layout.FitRange, out OblaRo.Drawing.Shapes.Viewport? viewport)) return null;

        var bounds = viewport.Bounds;

        // A zero-sized viewport would divide by zero, so it returns null, as do invalid shape
        // bounds.
        if (bounds.Width <= 0 || bounds.Height <= 0 || !shapeBounds.IsValid) return null;

        // Example: viewport bounds of (100, 50, 400, 200) and shape bounds of (200, 100, 100, 50)
        // give (0.25, 0.25, 0.25, 0.25), a quarter-size region a quarter of the way in on each
        // axis.
        return new Extent(
            (shapeBounds.Left - bounds.Left) / bounds.Width,
            (shapeBounds.Top - bounds.Top) / bounds.Height,
            shapeBounds.Width / bounds.Width,
            shapeBounds.Height / bounds.Height);
    }

    /// <summary>
    /// Builds a legacy callout: a content figure clipped to the shape, plus overlays made of an
    /// optional source figure, a scrim figure and a connector that appears only when a source
    /// exists.
    /// </summary>
    private VisualBuilder CreateLegacyCalloutAnnotation(
        AnnotationDto dto,
        MediaDescriptor media,
        out IReadOnlyList<VisualBuilder> overlays)
    {
        // CreateCalloutAnnotation reaches this only for the Callout type, so the check only guards
        // other callers.
        if (dto.Type != "Callout")
            throw new ArgumentException("Annotation type must be callout.");

        var sourceGeometry = dto.Shape is { } shape ? CreateGeometry(shape, dto) : Geometry.Empty.Instance;

        // Shows the media content itself, clipped to the annotation's shape.
        var annotationFigure = new VisualBuilder
        {
            ReferenceId = dto.Id,
            Key = SemanticKeys.Annotation(dto.Type, media),
            Geometry = new Geometry.Content(),
            ClippingMask = sourceGeometry,
            Layout = dto.Layout is { } layout ? CreateLayout(layout) : Layout.Inherited.Instance
        };

        // Stays empty when there is no source, which also suppresses the connector below.
        var sourceId = Id<Visual>.Empty;

        // Populate original content outlined by scrim
        var overlaysBuilder = new List<VisualBuilder>();

        if (dto.Source is { } source)
        {
            // The source figure's layout may be a Proxy of the annotation figure, and this is the
            // only call that gives CreateLayout a source id.
            var sourceFigure = new VisualBuilder(SemanticKeys.AnnotationPart(annotationFigure.Id, media))
            {
                ReferenceId = dto.Id,
                Style = source.Style is { } sourceStyle ? CreateStyle(sourceStyle, dto) : Style.Empty,
                Geometry = new Geometry.Content(),
                ClippingMask = source.Shape is { } sourceShape ? CreateGeometry(sourceShape, dto) : Geometry.Empty.Instance,
                Layout = source.Layout is { } sourceLayout
                    ? CreateLayout(sourceLayout, annotationFigure.Id)
                    : Layout.Inherited.Instance,
                IsInteractive = false,
                ZIndex = ZIndexBands.FirstSlot(300_000)
            };

            // Recording the id lets the connector below be built only when a source figure exists.
            sourceId = sourceFigure.Id;
            overlaysBuilder.Add(sourceFigure);
        }

        // Create figure to overlay scrim (with cutout)

        var overlayFigure = new VisualBuilder(SemanticKeys.AnnotationPart(annotationFigure.Id, media))
        {
            ReferenceId = dto.Id,
            Style = dto.Style is { } style ? CreateStyle(style, dto) : Style.Empty,
            Geometry = new Geometry.Content(),
            ClippingMask = sourceGeometry,
            Layout = dto.Layout is { } overlayLayout ? CreateLayout(overlayLayout) : Layout.Inherited.Instance,
        };

        // The same band rule as the other popups: 500,000 plus the annotation's clamped offset
        // within its band.
        overlayFigure.ZIndex = 500_000
                               + Math.Clamp(dto.ZIndex - ZIndexBands.BandOf(dto.ZIndex), 0, 99_999);

        overlaysBuilder.Add(overlayFigure);

        // Create figure to overlay connecting line between source and overlay

        if (dto.Connector is { } connector && !sourceId.IsEmpty)
        {
            var connectorFigure = new VisualBuilder(SemanticKeys.AnnotationPart(annotationFigure.Id))
            {
                ReferenceId = dto.Id,
                Style = connector.Style is { } connectorStyle ? CreateStyle(connectorStyle, dto) : Style.Empty,
                Geometry = connector.Shape is { } connectorShape ? CreateGeometry(connectorShape, dto) : Geometry.Empty.Instance,
                Layout = connector.Layout is { } connectorLayout
                    ? CreateLayout(connectorLayout)
                    : Layout.Inherited.Instance,
                IsInteractive = false,
                ZIndex = ZIndexBands.FirstSlot(100_000)
            };

            // Inserted at the front, so the connector comes before the source and scrim figures in
            // the overlays.
            overlaysBuilder.Insert(0, connectorFigure);
        }

        overlays = overlaysBuilder;

        return annotationFigure;
    }

    /// <summary>
    /// Builds a v4 style. Only an Arrow annotation gets a default head arrowhead; every other
    /// annotation has no line decorations.
    /// </summary>
    private Style CreateStyle(OblaRo.Dto.Drawing.StyleDto dto, AnnotationDto annotationDto)
    {
        var defaultDecorations = LineDecorations.None;

        if (annotationDto.Type == "Arrow")
            defaultDecorations = new LineDecorations(LineDecoration.Arrowhead.Default, null);

        // A missing blend mode defaults to SrcOver, missing opacity to 1, a missing fill to the
        // empty brush and a missing stroke to no stroke.
        var style = new Style
        {
            BlendMode = dto.BlendMode.TryGetValue(out var blendMode) ? blendMode.ToObsidian() : BlendMode.SrcOver,
            Fill = dto.Fill is not null ? CreateBrush(dto.Fill) : Brush.Empty.Instance,
            Stroke = dto.Stroke is not null ? CreateStroke(dto.Stroke) : Stroke.None,
            LineDecorations = defaultDecorations,
            Opacity = dto.Opacity.TryGetValue(out var opacity) ? opacity : 1
        };

        return style;
    }

    private Brush CreateBrush(BrushDto dto)
    {
        // The color starts white and is multiplied by each color that is present, so with neither
        // set a solid brush is white.
        Color color = Colors.White;

        if (dto.BaseColor.TryGetValue(out var baseColor))
            color *= baseColor.ToObsidian();

        if (dto.BlendColor.TryGetValue(out var blendColor))
            color *= blendColor.ToObsidian();

        // A LinearGradient whose begin, end or stops fail to parse matches no arm and becomes the
        // empty brush. The computed color is used only by SolidColor.
        return dto.Type switch
        {
            "LinearGradient" when
                dto.GradientBegin.TryGetValue(out Point begin) &&
                dto.GradientEnd.TryGetValue(out Point end) &&
                dto.Stops.TryCreateEach(out IReadOnlyArray<OblaRo.Drawing.GradientStop>? stops, false) =>
                new Brush.LinearGradient(begin, end, [
                    ..
                    from x in stops
                    select new Brush.LinearGradient.Stop(x.Color.ToObsidian(), x.Offset)
                ]),
            "Media" => new Brush.Content(),
            "SolidColor" =>
                new Brush.SolidColor(color),

            _ => Brush.Empty.Instance // null or unknown
        };
    }

    /// <summary>
    /// A missing DTO or unparsable normalized bounds gives the full viewport.
    /// </summary>
    public Viewport CreateViewport(ViewportDto? dto)
        => dto?.NormalizedBounds.TryGetValue(out var bounds) != true
            ? Viewport.Full
            : new Viewport(bounds);

    /// <summary>
    /// A null DTO still yields a stroke: zero thickness, an empty brush and rounded joints.
    /// </summary>
    public OblaRo.Graphics.Stroke CreateStroke(StrokeDto? dto)
    {
        var thickness = dto?.Thickness?.HasValue == true
            ? dto.Thickness.Value
            : 0;

        var brushDto = dto?.Brush;

        var brush = brushDto is not null
            ? CreateBrush(brushDto)
            : Brush.Empty.Instance;

        // Joints are angled only when stated; every other value maps to rounded.
        var jointStyle = dto?.Style == OblaRo.Drawing.StrokeJointStyle.Angled
            ? OblaRo.Graphics.StrokeJointStyle.Angled
            : OblaRo.Graphics.StrokeJointStyle.Rounded;

        return new OblaRo.Graphics.Stroke(brush, thickness, jointStyle);
    }

    private Geometry CreateGeometry(
        OblaRo.Dto.Drawing.ShapeDto dto, AnnotationDto? textAnnotationDto = null)
    {
        var path = ImmutableArray<Point>.Empty;

        // An unparsable path leaves an empty point list, and most shapes are still built from it.
        if (Point.TryParseEach(dto.Path, out var points))
            path = [.. points];

        // A missing corner radius defaults to an empty Size.
        var cornerRadius = dto.CornerRadius?.HasValue == true
            ? dto.CornerRadius.Value
            : new Size();

        // Ellipse and rectangle bounds come from the bounds of the path points. Unknown types,
        // and an arrow or line without points, become empty geometry.
        Geometry geometry = dto.Type switch
        {
            "Arrow" when path.Length > 0 => new Geometry.Line(path[0], path[^1]),
            "Ellipse" => new Geometry.Ellipse(Extent.GetBounds(path)),
            "Line" when path.Length > 0 => new Geometry.Line(path[0], path[^1]),
            "Polygon" => new Geometry.Polygon(path),
            "Polyline" => new Geometry.Polyline(path),
            "Rectangle" => new Geometry.Rectangle(Extent.GetBounds(path), cornerRadius),
            "TextBoundary" => CreateTextBoundary(
                dto, textAnnotationDto ?? throw new ArgumentNullException(nameof(textAnnotationDto))),
            "TriangleStrip" => new Geometry.TriangleStrip(path),
            _ => Geometry.Empty.Instance
        };

        // Arrow and Line map to the same straight line from the first to the last path point. A
        // TextBoundary without an annotation DTO throws instead of returning.
        return geometry;
    }

    /// <summary>
    /// Hydrates a v4 text box: its <i>content</i>, its text format, and the bounds
    /// of its path.
    /// </summary>
    public Geometry.TextBoundary CreateTextBoundary(OblaRo.Dto.Drawing.ShapeDto dto, AnnotationDto annotationDto)
    {
        // Text that is missing or has no value gives empty content.
        var content = annotationDto.Text is { HasValue: true } text ? text.Value : string.Empty;
        var style = annotationDto.Style;

        // Unset style fields take defaults: an empty family name, size 0 and left alignment. An
        // explicit Weight overrides IsBold, which otherwise picks bold or normal.
        var format = new TextFormat(
            FontFamily:
            FontFamily.Create(
                style?.FontFamily is { HasValue: true } fontFamily
                    ? fontFamily.Value
                    : string.Empty),
            FontSize: style?.FontSize is { HasValue: true } fontSize ? fontSize.Value : 0,
            Weight: style?.Weight is { HasValue: true } weight
                ? weight.Value.ToObsidian()
                : style?.IsBold is { HasValue: true } isBold && isBold.Value
                    ? TextWeight.Bold
                    : TextWeight.Normal,
            IsItalic: style?.IsItalicized is { HasValue: true } isItalicized && isItalicized.Value,
            IsStrikeThrough: style?.IsStrikeThrough is { HasValue: true } isStrikeThrough && isStrikeThrough.Value,
            IsUnderlined: style?.IsUnderlined is { HasValue: true } isUnderlined && isUnderlined.Value,
            Alignment: style?.Alignment is { HasValue: true } alignment
                ? alignment.Value.ToObsidian()
                : TextAlign.Left);

        var source = new List<Point>();

        if (Point.TryParseEach(dto.Path, out var points))
            source.AddRange(points);

        // The bounds are the box around all path points; an unparsable path gives the bounds of an
        // empty list.
        var bounds = Extent.GetBounds(source);

        return new Geometry.TextBoundary(content, format, bounds);
    }

    /// <summary>
    /// Succeeds only when the record's found media path ends in .xml, ignoring case, and exists on
    /// disk; it then also reports that file's last write time.
    /// </summary>
    private bool TryGetTreatmentPath(IAnnotationRecord record, out string path, out DateTime lastWriteTimeUtc)
    {
        // This first value is always replaced, either by the found path or, on failure, by an
        // empty string.
        path = record?.GetAbsoluteFilePath() ?? string.Empty;

        var isTreatmentPath = false;
        var treatmentPathExists = false;

        // Comparing with true makes a null record and a failed lookup both skip the block.
        if (record?.TryFindExistingMediaPath(out var treatmentPath) == true)
        {
            path = treatmentPath;

            isTreatmentPath = path?.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ?? false;

            if (isTreatmentPath)
            {
                treatmentPathExists = File.Exists(path);

                if (treatmentPathExists)
                {
                    var fileInfo = new FileInfo(path!);
                    lastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
                    return true;
                }
            }
        }

        // Failures are logged only for records that require a treatment file, and the messages
        // separate a non-XML path from a missing file.
        if (record.IsTreatmentFileRequired())
        {
            // This is an exception scenario; there should be a treatment file.
            // Warn at least at Info level.

            if (!isTreatmentPath)
                Log.Info("Treatment path is not valid.", LogAspect.FileSystem);
            else if (!treatmentPathExists)
                Log.Info("Treatment file does not exist.", LogAspect.FileSystem);
            else
                Log.Info("Treatment file can't be found...", LogAspect.FileSystem);
        }

        // On failure both out values are reset, so a partly filled path never reaches the caller.
        path = string.Empty;
        lastWriteTimeUtc = default;
        return false;
    }
}
