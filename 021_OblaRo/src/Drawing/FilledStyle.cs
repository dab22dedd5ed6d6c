/*
 * Extends the stroked style with a fill brush. Setting Fill moves the style's subscription from
 * the old brush to the new one, so edits inside the brush surface as FillChanged and Changed on
 * the style. Copying walks the serializable data fields and can keep the destination's media
 * brush, copying only into it. Equivalence, transforms, invalidation and notification scopes run
 * the base behaviour first, then add the fill.
 */
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Media;
using OblaRo.Spatial;
using System.Runtime.CompilerServices;
using OblaRo.Drawing;
using LogAspect = OblaRo.Logging.LogAspect;
using OblaRo.Utils;

namespace OblaRo.Drawing
{
  public class FilledStyle : StrokedStyle
  {
    #region Events

    /// <summary>
    /// Raised with the new and previous brush when Fill is replaced, and with the same brush as
    /// both arguments when the current brush reports an internal change.
    /// </summary>
    public event EventHandler<ChangeEventArgs<Brush>> FillChanged;

    #endregion Events

    #region Methods

    public override string ToString() => this.ToDiagnostic(Stroke, Fill, Opacity);

    public sealed override void CopyTo(Style destination, bool deepCopy = false) => CopyTo(destination, false, deepCopy);

    public virtual void CopyTo(Style destination, bool doNotCopyMedia, bool deepCopy)
    {
      if (destination == this)
        return;

      // A destination that is not a FilledStyle receives nothing, not even stroke or opacity,
      // because the base copy is not called here.
      if (!(destination is FilledStyle filled))
        return;

      using (destination.BeginNotifySuspensionScope(false))
      {
        foreach (var field in ((ISerializable)this).DataFields)
        {
          // With doNotCopyMedia set and a MediaBrush as the source fill, the destination keeps its
          // own MediaBrush, or gets a new one, and the source brush copies into it instead of
          // being shared.
          if (doNotCopyMedia && field.Name == nameof(Fill) && Fill is MediaBrush omb)
          {
            // Copy the source of the media brush to the destination
            var mb = filled.Fill as MediaBrush ?? new MediaBrush();
            omb.CopyTo(mb, false, true, deepCopy);
            filled.Fill = mb;
          }
          else
            field.CopyValue(this, destination, deepCopy);
        }
      }
    }

    public override bool IsEquivalent(object other, Tolerance tolerance)
    {
      if (!base.IsEquivalent(other, tolerance))
        return false;

      var self = this;
      if (!(other is FilledStyle filledStyle))
        return false;

      // Compare fill
      if (self.Fill != null && filledStyle.Fill == null || self.Fill == null && filledStyle.Fill != null)
        return false;
      if (self.Fill != null)
      {
        var fill = filledStyle.Fill?.IsEquivalent(self.Fill, tolerance) == true;
        if (!fill)
          return false;
      }

      // All requirements passed
      return true;
    }

    public override Style Transform(ITransform matrix)
    {
      var style = (FilledStyle)base.Transform(matrix);
      style.Stroke = style.Stroke?.Transform(matrix);
      style.Fill = style.Fill?.Transform(matrix);
      return style;
    }

    public override void InvalidatePlatformInstances(bool destroy = false)
    {
      base.InvalidatePlatformInstances(destroy);
      Fill?.InvalidatePlatformInstance(destroy);
    }

    public override Style CloneEmpty() => new FilledStyle();

    protected override void FillSerializableFields(IDataFields fields)
    {
      base.FillSerializableFields(fields);
      fields
        .ForType<FilledStyle>()
        .Add<Brush>(nameof(Fill), r => r.Fill, (r, v) => r.Fill = v);
    }

    /// <summary>
    /// Suspending the style also opens a scope on the fill brush; a null fill adds nothing because
    /// WhereNotNull drops the empty entry.
    /// </summary>
    protected override IEnumerable<NotifySuspensionScope> PropagateSuspension() => base.PropagateSuspension().Concat(new NotifySuspensionScope?[] {
      Fill?.BeginNotifySuspensionScope(true),
    }.WhereNotNull());

    protected override IEnumerable<NotifySynchronizationScope> PropagateSynchronization() => base.PropagateSynchronization().Concat(new NotifySynchronizationScope?[] {
      Fill?.BeginNotifySynchronizationScope(true),
    }.WhereNotNull());

    /// <summary>
    /// Raises FillChanged, handing any fault to HandleFaulted with the drawing-model log aspect,
    /// then raises the style's general Changed event.
    /// </summary>
    private void OnFillChanged(Brush value, Brush previous)
    {
      Notifier.RaiseEvent(FillChanged, ChangeEventArgs.Create(value, previous))
        .HandleFaulted(LogAspect.DrawingModel);
      OnChanged();
    }

    private void HandleFillChanged(object sender, EventArgs e)
    {
      OnFillChanged(Fill, Fill);
    }

    #endregion Methods

    #region Properties

    /// <summary>
    /// Returns the fill or the stroke brush, whichever has the more opaque predominant colour, with
    /// ties going to the fill; a stroke without positive thickness is ignored. Example: fill alpha
    /// 128 and a stroke of thickness 2 and alpha 255 give the stroke brush.
    /// </summary>
    public override Brush PredominantBrush
    {
      get
      {
        var fill = Fill;
        var stroke = Stroke?.Thickness > 0 ? Stroke?.Brush : null;
        var fillAlpha = fill?.PredominantColor ?? Colors.Transparent;
        var strokeAlpha = stroke?.PredominantColor ?? Colors.Transparent;
        return fillAlpha.A == strokeAlpha.A
          ? fill
          : (fillAlpha.A > strokeAlpha.A)
            ? fill
            : stroke;
      }
    }

    public Brush Fill
    {
      get { return _fill; }
      set
      {
        if (value == _fill)
          return;

        // If we're setting the brush to an existing media brush, then just update its source
        if (_fill is MediaBrush oldMediaFill && oldMediaFill.Media is IImageMedia)
        {
          // While the fill is a MediaBrush showing image media, assigning another MediaBrush only
          // copies its viewport and rotation into the current brush and returns before the
          // property-change steps; assigning any other non-null brush throws, and null clears the
          // fill below.
          if (value is MediaBrush newMediaFill)
          {
            newMediaFill.Viewport.CopyTo(oldMediaFill.Viewport, false);
            oldMediaFill.Rotation = newMediaFill.Rotation;
            return;
          }
          else if (value is not null)
            Guard.Throw(new InvalidOperationException("A media source has already been set."), nameof(Fill));
        }

        // Continue with property set
        if (!Notifier.SetProperty(ref _fill, value, out var previous, nameof(Fill)))
          return;

        // Stop watching previous brush
        if (previous is not null)
          previous.Changed -= HandleFillChanged;

        // Watch the new brush
        if (value is not null)
          value.Changed += HandleFillChanged;

        OnFillChanged(value, previous);
        OnPropertyChanged(nameof(Fill));
      }
    }

    private Brush _fill;

    #endregion Properties
  }
}
