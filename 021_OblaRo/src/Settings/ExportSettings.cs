/*
 * Holds the option values for exporting notebooks, scenes, exhibit lists, transcript text, video
 * with closed captions, images and media, with each property setter writing its backing field
 * through Notifier.SetProperty. The constructor calls SetDefaults, which first builds the
 * delimiter option list and then assigns the default values, ending with a reset of the nested
 * image-writer settings. CopyTo pushes this instance's values into another one through its public
 * setters, rebuilds the other instance's delimiter options so their lambdas act on it, and fills
 * its image-writer settings from this one. Field initializers run before the constructor body, so
 * DelimiterOptions and ImageWriterSettings already exist when SetDefaults reaches them.
 */
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.IO.Export;
using OblaRo.Media;

namespace OblaRo.Settings;

/// <summary>
/// Passes itself as the type argument of Settings, which is why the overrides below take an
/// ExportSettings destination without a cast.
/// </summary>
public class ExportSettings : Settings<ExportSettings>
{
	/// <summary>
	/// Runs the full reset at construction, after the base constructor has run; because SetDefaults
	/// is sealed in this class, a subclass cannot replace these starting values.
	/// </summary>
	public ExportSettings()
		=> SetDefaults();

	/// <summary>
	/// Backing fields for the properties below; writing one directly skips Notifier.SetProperty, so
	/// code outside the accessors should assign the property instead.
	/// </summary>
	private bool _confirmBeforeOverwrite;
	private FileType _imageExportFileType;
	private bool _outputSingleFile;
	private bool _openOutputFolder;
	private bool _includeSubnotebooks;
	private bool _includeDocumentsInNotebooks;
	private bool _includeAudiovisualsInNotebooks;
	private bool _includeAnnotationsInNotebooks;
	private bool _includeTranscriptsInScenes;
	private bool _includeAnnotationsInScenes;
	private bool _includeDocumentsInExhibitList;
	private bool _includeAudiovisualsInExhibitList;
	private bool _includeTranscriptsInExhibitList;
	private bool _includeDesignationListsInExhibitList;
	private bool _includeMediaScriptsInExhibitList;
	private bool _includePageCountsInExhibitList;
	private bool _includePagesInExhibitList;
	private bool _includeAnnotationsInExhibitList;
	private bool _includeBatesNumbersInExhibitList;
	private bool _includeNamesInExhibitList;
	private bool _includeMediaIdsInExhibitList;
	private bool _includeOnlyNotebookContentsInExhibitList;
	private bool _includeOnlyAdmittedMediaInExhibitList;
	private bool _includeAdmittedDateInExhibitList;
	private bool _includeMediaScriptsInNotebooks;
	private bool _includeDesignationListsInNotebooks;
	private bool _onlyIncludeFirstPageOfFullDocumentsInImageExport;
	private bool _includeNestedAnnotationsInImageExport;
	/// <summary>
	/// Backs IncludeDesignationTextInVideoExport, whose property name is longer than this field's.
	/// </summary>
	private bool _includeDesignationText;
	/// <summary>
	/// Backs IncludeDesignationLinksInVideoExport; search by the property name when tracing uses.
	/// </summary>
	private bool _includeLinksInVideoExport;
	private bool _includePresentationBackgroundInVideoExport;
	private bool _prefixFilenameWithOrder;
	/// <summary>
	/// _delimiter is a tab by default and null after the Custom option's write lambda runs, and
	/// Custom tests for exactly that null; _customDelimiter is stored apart, defaults to a comma
	/// and is read by none of the option tests here.
	/// </summary>
	private string _customDelimiter;
	private string _delimiter;
	private bool _includeLineNumbersInTranscriptTextExport;
	private bool _includePageNumbersInTranscriptTextExport;
	private bool _includePageBreaksInTranscriptTextExport;
	private bool _includeTimestampsInTranscriptTextExport;
	private bool _includeDocumentsInMediaExport;
	private bool _includeAudiovisualsInMediaExport;
	private bool _includeClosedCaptionsInVideo;
	private bool _useHighlighterColorForClosedCaptions;
	private ClosedCaptionFormat _closedCaptionFormat;
	private FilenameFormat _filenameFormat;
	private FilenameFormat _mediaSourceFilenameFormat;
	private DesignationLineFormat _designationLineFormat;
	private ExportFormat _designationScriptFormat;
	private ExportFormat _mediaScriptFormat;
	private ExportFormat _notebookFormat;
	private ExportFormat _timelineScriptFormat;
	/// <summary>
	/// Starts as the shared empty array instead of null; SetDefaultValues replaces it during
	/// construction, so a new instance holds four media types.
	/// </summary>
	private IReadOnlyArray<MediaType> _imageMediaTypes = ReadOnlyArray<MediaType>.Empty;

