/*
 * Converts canvas tool settings to and from an XML-serializable form. The constructor that takes a
 * CanvasToolSettings stores each active-tool choice in a ValueDto wrapper and each per-tool
 * settings object in its own nested DTO. CopyTo writes these back onto a live settings instance.
 * Restoring is fenced by turning CanChangeTool off and then back on in a finally block, so the
 * nested copies cannot switch the current tool partway through loading. Tool choices are written
 * only when TryGetValue reports a value, and nested settings left null after deserialization are
 * skipped.
 */
#nullable enable

using System.Xml.Serialization;
using OblaRo.Presentation;
using OblaRo.Settings;
using static OblaRo.Dto.Dto;

namespace OblaRo.Dto.Settings;

/// <summary>
/// The XmlType name fixes the serialized element name without the Dto suffix, so renaming the class
/// does not change the stored XML.
/// </summary>
[XmlType(TypeName = "PresentationToolSettings")]
public class PresentationToolSettingsDto : DataTransferObject<CanvasToolSettings>
{
    /// <summary>
    /// XmlSerializer needs this parameterless constructor: it creates the instance and then fills
    /// the properties from the XML.
    /// </summary>
    public PresentationToolSettingsDto()
    {
    }

    /// <summary>
    /// Copies s member by member. Tool choices go through Create into value wrappers, and each
    /// settings object goes through its DTO's own copying constructor. Tool is captured here even
    /// though CopyTo never restores it.
    /// </summary>
    public PresentationToolSettingsDto(CanvasToolSettings s)
    {
        Tool = Create(s.Tool);
        ActiveZoomTool = Create(s.ActiveZoomTool);
        ActiveRectangleTool = Create(s.ActiveRectangleTool);
        ActiveEllipseTool = Create(s.ActiveEllipseTool);
        ActivePolygonTool = Create(s.ActivePolygonTool);
        ActiveLineTool = Create(s.ActiveLineTool);
        ActiveBlurTool = Create(s.ActiveBlurTool);
        MostRecentDrawingTool = Create(s.MostRecentDrawingTool);

        CalloutSettings = new(s.CalloutSettings);
        HighlightSettings = new(s.HighlightSettings);
        RectangleSettings = new(s.RectangleSettings);
        EllipseSettings = new(s.EllipseSettings);
        PolygonSettings = new(s.PolygonSettings);
        FilledRectangleSettings = new(s.FilledRectangleSettings);
        FilledEllipseSettings = new(s.FilledEllipseSettings);
        FilledPolygonSettings = new(s.FilledPolygonSettings);
        RedactSettings = new(s.RedactSettings);
        ArrowSettings = new(s.ArrowSettings);
        FreehandSettings = new(s.FreehandSettings);
        LineSettings = new(s.LineSettings);
        BlurSettings = new(s.BlurSettings);
        TextSettings = new(s.TextSettings);
        StampSettings = new(s.StampSettings);
        MagnifierSettings = new(s.MagnifierSettings);
        LaserPointerSettings = new(s.LaserPointerSettings);
        SpotlightSettings = new(s.SpotlightSettings);
    }


