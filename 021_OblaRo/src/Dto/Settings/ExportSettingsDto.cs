/*
 * Holds the export settings in a form XmlSerializer can write and read, and moves them in both
 * directions between the live settings object and this object. The constructor wraps each live
 * value with Dto.Create and turns the delimiter options and media types into arrays. CopyTo writes
 * values back into an existing settings object, assigning a setting only when its wrapper's
 * TryGetValue yields a value, so the other settings keep their current values. The nested image
 * writer settings travel as their own DTO and are copied last, into the destination's existing
 * image writer object.
 */
using System.Xml.Serialization;

namespace OblaRo.Dto.Settings;

/// <summary>
/// XmlType sets the name the serializer uses for this type, so the XML type name stays
/// ExportSettings even if the class is renamed.
/// </summary>
[XmlType("ExportSettings")]
public class ExportSettingsDto : DataTransferObject<OblaRo.Settings.ExportSettings>
{
	/// <summary>
	/// XmlSerializer needs a public parameterless constructor so it can create the object before
	/// filling properties from XML; any property the XML does not set stays at its default of null.
	/// </summary>
	public ExportSettingsDto ()
	{
	}

	/// <summary>
	/// Takes a snapshot of s: each scalar setting is wrapped through Dto.Create, and the two
	/// collections are stored as arrays so the result can be serialized.
	/// </summary>
	public ExportSettingsDto (OblaRo.Settings.ExportSettings s)
	{
		// Each option from the delimiter option list becomes an OptionDto, and the results are
		// gathered into the DelimiterOptions array.
		DelimiterOptions = s.DelimiterOptions.GetOptions ()
		                    .SelectToArray (o => OptionDto.Create (o));
		// The selected delimiter and the custom delimiter are stored apart from the options list,
		// and CopyTo restores them before it handles that list.
		Delimiter = Dto.Create (s.Delimiter);
		CustomDelimiter = Dto.Create (s.CustomDelimiter);
		ConfirmBeforeOverwrite = Dto.Create (s.ConfirmBeforeOverwrite);
		OutputSingleFile = Dto.Create (s.OutputSingleFile);
		IncludeSubnotebooks = Dto.Create (s.IncludeSubnotebooks);
		IncludeAnnotationsInNotebooks = Dto.Create (s.IncludeAnnotationsInNotebooks);
		IncludeDesignationListsInNotebooks = Dto.Create (s.IncludeDesignationListsInNotebooks);
		IncludeMediaScriptsInNotebooks = Dto.Create (s.IncludeMediaScriptsInNotebooks);
		IncludeDocumentsInNotebooks = Dto.Create (s.IncludeDocumentsInNotebooks);
		IncludeAudiovisualsInNotebooks = Dto.Create (s.IncludeAudiovisualsInNotebooks);
		IncludeAnnotationsInScenes = Dto.Create (s.IncludeAnnotationsInScenes);
		IncludeTranscriptsInScenes = Dto.Create (s.IncludeTranscriptsInScenes);
		DesignationLineFormat = Dto.Create (s.DesignationLineFormat);
		FilenameFormat = Dto.Create (s.FilenameFormat);
		MediaSourceFilenameFormat = Dto.Create (s.MediaSourceFilenameFormat);
		VideoSeparationMethod = Dto.Create (s.VideoSeparationMethod);
		// Media types are kept as a bare array rather than a wrapper, so CopyTo tests them by
		// length instead of by TryGetValue.
		ImageMediaTypes = s.ImageMediaTypes.ToArray ();
		PrefixFilenameWithOrder = Dto.Create (s.PrefixFilenameWithOrder);
		ImageExportFileType = Dto.Create (s.ImageExportFileType);
		IncludeNestedAnnotationsInImageExport = Dto.Create (s.IncludeNestedAnnotationsInImageExport);
		IncludeDesignationTextInVideoExport = Dto.Create (s.IncludeDesignationTextInVideoExport);
		IncludeDesignationLinksInVideoExport = Dto.Create (s.IncludeDesignationLinksInVideoExport);
		IncludePresentationBackgroundInVideoExport = Dto.Create (s.IncludePresentationBackgroundInVideoExport);
		IncludeDocumentsInMediaExport = Dto.Create (s.IncludeDocumentsInMediaExport);
		IncludeAudiovisualsInMediaExport = Dto.Create (s.IncludeAudiovisualsInMediaExport);
		IncludeClosedCaptionsInVideo = Dto.Create (s.IncludeClosedCaptionsInVideo);
		UseHighlighterColorForClosedCaptions = Dto.Create (s.UseHighlighterColorForClosedCaptions);
		ClosedCaptionFormat = Dto.Create (s.ClosedCaptionFormat);
		DesignationScriptFormat = Dto.Create (s.DesignationScriptFormat);
		MediaScriptFormat = Dto.Create (s.MediaScriptFormat);
		TimelineScriptFormat = Dto.Create (s.TimelineScriptFormat);
		NotebookFormat = Dto.Create (s.NotebookFormat);
		IncludeDesignationListsInExhibitList = Dto.Create (s.IncludeDesignationListsInExhibitList);
		IncludeMediaScriptsInExhibitList = Dto.Create (s.IncludeMediaScriptsInExhibitList);
		IncludeTranscriptsInExhibitList = Dto.Create (s.IncludeTranscriptsInExhibitList);
		// The DTO property spells AudioVisuals with a capital V, while the settings property
		// spells it Audiovisuals; the XML element takes the DTO spelling, so the pairing here and
		// in CopyTo has to be kept by hand.
		IncludeAudioVisualsInExhibitList = Dto.Create (s.IncludeAudiovisualsInExhibitList);
		IncludeDocumentsInExhibitList = Dto.Create (s.IncludeDocumentsInExhibitList);
		IncludePageCountsInExhibitList = Dto.Create (s.IncludePageCountsInExhibitList);
		IncludePagesInExhibitList = Dto.Create (s.IncludePagesInExhibitList);
		IncludeAnnotationsInExhibitList = Dto.Create (s.IncludeAnnotationsInExhibitList);
		IncludeBatesNumbersInExhibitList = Dto.Create (s.IncludeBatesNumbersInExhibitList);
		IncludeNamesInExhibitList = Dto.Create (s.IncludeNamesInExhibitList);
		IncludeMediaIdsInExhibitList = Dto.Create (s.IncludeMediaIdsInExhibitList);
		IncludeOnlyNotebookContentsInExhibitList = Dto.Create (s.IncludeOnlyNotebookContentsInExhibitList);
		IncludeOnlyAdmittedMediaInExhibitList = Dto.Create (s.IncludeOnlyAdmittedMediaInExhibitList);
		IncludeAdmittedDateInExhibitList = Dto.Create (s.IncludeAdmittedDateInExhibitList);
		IncludePageBreaksInTranscriptTextExport = Dto.Create (s.IncludePageBreaksInTranscriptTextExport);
		IncludePageNumbersInTranscriptTextExport = Dto.Create (s.IncludePageNumbersInTranscriptTextExport);
		IncludeLineNumbersInTranscriptTextExport = Dto.Create (s.IncludeLineNumbersInTranscriptTextExport);
		IncludeTimestampsInTranscriptTextExport = Dto.Create (s.IncludeTimestampsInTranscriptTextExport);
		OpenOutputFolder = Dto.Create (s.OpenOutputFolder);
		OnlyIncludeFirstPageOfFullDocumentsInImageExport = Dto.Create (s.OnlyIncludeFirstPageOfFullDocumentsInImageExport);

		// Target-typed new builds an ImageWriterSettingsDto from the nested settings object, so
		// those settings are serialized as a child element.
		ImageWriterSettings = new (s.ImageWriterSettings);
	}

