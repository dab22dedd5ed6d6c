/*
 * Holds registration options: a delimiter choice with optional custom text, per-media-type
 * file-extension lists and several behaviour flags. Delimiter and CustomDelimiter together back
 * the computed DelimiterText, and both setters raise a DelimiterText change so bindings follow
 * either one. SetDefaults fills the image, video, audio and model lists from shared static arrays.
 * IsEquivalent compares every option, matching extension lists case-insensitively. CopyTo hands
 * the destination the same list instances.
 */
using System.Collections.Immutable;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Services;

namespace OblaRo.Settings;

public class RegistrationSettings : Settings<RegistrationSettings>
{
	public override void SetDefaults()
	{
		ShowAdvancedOptions = false;

		// Space is the default delimiter. CustomDelimiter still gets "_", so switching to Custom
		// already has text.
		Delimiter = RegistrationDelimiter.Space;
		CustomDelimiter = "_";

		AutoUpdateDocuments = true;
		// Becomes 1 here, although the field starts at 0.
		DelimiterOccurrence = 1;
		CombineFolderedMediaAsL1 = true;
		DefaultCreateDocumentTreatmentHandling = CreateDocumentTreatmentHandling.AsTreatmentRecords;

		// The static default arrays are assigned by reference, so every instance reset here shares
		// them. The PDF, SVG, deposition and text lists are not assigned and keep whatever they
		// hold.
		ImageFileExtensions = DefaultImageFileExtensions;
		VideoFileExtensions = DefaultVideoFileExtensions;
		AudioFileExtensions = DefaultAudioFileExtensions;
		ModelFileExtensions = DefaultModelFileExtensions;

		DefaultCreateDocumentTreatmentHandling = CreateDocumentTreatmentHandling.AsTreatmentRecords;
	}

	/// <summary>
	/// The tolerance is not used. Every option must match exactly, and the method returns false at
	/// the first difference.
	/// </summary>
	public override bool IsEquivalent(object? other, Tolerance tolerance)
	{
		if (other is not RegistrationSettings registrationSettings)
			return false;

		if (registrationSettings.ShowAdvancedOptions != ShowAdvancedOptions) return false;
		if (registrationSettings.Delimiter != Delimiter) return false;
		if (registrationSettings.CustomDelimiter != CustomDelimiter) return false;
		if (registrationSettings.AutoUpdateDocuments != AutoUpdateDocuments) return false;
		if (registrationSettings.CombineFolderedMediaAsL1 != CombineFolderedMediaAsL1) return false;
		// Extension lists are compared with OrdinalIgnoreCase, so "JPG" matches "jpg".
		if (!registrationSettings.ImageFileExtensions.SequenceEqual(ImageFileExtensions, true, StringComparison.OrdinalIgnoreCase)) return false;
		if (!registrationSettings.VideoFileExtensions.SequenceEqual(VideoFileExtensions, true, StringComparison.OrdinalIgnoreCase)) return false;
		if (!registrationSettings.AudioFileExtensions.SequenceEqual(AudioFileExtensions, true, StringComparison.OrdinalIgnoreCase)) return false;
		if (!registrationSettings.ModelFileExtensions.SequenceEqual(ModelFileExtensions, true, StringComparison.OrdinalIgnoreCase)) return false;
		if (!registrationSettings.PdfFileExtensions.SequenceEqual(PdfFileExtensions, true, StringComparison.OrdinalIgnoreCase)) return false;
		if (!registrationSettings.SvgFileExtensions.SequenceEqual(SvgFileExtensions, true, StringComparison.OrdinalIgnoreCase)) return false;
		if (!registrationSettings.DepositionFileExtensions.SequenceEqual(DepositionFileExtensions, true, StringComparison.OrdinalIgnoreCase)) return false;
		if (!registrationSettings.TextFileExtensions.SequenceEqual(TextFileExtensions, true, StringComparison.OrdinalIgnoreCase)) return false;
		if (registrationSettings.FilenamesAreBates != FilenamesAreBates) return false;
		if (registrationSettings.DelimiterOccurrence != DelimiterOccurrence) return false;
		if (registrationSettings.DefaultCreateDocumentTreatmentHandling != DefaultCreateDocumentTreatmentHandling) return false;

		return true;
	}

