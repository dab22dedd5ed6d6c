/*
 * Extension helpers for the presentation layer. They compute the combined pixel area of several
 * displays, walk a drawing tree to find the callout or media drawing a drawing belongs to, test
 * crop and style state, and load media sources across a set of drawings. The loader starts one
 * task per media drawing or per subtree, awaits them together and returns the media drawings it
 * started. It checks the cancellation token before, between and after that work. The remaining
 * methods sort PresentationTool values into groups through fixed switch tables, and each table has
 * to be edited when a tool is added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Presentation;
using OblaRo.Spatial;
using OblaRo.ViewModels.Presentation;
using Humanizer;

namespace OblaRo.Extensions
{
    public static class PresentationExtensions
    {
        /// <summary>
        /// Returns the smallest box around the displays' pixel bounds by taking the least left and
        /// top and the greatest right and bottom. Displays with no TargetDisplay are skipped, and a
        /// side with no values at all falls back to zero. For example, (0,0)-(1920,1080) and
        /// (1920,0)-(3840,1080) give left 0, top 0, width 3840 and height 1080.
        /// </summary>
        public static ExtentI GetPixelBounds(
            this IEnumerable<IPresentationDisplayViewModelBase> @this)
        {
            // An empty sequence returns the default extent without evaluating the four
            // projections.
            if (!@this.Any()) return default;

            var left = @this.Select(d => d.TargetDisplay?.PixelBounds.Left).WhereHasValue()
                .DefaultIfEmpty().Min();

            var top = @this.Select(d => d.TargetDisplay?.PixelBounds.Top).WhereHasValue()
                .DefaultIfEmpty().Min();

            var width = @this.Select(d => d.TargetDisplay?.PixelBounds.Right).WhereHasValue()
                .DefaultIfEmpty().Max() - left;

            var height = @this.Select(d => d.TargetDisplay?.PixelBounds.Bottom).WhereHasValue()
                .DefaultIfEmpty().Max() - top;

            return new ExtentI(left, top, width, height);
        }
        
        /// <summary>
        /// True only for a draggable drawing whose owner, read through AnnotationDrawing, is a
        /// callout.
        /// </summary>
        public static bool IsCalloutPopup(this CanvasDrawing d) => 
            d.CanUserDrag && (d as AnnotationDrawing)?.Owner is CalloutAnnotation;
            
        /// <summary>
        /// Looks for a callout in order: the drawing itself, then its callout ancestors, then an
        /// AnnotationDrawing owned by a callout, checking the drawing first and then its ancestors.
        /// Returns null when no step matches.
        /// </summary>
        public static CalloutAnnotation? FindFirstCallout(this CanvasDrawing? d)
        { 
            if (d is CalloutAnnotation c0) return c0;
            var c1 = d.FindAncestors<CalloutAnnotation>().FirstOrDefault();
            if (c1 is not null) return c1;
            
            // possible only for callout popup which creates AnnotationDrawing
            if (d is AnnotationDrawing a1 && a1.Owner is CalloutAnnotation c2) return c2;
            var c3 = d.FindAncestors<AnnotationDrawing>()?.FirstOrDefault(f => 
                f.Owner is CalloutAnnotation)?.Owner;
            
            return c3 as CalloutAnnotation;
        }

        public static MediaDrawing? FindFirstMedia(this CanvasDrawing? relativeTo)
        {
            CanvasDrawing? d = relativeTo;
            // Climbs until a MediaDrawing turns up or the chain ends. An AnnotationDrawing is not
            // followed through Parent. Instead the search jumps to the drawing under the root
            // Canvas whose Id equals the owning annotation's Id, and continues from there. If no
            // such drawing exists, d becomes null and the result is null.
            while (d is not null and not MediaDrawing)
            {
                if (d is AnnotationDrawing aDrawing)
                {
                    var annotationId = aDrawing.Owner.Id;
                    d = d.FindRoot<Canvas>()?.FindFirstDescendant<CanvasDrawing>(c => c.Id == annotationId);
                }
                else
                {
                    d = d.Parent;
                }
            }
            
            return d as MediaDrawing;
        }
        
        /// <summary>
        /// Cropped means the fill is a MediaBrush whose viewport does not cover the full bounds, or
        /// whose shape is not rectangular. A null drawing, or any other fill, gives false.
        /// </summary>
        public static bool IsCropped(this CanvasDrawing? d)
        {
            var fill = d?.GetFill() as MediaBrush;
            return fill is not null && (!fill.Viewport.IsFullBounds 
                || !d!.Shape.IsRectangular);
        }
        
        /// <summary>
        /// Wraps the single drawing in an array, leaving it out if it is null, and hands off to the
        /// array overload.
        /// </summary>
        public static Task<IReadOnlyArray<MediaDrawing>> LoadSources(
            this CanvasDrawing drawing, ICanvasContext canvasContext, 
            CancellationToken token)
        {
            return ReadOnlyArray.AsReadOnlyArrayOfWhereNotNull(drawing)
                .LoadSources(canvasContext, token);
        }

        /// <summary>
        /// Starts a load for each media drawing directly, and recursively for the descendant media
        /// of each other drawing that has children. Nested media is flattened into the returned
        /// array in visiting order. All loads are started before any is awaited, so they overlap,
        /// and a failing load surfaces from Task.WhenAll. A cancellation seen at any check returns
        /// an empty array, never a partial one.
        /// </summary>
        public static async Task<IReadOnlyArray<MediaDrawing>> LoadSources(
            this IReadOnlyArray<CanvasDrawing?> drawings, 
            ICanvasContext canvasContext, CancellationToken token)
        {
            if (drawings.Count is 0) return ReadOnlyArray<MediaDrawing>.Empty;
            var image_tasks = new List<Task>(drawings.Count);
            var mediaDrawings = new List<MediaDrawing>();
            
            foreach (var d in drawings)
            {
                if (token.IsCancellationRequested)
                {
                    return ReadOnlyArray<MediaDrawing>.Empty;
                }

                if (d is MediaDrawing md)
                {
                    image_tasks.Add(LoadSource(md, canvasContext, token));
                    mediaDrawings.Add(md);
                }
                else if (d is not null && d.HasChildren)
                {
                    // The same descendant collection feeds both the nested load and the result
                    // list, so the two stay in step.
                    var media = d.Children.DescendantMediaDrawings;
                    image_tasks.Add(LoadSources(media, canvasContext, token));
                    mediaDrawings.AddRange(media);
                }
            }
            
            if (token.IsCancellationRequested)
            {
                return ReadOnlyArray<MediaDrawing>.Empty;
            }
            
            await Task.WhenAll(image_tasks);
            
            if (token.IsCancellationRequested)
            {
                return ReadOnlyArray<MediaDrawing>.Empty;
            }
            
            return mediaDrawings.AsReadOnlyArray();
        }
        
        private static async Task LoadSource(
            MediaDrawing drawing, 
            ICanvasContext canvasContext, CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                return;
            }
            
            // Image drawings are fitted to the canvas resolution first, and the source is loaded
            // only after that fit completes.
            if (drawing is ImageDrawing id)
            {
                SizeI resolution = canvasContext.Resolution;
                await id.FitToResolution(resolution, token);
            }

            await drawing.LoadSource(canvasContext, token);
        }

        /// <summary>
        /// A stroke counts only when it is thicker than 0.1 and has a brush. A stroke of 0.05 with
        /// a brush gives false.
        /// </summary>
        public static bool HasStroke(this Style? style) =>
            style is StrokedStyle { Stroke: { } stroke }
            && stroke is { Thickness: > 0.1f, Brush: not null };

        /// <summary>
        /// Only a FilledStyle with a non-null Fill counts. Any other style, or null, gives false.
        /// </summary>
        public static bool HasFill(this Style? style) =>
            style is FilledStyle { Fill: not null };
        
        /// <summary>
        /// Uses Humanizer on the enum name, so FilledRectangle becomes "Filled rectangle".
        /// </summary>
        public static string GetCaption(this PresentationTool tool) =>
            tool.Humanize();
            
        /// <summary>
        /// Tools not listed, including any added later, take no color.
        /// </summary>
        public static bool HasColor(this PresentationTool tool) => tool switch
        {
            PresentationTool.Arrow => true,
            PresentationTool.Callout => true,
            PresentationTool.Ellipse => true,
            PresentationTool.FilledEllipse => true,
            PresentationTool.FilledPolygon => true,
            PresentationTool.FilledRectangle => true,
            PresentationTool.Highlight => true,
            PresentationTool.Invert => true,
            PresentationTool.Freehand => true,
            PresentationTool.Line => true,
            PresentationTool.Obscure => true,
            PresentationTool.Focus => true,
            PresentationTool.Polyline => true,
            PresentationTool.Rectangle => true,
            PresentationTool.Redact => true,
            PresentationTool.Text => true,
            _ => false
        };

        /// <summary>
        /// Pairs each tool with the annotation class it draws. Filled and outline variants share a
        /// class, so both Ellipse and FilledEllipse accept an EllipseAnnotation.
        /// </summary>
        public static bool IsToolForAnnotation(
            this PresentationTool tool, 
            Annotation annotation) => tool switch
        {
            PresentationTool.Arrow => annotation is ArrowAnnotation,
            PresentationTool.Callout => annotation is CalloutAnnotation,
            PresentationTool.Ellipse => annotation is EllipseAnnotation,
            PresentationTool.FilledEllipse => annotation is EllipseAnnotation,
            PresentationTool.FilledPolygon => annotation is PolygonAnnotation,
            PresentationTool.FilledRectangle => annotation is RectangleAnnotation,
            PresentationTool.Highlight => annotation is HighlightAnnotation,
            PresentationTool.Invert => annotation is InvertAnnotation,
            PresentationTool.Freehand => annotation is FreehandAnnotation,
            PresentationTool.Line => annotation is LineAnnotation,
            PresentationTool.Obscure => annotation is ObscureAnnotation,
            PresentationTool.Focus => annotation is FocusAnnotation,
            PresentationTool.Polyline => annotation is PolylineAnnotation,
            PresentationTool.Rectangle => annotation is RectangleAnnotation,
            PresentationTool.Redact => annotation is RedactAnnotation,
            PresentationTool.Text => annotation is TextAnnotation,
            _ => false
        };
        
        /// <summary>
        /// Same pairing as IsToolForAnnotation, but against a kind name compared exactly and
        /// case-sensitively. A null kind gives false, FilledPolygon expects "Polygon", and, unlike
        /// the class-based check, Stamp matches the kind "Stamp".
        /// </summary>
        public static bool IsToolForAnnotationKind(
            this PresentationTool tool, 
            string? kind) => kind switch
        {
            { } when tool is PresentationTool.Arrow => kind == "Arrow",
            { } when tool is PresentationTool.Callout => kind == "Callout",
            { } when tool is PresentationTool.Ellipse or PresentationTool.FilledEllipse => kind == "Ellipse",
            { } when tool is PresentationTool.FilledPolygon => kind == "Polygon",
            { } when tool is PresentationTool.Rectangle or PresentationTool.FilledRectangle => kind == "Rectangle",
            { } when tool is PresentationTool.Highlight => kind == "Highlight",
            { } when tool is PresentationTool.Invert => kind == "Invert",
            { } when tool is PresentationTool.Freehand => kind == "Freehand",
            { } when tool is PresentationTool.Line => kind == "Line",
            { } when tool is PresentationTool.Obscure => kind == "Obscure",
            { } when tool is PresentationTool.Focus => kind == "Focus",
            { } when tool is PresentationTool.Polyline => kind == "Polyline",
            { } when tool is PresentationTool.Redact => kind == "Redact",
            { } when tool is PresentationTool.Stamp => kind == "Stamp",
            { } when tool is PresentationTool.Text => kind == "Text",
            _ => false
        };
        
        /// <summary>
        /// Lists the same sixteen tools as HasColor.
        /// </summary>
        public static bool IsAnnotationTool(this PresentationTool tool) => tool switch
        {
            PresentationTool.Arrow => true,
            PresentationTool.Callout => true,
            PresentationTool.Ellipse => true,
            PresentationTool.FilledEllipse => true,
            PresentationTool.FilledPolygon => true,
            PresentationTool.FilledRectangle => true,
            PresentationTool.Highlight => true,
            PresentationTool.Invert => true,
            PresentationTool.Freehand => true,
            PresentationTool.Line => true,
            PresentationTool.Obscure => true,
            PresentationTool.Focus => true,
            PresentationTool.Polyline => true,
            PresentationTool.Rectangle => true,
            PresentationTool.Redact => true,
            PresentationTool.Text => true,
            _ => false
        };
        
        /// <summary>
        /// Stamp counts as an image tool, not an annotation tool, even though
        /// IsToolForAnnotationKind accepts it.
        /// </summary>
        public static bool IsImageTool(this PresentationTool tool) => tool switch
        {
            PresentationTool.EnhanceImage => true,
            PresentationTool.Standby => true,
            PresentationTool.Restore => true,
            PresentationTool.Stamp => true,
            PresentationTool.PointerHint => true,
            PresentationTool.LandmarkHint => true,
            _ => false
        };
        
        public static bool IsVideoTool(this PresentationTool tool) => tool switch
        {
            PresentationTool.Zoom => true,
            _ => false
        };
                
        /// <summary>
        /// Zoom is both a video tool and an enhancing tool. Standby and Restore are also image
        /// tools.
        /// </summary>
        public static bool IsEnhancingTool(this PresentationTool tool) => tool switch
        {
            PresentationTool.Standby => true,
            PresentationTool.Restore => true,
            PresentationTool.Zoom => true,
            _ => false
        };
        
        /// <summary>
        /// CropZoom counts as a zoom tool but belongs to none of the other groups above.
        /// </summary>
        public static bool IsZoomTool(this PresentationTool tool) => tool switch
        {
            PresentationTool.Zoom => true,
            PresentationTool.CropZoom => true,
            _ => false
        };
    }
}