	/// <summary>
	/// Applies this DTO field by field onto a settings object that already exists. Each TryGetValue
	/// guard means a wrapper without a value leaves that setting unchanged; for example, a DTO
	/// where only ConfirmBeforeOverwrite holds a value changes just that one setting and nothing
	/// else.
	/// </summary>
	public override void CopyTo (OblaRo.Settings.ExportSettings destination, bool deepCopy = false)
	{
		if (IncludeDesignationTextInVideoExport.TryGetValue (out var includeDesignationTextInVideoExport))
			destination.IncludeDesignationTextInVideoExport = includeDesignationTextInVideoExport;
		if (IncludeDesignationLinksInVideoExport.TryGetValue (out var includeDesignationLinksInVideoExport))
			destination.IncludeDesignationLinksInVideoExport = includeDesignationLinksInVideoExport;
		if (IncludePresentationBackgroundInVideoExport.TryGetValue (out var includePresentationBackground))
			destination.IncludePresentationBackgroundInVideoExport = includePresentationBackground;
		if (IncludeClosedCaptionsInVideo.TryGetValue (out var includeClosedCaptionsInVideo))
			destination.IncludeClosedCaptionsInVideo = includeClosedCaptionsInVideo;
		if (UseHighlighterColorForClosedCaptions.TryGetValue (out var useHighlighterColor))
			destination.UseHighlighterColorForClosedCaptions = useHighlighterColor;
		if (ClosedCaptionFormat.TryGetValue (out var closedCaptionFormat))
			destination.ClosedCaptionFormat = closedCaptionFormat;
		if (DesignationScriptFormat.TryGetValue (out var designationScriptFormat))
			destination.DesignationScriptFormat = designationScriptFormat;
		if (MediaScriptFormat.TryGetValue (out var mediaScriptFormat))
			destination.MediaScriptFormat = mediaScriptFormat;
		if (TimelineScriptFormat.TryGetValue (out var timelineScriptFormat))
			destination.TimelineScriptFormat = timelineScriptFormat;
		if (NotebookFormat.TryGetValue (out var notebookFormat))
			destination.NotebookFormat = notebookFormat;
		// Delimiter and CustomDelimiter are written before the option-list block below. If the
		// callback passed there assigns destination.Delimiter, that write comes later and is the
		// value that remains.
		if (Delimiter.TryGetValue (out var delimiter))
			destination.Delimiter = delimiter;
		if (CustomDelimiter.TryGetValue (out var customDelimiter))
			destination.CustomDelimiter = customDelimiter;
		if (DesignationLineFormat.TryGetValue (out var designationLineFormat))
			destination.DesignationLineFormat = designationLineFormat;
		// TryCreateEach receives the serialized options and two callbacks: one that assigns the
		// destination's Delimiter, and one that compares a value with this DTO's Delimiter.
		if (OptionDto.TryCreateEach (DelimiterOptions, out var delimiterOptions, v => destination.Delimiter = v,
									 v => v == Delimiter))
		{
			// The destination's option list is replaced only when TryCreateEach returns true;
			// otherwise the existing options stay as they are.
			destination.DelimiterOptions.SetItems (delimiterOptions);
		}

		// The remaining assignments are independent of one another, so their order here does not
		// change the result.
		if (ConfirmBeforeOverwrite.TryGetValue (out var confirmBeforeOverwrite))
			destination.ConfirmBeforeOverwrite = confirmBeforeOverwrite;
		if (OutputSingleFile.TryGetValue (out var outputSingleFile))
			destination.OutputSingleFile = outputSingleFile;
		if (VideoSeparationMethod.TryGetValue (out var videoSeparationMethod))
			destination.VideoSeparationMethod = videoSeparationMethod;
		if (IncludeSubnotebooks.TryGetValue (out var includeSubnotebooks))
			destination.IncludeSubnotebooks = includeSubnotebooks;
		if (IncludeAnnotationsInNotebooks.TryGetValue (out var includeAnnotationsInNotebooks))
			destination.IncludeAnnotationsInNotebooks = includeAnnotationsInNotebooks;
		if (IncludeDocumentsInNotebooks.TryGetValue (out var includeDocumentsInNotebooks))
			destination.IncludeDocumentsInNotebooks = includeDocumentsInNotebooks;
		if (IncludeAudiovisualsInNotebooks.TryGetValue (out var includeAudiovisualsInNotebooks))
			destination.IncludeAudiovisualsInNotebooks = includeAudiovisualsInNotebooks;
		if (IncludeDesignationListsInNotebooks.TryGetValue (out var includeDesignationListsInNotebooks))
			destination.IncludeDesignationListsInNotebooks = includeDesignationListsInNotebooks;
		if (IncludeMediaScriptsInNotebooks.TryGetValue (out var includeMediaScriptsInNotebooks))
			destination.IncludeMediaScriptsInNotebooks = includeMediaScriptsInNotebooks;
		if (IncludeAnnotationsInScenes.TryGetValue (out var includeAnnotationsInScenes))
			destination.IncludeAnnotationsInScenes = includeAnnotationsInScenes;
		if (IncludeTranscriptsInScenes.TryGetValue (out var includeTranscriptsInScenes))
			destination.IncludeTranscriptsInScenes = includeTranscriptsInScenes;
		if (IncludeNestedAnnotationsInImageExport.TryGetValue (out var includeNestedAnnotationsInImageExport))
			destination.IncludeNestedAnnotationsInImageExport = includeNestedAnnotationsInImageExport;
		if (FilenameFormat.TryGetValue (out var filenameFormat))
			destination.FilenameFormat = filenameFormat;
		if (MediaSourceFilenameFormat.TryGetValue (out var mediaSourceFilenameFormat))
			destination.MediaSourceFilenameFormat = mediaSourceFilenameFormat;
		// A null or empty array counts as absent. For example, ImageMediaTypes = [] has Length 0,
		// the pattern fails, and the destination keeps its current media types, so this path
		// cannot clear the list.
		if (ImageMediaTypes is { Length: > 0 })
			destination.ImageMediaTypes = ImageMediaTypes.ToReadOnly ();
		if (PrefixFilenameWithOrder.TryGetValue (out var prefixFilenameWithOrder))
			destination.PrefixFilenameWithOrder = prefixFilenameWithOrder;
		if (ImageExportFileType.TryGetValue (out var exportFileType))
			destination.ImageExportFileType = exportFileType;
		if (IncludeDesignationListsInExhibitList.TryGetValue (out var includeDesignationListsInExhibitList))
			destination.IncludeDesignationListsInExhibitList = includeDesignationListsInExhibitList;
		if (IncludeMediaScriptsInExhibitList.TryGetValue (out var includeMediaScriptsInExhibitList))
			destination.IncludeMediaScriptsInExhibitList = includeMediaScriptsInExhibitList;
		if (IncludeTranscriptsInExhibitList.TryGetValue (out var includeTranscriptsInExhibitList))
			destination.IncludeTranscriptsInExhibitList = includeTranscriptsInExhibitList;
		// Reads the capital-V DTO property into the lowercase-v settings property.
		if (IncludeAudioVisualsInExhibitList.TryGetValue (out var includeAudioVisualsInExhibitList))
			destination.IncludeAudiovisualsInExhibitList = includeAudioVisualsInExhibitList;
		if (IncludeDocumentsInExhibitList.TryGetValue (out var includeDocumentsInExhibitList))
			destination.IncludeDocumentsInExhibitList = includeDocumentsInExhibitList;
		if (IncludePageCountsInExhibitList.TryGetValue (out var includePageCountsInExhibitList))
			destination.IncludePageCountsInExhibitList = includePageCountsInExhibitList;
		if (IncludePagesInExhibitList.TryGetValue (out var includePagesInExhibitList))
			destination.IncludePagesInExhibitList = includePagesInExhibitList;
		if (IncludeAnnotationsInExhibitList.TryGetValue (out var includeAnnotationsInExhibitList))
			destination.IncludeAnnotationsInExhibitList = includeAnnotationsInExhibitList;
		if (IncludeBatesNumbersInExhibitList.TryGetValue (out var includeBatesNumbersInExhibitList))
			destination.IncludeBatesNumbersInExhibitList = includeBatesNumbersInExhibitList;
		if (IncludeNamesInExhibitList.TryGetValue (out var includeNamesInExhibitList))
			destination.IncludeNamesInExhibitList = includeNamesInExhibitList;
		if (IncludeMediaIdsInExhibitList.TryGetValue (out var includeMediaIdsInExhibitList))
			destination.IncludeMediaIdsInExhibitList = includeMediaIdsInExhibitList;
		if (IncludeOnlyNotebookContentsInExhibitList.TryGetValue (out var includeOnlyNotebookContentsInExhibitList))
			destination.IncludeOnlyNotebookContentsInExhibitList = includeOnlyNotebookContentsInExhibitList;
		if (IncludeOnlyAdmittedMediaInExhibitList.TryGetValue (out var includeOnlyAdmittedMediaInExhibitList))
			destination.IncludeOnlyAdmittedMediaInExhibitList = includeOnlyAdmittedMediaInExhibitList;
		if (IncludeAdmittedDateInExhibitList.TryGetValue (out var includeAdmittedDateInExhibitList))
			destination.IncludeAdmittedDateInExhibitList = includeAdmittedDateInExhibitList;
		if (IncludeLineNumbersInTranscriptTextExport.TryGetValue (out var includeLineNumbersInTranscriptTextExport))
			destination.IncludeLineNumbersInTranscriptTextExport = includeLineNumbersInTranscriptTextExport;
		if (IncludePageNumbersInTranscriptTextExport.TryGetValue (out var includePageNumbersInTranscriptTextExport))
			destination.IncludePageNumbersInTranscriptTextExport = includePageNumbersInTranscriptTextExport;
		if (IncludePageBreaksInTranscriptTextExport.TryGetValue (out var includePageBreaksInTranscriptTextExport))
			destination.IncludePageBreaksInTranscriptTextExport = includePageBreaksInTranscriptTextExport;
		if (IncludeTimestampsInTranscriptTextExport.TryGetValue (out var includeTimestampsInTranscriptTextExport))
			destination.IncludeTimestampsInTranscriptTextExport = includeTimestampsInTranscriptTextExport;
		if (IncludeDocumentsInMediaExport.TryGetValue (out var includeDocumentsInMediaExport))
			destination.IncludeDocumentsInMediaExport = includeDocumentsInMediaExport;
		if (IncludeAudiovisualsInMediaExport.TryGetValue (out var includeAudiovisualsInMediaExport))
			destination.IncludeAudiovisualsInMediaExport = includeAudiovisualsInMediaExport;
		if (OpenOutputFolder.TryGetValue (out var openOutputFolder))
			destination.OpenOutputFolder = openOutputFolder;
		if (OnlyIncludeFirstPageOfFullDocumentsInImageExport.TryGetValue (out var onlyIncludeFirstPage))
			destination.OnlyIncludeFirstPageOfFullDocumentsInImageExport = onlyIncludeFirstPage;

		// Runs only when ImageWriterSettings is non-null, and it copies into the destination's
		// existing ImageWriterSettings object instead of assigning a new one, so every holder of
		// that object sees the new values.
		ImageWriterSettings?.CopyTo (destination.ImageWriterSettings);
	}

