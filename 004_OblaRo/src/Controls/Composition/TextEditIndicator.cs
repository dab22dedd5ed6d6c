/*
 * Overlays an in-place editor on a text item: a TextBox whose text is drawn transparent while its
 * caret uses the state's color. Update puts the overlay at the top-left of the text boundary,
 * mapped through localToSurface and then the indicator Transform. It scales the font by the
 * vertical scale and aligns baseline and stretch through the TextBox's RenderTransform. Each text
 * change goes out through TextEdited. Enter, Escape or focus loss end the edit through Completed,
 * which is raised at most once. WithTransform returns a replacement carrying the current text, the
 * handlers and the selection, and silences the old editor.
 */
#nullable enable
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using OblaRo.Extensions;
using OblaRo.Graphics.Interaction;
using OblaRo.Spatial;
using Brushes = System.Windows.Media.Brushes;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Panel = System.Windows.Controls.Panel;
using WpfPoint = System.Windows.Point;

namespace OblaRo.Controls.Composition;

using Color = Graphics.Color;
using FontFamily = System.Windows.Media.FontFamily;
using Geometry = Graphics.Geometry;
using ScaleTransform = System.Windows.Media.ScaleTransform;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Thickness = System.Windows.Thickness;
using TransformGroup = System.Windows.Media.TransformGroup;
using TranslateTransform = System.Windows.Media.TranslateTransform;

/// <summary>
/// WPF overlay editor for inline proxy text editing.
/// The editor is a transparent TextBox with matching font and a mapping transform onto the surface.
/// IME composition, selection, and clipboard are handled natively by the TextBox.
/// </summary>
public sealed class TextEditIndicator : Indicator
{
    /// <summary>
    /// Applied before the state scale and divided by Scale.X, so it always ends up 5 units; with
    /// Scale.X 2 the translate is -2.5, which scales back to -5.
    /// </summary>
    private const double CaretPadding = 5.0;

    private readonly TextBox _textBox;
    /// <summary>
    /// Kept so WithTransform can rebuild the editor with the same mapping.
    /// </summary>
    private Matrix _localToSurface;
    /// <summary>
    /// Once set, Complete does nothing; the replaced editor sets it too.
    /// </summary>
    private bool _completed;

    public TextEditIndicator(
        TextEditState state,
        Matrix localToSurface,
        IScaleTranslateMatrix transform): base(transform)
    {
        State = state;
        _textBox = new TextBox {
            Text = state.Boundary.Text,
            Foreground = Brushes.Transparent,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            CaretBrush = new SolidColorBrush(state.Color.ToWpfColor()),
            AcceptsReturn = false,
            AcceptsTab = false,
            MinWidth = 8,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
        Children.Add(_textBox);
        // Text is assigned in the initializer before this handler is attached, so the initial text
        // raises no TextEdited.
        _textBox.TextChanged += (_, _) => TextEdited?.Invoke(this, _textBox.Text);
        _textBox.PreviewKeyDown += TextBox_PreviewKeyDown;
        // Focus loss commits; if Enter or Escape already completed, the _completed guard ignores
        // it.
        _textBox.LostKeyboardFocus += (_, _) => Complete(commit: true);
        _textBox.Loaded += (_, _) =>
        {
            // Place the caret at the end, take keyboard focus, then select the whole text
            _textBox.CaretIndex = _textBox.Text.Length;
            Keyboard.Focus(_textBox);
            _textBox.SelectAll();
        };
        Update(state, localToSurface);
    }

    public TextEditState State { get; private set; }

    /// <summary>
    /// Called whenever the edited text changes.
    /// </summary>
    public event EventHandler<string>? TextEdited;

    /// <summary>
    /// Called when inline editing ends. <paramref name="commit"/> is false for an Escape cancellation.
    /// </summary>
    public event EventHandler<bool>? Completed;

    /// <summary>
    /// Sync the editor overlay to a new state/mapping.
    /// </summary>
    public void Update(TextEditState state, Matrix localToSurface)
    {
        State = state;
        _localToSurface = localToSurface;
        // The boundary goes from local space to surface space, then through the indicator
        // Transform; only its bounds are used below.
        var surfaceBoundary = ((Geometry)state.Boundary).Transform(localToSurface).Transform(Transform);
        RenderTransform = new TranslateTransform(surfaceBoundary.Bounds.X, surfaceBoundary.Bounds.Y);
        var format = state.Boundary.Format;
        // Only vertical components count: M22 of 1.5 and Transform.Scale.Y of 2 give 3, so a font
        // size of 12 becomes 36.
        var scaleRatio = localToSurface.M22 * Transform.Scale.Y;
        var fontFamily = format.ToFontFamily();
        var fontSize = Math.Max(1f, format.FontSize * scaleRatio);
        _textBox.FontFamily = fontFamily;
        _textBox.FontSize = fontSize;
        // The format weight goes through int as an OpenType weight value.
        _textBox.FontWeight = System.Windows.FontWeight.FromOpenTypeWeight((int)format.Weight);
        _textBox.FontStyle = format.IsItalic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
        // Aligns the state's scaled baseline with the font's own baseline; with Baseline 10, ratio
        // 3, a family baseline of 0.9 and size 36, the shift is 30 - 32.4 = -2.4.
        var baselineShift = state.Baseline * scaleRatio - fontFamily.Baseline * fontSize;
        var localToViewport = new TransformGroup();
        var compensatedPadding = CaretPadding / state.Scale.X;
        localToViewport.Children.Add(new TranslateTransform(-compensatedPadding, baselineShift));
        // The transform group translates first and scales second; the scale is kept at least 0.01
        // so it never collapses or flips.
        localToViewport.Children.Add(new ScaleTransform(Math.Max(0.01f, state.Scale.X), Math.Max(0.01f, state.Scale.Y)));
        _textBox.RenderTransform = localToViewport;
        // Height is expressed before scaling: a boundary height of 40 at Scale.Y 2 gives 20, with
        // a minimum of 4. A non-positive scale leaves the height automatic.
        _textBox.Height = state.Scale.Y > 0
            ? Math.Max(4, surfaceBoundary.Bounds.Height / state.Scale.Y)
            : double.NaN;
    }

    private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Marking the key handled keeps the TextBox from also processing Enter.
        if(e.Key == Key.Enter)
        {
            // No multi-line editing in a proxy transform.
            Complete(commit: true);
            e.Handled = true;
        }
        else if(e.Key == Key.Escape)
        {
            // Escape ends the edit with commit false, the cancel case.
            Complete(commit: false);
            e.Handled = true;
        }
    }

    private void Complete(bool commit)
    {
        // Guards against a second notification, such as a focus loss after Enter.
        if(_completed) return;
        _completed = true;
        Completed?.Invoke(this, commit);
    }

    public override Indicator WithTransform(IScaleTranslateMatrix transform)
    {
        // Builds from the live TextBox text, because State holds only the text from the last
        // Update. The delegates are copied so existing subscribers keep receiving events.
        var updated = new TextEditIndicator(
            State with { Boundary = State.Boundary with { Text = _textBox.Text } },
            _localToSurface,
            transform) {
            TextEdited = TextEdited,
            Completed = Completed
        };
        // The replacement keeps the caret and selection; the old editor no longer reports
        // completion.
        var selectionStart = _textBox.SelectionStart;
        var selectionLength = _textBox.SelectionLength;
        updated._textBox.Loaded += (_, _) => updated._textBox.Select(selectionStart, selectionLength);
        // Silences the old editor, so its later focus loss raises no Completed.
        _completed = true;
        return updated;
    }
}
