/*
 * A rectangular sticker that carries a stack of text labels as its children and keeps them spaced
 * vertically and centred horizontally inside its shape. FillLabels builds the labels from
 * configured fields, filling them from a document, a case name or a running number, and replaces
 * all children. UpdateLabelPositions then measures each label and places it. Placement runs again
 * when the canvas is bound, when the bounds or style change, or when UpdateSettings rescales the
 * corner radius and stroke. UpdateLabels does nothing until a canvas context supplies the text
 * measurer.
 */
#nullable disable
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Media;

namespace OblaRo.Drawing.Annotations
{
    public class ExhibitSticker : RectangleAnnotationBase<ExhibitSticker, ExhibitStickerStyle>
    {
        public ExhibitSticker() : this(new Rectangle())
        {
        }
        
        public ExhibitSticker(Shape shape) : base(shape)
        {
        }

        protected override void BindCanvas(Canvas canvas)
        {
            base.BindCanvas(canvas);
            // Runs after the base bind, so the canvas context, and with it the text measurer, is
            // available.
            UpdateLabels();
        }

        protected override void OnBoundsChanged()
        {
            base.OnBoundsChanged();
            UpdateLabels();
        }

        protected override void OnChildCollectionChanged(ICollectionChanges<CanvasDrawing> changes, IReadOnlyArray<CanvasDrawing> items)
        {
            base.OnChildCollectionChanged(changes, items);
        }
        
        /// <summary>
        /// Updates the configuration of this object according to the prescribed general settings and updates its current visual representation.
        /// </summary>
        /// <param name="settings">The exhibit sticker settings.</param>
        /// <param name="scale">The current scaling factor to apply as appropriate.</param>
        /// <param name="tp">The provider used to measure the label text.</param>
        public void UpdateSettings(ExhibitStickerSettings settings, float scale, ITextMetricsProvider tp)
        {
            using (BeginNotifySuspensionScope(true))
            {
                settings.CopyTo(this, true);

                var style = Style;
                if (style == null)
                {
                    return;
                }

                if (Shape is Rectangle rect)
                {
                    // Settings sizes are multiplied by scale, so a radius of 4 at scale 2 becomes
                    // 8.
                    rect.CornerRadius = settings.RoundedCornerRadius * scale;
                }

                var stroke = style.Stroke;
                if (stroke != null)
                {
                    // Stroke thickness also sets the inset that UpdateLabelPositions uses, which
                    // is why layout follows this change.
                    stroke.Thickness = settings.StrokeThickness * scale;
                }

                UpdateLabelPositions(tp);
            }
        }

        public void UpdateLabels()
        {
            var ctx = CanvasContext;
            if (ctx == null)
            {
                return;
            }

            UpdateLabelPositions(ctx.MediaProvider);
        }

