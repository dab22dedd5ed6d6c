/*
 * Holds the options for writing images: which labels to draw and where, label and background
 * colors, aspect, scale, whether to skip audiovisuals, and a normalized layout range. SetDefaults
 * fills in starting values, and CopyTo pushes every value onto another instance. Most properties
 * route their setters through Notifier.SetProperty so that changes are reported, but
 * DoNotDrawAudiovisuals and NormalizedLayoutRange are plain auto-properties and report nothing.
 */
using OblaRo.Drawing;

namespace OblaRo.Settings;

public class ImageWriterSettings : Settings<ImageWriterSettings>
{
	public override void SetDefaults()
	{
		// Three label slots are always created, one for each content kind, but only the Id label
		// starts enabled.
		Labels = [ new LabelField(LabelContent.Id) { IsEnabled = true, Position = LabelPosition.BottomLeft },
		           new LabelField(LabelContent.BatesNumber) { IsEnabled = false, Position = LabelPosition.BottomCenter },
		           new LabelField(LabelContent.Name) { IsEnabled = false, Position = LabelPosition.BottomRight } ];
		LabelColor = new Color("#999");
		BackgroundColor = Colors.Transparent;
		UsePresentationBackground = false;
		Aspect = Aspect.Ratio16x9;
		Scale = 1.3636364f;
		DoNotDrawAudiovisuals = false;
		NormalizedLayoutRange = new Extent(1, 1);
	}

	public override void CopyTo(ImageWriterSettings destination, bool deepCopy = false)
	{
		// Only Labels honours the deepCopy flag, through SelectClonesToReadOnly; every other
		// member is a direct assignment.
		destination.Labels = Labels.SelectClonesToReadOnly(deepCopy);
		destination.BackgroundColor = BackgroundColor;
		destination.UsePresentationBackground = UsePresentationBackground;
		destination.LabelColor = LabelColor;
		destination.Aspect = Aspect;
		destination.Scale = Scale;
		destination.DoNotDrawAudiovisuals = DoNotDrawAudiovisuals;
		destination.NormalizedLayoutRange = NormalizedLayoutRange;
	}

	public IReadOnlyArray<LabelField> Labels { get => _labels; set => Notifier.SetProperty(ref _labels, value); }

	public Color LabelColor { get => _labelColor; set => Notifier.SetProperty(ref _labelColor, value); }

	public Color BackgroundColor { get => _backgroundColor; set => Notifier.SetProperty(ref _backgroundColor, value); }

	public bool UsePresentationBackground { get => _usePresentationBackground; set => Notifier.SetProperty(ref _usePresentationBackground, value); }

	public float Scale { get => _scale; set => Notifier.SetProperty(ref _scale, value); }

	public Aspect Aspect { get => _aspect; set => Notifier.SetProperty(ref _aspect, value); }

	/// <summary>
	/// Being an auto-property, setting this raises no change notification, unlike the
	/// Notifier-backed properties above.
	/// </summary>
	public bool DoNotDrawAudiovisuals { get; set; }

	public Extent NormalizedLayoutRange { get; set; } = new Extent(1, 1);

	/// <summary>
	/// Starting from the empty array keeps Labels non-null before SetDefaults or CopyTo assigns it.
	/// </summary>
	private IReadOnlyArray<LabelField> _labels = ReadOnlyArray<LabelField>.Empty;
	private Color _labelColor;
	private Color _backgroundColor;
	private bool _usePresentationBackground;
	private float _scale;
	private Aspect _aspect;
}
