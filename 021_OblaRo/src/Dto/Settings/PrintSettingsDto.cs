/*
 * Carries print settings through XML. The constructor copies a PrintSettings into value wrappers,
 * the current template into a PrinterTemplateDto and the template list into an array of them.
 * CopyTo applies them back. Each setting is written to the destination only when its wrapper
 * yields a value or, for Printer, when the string is non-null, so a partial file leaves the rest
 * of the destination untouched. The template list is restored by SetItems on the destination's
 * existing collection rather than by assigning a new one.
 */
#nullable enable

using System.Xml.Serialization;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Spatial;
using static OblaRo.Dto.Dto;

namespace OblaRo.Dto.Settings;

[XmlType(TypeName = "PrintSettings")]
public class PrintSettingsDto : DataTransferObject<PrintSettings>
{
    /// <summary>
    /// XmlSerializer needs a parameterless constructor, and this one leaves every member at its
    /// default until the XML is read.
    /// </summary>
    public PrintSettingsDto()
    {
    }

    /// <summary>
    /// SelectToArray builds one PrinterTemplateDto per template, in source order. Printer is stored
    /// as a plain string rather than in a wrapper.
    /// </summary>
    public PrintSettingsDto(PrintSettings s)
    {
        Template = new(s.Template);
        Templates = s.Templates.SelectToArray(t => new PrinterTemplateDto(t));
        Printer = s.Printer;
        PaperSizeInches = Create(s.PaperSizeInches);
        AutoRotate = Create(s.AutoRotate);
        CopyCount = Create(s.CopyCount);
        IsDoubleSided = Create(s.IsDoubleSided);
        IsCollated = Create(s.IsCollated);
        IsFirstPageOnly = Create(s.IsFirstPageOnly);
        IncludeSlipSheets = Create(s.IncludeSlipSheets);
        IncludeSubnotebooks = Create(s.IncludeSubnotebooks);

        FontSizeLarge = Create(s.FontSizeLarge);
        FontSizeMedium = Create(s.FontSizeMedium);
        FontSizeSmall = Create(s.FontSizeSmall);
        FontSizeTiny = Create(s.FontSizeTiny);
        MaxIncludedBarcodeSegments = Create(s.MaxIncludedBarcodeSegments);
        IncludeOnlyAnnotations = Create(s.IncludeOnlyAnnotations);
        IncludeNestedAnnotations = Create(s.IncludeNestedAnnotations);
        NewJobPerDocument = Create(s.NewJobPerDocument);
        NewJobPerNotebook = Create(s.NewJobPerNotebook);
        SelectedFontSize = Create(s.SelectedFontSize);
    }


    public override void CopyTo(PrintSettings destination, bool deepCopy = false)
    {
        // TryCreate builds a PrintTemplate from the DTO, and the current template stays when it
        // returns false. The ! assumes a true result always comes with a non-null template.
        if (Template.TryCreate(out PrintTemplate? template))
        {
            destination.Template = template!;
        }

        // TryCreateEach converts the whole array. When it reports false, SetItems is not called
        // and the destination list keeps its items.
        if (Templates.TryCreateEach(out var templates))
        {
            destination.Templates.SetItems(templates);
        }

        // A null Printer means no printer was stored. An empty string is non-null and is still
        // applied.
        if (Printer is not null)
        {
            destination.Printer = Printer;
        }

        // The paper size is restored as a whole Size value in inches, not width and height
        // separately.
        if (PaperSizeInches.TryGetValue(out Size ps))
        {
            destination.PaperSizeInches = ps;
        }

        if (AutoRotate.TryGetValue(out bool ar))
        {
            destination.AutoRotate = ar;
        }

        if (CopyCount.TryGetValue(out int cc))
        {
            destination.CopyCount = cc;
        }

        if (IsDoubleSided.TryGetValue(out bool ids))
        {
            destination.IsDoubleSided = ids;
        }

        if (IsCollated.TryGetValue(out bool ic))
        {
            destination.IsCollated = ic;
        }

        if (IsFirstPageOnly.TryGetValue(out bool ifpo))
        {
            destination.IsFirstPageOnly = ifpo;
        }

        if (IncludeSlipSheets.TryGetValue(out bool iss))
        {
            destination.IncludeSlipSheets = iss;
        }

        if (IncludeSubnotebooks.TryGetValue(out bool isn))
        {
            destination.IncludeSubnotebooks = isn;
        }

        if (FontSizeLarge.TryGetValue(out float fsl))
        {
            destination.FontSizeLarge = fsl;
        }

        if (FontSizeMedium.TryGetValue(out float fsm))
        {
            destination.FontSizeMedium = fsm;
        }

        if (FontSizeSmall.TryGetValue(out float fss))
        {
            destination.FontSizeSmall = fss;
        }

        if (FontSizeTiny.TryGetValue(out float fst))
        {
            destination.FontSizeTiny = fst;
        }

        // The selected font size is restored independently of the four named sizes above, and
        // nothing here checks that it matches one of them.
        if (SelectedFontSize.TryGetValue(out float sfs))
        {
            destination.SelectedFontSize = sfs;
        }

        if (MaxIncludedBarcodeSegments.TryGetValue(out int mibs))
        {
            destination.MaxIncludedBarcodeSegments = mibs;
        }

        if (IncludeNestedAnnotations.TryGetValue(out bool ina))
        {
            destination.IncludeNestedAnnotations = ina;
        }

        if (IncludeOnlyAnnotations.TryGetValue(out bool ioa))
        {
            destination.IncludeOnlyAnnotations = ioa;
        }

        if (NewJobPerDocument.TryGetValue(out bool njpd))
        {
            destination.NewJobPerDocument = njpd;
        }

        if (NewJobPerNotebook.TryGetValue(out bool njpn))
        {
            destination.NewJobPerNotebook = njpn;
        }
    }


    public PrinterTemplateDto Template { get; set; }
    /// <summary>
    /// XmlArrayItem names each array entry Template inside the Templates element; MediaTypes below
    /// uses MediaType the same way.
    /// </summary>
    [XmlArrayItem("Template")] public PrinterTemplateDto[]? Templates { get; set; }
    [XmlArrayItem("MediaType")] public string[]? MediaTypes { get; set; }
    public string? Printer { get; set; }
    public ValueDto<Size> PaperSizeInches { get; set; }
    public ValueDto<bool> AutoRotate { get; set; }
    public ValueDto<int> CopyCount { get; set; }
    public ValueDto<bool> IsDoubleSided { get; set; }
    public ValueDto<bool> IsCollated { get; set; }
    public ValueDto<bool> IsFirstPageOnly { get; set; }
    public ValueDto<bool> IncludeSlipSheets { get; set; }
    public ValueDto<bool> IncludeTreatments { get; set; }
    public ValueDto<bool> IncludeNonTreatments { get; set; }
    public ValueDto<bool> IncludeSubnotebooks { get; set; }
    public ValueDto<float> FontSizeLarge { get; set; }
    public ValueDto<float> FontSizeMedium { get; set; }
    public ValueDto<float> FontSizeSmall { get; set; }
    public ValueDto<float> FontSizeTiny { get; set; }
    public ValueDto<float> SelectedFontSize { get; set; }
    public ValueDto<int> MaxIncludedBarcodeSegments { get; set; }
    public ValueDto<bool> IncludeNestedAnnotations { get; set; }
    public ValueDto<bool> IncludeOnlyAnnotations { get; set; }
    public ValueDto<bool> NewJobPerDocument { get; set; }
    public ValueDto<bool> NewJobPerNotebook { get; set; }
}
