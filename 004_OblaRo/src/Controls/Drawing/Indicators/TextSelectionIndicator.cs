/*
 * Edits the text of a selected TextBoundary in place through a hidden WPF TextBox with a
 * transparent foreground. BeginEditingText shows and focuses the box and attaches its handlers.
 * Each text change is then written straight into the shape and any TextAnnotation. While editing,
 * GetIndicatorParts draws no parts and instead positions the box over the text using the shape's
 * metrics and screen transform. Enter, loss of focus or unloading end the session, and Escape ends
 * it with the starting text restored. Ending records a shape change, unless the text is blank, in
 * which case the item is removed.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.ViewModels;

namespace OblaRo.Controls.Drawing.Indicators
{
    /// <summary>
    /// An indicator which allows text to be edited. Text changes are committed immediately.
    /// </summary>
    public class TextSelectionIndicator : SelectionIndicator
    {
        /// <summary>
        /// This is the text captured when editing begins. It is used by Escape to restore the text
        /// and as the before state of the recorded change.
        /// </summary>
        private string OriginalValue { get; set; } = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="TextSelectionIndicator"/> class.
        /// </summary>
        public TextSelectionIndicator(ItemVisual<CanvasDrawing> target, ICanvasViewModel canvasViewModel)
            : base(target, canvasViewModel)
        {
            // The constructor requires the target shape to be a TextBoundary.
            var text = Target.Item?.Shape as TextBoundary;
            
            Guard.IsNotNull(text, nameof(text));

            // The box becomes a child of the indicator but stays hidden until editing begins.
            TextBox = new();
            
            FormatTextBox(TextBox, text);

            Children.Add(TextBox);
        }

        /// <summary>
        /// Shows the text editor.
        /// </summary>
        /// <returns>
        /// <c>true</c> if editing began; <c>false</c> if the text is already being edited.
        /// </returns>
        public bool BeginEditingText()
        {
            var wasEditing = IsEditingText;

            // A second call while editing returns false and changes no state.
            if (wasEditing)
            {
                return false;
            }
            
            Guard.IsFalse(wasEditing, "isEditingText");

            IsEditingText = true;

            var textShape = TargetShape;
            
            Guard.IsNotNull(textShape, "shape");

            OriginalValue = textShape.Text;

            // Metrics during the edit are computed with this starting scale; see GetIndicatorParts
            // and UpdateTargetText.
            OriginalScale = textShape.GetTextMetrics().Transform.Scale;

            TextBox.Visibility = Visibility.Visible;
            TextBox.Focus();
            TextBox.SelectAll();

            // The handlers are attached here and detached in EndEditingText, so they only run
            // during a session.
            TextBox.PreviewKeyDown += TextBox_PreviewKeyDown;
            TextBox.TextChanged += HandleTextChanged;
            TextBox.LostFocus += TextBox_LostFocus;
            
            OnBeginEdit();

            // Invalidate visual to force observation for changes.
            InvalidateRender(validate: true);
            return true;
        }

        /// <summary>
        /// Finishes the in-place text editing session.
        /// </summary>
        public bool EndEditingText(bool cancelChanges = false)
        {
            Guard.IsTrue(IsEditingText, "isEditingText");

            // The flag is cleared before the box is hidden. A LostFocus raised by hiding it then
            // sees IsEditingText as false and does not end the session a second time.
            IsEditingText = false;

            TextBox.Visibility = Visibility.Hidden;

            TextBox.TextChanged -= HandleTextChanged;
            TextBox.LostFocus -= TextBox_LostFocus;
            TextBox.PreviewKeyDown -= TextBox_PreviewKeyDown;

            var textShape = TargetShape;
            
            Guard.IsNotNull(textShape, "shape");
            
            // Blank text removes the item before the cancel check, and no change is recorded for
            // it.
            if (string.IsNullOrWhiteSpace(textShape.Text))
            {
                Target.Item.Parent?.Children.Remove(Target.Item);
                return true;
            }

            if (cancelChanges)
            {
                UpdateTargetText(OriginalValue);
            }

            Target.Item.BeginInteraction<DrawingInteraction>(CanvasContext).End();

            // Invalidate visual to force observation for changes.
            InvalidateRender(validate: true);

            // The before state is a clone of the current shape, including any refitted bounds,
            // with only the text set back to OriginalValue.
            var original = (TextBoundary)Target.Item.Shape.Clone(deepCopy: true);
            original.Text = OriginalValue;

            var beforeState = original.ToDataObject();
            var delta = CanvasChange.CreateShapeChange(Target.Item, beforeState);

            OnEndEdit(delta);
            
            return true;
        }

        protected override IReadOnlyList<IndicatorPart> GetIndicatorParts(out GeometryDrawing targetDrawing)
        {
            // Outside a session, the normal selection parts are drawn.
            if (IsEditingText == false)
            {
                return base.GetIndicatorParts(out targetDrawing);
            }

            var targetText = TargetShape;
            var targetMetrics = targetText?.GetTextMetrics(OriginalScale, this);
            var targetCanvas = CanvasViewModel;

            // Without metrics or a canvas view model, the box is left where it was.
            if (targetMetrics is null || targetCanvas is null)
            {
                targetDrawing = null;
                return ReadOnlyArray<IndicatorPart>.Empty;
            }

            var targetMatrix = targetMetrics.Transform.Apply(Target.Item.Transforms.ToScreen(targetCanvas));
            // The translation is shifted up and left by (4.7, 2.9) times the scale. At scale 2
            // this moves the box by (9.4, 5.8).
            targetMatrix = new ScaleTranslateMatrix(targetMatrix.Scale, targetMatrix.Translate - new OblaRo.Spatial.Vector(4.7f, 2.9f) * targetMatrix.Scale);

            // The caret uses the predominant fill brush of a FilledStyle, falling back to black.
            var platformBrush =
                MediaProvider.GetPlatformBrush((Target.Item.Style as FilledStyle)?.PredominantBrush, Target.Item, CanvasContext)
                ?? System.Windows.Media.Brushes.Black;

            TextBox.RenderTransform = targetMatrix.ToWpfTransform();
            TextBox.CaretBrush = platformBrush;
            // The box text is refreshed from the shape each time the parts are rebuilt.
            TextBox.Text = targetText.Text;

            targetDrawing = null;
            return ReadOnlyArray<IndicatorPart>.Empty;
        }

        protected override void OnUnloaded()
        {
            base.OnUnloaded();

            // Unloading during a session commits the text rather than cancelling it.
            if (IsEditingText)
            {
                EndEditingText();
            }
        }

        private void UpdateTargetText(string text)
        {
            var textShape = TargetShape;
            
            Guard.IsNotNull(text, nameof(text));
            
            textShape.Text = text;

            var textSize = textShape.GetTextMetrics(OriginalScale, this);

            // The shape is refit to the measured text bounds only when those bounds are non-empty.
            if (!textSize.Bounds.IsEmpty)
            {
                textShape.FitWithinBounds(textSize.Bounds);
            }

            // A TextAnnotation target keeps its own text in step with the shape.
            if (Target.Item is TextAnnotation { } annotation)
            {
                annotation.Text = text;
            }

            Target.Item.BeginInteraction<DrawingInteraction>(CanvasContext).End();
            Target.InvalidateRender(invalidateChildren: true, validateNow: true);
        }
        
        private void HandleTextChanged(object sender, TextChangedEventArgs e)
        {
            // Every keystroke that changes the box text updates the shape at once, so no separate
            // commit step is needed for the text.
            UpdateTargetText(TextBox.Text);
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (IsEditingText)
            {
                // The IsEditingText check stops a second end when the session has already
                // finished.
                EndEditingText();
            }
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Return is marked handled so it does not reach the box as input. Escape also ends the
            // edit with cancelChanges set, restoring the original text.
            if (e.Key == Key.Return && IsEditingText)
            {
                EndEditingText();
                e.Handled = true;
            }
            
            if (e.Key == Key.Escape && IsEditingText)
            {
                EndEditingText(cancelChanges: true);
            }
        }

        private static void FormatTextBox(TextBox box, TextBoundary textShape)
        {
            // The transparent foreground, null background and zero border mean the box draws no
            // text itself. The text shows through the shape, which is updated as the user types.
            box.Foreground = System.Windows.Media.Brushes.Transparent;
            box.Background = null;
            box.BorderThickness = new System.Windows.Thickness(0);
            box.Text = textShape.Text;
            box.FontSize = textShape.Format.FontSize;
            box.FontFamily = textShape.Format.ToFontFamily();
            box.FontWeight = textShape.Format.Weight.ToFontWeight();
            box.FontStyle = textShape.Format.IsItalic ? FontStyles.Italic : FontStyles.Normal;
            box.HorizontalAlignment = HorizontalAlignment.Stretch;
            box.VerticalAlignment = VerticalAlignment.Stretch;

            box.Visibility = Visibility.Hidden;
        }

        private TextBox TextBox { get; }
        
        private TextBoundary TargetShape => Target.Item.Shape as TextBoundary;

        private bool IsEditingText { get; set; }

        private OblaRo.Spatial.Vector OriginalScale { get; set; }

        /// <summary>
        /// Angle constraint applies to corner drags without Shift, whatever the interaction type.
        /// </summary>
        protected override bool IsAngleConstrained => IsDraggingCornerHandle && !IsShiftPressed;
    }
}