	public override void CopyTo(RegistrationSettings destination, bool deepCopy = false)
	{
		// Extension lists are assigned by reference without cloning, whatever deepCopy says.
		destination.AudioFileExtensions = AudioFileExtensions;
		destination.VideoFileExtensions = VideoFileExtensions;
		destination.ImageFileExtensions = ImageFileExtensions;
		destination.PdfFileExtensions = PdfFileExtensions;
		destination.SvgFileExtensions = SvgFileExtensions;
		destination.DepositionFileExtensions = DepositionFileExtensions;
		destination.TextFileExtensions = TextFileExtensions;
		destination.ModelFileExtensions = ModelFileExtensions;
		
		destination.CustomDelimiter = CustomDelimiter;
		destination.CombineFolderedMediaAsL1 = CombineFolderedMediaAsL1;
		destination.Delimiter = Delimiter;
		destination.FilenamesAreBates = FilenamesAreBates;
		destination.ShowAdvancedOptions = ShowAdvancedOptions;
		destination.AutoUpdateDocuments = AutoUpdateDocuments;
		destination.DelimiterOccurrence = DelimiterOccurrence;
		destination.DefaultCreateDocumentTreatmentHandling = DefaultCreateDocumentTreatmentHandling;
	}

	/// <summary>
	/// Lower-case extensions without a leading dot, held in static readonly arrays shared across
	/// all instances.
	/// </summary>
	private static readonly IReadOnlyArray<string> DefaultImageFileExtensions
		= ReadOnlyArray.AsReadOnlyArray([
			"bmp", "heic", "heif", "jif", "jfi", "jfif", "jpe", "jpeg",
			"jpg", "pcx", "png", "tif", "tiff"
		]);

	private static readonly IReadOnlyArray<string> DefaultVideoFileExtensions
		= ReadOnlyArray.AsReadOnlyArray([
			"asf", "avi", "divx", "flv", "gif",
			"mpeg", "mpeg1", "mpegts", "mpg", "m2t", "m2v",
			"mp4", "m4v",
			"mov", "mkv",
			"ts",
			"vob",
			"wmv",
			"webm",
			"wmv",
			"xvid"
		]);

	private static readonly IReadOnlyArray<string> DefaultAudioFileExtensions
		= ReadOnlyArray.AsReadOnlyArray([
			"aac", "ac3",
			"aif", "aiff",
			"amr",
			"mp3", "m4a",
			"ogg",
			"ts",
			"wav", "wma"
		]);
	
	private static readonly IReadOnlyArray<string> DefaultModelFileExtensions
		= ReadOnlyArray.AsReadOnlyArray([
			"glb", "gltf"
		]);

	public bool ShowAdvancedOptions
	{
		get => _showAdvancedOptions;
		set => Notifier.SetProperty(ref _showAdvancedOptions, value);
	}
	private bool _showAdvancedOptions;

	public string CustomDelimiter
	{
		get => _customDelimiter;
		set
		{
			Notifier.SetProperty(ref _customDelimiter, value);

			// DelimiterText depends on CustomDelimiter only while Delimiter is Custom, so the
			// extra notification is raised only then. When Delimiter is first switched to Custom,
			// the Delimiter setter raises it instead.
			if (Delimiter == RegistrationDelimiter.Custom)
				OnPropertyChanged(nameof(DelimiterText));
		}
	}
	/// <summary>
	/// Null until SetDefaults runs. While it is null, DelimiterText falls back to "_".
	/// </summary>
	private string _customDelimiter = null!;

	public RegistrationDelimiter Delimiter
	{
		get => _delimiter;
		set
		{
			Notifier.SetProperty(ref _delimiter, value);
			// Raised on every assignment, even when SetProperty finds the value unchanged, because
			// DelimiterText is computed from Delimiter.
			OnPropertyChanged(nameof(DelimiterText));
		}
	}
	private RegistrationDelimiter _delimiter;