	/// <summary>
	/// Nested DTO for the image writer; when it is null, CopyTo leaves the destination's image
	/// writer settings unchanged.
	/// </summary>
	public ImageWriterSettingsDto ImageWriterSettings { get; set; }

	/// <summary>
	/// A wrapped string; CopyTo assigns it only when TryGetValue succeeds, and it is applied before
	/// the delimiter options.
	/// </summary>
	public StringDto Delimiter { get; set; }

	public StringDto CustomDelimiter { get; set; }

	/// <summary>
	/// XmlArrayItem names each serialized entry Delimiter, so the list appears as repeated
	/// Delimiter elements inside a DelimiterOptions element.
	/// </summary>
	[XmlArrayItem ("Delimiter")]
	public OptionDto<string>[] DelimiterOptions { get; set; }

	/// <summary>
	/// Like the other ValueDto&lt;bool&gt; members, this holds an optional flag; the live setting
	/// changes in CopyTo only when TryGetValue yields a value.
	/// </summary>
	public ValueDto<bool> ConfirmBeforeOverwrite { get; set; }

	public ValueDto<bool> OutputSingleFile { get; set; }

	/// <summary>
	/// Notebooks
	/// </summary>
	public ValueDto<bool> IncludeSubnotebooks { get; set; }

	public ValueDto<bool> IncludeAnnotationsInNotebooks { get; set; }

