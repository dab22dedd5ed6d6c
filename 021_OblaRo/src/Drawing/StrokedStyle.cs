/*
 * Adds an optional stroke and a DrawStrokeOverChildren flag to the base style. The Stroke setter
 * moves the style's Changed subscription from the old stroke to the new one, so edits inside the
 * stroke raise the style's Changed event. Equivalence, transform, invalidation and notification
 * scopes each run the base behaviour first, then handle the stroke.
 */
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Spatial;
using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Drawing;
using OblaRo.Utils;

namespace OblaRo.Drawing
{
  public class StrokedStyle : Style
  {
    public override string ToString()
      => this.ToDiagnostic(Stroke, Opacity);

    /// <summary>
    /// Suspends the destination's notifications for the whole base copy.
    /// </summary>
    public override void CopyTo(Style destination, bool deepCopy = false)
    {
      using (destination.BeginNotifySuspensionScope(false))
        base.CopyTo(destination, deepCopy);
    }

    public override bool IsEquivalent(object other, Tolerance tolerance)
    {
      if (!base.IsEquivalent(other, tolerance))
        return false;

      var self = this;
      if (!(other is StrokedStyle strokedStyle))
        return false;

      // Compare outline
      if (self.Stroke != null && strokedStyle.Stroke == null || self.Stroke == null && strokedStyle.Stroke != null)
        return false;
      // A stroke on only one side fails; when both exist they are compared within the tolerance.
      if (self.Stroke != null)
      {
        var outline = strokedStyle.Stroke?.IsEquivalent(self.Stroke, tolerance) == true;
        if (!outline)
          return false;
      }

      // Compare drawing over children
      if (self.DrawStrokeOverChildren != strokedStyle.DrawStrokeOverChildren)
        return false;

      // All requirements passed
      return true;
    }

    public override Style Transform(ITransform matrix)
    {
      var style = (StrokedStyle)base.Transform(matrix);
      style.Stroke = style.Stroke?.Transform(matrix);
      return style;
    }

    public override void InvalidatePlatformInstances(bool destroy = false)
    {
      base.InvalidatePlatformInstances(destroy);
      Stroke?.InvalidatePlatformInstance(destroy);
    }

    public override Style CloneEmpty() => new StrokedStyle();

    protected override void FillSerializableFields(IDataFields fields)
    {
      base.FillSerializableFields(fields);
      fields
        .ForType<StrokedStyle>()
        .Add<Stroke>(nameof(Stroke), r => r.Stroke, (r, v) => r.Stroke = v)
        .Add<bool>(nameof(DrawStrokeOverChildren), r => r.DrawStrokeOverChildren, (r, v) => r.DrawStrokeOverChildren = v);
    }

    /// <summary>
    /// Suspending the style opens a scope on the stroke too; a null stroke adds nothing.
    /// </summary>
    protected override IEnumerable<NotifySuspensionScope> PropagateSuspension() => base.PropagateSuspension().Concat(new NotifySuspensionScope?[] {
      Stroke?.BeginNotifySuspensionScope(true),
    }.WhereNotNull());

    protected override IEnumerable<NotifySynchronizationScope> PropagateSynchronization() => base.PropagateSynchronization().Concat(new NotifySynchronizationScope?[] {
      Stroke?.BeginNotifySynchronizationScope(true),
    }.WhereNotNull());

    private void HandleStrokeChanged(object sender, EventArgs e)
    {
      OnChanged();
    }

    /// <summary>
    /// Returns the stroke brush regardless of thickness; FilledStyle overrides this to weigh in the
    /// fill.
    /// </summary>
    public override Brush PredominantBrush => Stroke?.Brush;

    public Stroke Stroke
    {
      get { return _stroke; }
      set
      {
        // When SetProperty returns false nothing further happens, so the event subscriptions are
        // left as they are.
        if (!Notifier.SetProperty(ref _stroke, value, out var previous, nameof(Stroke)))
          return;

        // Stop watching previous outline
        if (previous != null)
          previous.Changed -= HandleStrokeChanged;

        // Watch the new outline
        if (value != null)
          value.Changed += HandleStrokeChanged;

        OnChanged();
        OnPropertyChanged(nameof(Stroke));
      }
    }

    /// <summary>
    /// Plain auto-property: setting it raises neither Changed nor PropertyChanged, though it is
    /// serialized and compared.
    /// </summary>
    public bool DrawStrokeOverChildren { get; set; }

    private Stroke _stroke;
  }
}
