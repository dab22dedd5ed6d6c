using OblaRo.Graphics.Media;
using OblaRo.Media;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// Contextual information provided by the navigator when requesting media composition.
/// Contains display metadata extracted from media descriptors and optional parked content
/// that persists across media transitions.
/// </summary>
/// <param name="Media">The media descriptor providing type/variant context for composer selection.</param>
/// <param name="DisplayInfo">Display metadata (caption, identifiers) from matching media item in list.</param>
/// <param name="Parked">Optional visuals (e.g., transcript panel) to display alongside the media.</param>
/// <remarks>
/// <para>
/// NavigationHint serves two purposes:
/// </para>
/// <list type="number">
/// <item><description>
/// <strong>Fallback descriptor generation</strong>: When no YAML descriptor exists,
/// the navigator extracts display info from the media descriptor (type, variant, path, duration).
/// </description></item>
/// <item><description>
/// <strong>Composer context</strong>: Composers use <see cref="Media"/> to select
/// appropriate templates (e.g., "pdf/grid" vs "pdf/explicit") and <see cref="DisplayInfo"/> for captions.
/// </description></item>
/// </list>
/// <para>
/// <strong>Architecture</strong>:
/// Media type is determined from the descriptor (source of truth), not from external
/// lookups. DisplayInfo is supplemental metadata for rendering (captions).
/// </para>
/// <para>
/// <strong>Parked content</strong> temporarily releases visuals from navigator control,
/// enabling features like persistent transcript panels without recreating them on each transition.
/// </para>
/// </remarks>
public sealed record NavigationHint(
    MediaDescriptor Media,
    MediaDisplayInfo? DisplayInfo = null,
    ParkedContent? Parked = null
);

/// <summary>
/// Visuals parked by the navigator for external management during media transitions.
/// </summary>
/// <param name="Content">Content visuals to exclude from teardown (act as layout imposters).</param>
/// <param name="Overlays">Overlay visuals to exclude from teardown (scroll controls, transcripts).</param>
/// <remarks>
/// Parked content persists across media view switches, enabling features like:
/// - Transcript panels synchronized with audio playback
/// - Scroll controls that remain visible during navigation
/// - Navigation imposters that preserve scroll position during exit transitions
/// </remarks>
public sealed record ParkedContent(
    System.Collections.Immutable.ImmutableArray<Visual> Content,
    System.Collections.Immutable.ImmutableArray<Visual> Overlays
);

/// <summary>
/// Media display information extracted from playlist or story list for composer rendering.
/// </summary>
/// <param name="Caption">Display caption shown to user in caption/annotation plane.</param>
/// <param name="MediaId">Unique identifier for this media item (stable across sessions).</param>
/// <param name="Name">Optional alternative display label (for pane titles, list views).</param>
/// <param name="BatesNumber">Optional legal document identifier (e.g., "DEF-001234").</param>
/// <param name="MediaType">Optional media type hint (may be overridden by descriptor).</param>
/// <param name="SceneId">For "rows" composer: parent scene identifier for grouping.</param>
/// <param name="SceneType">For "rows" composer: parent scene media type (image, pdf, etc.).</param>
public sealed record MediaDisplayInfo(
    string Caption,
    string MediaId,
    string? Name = null,
    string? BatesNumber = null,
    OblaRo.Media.MediaType? MediaType = null,
    string? SceneId = null,
    OblaRo.Media.MediaType? SceneType = null
);