	public ValueDto<bool> IncludeDocumentsInNotebooks { get; set; }

	public ValueDto<bool> IncludeAudiovisualsInNotebooks { get; set; }

	public ValueDto<bool> IncludeDesignationListsInNotebooks { get; set; }

	public ValueDto<bool> IncludeMediaScriptsInNotebooks { get; set; }

	/// <summary>
	/// Scenes
	/// </summary>
	public ValueDto<bool> IncludeAnnotationsInScenes { get; set; }

	public ValueDto<bool> IncludeTranscriptsInScenes { get; set; }

	/// <summary>
	/// Images
	/// </summary>
	public ValueDto<bool> IncludeNestedAnnotationsInImageExport { get; set; }

	/// <summary>
	/// Videos
	/// </summary>
	public ValueDto<bool> IncludeDesignationTextInVideoExport { get; set; }

	public ValueDto<bool> IncludeDesignationLinksInVideoExport { get; set; }

	public ValueDto<bool> IncludePresentationBackgroundInVideoExport { get; set; }

	/// <summary>
	/// FilenameFormat and MediaSourceFilenameFormat share the same enum type but map to two
	/// separate settings, so moving a value between them changes which filenames it governs.
	/// </summary>
	public ValueDto<OblaRo.IO.Export.DesignationLineFormat> DesignationLineFormat { get; set; }

