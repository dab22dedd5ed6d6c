/*
 * View model for a single row in a media summary list. It holds display state such as category,
 * media type, duration, highlighter colour, file status and original name. Each setter returns
 * early when the value is unchanged, and otherwise raises change notifications for the property
 * and for any values derived from it. Two clipboard actions copy the row's display name or its
 * duration text.
 */
using System.ComponentModel;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;

namespace OblaRo.ViewModels.MediaTrees;

[ServiceRegistration(CreationPolicy.PerDependency,
	typeof(IMediaSummaryItemViewModel))]
public class MediaSummaryItemViewModel
	: ItemViewModel<IMediaRecord>, IMediaSummaryItemViewModel
{
	private TimeSpan? _duration;
	private bool _isTotal;
	private MediaType _mediaType;
	private Color? _highlighterColor;
	private MediaSummaryCategory _category;
	private MediaSummaryCategory _sourceCategory;
	private bool _isFileMissing;
	private bool _isFileAutoRemapped;
	private string? _originalName;
	private bool _isUnsynchedTranscript;

	public MediaSummaryItemViewModel(IViewModelContext viewModelContext)
		: base(viewModelContext)
	{
	}

	/// <summary>
	/// Copies the text exactly as shown. That is the dash placeholder for an unsynchronised
	/// transcript, or an empty string when there is no duration.
	/// </summary>
	public virtual void CopyDurationToClipboard()
	{
		var durationString = DurationText;
		if (durationString != null)
			ViewModelContext.Clipboard.Set(durationString);
	}

	/// <summary>
	/// Nothing is copied when DisplayName is null.
	/// </summary>
	public virtual void CopyToClipboard()
	{
		var s = DisplayName;
		if (s != null)
			ViewModelContext.Clipboard.Set(s);
	}

	public MediaSummaryCategory Category
	{
		get => _category;
		set
		{
			if (!Notifier.SetProperty(ref _category, value))
				return;

			OnPropertyChanged(nameof(Category));
		}
	}

	public MediaSummaryCategory SourceCategory
	{
		get => _sourceCategory;
		set
		{
			if (!Notifier.SetProperty(ref _sourceCategory, value))
				return;

			OnPropertyChanged(nameof(SourceCategory));
		}
	}

	public MediaType MediaType
	{
		get => _mediaType;
		set
		{
			if (!Notifier.SetProperty(ref _mediaType, value))
				return;

			OnPropertyChanged(nameof(MediaType));
		}
	}

	public TimeSpan? Duration
	{
		get => _duration;
		// Changing the duration also raises notifications for DurationText and HasDuration,
		// because both are computed from it.
		set
		{
			if (!Notifier.SetProperty(ref _duration, value))
				return;

			OnPropertyChanged(nameof(DurationText));
			OnPropertyChanged(nameof(HasDuration));
			OnPropertyChanged(nameof(Duration));
		}
	}

	public bool HasDuration => Duration.HasValue;

	public string? DurationText
	{
		get
		{
			// An unsynchronised transcript always shows the dash placeholder, whatever its
			// duration. Otherwise the formatted duration is shown, or an empty string when there
			// is none, so this value is never null.
			return IsUnsynchedTranscript
				? "––:––:––"
				: Duration?.ToDurationString()
					?? string.Empty;
		}
	}

	public bool IsTotal
	{
		get => _isTotal;
		set
		{
			if (!Notifier.SetProperty(ref _isTotal, value))
				return;

			OnPropertyChanged(nameof(IsTotal));
		}
	}

	public bool HasHighlighterColor => HighlighterColor.HasValue;
	public Color? HighlighterColor
	{
		get => _highlighterColor;
		// HasHighlighterColor is computed from this value, so it is notified together with it.
		set
		{
			if (!Notifier.SetProperty(ref _highlighterColor, value))
				return;

			OnPropertyChanged(nameof(HasHighlighterColor));
			OnPropertyChanged(nameof(HighlighterColor));
		}
	}

	public bool IsFileMissing
	{
		get => _isFileMissing;
		set
		{
			if (!Notifier.SetProperty(ref _isFileMissing, value))
				return;

			OnPropertyChanged(nameof(IsFileMissing));
		}
	}

	public bool IsFileAutoRemapped
	{
		get => _isFileAutoRemapped;
		set
		{
			if (!Notifier.SetProperty(ref _isFileAutoRemapped, value))
				return;

			OnPropertyChanged(nameof(IsFileAutoRemapped));
		}
	}

	public string? OriginalName
	{
		get => _originalName;
		set
		{
			if (!Notifier.SetProperty(ref _originalName, value))
				return;

			OnPropertyChanged(nameof(OriginalName));
		}
	}

	public bool IsUnsynchedTranscript
	{
		get => _isUnsynchedTranscript;
		set
		{
			if (!Notifier.SetProperty(ref _isUnsynchedTranscript, value))
				return;

			OnPropertyChanged(nameof(IsUnsynchedTranscript));
		}
	}
}
