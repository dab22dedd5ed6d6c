/*
 * A canvas drawing whose shape is a TextBoundary built from its Text and its style's text format.
 * Whenever a change is reported, the boundary is rebuilt if the text or format no longer match it;
 * otherwise the change is passed on to the base drawing.
 */
using System;
using System.Collections.Generic;
using OblaRo.Data;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.Spatial;
using Shape = OblaRo.Drawing.Shapes.Shape;

namespace OblaRo.Drawing
{
  public class TextDrawing : CanvasDrawing<TextStyle>
  {
    #region Constructors

    public TextDrawing() : base(new TextBoundary())
    {
      Text = string.Empty;
    }

    public TextDrawing(string text) : this()
    {
      Text = text;
    }

    #endregion Constructors

    #region Methods

    public override void CopyTo(CanvasDrawing destination, bool doNotIncludeChildren, bool doNotCopyMedia, bool copyPlatformInstanceReference, bool deepCopy)
    {
      using (destination.BeginNotifySuspensionScope(false))
      {
        base.CopyTo(destination, doNotIncludeChildren, doNotCopyMedia, copyPlatformInstanceReference, deepCopy);
        if (destination is TextDrawing td)
          td.Text = Text;
      }
    }

    public override CanvasDrawing CloneEmpty() => new TextDrawing();

    protected override Layout CreateDefaultLayout() => new ScrollingLayout();

    /// <summary>
    /// Pulls the text from the TextBoundary shape, so Text stays in step with the boundary.
    /// </summary>
    protected override void OnShapeChanging()
    {
      base.OnShapeChanging();
      if (Shape is TextBoundary tb)
        Text = tb.Text;
    }

    protected override void OnChanged(bool raiseEventSynchronously = false)
    {
      var oldBoundary = Shape as TextBoundary;
      var hasTextChanged = oldBoundary?.Text != Text;
      // A boundary without a format, or with one not equivalent to the style's, counts as changed.
      var hasFormatChanged = oldBoundary is null || oldBoundary.Format?.IsEquivalent(Style.Format) != true;
      if (oldBoundary == null || hasTextChanged || hasFormatChanged)
      {
        // The replacement keeps the old shape's bounds, or default bounds when there is no shape;
        // e.g. Text changing from "A" to "AB" yields a new boundary at the same extent.
        Shape = new TextBoundary(Shape?.Bounds ?? default, Text, Style.Format);
      }
      else
        base.OnChanged(raiseEventSynchronously);
    }

    #endregion Methods

    #region Properties

    public string Text
    {
      get { return _text; }
      set
      {
        if (!Notifier.SetProperty(ref _text, value, out var previous, nameof(Text)))
          return;

        OnChanged();
        OnPropertyChanged(nameof(Text));
      }
    }

    private string _text;

    #endregion Properties
  }
}