	public ValueDto<OblaRo.IO.FilenameFormat> FilenameFormat { get; set; }

	public ValueDto<OblaRo.IO.FilenameFormat> MediaSourceFilenameFormat { get; set; }

	/// <summary>
	/// An unwrapped array; the length check in CopyTo decides whether it is applied, and null and
	/// empty are both skipped.
	/// </summary>
	public OblaRo.Media.MediaType[] ImageMediaTypes { get; set; }

	public ValueDto<bool> PrefixFilenameWithOrder { get; set; }

	public ValueDto<OblaRo.Settings.VideoSeparationMethod> VideoSeparationMethod { get; set; }

	public ValueDto<bool> IncludeClosedCaptionsInVideo { get; set; }

	public ValueDto<bool> UseHighlighterColorForClosedCaptions { get; set; }

	public ValueDto<OblaRo.Media.ClosedCaptionFormat> ClosedCaptionFormat { get; set; }

	/// <summary>
	/// Scripts
	/// </summary>
	public ValueDto<OblaRo.IO.Export.ExportFormat> DesignationScriptFormat { get; set; }

	public ValueDto<OblaRo.IO.Export.ExportFormat> MediaScriptFormat { get; set; }

	public ValueDto<OblaRo.IO.Export.ExportFormat> TimelineScriptFormat { get; set; }