	public string DelimiterText
	{
		// Space, and any enum value not listed, maps to a single space. For example, Hyphen gives
		// "-", and Custom with CustomDelimiter "." gives ".".
		get => Delimiter switch
		{
			RegistrationDelimiter.None => "",
			RegistrationDelimiter.Hyphen => "-",
			RegistrationDelimiter.Custom => CustomDelimiter ?? "_",
			_ => " "
		};
		set
		{
			// Text is matched exactly. Setting "_" falls to the default case, storing "_" as
			// CustomDelimiter and selecting Custom. Setting "-" selects Hyphen and leaves
			// CustomDelimiter untouched.
			switch (value)
			{
				case "":
					Delimiter = RegistrationDelimiter.None;
					break;
				case "-":
					Delimiter = RegistrationDelimiter.Hyphen;
					break;
				case " ":
					Delimiter = RegistrationDelimiter.Space;
					break;
				default:
					// CustomDelimiter is set before Delimiter so that, when the Delimiter setter
					// raises DelimiterText, the getter already returns the new text.
					CustomDelimiter = value;
					Delimiter = RegistrationDelimiter.Custom;
					break;
			}
		}
	}

	public bool CombineFolderedMediaAsL1
	{
		get => _combineFolderedMediaAsL1;
		set => Notifier.SetProperty(ref _combineFolderedMediaAsL1, value);
	}
	private bool _combineFolderedMediaAsL1;

	public int DelimiterOccurrence
	{
		get => _delimiterOccurrence;
		set => Notifier.SetProperty(ref _delimiterOccurrence, value);
	}
	private int _delimiterOccurrence;

	public bool AutoUpdateDocuments
	{
		get => _autoUpdateDocuments;
		set => Notifier.SetProperty(ref _autoUpdateDocuments, value);
	}
	private bool _autoUpdateDocuments;

	public bool FilenamesAreBates
	{
		get => _filenamesAreBates;
		set => Notifier.SetProperty(ref _filenamesAreBates, value);
	}
	private bool _filenamesAreBates;

	public CreateDocumentTreatmentHandling DefaultCreateDocumentTreatmentHandling
	{
		get => _defaultCreateDocumentTreatmentHandling;
		set => Notifier.SetProperty(ref _defaultCreateDocumentTreatmentHandling, value);
	}
	private CreateDocumentTreatmentHandling _defaultCreateDocumentTreatmentHandling;

	/// <summary>
	/// Computed on each read by joining the video and audio lists. It has no backing field and
	/// raises no change notification of its own.
	/// </summary>
	public IReadOnlyArray<string> AudiovisualFileExtensions
		=> ReadOnlyArray.Concat<string>(VideoFileExtensions, AudioFileExtensions);

	/// <summary>
	/// The field keyword names this property's own backing field. Each list starts empty until
	/// SetDefaults or CopyTo assigns it.
	/// </summary>
	public IReadOnlyArray<string> AudioFileExtensions { get; set => Notifier.SetProperty(ref field, value); }
		= ReadOnlyArray<string>.Empty;
	
	public IReadOnlyArray<string> VideoFileExtensions { get; set => Notifier.SetProperty(ref field, value); }
		= ReadOnlyArray<string>.Empty;

	public IReadOnlyArray<string> ImageFileExtensions { get; set => Notifier.SetProperty(ref field, value); }
		= ReadOnlyArray<string>.Empty;

	public IReadOnlyArray<string> PdfFileExtensions { get; set => Notifier.SetProperty(ref field, value); }
		= ReadOnlyArray<string>.Empty;

	public IReadOnlyArray<string> SvgFileExtensions { get; set => Notifier.SetProperty(ref field, value); }
		= ReadOnlyArray<string>.Empty;
	
	public IReadOnlyArray<string> DepositionFileExtensions { get; set => Notifier.SetProperty(ref field, value); }
		= ReadOnlyArray<string>.Empty;
	
	public IReadOnlyArray<string> TextFileExtensions { get; set => Notifier.SetProperty(ref field, value); }
		= ReadOnlyArray<string>.Empty;
	
	public IReadOnlyArray<string> ModelFileExtensions { get; set => Notifier.SetProperty(ref field, value); }
		= ReadOnlyArray<string>.Empty;
}
