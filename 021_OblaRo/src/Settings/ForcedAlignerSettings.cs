/*
 * Holds the tunable values for the forced aligner: resource and thread limits, optional begin and
 * end transcript search windows, acoustic search parameters, pruning thresholds, transcript line
 * filters, penalty thresholds, marker search windows and infill switches. Every property is a
 * plain auto-property with no change notification, so setting one only stores the value. The
 * constructor calls SetDefaults to assign the starting values. FillSerializableFields registers a
 * named getter and setter for each property so the settings machinery can read and write them.
 * CloneEmpty goes through the constructor, so its result starts from the defaults.
 */
using OblaRo.Collections;
using OblaRo.Transcripts;

namespace OblaRo.Settings;


/// <summary>
/// Settings for the FA (forced alignment) algorithm.
/// </summary>
/// <remarks>Option names adhere to Gentle equivalents.</remarks>
public class ForcedAlignerSettings : SettingsBase<ForcedAlignerSettings>, IForcedAlignerSettings
{
	#region Constructors

	/// <summary>
	/// Creates a new <see cref="ForcedAlignerSettings"/>.
	/// </summary>
	public ForcedAlignerSettings()
	{
		// SetDefaults is sealed here, so this virtual call from the constructor cannot reach a
		// derived override. Every new instance therefore starts with exactly the values assigned
		// in SetDefaults below.
		SetDefaults();
	}

	#endregion

	#region Methods

	/// <inheritdoc />
	public override ForcedAlignerSettings CloneEmpty()
	{
		// The returned instance is not blank. Its constructor has already run SetDefaults, so
		// callers get the default values rather than zeros, false and TimeSpan.Zero.
		return new ForcedAlignerSettings();
	}

	/// <inheritdoc />
	public override sealed void SetDefaults()
	{
		// Percent-named values in this method are stored as fractions, such as 0.66 here and 0.02
		// and 0.8 further down, not as 66, 2 and 80.
		ResourceUtilizationPercent = 0.66f;

		// Both search windows start disabled, but their durations and line counts still receive
		// values. Turning a flag on later therefore uses 600 seconds with 750 lines at the begin,
		// or 600 seconds with 500 lines at the end.
		IsTranscriptionSearchBeginEnabled = false;
		TranscriptionSearchBeginDuration = TimeSpan.FromSeconds(600); // Ten minutes
		TranscriptionSearchBeginLineCount = 750;

		IsTranscriptionSearchEndEnabled = false;
		TranscriptionSearchEndDuration = TimeSpan.FromSeconds(600); // Ten minutes
		TranscriptionSearchEndLineCount = 500;

		// No property in this class checks its range. Any int or float, including zero or a
		// negative, is stored as given, and this applies to the beam, count and threshold values
		// below as well.
		MfccCount = 40;
		SpliceLeftRight = 3;
		IvectorPeriod = 10;
		GselectCount = 5;
		SearchBeamWidth = 15;
		LatticeRetentionBeamWidth = 6;
		MaxActivePathCount = 7000;

		PruneMinLineCount = 100; 
		AudioSampleRate = 8000;
		// The float 0.20f widens to a double slightly above 0.2 for TimeSpan.FromSeconds, which
		// gives a padding of about 200 milliseconds.
		TranscriptLineBeginPadding = TimeSpan.FromSeconds(0.20f);

		// int.MaxValue leaves the thread count uncapped as far as this setting is concerned.
		MaxThreadCount = int.MaxValue;
		IsLoggingEnabled = true;
		LogGentle = true;
		LogKaldi = false; 


		IsPruningEnabled = true;
		// The prune threshold comes from the minimum score of the High sync quality tier, so this
		// default follows that tier if its cutoff changes.
		PruneBelowScore = TranscriptSyncQuality.High.GetMinScore();
		PruneBelowSynchedWordCount = 10;

		MaxParentheticalLineCount = 10; 
		MaxSwearingInLineCount = 10; 
		MaxStipulationsLineCount = 30; 

		IgnoreAllCapsPrefixOccuringOnLinePercent = 0.02f;
		IgnoreFirstLineOccurringOnPagePercent = 0.8f;
		IgnoreFirstLineMinPageCount = 4;

		// The begin threshold of 600 is larger than the end threshold of 400, in the same way that
		// the begin search line count of 750 exceeds the end count of 500 above.
		UnsynchBeginLineCountPenaltyThreshold = 600;
		UnsynchEndLineCountPenaltyThreshold = 400;

		SegmentBeginMarkerSearchWindowLineCount = 5;
		SegmentEndMarkerSearchWindowLineCount = 3;

		// Both infill kinds default to on. IsInfillEnabled is not assigned in this method, so it
		// keeps its current value, which is false on a freshly constructed instance.
		IsIntrasegmentInfillEnabled = true;
		IsIntersegmentInfillEnabled = true;
	}