	public ValueDto<OblaRo.IO.Export.ExportFormat> NotebookFormat { get; set; }

	/// <summary>
	/// Exhibit Lists
	/// </summary>
	public ValueDto<bool> IncludeDesignationListsInExhibitList { get; set; }

	public ValueDto<bool> IncludeMediaScriptsInExhibitList { get; set; }

	public ValueDto<bool> IncludeTranscriptsInExhibitList { get; set; }

	public ValueDto<bool> IncludeAudioVisualsInExhibitList { get; set; }

	public ValueDto<bool> IncludeDocumentsInExhibitList { get; set; }

	public ValueDto<bool> IncludePageCountsInExhibitList { get; set; }

	public ValueDto<bool> IncludePagesInExhibitList { get; set; }

	public ValueDto<bool> IncludeAnnotationsInExhibitList { get; set; }

	public ValueDto<bool> IncludeAdmittedDateInExhibitList { get; set; }

	public ValueDto<bool> IncludeScriptsInNotebooks { get; set; }

	public ValueDto<bool> IncludeBatesNumbersInExhibitList { get; set; }

	public ValueDto<bool> IncludeNamesInExhibitList { get; set; }

	public ValueDto<bool> IncludeMediaIdsInExhibitList { get; set; }

	public ValueDto<bool> IncludeOnlyAdmittedMediaInExhibitList { get; set; }

	/// <summary>
	/// Like the flags around it, this one is filled by the constructor and applied in CopyTo only
	/// when TryGetValue yields a value.
	/// </summary>
	public ValueDto<bool> OnlyIncludeFirstPageOfFullDocumentsInImageExport { get; set; }

	public ValueDto<OblaRo.IO.FileType> ImageExportFileType { get; set; }

	public ValueDto<bool> IncludeOnlyNotebookContentsInExhibitList { get; set; }

	public ValueDto<bool> IncludeLineNumbersInTranscriptTextExport { get; set; }

	public ValueDto<bool> IncludePageNumbersInTranscriptTextExport { get; set; }

	public ValueDto<bool> IncludePageBreaksInTranscriptTextExport { get; set; }

	public ValueDto<bool> IncludeTimestampsInTranscriptTextExport { get; set; }

	public ValueDto<bool> IncludeDocumentsInMediaExport { get; set; }

	public ValueDto<bool> IncludeAudiovisualsInMediaExport { get; set; }

	public ValueDto<bool> OpenOutputFolder { get; set; }

	public ValueDto<bool> IncludeDesignationTextAndLinksInVideoExport { get; set; }

	public string DepoRunFormat { get; set; }
}
