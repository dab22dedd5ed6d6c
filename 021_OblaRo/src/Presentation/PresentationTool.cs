using OblaRo.Presentation.Interaction;

namespace OblaRo.Presentation
{
    /// <summary>
    /// Describes the available presentation tools.
    /// </summary>
    public enum PresentationTool
    {
        /// <summary>
        /// Draws an arrow.  
        /// </summary>
        Arrow,

        /// <summary>
        /// Draws a callout.  
        /// </summary>
        Callout,

        /// <summary>
        /// Cropping and zooming operation.
        /// </summary> 
        CropZoom,

        /// <summary>
        /// Draws an ellipse.  
        /// </summary>
        Ellipse,

        /// <summary>
        /// Draws a filled ellipse.
        /// </summary> 
        FilledEllipse,

        /// <summary>
        /// Draws a filled polygon.
        /// </summary> 
        FilledPolygon,

        /// <summary>
        /// Draws a filled rectangle.
        /// </summary> 
        FilledRectangle,

        /// <summary>
        /// Draws a rectangular highlight.
        /// </summary>
        Highlight,

        /// <summary>
        /// Tool that differences colors below the area.
        /// </summary>
        Invert,

        /// <summary>
        /// Draws a line via mouse.  
        /// </summary>
        Freehand,

        /// <summary>
        /// Draws a line.  
        /// </summary>
        Line,

        /// <summary>
        /// Masks an area by hiding the image (ADS style).
        /// </summary>
        Obscure,

        /// <summary>
        /// Focuses a window area by decreasing the opacity outside the specified area.
        /// </summary> 
        Focus,

        /// <summary>
        /// Selection tool for manipuating existing objects.
        /// </summary> 
        Select,

        /// <summary>
        /// Draws a polyline.
        /// </summary> 
        Polyline,

        /// <summary>
        /// Draws a rectangle.
        /// </summary> 
        Rectangle,

        /// <summary>
        /// Draws a redaction (blackout).
        /// </summary> 
        Redact,

        /// <summary>
        /// The pan tool.
        /// </summary> 
        Pan,

        /// <summary>
        /// The stamp tool.
        /// </summary> 
        Stamp,

        /// <summary>
        /// Draws a text.  
        /// </summary>
        Text,

        /// <summary>
        /// The zoom tool.
        /// </summary> 
        Zoom,

        /// <summary>
        /// Magnifier mask (shows zoomed content within an area).
        /// </summary> 
        Magnifier,

        /// <summary>
        /// Laser Pointer tool.
        /// </summary> 
        LaserPointer,

        /// <summary>
        /// Spotlight tool.
        /// </summary> 
        Spotlight,

        /// <summary>
        /// Enhance Image tool.
        /// </summary>
        EnhanceImage,

        /// <summary>
        /// Standby tool.
        /// </summary>
        Standby,

        /// <summary>
        /// Restore tool.
        /// </summary>
        Restore,

        /// <summary>
        /// Pointer hint tool.
        /// </summary>
        PointerHint,

        /// <summary>
        /// Landmark hint tool.
        /// </summary>
        LandmarkHint,
    }
}