	private VideoSeparationMethod _videoSeparationMethod;
	/// <summary>
	/// Get-only and created with the instance, so it is never swapped out: SetDefaultValues resets
	/// it in place and CopyTo writes into the destination's own instance.
	/// </summary>
	public ImageWriterSettings ImageWriterSettings { get; } = new();

	/// <summary>
	/// SetDefaultValues does not assign this, so a new instance holds the FileType default and a
	/// later SetDefaults call leaves the current value; CopyTo still copies it.
	/// </summary>
	public FileType ImageExportFileType
	{
		get => _imageExportFileType;
		set => Notifier.SetProperty(ref _imageExportFileType, value);
	}

	public bool ConfirmBeforeOverwrite
	{
		get => _confirmBeforeOverwrite;
		set => Notifier.SetProperty(ref _confirmBeforeOverwrite, value);
	}

	/// <summary>
	/// Also outside SetDefaultValues: false on a new instance, unchanged by a later reset, copied
	/// by CopyTo.
	/// </summary>
	public bool OutputSingleFile
	{
		get => _outputSingleFile;
		set => Notifier.SetProperty(ref _outputSingleFile, value);
	}

	public bool IncludeSubnotebooks
	{
		get => _includeSubnotebooks;
		set => Notifier.SetProperty(ref _includeSubnotebooks, value);
	}

	public bool IncludeAnnotationsInNotebooks
	{
		get => _includeAnnotationsInNotebooks;
		set => Notifier.SetProperty(ref _includeAnnotationsInNotebooks, value);
	}

	public bool IncludeDocumentsInNotebooks
	{
		get => _includeDocumentsInNotebooks;
		set => Notifier.SetProperty(ref _includeDocumentsInNotebooks, value);
	}

	public bool IncludeAudiovisualsInNotebooks
	{
		get => _includeAudiovisualsInNotebooks;
		set => Notifier.SetProperty(ref _includeAudiovisualsInNotebooks, value);
	}

	public bool IncludeMediaScriptsInNotebooks
	{
		get => _includeMediaScriptsInNotebooks;
		set => Notifier.SetProperty(ref _includeMediaScriptsInNotebooks, value);
	}

	public bool IncludeDesignationListsInNotebooks
	{
		get => _includeDesignationListsInNotebooks;
		set => Notifier.SetProperty(ref _includeDesignationListsInNotebooks, value);
	}

	public bool IncludeAnnotationsInScenes
	{
		get => _includeAnnotationsInScenes;
		set => Notifier.SetProperty(ref _includeAnnotationsInScenes, value);
	}

	public bool IncludeTranscriptsInScenes
	{
		get => _includeTranscriptsInScenes;
		set => Notifier.SetProperty(ref _includeTranscriptsInScenes, value);
	}

	/// <summary>
	/// Exhibit-list flags default to including transcripts, audiovisuals, documents, media ids and
	/// names, with every other exhibit-list flag off.
	/// </summary>
	public bool IncludeTranscriptsInExhibitList
	{
		get => _includeTranscriptsInExhibitList;
		set => Notifier.SetProperty(ref _includeTranscriptsInExhibitList, value);
	}
	
    public bool IncludeDesignationListsInExhibitList
    {
	    get => _includeDesignationListsInExhibitList;
	    set => Notifier.SetProperty(ref _includeDesignationListsInExhibitList, value);
    }
    
    public bool IncludeMediaScriptsInExhibitList
	{
	    get => _includeMediaScriptsInExhibitList;
	    set => Notifier.SetProperty(ref _includeMediaScriptsInExhibitList, value);
    }

