/*
 * Maps a ForcedAlignerSettings object to and from bindable properties for a settings editor.
 * SetSettings resets a private Settings copy to defaults, copies the incoming object over it, and
 * then spreads the values into properties. During that step it converts durations to whole seconds
 * and the fractional prune score to a whole percentage. GetSettings builds a new object from
 * defaults plus that stored copy and then applies the edited properties on top. Alignment
 * parameters and the sample rate are applied only when their custom switches are on; otherwise the
 * stored values carry through.
 */
using OblaRo.Extensions;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Designations;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(IAutoSyncSettingsViewModel))]
public class AutoSyncSettingsViewModel : ViewModelBase, IAutoSyncSettingsViewModel
{
	//--------------------------------------------------
	// Instance Fields

	private float _resourceScalingPercent;
	private bool _isTranscriptionSearchBeginEnabled;
	private int _transcriptionSearchBeginDurationSeconds;
	private int _transcriptionSearchBeginLineCount;
	private bool _isTranscriptionSearchEndEnabled;
	private int _transcriptionSearchEndDurationSeconds;
	private int _transcriptionSearchEndLineCount;
	private bool _isLoggingEnabled;
	private bool _logGentle;
	private bool _logKaldi;

	private bool _useCustomAlignmentParameters;
	private int _mfccCount;
	private int _spliceLeftRight;
	private int _ivectorPeriod;
	private int _gselectCount;
	private int _searchBeamWidth;
	private int _latticeRetentionBeamWidth;
	private int _maxActivePathCount;
	private bool _useCustomAudioEncoding;
	private int _audioSampleRate;
	private bool _isPruningEnabled;
	private int _pruneBelowScorePercentage;
	private int _pruneBelowSynchedWordCount;

	//--------------------------------------------------
	// Constructors

	public AutoSyncSettingsViewModel(IViewModelContext viewModelContext)
		: base(viewModelContext)
	{
		DisplayName = "ProSync Settings";
	}

	//--------------------------------------------------
	// Methods

	public void SetSettings(ForcedAlignerSettings settings)
	{
		// Resetting first means that any members CopyTo leaves unset fall back to defaults, rather
		// than keeping values from an earlier SetSettings call.
		Settings.SetDefaults();
		settings.CopyTo(Settings);

		ResourceScalingPercent = settings.ResourceUtilizationPercent;

		IsTranscriptionSearchBeginEnabled = settings.IsTranscriptionSearchBeginEnabled;
		// The cast truncates, so a duration of 90.7 seconds is shown as 90.
		TranscriptionSearchBeginDurationSeconds = (int)settings.TranscriptionSearchBeginDuration.TotalSeconds;
		TranscriptionSearchBeginLineCount = settings.TranscriptionSearchBeginLineCount;

		IsTranscriptionSearchEndEnabled = settings.IsTranscriptionSearchEndEnabled;
		TranscriptionSearchEndDurationSeconds = (int)settings.TranscriptionSearchEndDuration.TotalSeconds;
		TranscriptionSearchEndLineCount = settings.TranscriptionSearchEndLineCount;

		IsLoggingEnabled = settings.IsLoggingEnabled;
		LogGentle = settings.LogGentle;
		LogKaldi = settings.LogKaldi;

		// These values are loaded no matter what the custom switch says. GetSettings writes them
		// back only when UseCustomAlignmentParameters is true.
		MfccCount = settings.MfccCount;
		SpliceLeftRight = settings.SpliceLeftRight;
		IvectorPeriod = settings.IvectorPeriod;
		GselectCount = settings.GselectCount;
		SearchBeamWidth = settings.SearchBeamWidth;
		LatticeRetentionBeamWidth = settings.LatticeRetentionBeamWidth;
		MaxActivePathCount = settings.MaxActivePathCount;

		AudioSampleRate = settings.AudioSampleRate;

		IsPruningEnabled = settings.IsPruningEnabled;
		// Scales the stored fraction to a percentage for editing, so a stored 0.5 is shown as 50.
		PruneBelowScorePercentage = (settings.PruneBelowScore * 100f).ToInt32();
		PruneBelowSynchedWordCount = settings.PruneBelowSynchedWordCount;
	}

	public ForcedAlignerSettings GetSettings()
	{
		// A new object is built on each call, so callers never receive the private Settings
		// instance.
		var result = new ForcedAlignerSettings();
		result.SetDefaults();
		// The stored copy supplies every value the properties below do not overwrite, including
		// the alignment and audio values when their custom switches are off.
		Settings.CopyTo(result);

		result.ResourceUtilizationPercent = ResourceScalingPercent;

		result.IsTranscriptionSearchBeginEnabled = IsTranscriptionSearchBeginEnabled;
		// Only whole seconds come back, so a 90.7-second duration passed to SetSettings returns
		// here as 90 seconds.
		result.TranscriptionSearchBeginDuration = TimeSpan.FromSeconds(TranscriptionSearchBeginDurationSeconds);
		result.TranscriptionSearchBeginLineCount = TranscriptionSearchBeginLineCount;

		result.IsTranscriptionSearchEndEnabled = IsTranscriptionSearchEndEnabled;
		result.TranscriptionSearchEndDuration = TimeSpan.FromSeconds(TranscriptionSearchEndDurationSeconds);
		result.TranscriptionSearchEndLineCount = TranscriptionSearchEndLineCount;

		result.IsLoggingEnabled = IsLoggingEnabled;
		result.LogGentle = LogGentle;
		// Kaldi logging is saved only when logging as a whole is enabled: LogKaldi true with
		// IsLoggingEnabled false saves false. LogGentle is copied unchanged.
		result.LogKaldi = IsLoggingEnabled && LogKaldi;

		result.IsPruningEnabled = IsPruningEnabled;
		// Reverses the scaling done in SetSettings, so 50 becomes 0.5.
		result.PruneBelowScore = PruneBelowScorePercentage / 100f;
		result.PruneBelowSynchedWordCount = PruneBelowSynchedWordCount;

		// When this switch is off, the edited alignment properties are ignored and the values from
		// the last SetSettings call are kept.
		if (UseCustomAlignmentParameters)
		{
			result.MfccCount = MfccCount;
			result.SpliceLeftRight = SpliceLeftRight;
			result.IvectorPeriod = IvectorPeriod;
			result.GselectCount = GselectCount;
			result.SearchBeamWidth = SearchBeamWidth;
			result.LatticeRetentionBeamWidth = LatticeRetentionBeamWidth;
			result.MaxActivePathCount = MaxActivePathCount;
		}

		if (UseCustomAudioEncoding)
		{
			result.AudioSampleRate = AudioSampleRate;
		}

		return result;
	}

