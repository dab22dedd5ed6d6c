/*
 * Converts file-registration settings to and from an XML-serializable form. The constructor
 * flattens each list of file extensions into one space-separated string, and CopyTo splits that
 * string back into a read-only list. A blank or whitespace-only string is ignored, so the
 * destination keeps its current list. Other options travel as value or string wrappers and are
 * written back only when present, so a partial file overrides just what it contains.
 */
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Settings;

namespace OblaRo.Dto;

/// <summary>
/// XmlType fixes the element type name as "RegistrationSettings", independent of the class name.
/// </summary>
[XmlType("RegistrationSettings")]
public class RegistrationSettingsDto : DataTransferObject<RegistrationSettings>
{
	public RegistrationSettingsDto() { }

	public RegistrationSettingsDto(RegistrationSettings s)
	{
		AutoUpdateDocuments              = Dto.Create(s.AutoUpdateDocuments);
		Delimiter                        = Dto.Create(s.Delimiter);
		CustomDelimiter                  = Dto.Create(s.CustomDelimiter, false);
		DelimiterOccurrence              = Dto.Create(s.DelimiterOccurrence);
		FilenamesAreBates                = Dto.Create(s.FilenamesAreBates);
		ShowAdvancedOptions              = Dto.Create(s.ShowAdvancedOptions);
		// With ?., a null list becomes a null string rather than throwing. A list holding "mp3"
		// and "wav" becomes the string "mp3 wav".
		AudioFileExtensions              = Dto.Create(s.AudioFileExtensions?.Join(" "), false);
		VideoFileExtensions              = Dto.Create(s.VideoFileExtensions?.Join(" "), false);
		ImageFileExtensions              = Dto.Create(s.ImageFileExtensions?.Join(" "), false);
		PdfFileExtensions                = Dto.Create(s.PdfFileExtensions?.Join(" "), false);
		SvgFileExtensions                = Dto.Create(s.SvgFileExtensions?.Join(" "), false);
		DepositionFileExtensions         = Dto.Create(s.DepositionFileExtensions?.Join(" "), false);
		TextFileExtensions               = Dto.Create(s.TextFileExtensions?.Join(" "), false);
		AutoOffsetAudiovisualEditLists   = Dto.Create(s.AutoOffsetAudiovisualEditLists);
		DefaultCreateDocumentTreatmentHandling = Dto.Create(s.DefaultCreateDocumentTreatmentHandling);
		CombineFolderedMediaAsL1         = Dto.Create(s.CombineFolderedMediaAsL1);
	}