    public bool IncludeAudiovisualsInExhibitList
	{
		get => _includeAudiovisualsInExhibitList;
		set => Notifier.SetProperty(ref _includeAudiovisualsInExhibitList, value);
	}

	public bool IncludeDocumentsInExhibitList
	{
		get => _includeDocumentsInExhibitList;
		set => Notifier.SetProperty(ref _includeDocumentsInExhibitList, value);
	}

	public bool IncludePageCountsInExhibitList
	{
		get => _includePageCountsInExhibitList;
		set => Notifier.SetProperty(ref _includePageCountsInExhibitList, value);
	}

	public bool IncludePagesInExhibitList
	{
		get => _includePagesInExhibitList;
		set => Notifier.SetProperty(ref _includePagesInExhibitList, value);
	}

	public bool IncludeAnnotationsInExhibitList
	{
		get => _includeAnnotationsInExhibitList;
		set => Notifier.SetProperty(ref _includeAnnotationsInExhibitList, value);
	}
	
	public bool IncludeBatesNumbersInExhibitList
	{
		get => _includeBatesNumbersInExhibitList;
		set => Notifier.SetProperty(ref _includeBatesNumbersInExhibitList, value);
	}

	public bool IncludeNamesInExhibitList
	{
		get => _includeNamesInExhibitList;
		set => Notifier.SetProperty(ref _includeNamesInExhibitList, value);
	}

	public bool IncludeMediaIdsInExhibitList
	{
		get => _includeMediaIdsInExhibitList;
		set => Notifier.SetProperty(ref _includeMediaIdsInExhibitList, value);
	}
    
    public bool IncludeOnlyNotebookContentsInExhibitList
    {
	    get => _includeOnlyNotebookContentsInExhibitList;
	    set => Notifier.SetProperty(ref _includeOnlyNotebookContentsInExhibitList, value);
    }

	public bool IncludeOnlyAdmittedMediaInExhibitList
	{
		get => _includeOnlyAdmittedMediaInExhibitList;
		set => Notifier.SetProperty(ref _includeOnlyAdmittedMediaInExhibitList, value);
	}

	public bool IncludeAdmittedDateInExhibitList
	{
		get => _includeAdmittedDateInExhibitList;
		set => Notifier.SetProperty(ref _includeAdmittedDateInExhibitList, value);
	}

	/// <summary>
	/// Of the four transcript-text flags, line numbers, page numbers and page breaks default to on
	/// and timestamps to off.
	/// </summary>
	public bool IncludeLineNumbersInTranscriptTextExport
	{
		get => _includeLineNumbersInTranscriptTextExport;
		set => Notifier.SetProperty(ref _includeLineNumbersInTranscriptTextExport, value);
	}

	public bool IncludePageNumbersInTranscriptTextExport
	{
		get => _includePageNumbersInTranscriptTextExport;
		set => Notifier.SetProperty(ref _includePageNumbersInTranscriptTextExport, value);
	}

	public bool IncludePageBreaksInTranscriptTextExport
	{
		get => _includePageBreaksInTranscriptTextExport;
		set => Notifier.SetProperty(ref _includePageBreaksInTranscriptTextExport, value);
	}

	public bool IncludeTimestampsInTranscriptTextExport
	{
		get => _includeTimestampsInTranscriptTextExport;
		set => Notifier.SetProperty(ref _includeTimestampsInTranscriptTextExport, value);
	}

	public string CustomDelimiter
	{
		get => _customDelimiter;
		set => Notifier.SetProperty(ref _customDelimiter, value);
	}

	/// <summary>
	/// Read by the option tests built in SetDelimiterOptions each time they run, since the lambdas
	/// reach it through this instance rather than capturing its value.
	/// </summary>
	public string Delimiter
	{
		get => _delimiter;
		set => Notifier.SetProperty(ref _delimiter, value);
	}

	/// <summary>
	/// Get-only, so the list object stays with its instance; SetDefaults and CopyTo refill it
	/// through SetDelimiterOptions.
	/// </summary>
	public Options<string> DelimiterOptions { get; } = new();