    public override void CopyTo(CanvasToolSettings destination, bool deepCopy = false)
    {
        // Clears the captured current tool on this instance before restoring. The active tool is
        // therefore never applied from saved data, and serializing this same instance again writes
        // no Tool.
        Tool = null; // never save

        // Make sure that none of the settings changes result in a tool change while we're loading the settings.
        destination.CanChangeTool = false;

        // The finally block puts CanChangeTool back to true even if a nested copy throws, so the
        // canvas is never left unable to switch tools.
        try
        {
            if (destination is not null)
            {
                // Each active-tool slot is overwritten only when its wrapper yields a value;
                // otherwise the destination keeps its current choice. These assignments run before
                // any per-tool settings are copied.
                if (ActiveZoomTool.TryGetValue(out PresentationTool azt))
                {
                    destination.ActiveZoomTool = azt;
                }

                if (ActiveRectangleTool.TryGetValue(out PresentationTool art))
                {
                    destination.ActiveRectangleTool = art;
                }

                if (ActiveEllipseTool.TryGetValue(out PresentationTool aet))
                {
                    destination.ActiveEllipseTool = aet;
                }

                if (ActivePolygonTool.TryGetValue(out PresentationTool apt))
                {
                    destination.ActivePolygonTool = apt;
                }

                if (ActiveLineTool.TryGetValue(out PresentationTool alt))
                {
                    destination.ActiveLineTool = alt;
                }

                if (ActiveBlurTool.TryGetValue(out PresentationTool abt))
                {
                    destination.ActiveBlurTool = abt;
                }

                if (MostRecentDrawingTool.TryGetValue(out PresentationTool mrdt))
                {
                    destination.MostRecentDrawingTool = mrdt;
                }
            }

            // The ?. skips any nested DTO whose element was absent from the XML. Each CopyTo
            // writes into the sub-object the destination already holds instead of replacing it.
            CalloutSettings?.CopyTo(destination.CalloutSettings);
            HighlightSettings?.CopyTo(destination.HighlightSettings);
            RectangleSettings?.CopyTo(destination.RectangleSettings);
            EllipseSettings?.CopyTo(destination.EllipseSettings);
            PolygonSettings?.CopyTo(destination.PolygonSettings);
            RedactSettings?.CopyTo(destination.RedactSettings);
            FilledRectangleSettings?.CopyTo(destination.FilledRectangleSettings);
            FilledEllipseSettings?.CopyTo(destination.FilledEllipseSettings);
            FilledPolygonSettings?.CopyTo(destination.FilledPolygonSettings);
            ArrowSettings?.CopyTo(destination.ArrowSettings);
            FreehandSettings?.CopyTo(destination.FreehandSettings);
            LineSettings?.CopyTo(destination.LineSettings);
            TextSettings?.CopyTo(destination.TextSettings);
            BlurSettings?.CopyTo(destination.BlurSettings);
            StampSettings?.CopyTo(destination.StampSettings);
            MagnifierSettings?.CopyTo(destination.MagnifierSettings);
            LaserPointerSettings?.CopyTo(destination.LaserPointerSettings);
            SpotlightSettings?.CopyTo(destination.SpotlightSettings);
        }
        finally
        {
            destination.CanChangeTool = true;
        }
    }


    public ValueDto<PresentationTool>? Tool { get; set; }
    public ValueDto<PresentationTool>? ActiveZoomTool { get; set; }
    public ValueDto<PresentationTool>? ActiveRectangleTool { get; set; }
    public ValueDto<PresentationTool>? ActiveEllipseTool { get; set; }
    public ValueDto<PresentationTool>? ActivePolygonTool { get; set; }
    public ValueDto<PresentationTool>? ActiveLineTool { get; set; }
    public ValueDto<PresentationTool>? ActiveBlurTool { get; set; }
    public ValueDto<PresentationTool>? MostRecentDrawingTool { get; set; }
    public ValueDto<OblaRo.Drawing.Color>? RedactToolColor { get; set; }
    /// <summary>
    /// There is one nested DTO per annotation tool, each paired with the same-named member of
    /// CanvasToolSettings in both the constructor and CopyTo.
    /// </summary>
    public AnnotationSettingsDto? HighlightSettings { get; set; }
    public AnnotationSettingsDto? StampSettings { get; set; }
    public AnnotationSettingsDto? RectangleSettings { get; set; }
    public AnnotationSettingsDto? EllipseSettings { get; set; }
    public AnnotationSettingsDto? PolygonSettings { get; set; }
    public AnnotationSettingsDto? FilledRectangleSettings { get; set; }
    public AnnotationSettingsDto? FilledEllipseSettings { get; set; }
    public AnnotationSettingsDto? FilledPolygonSettings { get; set; }
    public AnnotationSettingsDto? RedactSettings { get; set; }
    public AnnotationSettingsDto? ArrowSettings { get; set; }
    public AnnotationSettingsDto? FreehandSettings { get; set; }
    public AnnotationSettingsDto? LineSettings { get; set; }
    public AnnotationSettingsDto? BlurSettings { get; set; }
    public AnnotationSettingsDto? TextSettings { get; set; }
    public AnnotationSettingsDto? CalloutSettings { get; set; }
    public MagnifierSettingsDto? MagnifierSettings { get; set; }
    public LaserPointerSettingsDto? LaserPointerSettings { get; set; }
    public SpotlightSettingsDto? SpotlightSettings { get; set; }
}
