/*
 * Converts a canvas's tool settings to and from an XML-serializable form. The constructor wraps
 * each active tool choice in a value wrapper and each annotation style in an
 * AnnotationSettingsDto. CopyTo writes back only the tool wrappers that hold a value and the style
 * objects that are present, so a partial file overrides only what it contains. While CopyTo runs,
 * the destination's CanChangeTool flag stays false, and a finally block sets it back to true.
 */
using System.Xml.Serialization;
using OblaRo.Drawing;
using OblaRo.Presentation;
using OblaRo.Settings;

namespace OblaRo.Dto;

/// <summary>
/// XmlType fixes the element type name as "PresentationToolSettings", so renaming the class does
/// not change the saved XML.
/// </summary>
[XmlType("PresentationToolSettings")]
public class PresentationToolSettingsDto : DataTransferObject<CanvasToolSettings>
{
	/// <summary>
	/// XmlSerializer uses this constructor to create the object and then sets properties from the
	/// XML, so every property starts as null.
	/// </summary>
	public PresentationToolSettingsDto() { }

	/// <summary>
	/// Reads every tool choice and style from s, which must not be null; each style object goes to
	/// its own AnnotationSettingsDto constructor.
	/// </summary>
	public PresentationToolSettingsDto(CanvasToolSettings s)
	{
		Tool                   = Dto.Create(s.Tool);
		ActiveZoomTool         = Dto.Create(s.ActiveZoomTool);
		ActiveRectangleTool    = Dto.Create(s.ActiveRectangleTool);
		ActiveEllipseTool      = Dto.Create(s.ActiveEllipseTool);
		ActivePolygonTool      = Dto.Create(s.ActivePolygonTool);
		ActiveLineTool         = Dto.Create(s.ActiveLineTool);
		ActiveBlurTool         = Dto.Create(s.ActiveBlurTool);
		MostRecentDrawingTool  = Dto.Create(s.MostRecentDrawingTool);
		CalloutSettings        = new AnnotationSettingsDto(s.CalloutSettings);
		HighlightSettings      = new AnnotationSettingsDto(s.HighlightSettings);
		RectangleSettings      = new AnnotationSettingsDto(s.RectangleSettings);
		EllipseSettings        = new AnnotationSettingsDto(s.EllipseSettings);
		PolygonSettings        = new AnnotationSettingsDto(s.PolygonSettings);
		FilledRectangleSettings = new AnnotationSettingsDto(s.FilledRectangleSettings);
		FilledEllipseSettings   = new AnnotationSettingsDto(s.FilledEllipseSettings);
		FilledPolygonSettings   = new AnnotationSettingsDto(s.FilledPolygonSettings);
		RedactSettings          = new AnnotationSettingsDto(s.RedactSettings);
		ArrowSettings          = new AnnotationSettingsDto(s.ArrowSettings);
		FreehandSettings       = new AnnotationSettingsDto(s.FreehandSettings);
		LineSettings           = new AnnotationSettingsDto(s.LineSettings);
		BlurSettings           = new AnnotationSettingsDto(s.BlurSettings);
		TextSettings           = new AnnotationSettingsDto(s.TextSettings);
	}

	public override void CopyTo(CanvasToolSettings destination, bool deepCopy = false)
	{
		Tool = null;

		// Blocks tool changes on the destination while its tool fields are rewritten one at a
		// time; the finally block turns them back on even if a nested copy throws.
		destination.CanChangeTool = false;

		try
		{
			if (destination is not null)
			{
				var d = destination;

				// For each tool, TryGetValue returns false when the wrapper holds no value, and
				// the destination keeps its current tool.
				if (ActiveZoomTool.TryGetValue(out var zoomTool))
				{
					d.ActiveZoomTool = zoomTool;
				}

				if (ActiveRectangleTool.TryGetValue(out var rectTool))
				{
					d.ActiveRectangleTool = rectTool;
				}

				if (ActiveEllipseTool.TryGetValue(out var ellipseTool))
				{
					d.ActiveEllipseTool = ellipseTool;
				}

				if (ActivePolygonTool.TryGetValue(out var polygonTool))
				{
					d.ActivePolygonTool = polygonTool;
				}

				if (ActiveLineTool.TryGetValue(out var lineTool))
				{
					d.ActiveLineTool = lineTool;
				}

				if (ActiveBlurTool.TryGetValue(out var blurTool))
				{
					d.ActiveBlurTool = blurTool;
				}

				if (MostRecentDrawingTool.TryGetValue(out var drawingTool))
				{
					d.MostRecentDrawingTool = drawingTool;
				}
			}

			// Each style is copied into the destination's existing style object rather than
			// replacing it, so any code holding that object keeps the same instance. A style that
			// is null, for example because the file has no such element, is skipped.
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
		}
		finally
		{
			destination.CanChangeTool = true;
		}
	}

	/// <summary>
	/// Each tool is a nullable wrapper, so a missing XML element leaves it null and CopyTo skips
	/// it.
	/// </summary>
	public ValueDto<PresentationTool>? Tool                       { get; set; }
	public ValueDto<PresentationTool>? ActiveZoomTool             { get; set; }
	public ValueDto<PresentationTool>? ActiveRectangleTool        { get; set; }
	public ValueDto<PresentationTool>? ActiveEllipseTool          { get; set; }
	public ValueDto<PresentationTool>? ActivePolygonTool          { get; set; }
	public ValueDto<PresentationTool>? ActiveLineTool             { get; set; }
	public ValueDto<PresentationTool>? ActiveBlurTool             { get; set; }
	public ValueDto<PresentationTool>? MostRecentDrawingTool      { get; set; }
	public ValueDto<Color>?            RedactToolColor            { get; set; }
	/// <summary>
	/// Each style is nullable for the same reason; the constructor fills all of them, but a
	/// deserialized file may not.
	/// </summary>
	public AnnotationSettingsDto?      HighlightSettings          { get; set; }
	public AnnotationSettingsDto?      RectangleSettings          { get; set; }
	public AnnotationSettingsDto?      EllipseSettings            { get; set; }
	public AnnotationSettingsDto?      PolygonSettings            { get; set; }
	public AnnotationSettingsDto?      FilledRectangleSettings    { get; set; }
	public AnnotationSettingsDto?      FilledEllipseSettings      { get; set; }
	public AnnotationSettingsDto?      FilledPolygonSettings      { get; set; }
	public AnnotationSettingsDto?      RedactSettings             { get; set; }
	public AnnotationSettingsDto?      ArrowSettings              { get; set; }
	public AnnotationSettingsDto?      FreehandSettings           { get; set; }
	public AnnotationSettingsDto?      LineSettings               { get; set; }
	public AnnotationSettingsDto?      BlurSettings               { get; set; }
	public AnnotationSettingsDto?      TextSettings               { get; set; }
	public AnnotationSettingsDto?      CalloutSettings            { get; set; }
}