	public DesignationLineFormat DesignationLineFormat
	{
		get => _designationLineFormat;
		set => Notifier.SetProperty(ref _designationLineFormat, value);
	}

	public ExportFormat DesignationScriptFormat
	{
		get => _designationScriptFormat;
		set => Notifier.SetProperty(ref _designationScriptFormat, value);
	}

	public ExportFormat MediaScriptFormat
	{
		get => _mediaScriptFormat;
		set => Notifier.SetProperty(ref _mediaScriptFormat, value);
	}

	public ExportFormat TimelineScriptFormat
	{
		get => _timelineScriptFormat;
		set => Notifier.SetProperty(ref _timelineScriptFormat, value);
	}

	public ExportFormat NotebookFormat
	{
		get => _notebookFormat;
		set => Notifier.SetProperty(ref _notebookFormat, value);
	}

	public bool OpenOutputFolder
	{
		get => _openOutputFolder;
		set => Notifier.SetProperty(ref _openOutputFolder, value);
	}
	
    /// <summary>
    /// Left out of SetDefaultValues, like UseHighlighterColorForClosedCaptions and
    /// PrefixFilenameWithOrder below: false on a new instance and kept through a later reset.
    /// </summary>
    public bool IncludeClosedCaptionsInVideo
	{
		get => _includeClosedCaptionsInVideo;
		set => Notifier.SetProperty(ref _includeClosedCaptionsInVideo, value);
	}
	
    public bool UseHighlighterColorForClosedCaptions
	{
		get => _useHighlighterColorForClosedCaptions;
		set => Notifier.SetProperty(ref _useHighlighterColorForClosedCaptions, value);
	}

    public bool IncludeNestedAnnotationsInImageExport
	{
		get => _includeNestedAnnotationsInImageExport;
		set => Notifier.SetProperty(ref _includeNestedAnnotationsInImageExport, value);
	}

	/// <summary>
	/// Defaults to WebVTT whether or not IncludeClosedCaptionsInVideo is on; the two are set
	/// independently.
	/// </summary>
	public ClosedCaptionFormat ClosedCaptionFormat
	{
		get => _closedCaptionFormat;
		set => Notifier.SetProperty(ref _closedCaptionFormat, value);
	}

	/// <summary>
	/// FilenameFormat defaults to IdName and MediaSourceFilenameFormat to Original; nothing here
	/// ties one to the other.
	/// </summary>
	public FilenameFormat FilenameFormat
	{
		get => _filenameFormat;
		set => Notifier.SetProperty(ref _filenameFormat, value);
	}

	public FilenameFormat MediaSourceFilenameFormat
	{
		get => _mediaSourceFilenameFormat;
		set => Notifier.SetProperty(ref _mediaSourceFilenameFormat, value);
	}

	/// <summary>
	/// Replaced as a whole array: the default is Audiovisual, Document, Page and Treatment, and
	/// CopyTo passes the source's array object to the destination's setter.
	/// </summary>
	public IReadOnlyArray<MediaType> ImageMediaTypes
	{
		get => _imageMediaTypes;
		set => Notifier.SetProperty(ref _imageMediaTypes, value);
	}

	public bool OnlyIncludeFirstPageOfFullDocumentsInImageExport
	{
		get => _onlyIncludeFirstPageOfFullDocumentsInImageExport;
		set => Notifier.SetProperty(ref _onlyIncludeFirstPageOfFullDocumentsInImageExport, value);
	}

	public bool PrefixFilenameWithOrder
	{
		get => _prefixFilenameWithOrder;
		set => Notifier.SetProperty(ref _prefixFilenameWithOrder, value);
	}

	public bool IncludeDesignationTextInVideoExport
	{
		get => _includeDesignationText;
		set => Notifier.SetProperty(ref _includeDesignationText, value);
	}

	public bool IncludeDesignationLinksInVideoExport
	{
		get => _includeLinksInVideoExport;
		set => Notifier.SetProperty(ref _includeLinksInVideoExport, value);
	}

	/// <summary>
	/// Of this and the two designation flags above, only this one defaults to on.
	/// </summary>
	public bool IncludePresentationBackgroundInVideoExport
	{
		get => _includePresentationBackgroundInVideoExport;
		set => Notifier.SetProperty(ref _includePresentationBackgroundInVideoExport, value);
	}