	//--------------------------------------------------
	// Properties

	private ForcedAlignerSettings Settings { get; } = new ForcedAlignerSettings();

	public float ResourceScalingPercent
	{
		get => _resourceScalingPercent;
		set => Notifier.SetProperty(ref _resourceScalingPercent, value);
	}

	public bool IsTranscriptionSearchBeginEnabled
	{
		get => _isTranscriptionSearchBeginEnabled;
		set => Notifier.SetProperty(ref _isTranscriptionSearchBeginEnabled, value);
	}

	public int TranscriptionSearchBeginDurationSeconds
	{
		get => _transcriptionSearchBeginDurationSeconds;
		set => Notifier.SetProperty(ref _transcriptionSearchBeginDurationSeconds, value);
	}

	public int TranscriptionSearchBeginLineCount
	{
		get => _transcriptionSearchBeginLineCount;
		set => Notifier.SetProperty(ref _transcriptionSearchBeginLineCount, value);
	}

	public bool IsTranscriptionSearchEndEnabled
	{
		get => _isTranscriptionSearchEndEnabled;
		set => Notifier.SetProperty(ref _isTranscriptionSearchEndEnabled, value);
	}

	public int TranscriptionSearchEndDurationSeconds
	{
		get => _transcriptionSearchEndDurationSeconds;
		set => Notifier.SetProperty(ref _transcriptionSearchEndDurationSeconds, value);
	}

	public int TranscriptionSearchEndLineCount
	{
		get => _transcriptionSearchEndLineCount;
		set => Notifier.SetProperty(ref _transcriptionSearchEndLineCount, value);
	}

	public bool IsLoggingEnabled
	{
		get => _isLoggingEnabled;
		set => Notifier.SetProperty(ref _isLoggingEnabled, value);
	}

	public bool LogGentle
	{
		get => _logGentle;
		set => Notifier.SetProperty(ref _logGentle, value);
	}

	public bool LogKaldi
	{
		get => _logKaldi;
		set => Notifier.SetProperty(ref _logKaldi, value);
	}

	/// <summary>
	/// SetSettings never sets this, so it keeps its previous value, or false on a new instance.
	/// </summary>
	public bool UseCustomAlignmentParameters
	{
		get => _useCustomAlignmentParameters;
		set => Notifier.SetProperty(ref _useCustomAlignmentParameters, value);
	}

	public int MfccCount
	{
		get => _mfccCount;
		set => Notifier.SetProperty(ref _mfccCount, value);
	}

	public int SpliceLeftRight
	{
		get => _spliceLeftRight;
		set => Notifier.SetProperty(ref _spliceLeftRight, value);
	}

	public int IvectorPeriod
	{
		get => _ivectorPeriod;
		set => Notifier.SetProperty(ref _ivectorPeriod, value);
	}

	public int GselectCount
	{
		get => _gselectCount;
		set => Notifier.SetProperty(ref _gselectCount, value);
	}

	public int SearchBeamWidth
	{
		get => _searchBeamWidth;
		set => Notifier.SetProperty(ref _searchBeamWidth, value);
	}

	public int LatticeRetentionBeamWidth
	{
		get => _latticeRetentionBeamWidth;
		set => Notifier.SetProperty(ref _latticeRetentionBeamWidth, value);
	}

	public int MaxActivePathCount
	{
		get => _maxActivePathCount;
		set => Notifier.SetProperty(ref _maxActivePathCount, value);
	}

	/// <summary>
	/// Like the alignment switch, SetSettings never sets this. It decides whether AudioSampleRate
	/// is written back.
	/// </summary>
	public bool UseCustomAudioEncoding
	{
		get => _useCustomAudioEncoding;
		set => Notifier.SetProperty(ref _useCustomAudioEncoding, value);
	}

	public int AudioSampleRate
	{
		get => _audioSampleRate;
		set => Notifier.SetProperty(ref _audioSampleRate, value);
	}

	public bool IsPruningEnabled
	{
		get => _isPruningEnabled;
		set => Notifier.SetProperty(ref _isPruningEnabled, value);
	}

	public int PruneBelowScorePercentage
	{
		get => _pruneBelowScorePercentage;
		set => Notifier.SetProperty(ref _pruneBelowScorePercentage, value);
	}

	public int PruneBelowSynchedWordCount
	{
		get => _pruneBelowSynchedWordCount;
		set => Notifier.SetProperty(ref _pruneBelowSynchedWordCount, value);
	}
}
