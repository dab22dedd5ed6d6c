using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace OblaRo.Controls;

  /// <summary>
  /// A horizontal separated-chain label: the caller sets an ordered
  /// <see cref="Segments"/> collection (with <see cref="Separator"/> between
  /// them) and this control keeps the first segment and as many of the
  /// trailing segments as fit the measured width, replacing the dropped
  /// segments after the first with a single <see cref="Ellipsis"/>.
  /// Non-interactive content.
  /// </summary>
  public class ChainTextBlock : UserControl
  {
    /// <summary>
    /// Substituted by <see cref="Fit"/> for dropped segments.
    /// </summary>
    public const string Ellipsis = "…";

    private readonly TextBlock _textBlock;
    private DpiScale? _dpiScale;

    /// <summary>
    /// Creates the control with its trimming character ellipsis configured and
    /// both keyboard focus and tab navigation removed.
    /// </summary>
    public ChainTextBlock()
    {
      _textBlock = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
      Content = _textBlock;
      Focusable = false;
      IsTabStop = false;
    }

    /// <summary>
    /// Gets or sets the ordered chain segments, leading first.
    /// <see cref="Fit"/> drops the segments following the first one when
    /// space is exhausted.
    /// </summary>
    public IEnumerable<string> Segments
    {
      get => (IEnumerable<string>)GetValue( SegmentsProperty );
      set => SetValue( SegmentsProperty, value );
    }

    /// <summary>
    /// Gets or sets the text placed between each displayed pair of segments
    /// (default <c>/</c>); also placed adjacent to <see cref="Ellipsis"/> when
    /// segments are dropped.
    /// </summary>
    public string Separator
    {
      get => (string)GetValue( SeparatorProperty );
      set => SetValue( SeparatorProperty, value );
    }

    /// <summary>
    /// Gets or sets the casing transform applied per-segment at fit time (not
    /// in a <c>TextBlock</c> converter) so measurement matches the rendered
    /// text.
    /// </summary>
    public CharacterCasing Casing
    {
      get => (CharacterCasing)GetValue( CasingProperty );
      set => SetValue( CasingProperty, value );
    }

    /// <summary>
    /// Gets the text currently displayed by the inner <c>TextBlock</c>
    /// (read-only), so callers can inspect the fitted output.
    /// </summary>
    public string Text => _textBlock.Text;

    /// <summary>
    /// Measures the control against <paramref name="constraint"/>, computing
    /// the fitted content string before delegating size measurement to the
    /// base control.
    /// </summary>
    /// <param name="constraint">The width constraint from the parent layout.</param>
    /// <returns>The desired size reported by <see cref="UserControl.MeasureOverride"/>.</returns>
    protected override Size MeasureOverride( Size constraint )
    {
      // Casing is applied before fitting so the measured widths match the text actually shown; a
      // null Segments becomes an empty list.
      List<string> cased = ( Segments ?? Array.Empty<string>() ).Select( Case ).ToList();

      // Fit measures candidates at the constraint width; an infinite constraint (for example
      // inside a horizontal StackPanel) makes the full join always fit.
      _textBlock.Text = Fit(
        cased,
        Separator ?? string.Empty,
        Ellipsis,
        s => MeasureString( s ).Width,
        constraint.Width );

      // The inner TextBlock keeps CharacterEllipsis trimming as a last resort when even the
      // shortest candidate is wider than the space.
      return base.MeasureOverride( constraint );
    }

    /// <summary>
    /// Applies <see cref="Casing"/> to one segment:
    /// <see cref="CharacterCasing.Lower"/> and <see cref="CharacterCasing.Upper"/>
    /// use the current culture; any other value leaves the segment unchanged.
    /// </summary>
    private string Case( string segment )
    {
      return Casing switch
      {
        CharacterCasing.Lower => segment.ToLower( CultureInfo.CurrentCulture ),
        CharacterCasing.Upper => segment.ToUpper( CultureInfo.CurrentCulture ),
        _ => segment
      };
    }

    /// <summary>
    /// Joins <paramref name="segments"/> with <paramref name="separator"/>; if
    /// the result does not fit within <paramref name="available"/>, tries
    /// candidates of the form <c>first + separator + ellipsis + separator +
    /// tail</c>, where the tail drops one more segment after the first on each
    /// attempt, until one fits. A single segment is returned whole.
    /// </summary>
    /// <param name="segments">The ordered chain segments, leading first.</param>
    /// <param name="separator">The joiner placed between displayed segments.</param>
    /// <param name="ellipsis">The marker substituted for dropped segments.</param>
    /// <param name="width">Measures the width, in device-independent pixels, of a candidate string.</param>
    /// <param name="available">The maximum width the fitted string must fit within.</param>
    /// <returns>The full joined text if it fits, otherwise the first fitting candidate, falling back to the ellipsis followed by the last segment.</returns>
    public static string Fit( IReadOnlyList<string> segments, string separator, string ellipsis,
      Func<string, double> width, double available )
    {
      if( segments.Count == 0 )
      {
        return string.Empty;
      }

      string full = string.Join( separator, segments );

      // A single segment is never collapsed, even if too wide, since there is nothing to drop.
      if( segments.Count == 1 || width( full ) <= available )
      {
        return full;
      }

      // The first segment is always kept; the last segment is kept in every candidate, including
      // the fallback.
      string first = segments[ 0 ];
      string last = segments[ ^1 ];

      // Each pass keeps one fewer segment in the tail, down to the last
      // segment alone.
      for( int dropped = segments.Count - 3; dropped >= 0; dropped-- )
      {
        // Skip(Count - 1 - dropped) keeps the last dropped + 1 segments.
        string restTail = string.Join( separator, segments.Skip( segments.Count - 1 - dropped ) );
        string candidate = string.Join( separator, [ first, ellipsis, restTail ] );
        if( width( candidate ) <= available )
        {
          return candidate;
        }
      }

      // This fallback drops the first segment as well; it is returned without a width check and
      // may still overflow.
      return string.Join( separator, [ ellipsis, last ] );
    }

    /// <summary>
    /// Measures the pixel width of text as it will actually be rendered,
    /// using the control's font settings and DPI.
    /// </summary>
    private Size MeasureString( string text )
    {
      // The DPI is read once and cached; OnDpiChanged refreshes it, so measurement follows the
      // monitor scale.
      _dpiScale ??= VisualTreeHelper.GetDpi( this );

      // The typeface is built from the control's own font properties; it measures accurately only
      // if the inner TextBlock inherits the same font values.
      Typeface typeface = new( FontFamily, FontStyle, FontWeight, FontStretch );
      FormattedText formattedText = new(
        text,
        CultureInfo.CurrentCulture,
        FlowDirection.LeftToRight,
        typeface,
        FontSize,
        Foreground,
        _dpiScale.Value.PixelsPerDip );

      // Only the width is used by Fit.
      return new Size( formattedText.Width, formattedText.Height );
    }

    /// <summary>
    /// Caches the new DPI (handles monitor moves/scale changes), then forces a
    /// fresh measure.
    /// </summary>
    protected override void OnDpiChanged( DpiScale oldDpi, DpiScale newDpi )
    {
      base.OnDpiChanged( oldDpi, newDpi );
      _dpiScale = newDpi;
      // The cached DPI must be updated before re-measuring, or widths would use the old scale.
      InvalidateMeasure();
    }

    /// <summary>
    /// The ordered segments to fit, leading first.
    /// </summary>
    public static readonly DependencyProperty SegmentsProperty =
      DependencyProperty.Register(
        nameof( Segments ),
        typeof( IEnumerable<string> ),
        typeof( ChainTextBlock ),
        new FrameworkPropertyMetadata( null,
          FrameworkPropertyMetadataOptions.AffectsMeasure ) );

    /// <summary>
    /// The joiner between displayed segments (default <c>/</c>).
    /// </summary>
    public static readonly DependencyProperty SeparatorProperty =
      DependencyProperty.Register(
        nameof( Separator ),
        typeof( string ),
        typeof( ChainTextBlock ),
        new FrameworkPropertyMetadata( "/",
          FrameworkPropertyMetadataOptions.AffectsMeasure ) );

    /// <summary>
    /// The per-segment casing transform, applied at fit time (not as a
    /// <c>TextBlock</c> value converter) so measurement matches the rendered
    /// text. Defaults to <see cref="CharacterCasing.Normal"/>.
    /// </summary>
    public static readonly DependencyProperty CasingProperty =
      DependencyProperty.Register(
        nameof( Casing ),
        typeof( CharacterCasing ),
        typeof( ChainTextBlock ),
        new FrameworkPropertyMetadata( CharacterCasing.Normal,
          FrameworkPropertyMetadataOptions.AffectsMeasure ) );
  }