	public bool IncludeDocumentsInMediaExport
	{
		get => _includeDocumentsInMediaExport;
		set => Notifier.SetProperty(ref _includeDocumentsInMediaExport, value);
	}

	public bool IncludeAudiovisualsInMediaExport
	{
		get => _includeAudiovisualsInMediaExport;
		set => Notifier.SetProperty(ref _includeAudiovisualsInMediaExport, value);
	}

	public VideoSeparationMethod VideoSeparationMethod
	{
		get => _videoSeparationMethod;
		set => Notifier.SetProperty(ref _videoSeparationMethod, value);
	}

	/// <summary>
	/// Rebuilds the delimiter option list and then reassigns the defaults, each through its setter;
	/// sealed so the constructor call and any later reset run this exact sequence.
	/// </summary>
	public sealed override void SetDefaults()
	{
		this.SetDelimiterOptions();
		this.SetDefaultValues();
	}

	/// <summary>
	/// Hands SetItems four entries, each made from a name, a value, a lambda that writes the value
	/// to Delimiter and a test lambda. Tab, Pipe and Comma test their value against Delimiter with
	/// an ordinal, case-insensitive comparison, and the null-conditional makes a null value test
	/// false rather than throw. Custom's value is null, so its write lambda sets Delimiter to null,
	/// and its test ignores the argument and is true only while Delimiter is null.
	/// </summary>
	private void SetDelimiterOptions()
	{
		// Example: with Delimiter "|" only the Pipe test is true; once Custom's write lambda runs,
		// Delimiter is null, the three fixed tests are false and Custom's is true. The lambdas
		// refer to this instance, so a list built here never reads another instance's Delimiter.
		this.DelimiterOptions.SetItems(
		[
			Option.Create<string>
			(
				"Tab",
				"\t",
				value => Delimiter = value,
				value => value?.Equals(Delimiter, StringComparison.OrdinalIgnoreCase) ?? false
			),
			Option.Create<string>
			(
				"Pipe",
				"|",
				value => Delimiter = value,
				value => value?.Equals(Delimiter, StringComparison.OrdinalIgnoreCase) ?? false
			),
			Option.Create<string>
			(
				"Comma",
				",",
				value => Delimiter = value,
				value => value?.Equals(Delimiter, StringComparison.OrdinalIgnoreCase) ?? false
			),
			Option.Create<string>
			(
				"Custom",
				default,
				value => Delimiter = value,
				_ => Delimiter is null
			)
		]);
	}

