/*
 * Converts printer settings to and from an XML-serializable form. The constructor copies the
 * current template, the full template list, the printer name and each option, wrapping the options
 * in value wrappers. CopyTo writes back only the entries that are present, so a partial file
 * overrides just what it contains. Templates are rebuilt as PrintTemplate objects before they
 * reach the destination. The template list is loaded with SetItems into the destination's existing
 * collection, not by assigning a new one.
 */
using System.Xml.Serialization;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.Dto;

/// <summary>
/// XmlType fixes the element type name as "PrintSettings", independent of the class name.
/// </summary>
[XmlType("PrintSettings")]
public class PrintSettingsDto : DataTransferObject<PrintSettings>
{
	/// <summary>
	/// XmlSerializer needs this constructor; it creates the object and then sets properties from
	/// the XML.
	/// </summary>
	public PrintSettingsDto() { }

	public PrintSettingsDto(PrintSettings s)
	{
		Template                  = new PrinterTemplateDto(s.Template);
		// Each template gets its own PrinterTemplateDto, so two templates give an array of two.
		// SelectToArray produces an array, which XmlSerializer writes as repeated "Template"
		// elements.
		Templates                 = s.Templates.SelectToArray(t => new PrinterTemplateDto(t));
		Printer                   = s.Printer;
		PaperSizeInches           = Dto.Create(s.PaperSizeInches);
		AutoRotate                = Dto.Create(s.AutoRotate);
		CopyCount                 = Dto.Create(s.CopyCount);
		IsDoubleSided             = Dto.Create(s.IsDoubleSided);
		IsCollated                = Dto.Create(s.IsCollated);
		IsFirstPageOnly           = Dto.Create(s.IsFirstPageOnly);
		IncludeSlipSheets         = Dto.Create(s.IncludeSlipSheets);
		IncludeSubnotebooks       = Dto.Create(s.IncludeSubnotebooks);
		FontSizeLarge             = Dto.Create(s.FontSizeLarge);
		FontSizeMedium            = Dto.Create(s.FontSizeMedium);
		FontSizeSmall             = Dto.Create(s.FontSizeSmall);
		FontSizeTiny              = Dto.Create(s.FontSizeTiny);
		MaxIncludedBarcodeSegments = Dto.Create(s.MaxIncludedBarcodeSegments);
		IncludeOnlyAnnotations    = Dto.Create(s.IncludeOnlyAnnotations);
		IncludeNestedAnnotations  = Dto.Create(s.IncludeNestedAnnotations);
		NewJobPerDocument         = Dto.Create(s.NewJobPerDocument);
		NewJobPerNotebook         = Dto.Create(s.NewJobPerNotebook);
		SelectedFontSize          = Dto.Create(s.SelectedFontSize);
	}