        /// <summary>
        /// index feeds only the incremented-number field. doc may be null, in which case
        /// placeholder words are shown.
        /// </summary>
        public void FillLabels(int index, Document doc, string caseName, float scale, IReadOnlyList<ExhibitLabelField> fields, ITextMetricsProvider textMetricsProvider)
        {
            var i = index;

            var mainDrawings = new List<TextDrawing>();

            // Positions will be filled in by another method.
            foreach (var f in fields)
            {
                var drawing = GenerateTextDrawingForField(f, scale);
                mainDrawings.Add(drawing);

                // Content values not listed here leave the label's text as the new drawing has it.
                switch (f.Content)
                {
                    case ExhibitLabelContent.Blank:
                        drawing.Text = "";
                        break;

                    case ExhibitLabelContent.CustomText:
                        // Each line after the first gets its own drawing for the same field, so
                        // one field can own several children; layout stacks those children with no
                        // gap between them.
                        var lines = f.CustomText.Split(Str.Nl);
                        drawing.Text = lines[0];

                        foreach (var line in lines.Skip(1))
                        {
                            var d = GenerateTextDrawingForField(f, scale);
                            d.Text = line;
                            mainDrawings.Add(d);
                        }
                        
                        break;

                    case ExhibitLabelContent.ExhibitNumber:
                        var id = doc?.Id ?? string.Empty;
                        var name = doc?.Name ?? string.Empty;
                        var bates = doc?.Children?.FirstOrDefault()?.BatesNumber ?? string.Empty;

                        var pre = f.PrependValue ?? string.Empty;
                        var post = f.AppendValue ?? string.Empty;

                        // With no document, fixed placeholder words replace the empty strings set
                        // above.
                        if (doc == null)
                        {
                            id = "ID";
                            name = "Name";
                            bates = "Bates";
                        }

                        switch (f.ExhibitNumberContent)
                        {
                            case ExhibitNumberContent.MediaId:
                                drawing.Text = pre + id + post;
                                break;

                            case ExhibitNumberContent.Name:
                                drawing.Text = pre + name + post;
                                break;

                            case ExhibitNumberContent.BatesNumber:
                                drawing.Text = pre + bates + post;
                                break;

                            case ExhibitNumberContent.IncrementedNumber:
                                var start = f.IncrementStart;
                                // int.Parse throws on a non-numeric start. The start's length sets
                                // the zero padding: start "007" with index 5 gives 12, formatted
                                // D3 as "012". A sum wider than the padding is not cut, so "999"
                                // plus 1 gives "1000".
                                var sum = int.Parse(start) + i;
                                var num = sum.ToString($@"D{start.Length}");
                                drawing.Text = pre + num + post;
                                break;
                        }

                        break;

                    case ExhibitLabelContent.CaseName:
                        drawing.Text = caseName ?? string.Empty;
                        break;
                }
            }

            // All existing children are replaced, so labels from an earlier fill are dropped.
            Children.SetItems(mainDrawings.ToReadOnly());

            UpdateLabelPositions(textMetricsProvider);
        }