	/// <summary>
	/// Assigns the defaults through the public setters in one pass, so each change goes through
	/// Notifier; OutputSingleFile, ImageExportFileType, PrefixFilenameWithOrder,
	/// IncludeClosedCaptionsInVideo and UseHighlighterColorForClosedCaptions are not among them.
	/// </summary>
	private void SetDefaultValues()
	{
		// A tab matches the Tab entry's value, so on a fresh instance only that entry's test is
		// true; the comma in CustomDelimiter plays no part in that.
		this.Delimiter = "\t";
		this.CustomDelimiter = ",";
		// Notebook exports default to subnotebooks and annotations only; media scripts,
		// designation lists, documents and audiovisuals start off.
		this.IncludeSubnotebooks = true;
		this.IncludeAnnotationsInNotebooks = true;
		this.IncludeMediaScriptsInNotebooks = false;
		this.IncludeDesignationListsInNotebooks = false;
		this.IncludeDocumentsInNotebooks = false;
		this.IncludeAudiovisualsInNotebooks = false;
		this.IncludeAnnotationsInScenes = true;
		this.IncludeTranscriptsInScenes = true;
		this.ConfirmBeforeOverwrite = true;
		this.DesignationLineFormat = DesignationLineFormat.Standard;
		this.ClosedCaptionFormat = ClosedCaptionFormat.WebVTT;
		this.FilenameFormat = FilenameFormat.IdName;
		this.VideoSeparationMethod = VideoSeparationMethod.ByRecord;
		this.IncludeDesignationTextInVideoExport = false;
		this.IncludeDesignationLinksInVideoExport = false;
		this.IncludePresentationBackgroundInVideoExport = true;
		this.IncludeDocumentsInMediaExport = false;
		this.IncludeAudiovisualsInMediaExport = false;
		// All four script and notebook formats start as ExportFormat.Unknown rather than a
		// concrete format.
		this.DesignationScriptFormat = ExportFormat.Unknown;
		this.MediaScriptFormat = ExportFormat.Unknown;
		this.TimelineScriptFormat = ExportFormat.Unknown;
		this.NotebookFormat = ExportFormat.Unknown;
		this.VideoSeparationMethod = VideoSeparationMethod.None;
		this.MediaSourceFilenameFormat = FilenameFormat.Original;
		this.IncludeAudiovisualsInExhibitList = true;
		this.IncludeDocumentsInExhibitList = true;
		this.IncludeTranscriptsInExhibitList = true;
		this.IncludePageCountsInExhibitList = false;
		this.IncludePagesInExhibitList = false;
		this.IncludeAnnotationsInExhibitList = false;
		this.IncludeMediaIdsInExhibitList = true;
		this.IncludeNamesInExhibitList = true;
		this.IncludeBatesNumbersInExhibitList = false;
		this.IncludeOnlyNotebookContentsInExhibitList = false;
		this.IncludeDesignationListsInExhibitList = false;
		this.IncludeMediaScriptsInExhibitList = false;
		this.IncludeOnlyAdmittedMediaInExhibitList = false;
		this.IncludeAdmittedDateInExhibitList = false;
		this.IncludeLineNumbersInTranscriptTextExport = true;
		this.IncludePageNumbersInTranscriptTextExport = true;
		this.IncludePageBreaksInTranscriptTextExport = true;
		this.IncludeTimestampsInTranscriptTextExport = false;
		this.OpenOutputFolder = false;
		// Image export covers these media types by default, pages with their saved annotations
		// (treatments). The array is built in one call, so the setter receives the finished set at once.
		this.ImageMediaTypes = ReadOnlyArray.AsReadOnlyArray
		(
			MediaType.Audiovisual,
			MediaType.Document,
			MediaType.Page,
			MediaType.Treatment
		);
		this.OnlyIncludeFirstPageOfFullDocumentsInImageExport = false;
		this.IncludeNestedAnnotationsInImageExport = true;

		// The nested settings get their own SetDefaults last, so a reset of this object also
		// resets them.
		this.ImageWriterSettings.SetDefaults();
	}