	public override void CopyTo(PrintSettings destination, bool deepCopy = false)
	{
		// TryCreate builds a new PrintTemplate from the DTO; if it does not succeed, the
		// destination keeps its current template.
		if (Template.TryCreate(out var printTemplate))
		{
			destination.Template = printTemplate;
		}

		// The list is applied as a whole: if creating the templates does not succeed, none of them
		// reach the destination and its existing list stays.
		if (Templates.TryCreateEach<PrintTemplate>(out var templates, true))
		{
			destination.Templates.SetItems(templates);
		}

		// Printer is a plain string, not a wrapper, so a missing element (null) is the only case
		// that leaves the destination's printer unchanged.
		if (Printer is not null)
		{
			destination.Printer = Printer;
		}

		// Each option from here on follows the same rule: an empty wrapper makes TryGetValue
		// return false, and the destination keeps its value.
		if (PaperSizeInches.TryGetValue(out var paperSize))
		{
			destination.PaperSizeInches = paperSize;
		}

		if (AutoRotate.TryGetValue(out var autoRotate))
		{
			destination.AutoRotate = autoRotate;
		}

		if (CopyCount.TryGetValue(out var copyCount))
		{
			destination.CopyCount = copyCount;
		}

		if (IsDoubleSided.TryGetValue(out var isDoubleSided))
		{
			destination.IsDoubleSided = isDoubleSided;
		}

		if (IsCollated.TryGetValue(out var isCollated))
		{
			destination.IsCollated = isCollated;
		}

		if (IsFirstPageOnly.TryGetValue(out var isFirstPageOnly))
		{
			destination.IsFirstPageOnly = isFirstPageOnly;
		}

		if (IncludeSlipSheets.TryGetValue(out var includeSlipSheets))
		{
			destination.IncludeSlipSheets = includeSlipSheets;
		}

		if (IncludeSubnotebooks.TryGetValue(out var includeSubnotebooks))
		{
			destination.IncludeSubnotebooks = includeSubnotebooks;
		}

		if (FontSizeLarge.TryGetValue(out var fontSizeLarge))
		{
			destination.FontSizeLarge = fontSizeLarge;
		}

		if (FontSizeMedium.TryGetValue(out var fontSizeMedium))
		{
			destination.FontSizeMedium = fontSizeMedium;
		}

		if (FontSizeSmall.TryGetValue(out var fontSizeSmall))
		{
			destination.FontSizeSmall = fontSizeSmall;
		}

		if (FontSizeTiny.TryGetValue(out var fontSizeTiny))
		{
			destination.FontSizeTiny = fontSizeTiny;
		}

		if (SelectedFontSize.TryGetValue(out var selectedFontSize))
		{
			destination.SelectedFontSize = selectedFontSize;
		}

		if (MaxIncludedBarcodeSegments.TryGetValue(out var maxIncludedBarcodeSegments))
		{
			destination.MaxIncludedBarcodeSegments = maxIncludedBarcodeSegments;
		}

		if (IncludeNestedAnnotations.TryGetValue(out var includeNestedAnnotations))
		{
			destination.IncludeNestedAnnotations = includeNestedAnnotations;
		}

		if (IncludeOnlyAnnotations.TryGetValue(out var includeOnlyAnnotations))
		{
			destination.IncludeOnlyAnnotations = includeOnlyAnnotations;
		}

		if (NewJobPerDocument.TryGetValue(out var newJobPerDocument))
		{
			destination.NewJobPerDocument = newJobPerDocument;
		}

		if (NewJobPerNotebook.TryGetValue(out var newJobPerNotebook))
		{
			destination.NewJobPerNotebook = newJobPerNotebook;
		}
	}

	public          PrinterTemplateDto?      Template             { get; set; }
	/// <summary>
	/// Names each array entry element "Template" instead of using the default element name for the
	/// type.
	/// </summary>
	[XmlArrayItem("Template")]
	public          PrinterTemplateDto[]?    Templates            { get; set; }
	[XmlArrayItem("MediaType")]
	public          string[]?                MediaTypes           { get; set; }
	public          string?                Printer              { get; set; }
	/// <summary>
	/// Each option is a nullable wrapper, so a missing XML element leaves it null and CopyTo skips
	/// it.
	/// </summary>
	public ValueDto<Size>? PaperSizeInches          { get; set; }
	public ValueDto<bool>? AutoRotate               { get; set; }
	public ValueDto<int>? CopyCount                { get; set; }
	public ValueDto<bool>? IsDoubleSided            { get; set; }
	public ValueDto<bool>? IsCollated               { get; set; }
	public ValueDto<bool>? IsFirstPageOnly          { get; set; }
	public ValueDto<bool>? IncludeSlipSheets        { get; set; }
	public ValueDto<bool>? IncludeTreatments        { get; set; }
	public ValueDto<bool>? IncludeNonTreatments     { get; set; }
	public ValueDto<bool>? IncludeSubnotebooks      { get; set; }
	public ValueDto<float>? FontSizeLarge            { get; set; }
	public ValueDto<float>? FontSizeMedium           { get; set; }
	public ValueDto<float>? FontSizeSmall            { get; set; }
	public ValueDto<float>? FontSizeTiny             { get; set; }
	public ValueDto<float>? SelectedFontSize         { get; set; }
	public ValueDto<int>? MaxIncludedBarcodeSegments { get; set; }
	public ValueDto<bool>? IncludeNestedAnnotations  { get; set; }
	public ValueDto<bool>? IncludeOnlyAnnotations    { get; set; }
	public ValueDto<bool>? NewJobPerDocument         { get; set; }
	public ValueDto<bool>? NewJobPerNotebook         { get; set; }
}
