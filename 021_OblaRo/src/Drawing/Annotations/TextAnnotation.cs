/*
 * A rectangular annotation that shows text in a TextBoundary shape and keeps that shape in step
 * with its Text and its style's format. When the text, the format or the shape type no longer
 * match, the shape is rebuilt at the same bounds in place of a plain change notification.
 */
#nullable disable
using OblaRo.Drawing.Shapes;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Annotations
{
    public class TextAnnotation : RectangleAnnotationBase<TextAnnotation, TextStyle, TextBoundary>
    {
        private string _text = string.Empty;

        public TextAnnotation()
        {
        }

        public TextAnnotation(Extent extent) : base(extent)
        {
        }

        public string Text
        {
            get { return _text; }
            set
            {
                if (!Notifier.SetProperty(ref _text, value))
                {
                    return;
                }

                // Change handling runs synchronously and before the property notification.
                OnChanged(true);
                OnPropertyChanged(nameof(Text));
            }
        }

        public override void CopyTo(CanvasDrawing destination, bool doNotIncludeChildren, bool doNotCopyMedia, bool copyPlatformInstanceReference, bool deepCopy)
        {
            using (destination.BeginNotifySuspensionScope())
            {
                base.CopyTo(destination, doNotIncludeChildren, doNotCopyMedia, copyPlatformInstanceReference, deepCopy);

                if (destination is TextAnnotation ta)
                {
                    // Text is assigned after the base copy, inside a notification-suspension scope
                    // on the destination.
                    ta.Text = Text;
                }
            }
        }

        protected override void OnShapeChanging()
        {
            base.OnShapeChanging();

            // A new shape's non-empty text is taken over; an empty shape text leaves Text as it
            // was.
            if (Shape is TextBoundary tb && tb.Text.Length > 0)
            {
                Text = tb.Text;
            }
        }

        protected override void OnChanged(bool raiseEventSynchronously = false)
        {
            var s = Shape as TextBoundary;

            if (s?.Text != Text || s == null || !s.Format.IsEquivalent(Style.Format))
            {
                var bounds = Shape?.Bounds;
                // A TextBoundary at the origin is not rebuilt. For any other shape type the
                // null-conditional gives null, which never equals Origin, so such a shape is
                // always rebuilt when Shape is set.
                if (bounds != null && s?.Bounds.TopLeft != Point.Origin)
                {
                    Shape = new TextBoundary(bounds.Value, Text, Style.Format);
                }
            }
            else
            {
                // base.OnChanged runs only when nothing needed rebuilding.
                base.OnChanged(raiseEventSynchronously);
            }
        }
    }
}