	/// <summary>
	/// Copies every export setting through the destination's public setters, so the destination's
	/// notifier sees each assignment. The destination keeps its own DelimiterOptions and
	/// ImageWriterSettings instances: the options are rebuilt for the destination, and the image-writer
	/// settings are refilled from this one.
	/// </summary>
	public override void CopyTo(ExportSettings destination, bool deepCopy = false)
	{
		// All 52 settable properties are assigned below, so the destination ends with this
		// instance's values; nothing is cleared first, and a property without a line here would
		// keep the destination's own value.
		destination.ConfirmBeforeOverwrite = this.ConfirmBeforeOverwrite;
		destination.OutputSingleFile = this.OutputSingleFile;
		destination.VideoSeparationMethod = this.VideoSeparationMethod;
		destination.IncludeSubnotebooks = this.IncludeSubnotebooks;
		destination.IncludeMediaScriptsInNotebooks = this.IncludeMediaScriptsInNotebooks;
		destination.IncludeDesignationListsInNotebooks = this.IncludeDesignationListsInNotebooks;
		destination.IncludeAnnotationsInNotebooks = this.IncludeAnnotationsInNotebooks;
		destination.IncludeDocumentsInNotebooks = this.IncludeDocumentsInNotebooks;
		destination.IncludeAudiovisualsInNotebooks = this.IncludeAudiovisualsInNotebooks;

		destination.IncludeAnnotationsInScenes = this.IncludeAnnotationsInScenes;
		destination.IncludeTranscriptsInScenes = this.IncludeTranscriptsInScenes;

		destination.IncludeDocumentsInExhibitList = this.IncludeDocumentsInExhibitList;
		destination.IncludeAudiovisualsInExhibitList = this.IncludeAudiovisualsInExhibitList;
		destination.IncludeTranscriptsInExhibitList = this.IncludeTranscriptsInExhibitList;
		destination.IncludeDesignationListsInExhibitList = this.IncludeDesignationListsInExhibitList;
		destination.IncludeMediaScriptsInExhibitList = this.IncludeMediaScriptsInExhibitList;

		destination.IncludeOnlyAdmittedMediaInExhibitList = this.IncludeOnlyAdmittedMediaInExhibitList;
		destination.IncludeAdmittedDateInExhibitList = this.IncludeAdmittedDateInExhibitList;
		destination.IncludePageCountsInExhibitList = this.IncludePageCountsInExhibitList;
		destination.IncludePagesInExhibitList = this.IncludePagesInExhibitList;
		destination.IncludeAnnotationsInExhibitList = this.IncludeAnnotationsInExhibitList;
		destination.IncludeMediaIdsInExhibitList = this.IncludeMediaIdsInExhibitList;
		destination.IncludeNamesInExhibitList = this.IncludeNamesInExhibitList;
		destination.IncludeBatesNumbersInExhibitList = this.IncludeBatesNumbersInExhibitList;
		destination.IncludeOnlyNotebookContentsInExhibitList = this.IncludeOnlyNotebookContentsInExhibitList;

		destination.IncludeLineNumbersInTranscriptTextExport = this.IncludeLineNumbersInTranscriptTextExport;
		destination.IncludePageNumbersInTranscriptTextExport = this.IncludePageNumbersInTranscriptTextExport;
		destination.IncludePageBreaksInTranscriptTextExport = this.IncludePageBreaksInTranscriptTextExport;
		destination.IncludeTimestampsInTranscriptTextExport = this.IncludeTimestampsInTranscriptTextExport;
		destination.DesignationLineFormat = this.DesignationLineFormat;
		destination.CustomDelimiter = this.CustomDelimiter;
		// Delimiter may be null when Custom was chosen and is copied as is, after CustomDelimiter,
		// so the destination's rebuilt entries test true for the same option as this instance's.
		destination.Delimiter = this.Delimiter;
		destination.OpenOutputFolder = this.OpenOutputFolder;

		// The destination's option list is rebuilt so its entries act on the destination.
		destination.SetDelimiterOptions();
		destination.FilenameFormat = this.FilenameFormat;
		destination.IncludeClosedCaptionsInVideo = this.IncludeClosedCaptionsInVideo;
		destination.UseHighlighterColorForClosedCaptions = this.UseHighlighterColorForClosedCaptions;
		destination.ClosedCaptionFormat = this.ClosedCaptionFormat;
		// The source's array object is passed to the destination's setter rather than a fresh
		// array.
		destination.ImageMediaTypes = this.ImageMediaTypes;
		destination.IncludeDesignationTextInVideoExport = this.IncludeDesignationTextInVideoExport;
		destination.IncludeDesignationLinksInVideoExport = this.IncludeDesignationLinksInVideoExport;
		destination.IncludePresentationBackgroundInVideoExport = this.IncludePresentationBackgroundInVideoExport;
		destination.IncludeDocumentsInMediaExport = this.IncludeDocumentsInMediaExport;
		destination.IncludeAudiovisualsInMediaExport = this.IncludeAudiovisualsInMediaExport;
		destination.PrefixFilenameWithOrder = this.PrefixFilenameWithOrder;
		destination.IncludeNestedAnnotationsInImageExport = this.IncludeNestedAnnotationsInImageExport;
		destination.DesignationScriptFormat = this.DesignationScriptFormat;
		destination.MediaScriptFormat = this.MediaScriptFormat;
		destination.NotebookFormat = this.NotebookFormat;
		destination.TimelineScriptFormat = this.TimelineScriptFormat;
		destination.MediaSourceFilenameFormat = this.MediaSourceFilenameFormat;
		destination.OnlyIncludeFirstPageOfFullDocumentsInImageExport = this.OnlyIncludeFirstPageOfFullDocumentsInImageExport;

		destination.ImageExportFileType = this.ImageExportFileType;
		this.ImageWriterSettings.CopyTo(destination.ImageWriterSettings);
	}
}