	public override void CopyTo(RegistrationSettings destination, bool deepCopy = false)
	{
		// Both checks are needed: TryGetValue checks that a value is present, and
		// IsNullOrWhiteSpace keeps a blank saved value from replacing the destination's
		// extensions. For example, "mp3 wav" splits back into two entries.
		if (AudioFileExtensions.TryGetValue(out var audioFileExtensions) && !string.IsNullOrWhiteSpace(audioFileExtensions))
		{
			destination.AudioFileExtensions = audioFileExtensions.SplitAndStrip().ToReadOnly();
		}

		if (VideoFileExtensions.TryGetValue(out var videoFileExtensions) && !string.IsNullOrWhiteSpace(videoFileExtensions))
		{
			destination.VideoFileExtensions = videoFileExtensions.SplitAndStrip().ToReadOnly();
		}

		if (ImageFileExtensions.TryGetValue(out var imageFileExtensions) && !string.IsNullOrWhiteSpace(imageFileExtensions))
		{
			destination.ImageFileExtensions = imageFileExtensions.SplitAndStrip().ToReadOnly();
		}

		if (PdfFileExtensions.TryGetValue(out var pdfFileExtensions) && !string.IsNullOrWhiteSpace(pdfFileExtensions))
		{
			destination.PdfFileExtensions = pdfFileExtensions.SplitAndStrip().ToReadOnly();
		}

		if (SvgFileExtensions.TryGetValue(out var svgFileExtensions) && !string.IsNullOrWhiteSpace(svgFileExtensions))
		{
			destination.SvgFileExtensions = svgFileExtensions.SplitAndStrip().ToReadOnly();
		}

		if (DepositionFileExtensions.TryGetValue(out var depositionFileExtensions) && !string.IsNullOrWhiteSpace(depositionFileExtensions))
		{
			destination.DepositionFileExtensions = depositionFileExtensions.SplitAndStrip().ToReadOnly();
		}

		if (TextFileExtensions.TryGetValue(out var textFileExtensions) && !string.IsNullOrWhiteSpace(textFileExtensions))
		{
			destination.TextFileExtensions = textFileExtensions.SplitAndStrip().ToReadOnly();
		}

		// Plain options from here on are copied only when their wrapper holds a value.
		if (CombineFolderedMediaAsL1.TryGetValue(out var combineFolderedMediaAsL1))
		{
			destination.CombineFolderedMediaAsL1 = combineFolderedMediaAsL1;
		}

		if (DefaultCreateDocumentTreatmentHandling.TryGetValue(out var defaultCreateDocumentTreatmentHandling))
		{
			destination.DefaultCreateDocumentTreatmentHandling = defaultCreateDocumentTreatmentHandling;
		}

		// Presence is tested by comparing the wrapper with a null of its own wrapped type, and
		// .Value is read only after that test passes.
		if (Delimiter != (RegistrationDelimiter?)null)
		{
			destination.Delimiter = Delimiter.Value;
		}

		if (FilenamesAreBates != (bool?)null)
		{ 
			destination.FilenamesAreBates = FilenamesAreBates.Value;
		}

		if (CustomDelimiter != (string?)null)
		{
			destination.CustomDelimiter = CustomDelimiter.Value;
		}

		if (ShowAdvancedOptions != (bool?)null)
		{
			destination.ShowAdvancedOptions = ShowAdvancedOptions.Value;
		}

		if (AutoUpdateDocuments != (bool?)null)
		{
			destination.AutoUpdateDocuments = AutoUpdateDocuments.Value;
		}

		if (DelimiterOccurrence != (int?)null)
		{
			destination.DelimiterOccurrence = DelimiterOccurrence.Value;
		}

		if (AutoOffsetAudiovisualEditLists.TryGetValue(out var autoOffsetAudiovisualEditLists))
		{
			destination.AutoOffsetAudiovisualEditLists = autoOffsetAudiovisualEditLists;
		}
	}

	public ValueDto<bool>   FilenamesAreBates              { get; set; }
	public ValueDto<RegistrationDelimiter>? Delimiter      { get; set; }
	public StringDto? CustomDelimiter                      { get; set; }
	public ValueDto<bool>? AutoOffsetAudiovisualEditLists  { get; set; }
	public ValueDto<bool>? ShowAdvancedOptions             { get; set; }
	public ValueDto<bool>? CombineFolderedMediaAsL1             { get; set; }
	public ValueDto<bool>? AutoUpdateDocuments             { get; set; }
	/// <summary>
	/// Each extension property holds a whole list as one space-separated string, not an XML array.
	/// </summary>
	public StringDto? AudioFileExtensions                  { get; set; }
	public StringDto? VideoFileExtensions                  { get; set; }
	public StringDto? ImageFileExtensions                  { get; set; }
	public StringDto? PdfFileExtensions                    { get; set; }
	public StringDto? SvgFileExtensions                    { get; set; }
	public StringDto? DepositionFileExtensions             { get; set; }
	public StringDto? TextFileExtensions                   { get; set; }
	public ValueDto<int>? DelimiterOccurrence              { get; set; }
	public ValueDto<CreateDocumentTreatmentHandling>? DefaultCreateDocumentTreatmentHandling { get; set; }
}