	/// <inheritdoc cref="Settings.FillSerializableFields(IDataFields)"/>
	protected override void FillSerializableFields(Data.IDataFields fields)
	{
		// Base registration runs first, so the inherited fields are in place before this type adds
		// its own under ForType<ForcedAlignerSettings>.
		base.FillSerializableFields(fields);

		// Each Add call pairs a key string with a getter lambda and a setter lambda that act on an
		// instance r. Every key repeats its property name as a literal, so renaming a property
		// leaves its key unchanged unless the string is edited too. The two TimeSpan entries and
		// TranscriptLineBeginPadding omit the type argument, which C# infers from the lambdas.
		// Registration order differs from SetDefaults order, and IsInfillEnabled is registered
		// here even though SetDefaults does not assign it.
		fields
            .ForType<ForcedAlignerSettings>()
			.Add<float>("ResourceUtilizationPercent", r => r.ResourceUtilizationPercent, (r, v) => r.ResourceUtilizationPercent = v)
			.Add<bool>("IsTranscriptionSearchBeginEnabled", r => r.IsTranscriptionSearchBeginEnabled, (r, v) => r.IsTranscriptionSearchBeginEnabled = v)
			.Add("TranscriptionSearchBeginDuration", r => r.TranscriptionSearchBeginDuration, (r, v) => r.TranscriptionSearchBeginDuration = v)
			.Add<int>("TranscriptionSearchBeginLineCount", r => r.TranscriptionSearchBeginLineCount, (r, v) => r.TranscriptionSearchBeginLineCount = v)
			.Add<bool>("IsTranscriptionSearchEndEnabled", r => r.IsTranscriptionSearchEndEnabled, (r, v) => r.IsTranscriptionSearchEndEnabled = v)
			.Add("TranscriptionSearchEndDuration", r => r.TranscriptionSearchEndDuration, (r, v) => r.TranscriptionSearchEndDuration = v)
			.Add<int>("TranscriptionSearchEndLineCount", r => r.TranscriptionSearchEndLineCount, (r, v) => r.TranscriptionSearchEndLineCount = v)
			.Add<int>("MaxThreadCount", r => r.MaxThreadCount, (r, v) => r.MaxThreadCount = v)
			.Add<bool>("IsLoggingEnabled", r => r.IsLoggingEnabled, (r, v) => r.IsLoggingEnabled = v)
			.Add<bool>("LogGentle", r => r.LogGentle, (r, v) => r.LogGentle = v)
			.Add<bool>("LogKaldi", r => r.LogKaldi, (r, v) => r.LogKaldi = v)
			.Add<int>("MfccCount", r => r.MfccCount, (r, v) => r.MfccCount = v)
			.Add<int>("SpliceLeftRight", r => r.SpliceLeftRight, (r, v) => r.SpliceLeftRight = v)
			.Add<int>("IvectorPeriod", r => r.IvectorPeriod, (r, v) => r.IvectorPeriod = v)
			.Add<int>("GselectCount", r => r.GselectCount, (r, v) => r.GselectCount = v)
			.Add<int>("SearchBeamWidth", r => r.SearchBeamWidth, (r, v) => r.SearchBeamWidth = v)
			.Add<int>("LatticeRetentionBeamWidth", r => r.LatticeRetentionBeamWidth, (r, v) => r.LatticeRetentionBeamWidth = v)
			.Add<int>("MaxActivePathCount", r => r.MaxActivePathCount, (r, v) => r.MaxActivePathCount = v)
			.Add<int>("AudioSampleRate", r => r.AudioSampleRate, (r, v) => r.AudioSampleRate = v)
			.Add("TranscriptLineBeginPadding", r => r.TranscriptLineBeginPadding, (r, v) => r.TranscriptLineBeginPadding = v)
			.Add<bool>("IsInfillEnabled", r => r.IsInfillEnabled, (r, v) => r.IsInfillEnabled = v)
			.Add<bool>("IsPruningEnabled", r => r.IsPruningEnabled, (r, v) => r.IsPruningEnabled = v)
			.Add<float>("PruneBelowScore", r => r.PruneBelowScore, (r, v) => r.PruneBelowScore = v)
			.Add<int>("PruneBelowSynchedWordCount", r => r.PruneBelowSynchedWordCount, (r, v) => r.PruneBelowSynchedWordCount = v)
			.Add<int>("PruneMinLineCount", r => r.PruneMinLineCount, (r, v) => r.PruneMinLineCount = v)
			.Add<int> ("MaxParentheticalLineCount" , r => r . MaxParentheticalLineCount , (r, v) => r . MaxParentheticalLineCount = v )
			.Add<int> ("MaxSwearingInLineCount" , r => r . MaxSwearingInLineCount , (r, v) => r . MaxSwearingInLineCount = v )
			.Add<int> ("MaxStipulationsLineCount" , r => r . MaxStipulationsLineCount , (r, v) => r . MaxStipulationsLineCount = v )
			.Add<float> ("IgnoreAllCapsPrefixOccuringOnLinePercent" , r => r . IgnoreAllCapsPrefixOccuringOnLinePercent , (r, v) => r . IgnoreAllCapsPrefixOccuringOnLinePercent = v )
			.Add<float> ("IgnoreFirstLineOccurringOnPagePercent" , r => r . IgnoreFirstLineOccurringOnPagePercent , (r, v) => r . IgnoreFirstLineOccurringOnPagePercent = v )
			.Add<int> ("IgnoreFirstLineMinPageCount" , r => r . IgnoreFirstLineMinPageCount , (r, v) => r . IgnoreFirstLineMinPageCount = v )
			.Add<int> ("UnsynchBeginLineCountPenaltyThreshold" , r => r . UnsynchBeginLineCountPenaltyThreshold , (r, v) => r . UnsynchBeginLineCountPenaltyThreshold = v )
			.Add<int> ("UnsynchEndLineCountPenaltyThreshold" , r => r . UnsynchEndLineCountPenaltyThreshold , (r, v) => r . UnsynchEndLineCountPenaltyThreshold = v )
			.Add<int> ("SegmentBeginMarkerSearchWindowLineCount", r => r . SegmentBeginMarkerSearchWindowLineCount , (r, v) => r . SegmentBeginMarkerSearchWindowLineCount = v )
			.Add<int> ("SegmentEndMarkerSearchWindowLineCount" , r => r . SegmentEndMarkerSearchWindowLineCount , (r, v) => r . SegmentEndMarkerSearchWindowLineCount = v )
			.Add<bool> ("IsIntrasegmentInfillEnabled" , r => r . IsIntrasegmentInfillEnabled , (r, v) => r . IsIntrasegmentInfillEnabled = v )
			.Add<bool> ("IsIntersegmentInfillEnabled" , r => r . IsIntersegmentInfillEnabled , (r, v) => r . IsIntersegmentInfillEnabled = v );
	}

