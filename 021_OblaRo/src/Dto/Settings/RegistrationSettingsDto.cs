/*
 * Serializes document registration settings to XML and restores them. Each list of file extensions
 * is stored as one space-joined string and split back into a read-only list on restore. Restoring
 * uses two patterns: the extension lists, CombineFolderedMediaAsL1 and the treatment handling go
 * through TryGetValue. The delimiter and the other flags are applied whenever their wrapper object
 * is non-null.
 */
#nullable enable

using System.Linq;
using System.Xml.Serialization;
using OblaRo.Extensions;
using OblaRo.Settings;
using static OblaRo.Dto.Dto;

namespace OblaRo.Dto.Settings;

[XmlType(TypeName = "RegistrationSettings")]
public class RegistrationSettingsDto : DataTransferObject<RegistrationSettings>
{
    public RegistrationSettingsDto()
    {
    }

    /// <summary>
    /// Each extension list is joined with single spaces, so a list holding mp3 and wav becomes "mp3
    /// wav". A null list sends null into Create through ?..
    /// </summary>
    public RegistrationSettingsDto(RegistrationSettings s)
    {
        AutoUpdateDocuments = Create(s.AutoUpdateDocuments);
        Delimiter = Create(s.Delimiter);
        CustomDelimiter = Create(s.CustomDelimiter);
        DelimiterOccurrence = Create(s.DelimiterOccurrence);
        FilenamesAreBates = Create(s.FilenamesAreBates);
        ShowAdvancedOptions = Create(s.ShowAdvancedOptions);
        AudioFileExtensions = Create(s.AudioFileExtensions?.Join(" "));
        VideoFileExtensions = Create(s.VideoFileExtensions?.Join(" "));
        ImageFileExtensions = Create(s.ImageFileExtensions?.Join(" "));
        PdfFileExtensions = Create(s.PdfFileExtensions?.Join(" "));
        SvgFileExtensions = Create(s.SvgFileExtensions?.Join(" "));
        DepositionFileExtensions = Create(s.DepositionFileExtensions?.Join(" "));
        TextFileExtensions = Create(s.TextFileExtensions?.Join(" "));
        DefaultCreateDocumentTreatmentHandling = Create(s.DefaultCreateDocumentTreatmentHandling);
        CombineFolderedMediaAsL1 = Create(s.CombineFolderedMediaAsL1);
    }


    public override void CopyTo(RegistrationSettings destination, bool deepCopy = false)
    {
        // A blank or whitespace-only string is ignored, so an empty list in the file does not
        // clear the destination's list. SplitAndStrip breaks the string back into entries and
        // ToReadOnly wraps them for the destination.
        if (AudioFileExtensions.TryGetValue(out string? audioExtensions) &&
            !string.IsNullOrWhiteSpace(audioExtensions))
        {
            destination.AudioFileExtensions = audioExtensions!.SplitAndStrip().ToReadOnly();
        }

        if (VideoFileExtensions.TryGetValue(out string? videoExtensions) &&
            !string.IsNullOrWhiteSpace(videoExtensions))
        {
            destination.VideoFileExtensions = videoExtensions!.SplitAndStrip().ToReadOnly();
        }

        if (ImageFileExtensions.TryGetValue(out string? imageExtensions) &&
            !string.IsNullOrWhiteSpace(imageExtensions))
        {
            destination.ImageFileExtensions = imageExtensions!.SplitAndStrip().ToReadOnly();
        }

        if (PdfFileExtensions.TryGetValue(out string? pdfExtensions) &&
            !string.IsNullOrWhiteSpace(pdfExtensions))
        {
            destination.PdfFileExtensions = pdfExtensions!.SplitAndStrip().ToReadOnly();
        }

        if (SvgFileExtensions.TryGetValue(out string? svgExtensions) &&
            !string.IsNullOrWhiteSpace(svgExtensions))
        {
            destination.SvgFileExtensions = svgExtensions!.SplitAndStrip().ToReadOnly();
        }

        if (DepositionFileExtensions.TryGetValue(out string? dispositionExtensions) &&
            !string.IsNullOrWhiteSpace(dispositionExtensions))
        {
            destination.DepositionFileExtensions = dispositionExtensions!.SplitAndStrip().ToReadOnly();
        }

        if (TextFileExtensions.TryGetValue(out string? textExtensions) &&
            !string.IsNullOrWhiteSpace(textExtensions))
        {
            destination.TextFileExtensions = textExtensions!.SplitAndStrip().ToReadOnly();
        }

        if (CombineFolderedMediaAsL1.TryGetValue(out bool combineFolderedMediaAsL1))
        {
            destination.CombineFolderedMediaAsL1 = combineFolderedMediaAsL1;
        }

        // var takes its type from the wrapper, so the out value is a
        // CreateDocumentTreatmentHandling.
        if (DefaultCreateDocumentTreatmentHandling.TryGetValue(out var createDocumentTreatmentHandling))
        {
            destination.DefaultCreateDocumentTreatmentHandling = createDocumentTreatmentHandling;
        }

        // These members are checked only for a non-null wrapper and then read through Value
        // directly, without the TryGetValue step used above.
        if (Delimiter != null)
        {
            destination.Delimiter = Delimiter.Value;
        }

        if (FilenamesAreBates != null)
        {
            destination.FilenamesAreBates = FilenamesAreBates.Value;
        }

        if (CustomDelimiter != null)
        {
            destination.CustomDelimiter = CustomDelimiter.Value;
        }

        if (ShowAdvancedOptions != null)
        {
            destination.ShowAdvancedOptions = ShowAdvancedOptions.Value;
        }

        if (AutoUpdateDocuments != null)
        {
            destination.AutoUpdateDocuments = AutoUpdateDocuments.Value;
        }

        if (DelimiterOccurrence != null)
        {
            // DelimiterOccurrence is copied as a raw int with no range check here.
            destination.DelimiterOccurrence = DelimiterOccurrence.Value;
        }
    }


    public ValueDto<bool> FilenamesAreBates { get; set; }

    public ValueDto<RegistrationDelimiter> Delimiter { get; set; }

    public StringDto CustomDelimiter { get; set; }

    public ValueDto<bool> ShowAdvancedOptions { get; set; }

    public ValueDto<bool> CombineFolderedMediaAsL1 { get; set; }

    public ValueDto<bool> AutoUpdateDocuments { get; set; }

    /// <summary>
    /// These seven strings hold the space-joined forms built in the constructor and split again in
    /// CopyTo.
    /// </summary>
    public StringDto AudioFileExtensions { get; set; }
    public StringDto VideoFileExtensions { get; set; }
    public StringDto ImageFileExtensions { get; set; }
    public StringDto PdfFileExtensions { get; set; }
    public StringDto SvgFileExtensions { get; set; }
    public StringDto DepositionFileExtensions { get; set; }
    public StringDto TextFileExtensions { get; set; }

    public ValueDto<int> DelimiterOccurrence { get; set; }

    public ValueDto<CreateDocumentTreatmentHandling> DefaultCreateDocumentTreatmentHandling { get; set; }
}