        public void UpdateLabelPositions(ITextMetricsProvider tp)
        {
            // The content area is inset by half the stroke on each side: bounds (0, 0, 100, 50)
            // with stroke 4 give x 2, y 2, w 96 and h 46.
            var stroke = Style.Stroke?.Thickness ?? 0f;
            var bounds = Shape.Bounds;
            var x = bounds.X + stroke/2;
            var y = bounds.Y + stroke/2;
            var w = bounds.Width - stroke;
            var h = bounds.Height - stroke;
            
            var drawings = Children.ReadOnly;
            
            // Labels are grouped per field. Both passes below walk this same dictionary, so the
            // column counter gives each label the same index in both passes.
            var fieldsToDrawingsMap = drawings.OfType<ExhibitStickerTextDrawing>()
                                              .GroupBy(c => c.Field)
                                              .ToReadOnlyDictionary();
            
            // Sized by all children; column counts only the grouped labels, which are a subset, so
            // it stays in range.
            var sizes = new Size[drawings.Count];
            var yOffsets = new float[drawings.Count];

            var totalTextHeight = 0f;
            var column = -1;

            foreach (var kvp in fieldsToDrawingsMap)
            {
                foreach (var drawing in kvp.Value)
                {
                    // Incremented before the layout check, so skipped drawings still use up an
                    // index and the two passes stay aligned.
                    ++column;

                    if (!(drawing.Layout is PositionedLayout && drawing is TextDrawing textDrawing))
                    {
                        continue;
                    }

                    var natural = textDrawing.Text;
                    if (string.IsNullOrEmpty(natural))
                    {
                        // Empty text is measured as a space, so the label still takes a line's
                        // height.
                        natural = " ";
                    }

                    // this is my crappy hack for resolving the proper size in a case where the font has
                    // text decorations
                    var text = natural;
                    if (string.IsNullOrWhiteSpace(natural) || natural.IsLowercase())
                    {
                        text = "X";
                    }

                    // In a field with several lines, every line but the last is measured with a
                    // sample that holds capitals and descenders, so its height includes descender
                    // depth.
                    if (kvp.Value.Count > 1)
                    {
                        if (drawing != kvp.Value[^1])
                        {
                            text = "Xygjpqy";
                        }
                    }

                    var metrics = tp.GetTextMetrics(natural, textDrawing.Style.Format);
                    var capMetrics = text == natural ? metrics : tp.GetTextMetrics(text, textDrawing.Style.Format);
                    // Width comes from the real text, height from the sample text chosen above.
                    var size = new Size(metrics.NaturalGlyphBounds.Width, capMetrics.NaturalGlyphBounds.Height);

                    textDrawing.Shape.FitWithinBounds(metrics.Bounds);

                    // This is the negated glyph top; added to the running y, it puts the top of
                    // the measured glyphs at y.
                    var dy = -capMetrics.NaturalGlyphBounds.Top;

                    sizes[column] = size;
                    yOffsets[column] = dy;

                    totalTextHeight += size.Height;
                }
            }

            var gap = 0f;
            var availableHeight = h - totalTextHeight;
            var labelGap = 0f;

            // If the text fits, the spare height is split into one more gap than there are fields:
            // one above the first field, one between each pair and one below the last. For
            // example, h 46, text 26 and 3 fields give 5 each. If the text does not fit, the
            // negative excess is shared only by the gaps between fields, so labels overlap and the
            // first one starts at the top.
            if (availableHeight <= 0f)
            {
                labelGap = availableHeight / (fieldsToDrawingsMap.Count - 1);
            }
            else
            {
                labelGap = availableHeight / (fieldsToDrawingsMap.Count + 1);
                gap = labelGap;
            }

            y += gap;

            column = -1;
            foreach (var kvp in fieldsToDrawingsMap)
            {
                foreach (var drawing in kvp.Value)
                {
                    ++column;

                // Note - we compute tbe text size separately because changing text properties can change size metrics.  We also moved the code around
                // a little bit, so the layout does not take affect until the next rendering pass, which caused our text to visibly flicker

                if (drawing.Layout is PositionedLayout pl && drawing is TextDrawing td)
                    {
                        var s = sizes[column];

                        // Centred across the inset width: w 96 and a text width of 40 put the
                        // label 28 past x.
                        pl.X = x + (w - s.Width) / 2;
                        pl.Y = y + yOffsets[column];

                        y += s.Height;
                    }
                }

                // Lines of one field stack with no gap; labelGap is added once per field, after
                // its last line.
                y += labelGap;
            }
        }
        
        /// <summary>
        /// Copies the field's font settings with the size multiplied by scale, and uses a black
        /// fill and a PositionedLayout, which UpdateLabelPositions requires before it will place a
        /// drawing.
        /// </summary>
        private ExhibitStickerTextDrawing GenerateTextDrawingForField(ExhibitLabelField f, float scale)
        {
            var d = new ExhibitStickerTextDrawing(f)
            {
                Style =
                {
                    Format =
                    {
                        FontSize = f.TextStyle.Format.FontSize * scale,
                        FontFamily = f.TextStyle.Format.FontFamily,
                        Weight = f.TextStyle.Format.Weight,
                        IsItalic = f.TextStyle.Format.IsItalic,
                        IsUnderlined = f.TextStyle.Format.IsUnderlined,
                    },
                    Fill = new SolidColorBrush("#000000"),
                },
                Layout = new PositionedLayout(),
            };
            
            return d;
        }

        protected override void OnShapeChanging()
        {
            // The mask is set to the shape before the base handler runs.
            Mask = Shape;
            base.OnShapeChanging();
        }

        protected override void OnStyleChanged()
        {
            base.OnStyleChanged();
            // A new style can change the stroke thickness and so the inset, so the labels are
            // placed again.
            UpdateLabels();
        }
    }
}