	#endregion

	#region Properties - General

	/// <inheritdoc cref="IForcedAlignerSettings.MaxThreadCount"/>
	public int MaxThreadCount { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.ResourceUtilizationPercent"/>
	public float ResourceUtilizationPercent { get; set; }

	#endregion

	#region Properties - Transcription Search

	/// <inheritdoc cref="IForcedAlignerSettings.IsTranscriptionSearchBeginEnabled"/>
	public bool IsTranscriptionSearchBeginEnabled { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.TranscriptionSearchBeginDuration"/>
	public TimeSpan TranscriptionSearchBeginDuration { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.TranscriptionSearchBeginLineCount"/>
	public int TranscriptionSearchBeginLineCount { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.IsTranscriptionSearchEndEnabled"/>
	public bool IsTranscriptionSearchEndEnabled { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.TranscriptionSearchEndDuration"/>
	public TimeSpan TranscriptionSearchEndDuration { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.TranscriptionSearchEndLineCount"/>
	public int TranscriptionSearchEndLineCount { get; set; }

	#endregion

	#region Properties - Debugging

	/// <inheritdoc cref="IForcedAlignerSettings.IsLoggingEnabled"/>
	public bool IsLoggingEnabled { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.LogGentle"/>
	public bool LogGentle { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.LogKaldi"/>
	public bool LogKaldi { get; set; }

	#endregion

	#region Properties - Kaldi

    /// <inheritdoc cref="IForcedAlignerSettings.MfccCount"/>
	public int MfccCount { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.SpliceLeftRight"/>
	public int SpliceLeftRight { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.IvectorPeriod"/>
	public int IvectorPeriod { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.GselectCount"/>
	public int GselectCount { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.SearchBeamWidth"/>
	public int SearchBeamWidth { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.LatticeRetentionBeamWidth"/>
	public int LatticeRetentionBeamWidth { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.MaxActivePathCount"/>
	public int MaxActivePathCount { get; set; }

	#endregion

	#region Properties - Infill

	/// <inheritdoc cref="IForcedAlignerSettings.IsInfillEnabled"/>
	public bool IsInfillEnabled { get; set; }

	#endregion

	#region Properties - Pruning

	/// <inheritdoc cref="IForcedAlignerSettings.IsPruningEnabled"/>
	public bool IsPruningEnabled { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.PruneBelowScore"/>
	public float PruneBelowScore { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.PruneBelowSynchedWordCount"/>
	public int PruneBelowSynchedWordCount { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.PruneMinLineCount"/>
	public int PruneMinLineCount { get; set; }

	#endregion

	#region Properties - Transcription

	/// <inheritdoc cref="IForcedAlignerSettings.AudioSampleRate"/>
	public int AudioSampleRate { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.TranscriptLineBeginPadding"/>
	public TimeSpan TranscriptLineBeginPadding { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.MaxParentheticalLineCount"/>
	public int MaxParentheticalLineCount { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.MaxSwearingInLineCount"/>
	public int MaxSwearingInLineCount { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.MaxStipulationsLineCount"/>
	public int MaxStipulationsLineCount { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.IgnoreAllCapsPrefixOccuringOnLinePercent"/>
	public float IgnoreAllCapsPrefixOccuringOnLinePercent { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.IgnoreFirstLineOccurringOnPagePercent"/>
	public float IgnoreFirstLineOccurringOnPagePercent { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.IgnoreFirstLineMinPageCount"/>
	public int IgnoreFirstLineMinPageCount { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.UnsynchBeginLineCountPenaltyThreshold"/>
	public int UnsynchBeginLineCountPenaltyThreshold { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.UnsynchEndLineCountPenaltyThreshold"/>
	public int UnsynchEndLineCountPenaltyThreshold { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.SegmentBeginMarkerSearchWindowLineCount"/>
	public int SegmentBeginMarkerSearchWindowLineCount { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.SegmentEndMarkerSearchWindowLineCount"/>
	public int SegmentEndMarkerSearchWindowLineCount { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.IsIntrasegmentInfillEnabled"/>
	public bool IsIntrasegmentInfillEnabled { get; set; }

	/// <inheritdoc cref="IForcedAlignerSettings.IsIntersegmentInfillEnabled"/>
	public bool IsIntersegmentInfillEnabled { get; set; }

	#endregion
}
