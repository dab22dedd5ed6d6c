namespace OblaRo.Presentation.Composition;

/// <summary>
/// Options for composing a playlist scene.
/// </summary>
public sealed record PlaylistComposeOptions
{
	/// <summary>
	/// The composer's defaults — produce the automatic scene: presentation
	/// background backing, linked groups, transcript band.
	/// </summary>
	public static PlaylistComposeOptions Default { get; } = new();

	/// <summary>
	/// Ignore authored media to <c>linked.N</c> — every media goes to the
	/// scene's pane drivers instead.
	/// </summary>
	public bool SuppressAuthoredLinks { get; init; }

	/// <summary>
	/// Leave the transcript band off the generated scene. Used when the
	/// caller manages transcript playback per display.
	/// </summary>
	public bool SuppressTranscriptBand { get; init; }

	/// <summary>
	/// Leave the presentation background off the generated scene. Used when
	/// each display renders its background from its own settings.
	/// </summary>
	public bool SuppressPresentationBackground { get; init; }
}
