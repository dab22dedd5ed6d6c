/*
 * Narrows the general media provider to WPF: each method turns one of the program's drawing
 * objects into its WPF counterpart for a given canvas context. Brushes, strokes and shapes also
 * receive the CanvasDrawing that owns them. The nullable returns allow a provider to give nothing;
 * the transform is the only conversion declared non-null.
 */
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Media;
using System.Windows.Media;
using DrawingBrush = OblaRo.Drawing.Brush;
using DrawingShape = OblaRo.Drawing.Shapes.Shape;
using DrawingStroke = OblaRo.Drawing.Stroke;
using MediaDrawing = System.Windows.Media.Drawing;
using MediaEffect = System.Windows.Media.Effects.Effect;
using MediaGeometry = System.Windows.Media.Geometry;
using MediaPen = System.Windows.Media.Pen;
using MediaTransform = System.Windows.Media.Transform;
using WpfBrush = System.Windows.Media.Brush;

namespace OblaRo.Services;

/// <summary>
/// The media provider of the WPF programs: it hands out the WPF objects that draw the canvas items.
/// </summary>
public interface IWpfMediaProvider : IMediaProvider
{
    /// <summary>
    /// Hides the base method with the same parameters so WPF callers receive a WPF Drawing.
    /// </summary>
    new MediaDrawing? GetPlatformDrawing(CanvasDrawing drawing, ICanvasContext canvasContext);

    MediaTransform GetPlatformTransform(IMatrix transform, ICanvasContext canvasContext);

    MediaEffect? GetPlatformEffect(Effect effect, ICanvasContext canvasContext);

    WpfBrush? GetPlatformBrush(DrawingBrush brush, CanvasDrawing owner, ICanvasContext canvasContext);

    MediaPen? GetPlatformStroke(DrawingStroke stroke, CanvasDrawing owner, ICanvasContext canvasContext);

    MediaGeometry? GetPlatformShape(DrawingShape shape, CanvasDrawing owner, ICanvasContext canvasContext);
}
