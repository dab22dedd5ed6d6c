/*
 * Root of the style hierarchy: holds opacity and blend mode, raises Changed whenever either
 * changes, and registers both for serialization. Derived styles hook into the virtual equivalence,
 * transform, invalidation and predominant-brush members.
 */
using System;
using OblaRo.Spatial;
using OblaRo.Data;
using OblaRo.Extensions;

namespace OblaRo.Drawing
{
  public class Style : SerializableObject<Style>, ICanTransform<Style>
  {
    #region Events

    public event EventHandler Changed;

    #endregion Events

    #region Constructors

    public Style() : base(DataObjectType.Style)
    {
      this.Notifier.SynchronizeNotificationsPermanently();
    }

    #endregion Contructors

    #region Methods

    /// <summary>
    /// Opacity is compared within the tolerance and blend mode exactly; an object that is not a
    /// Style is never equivalent.
    /// </summary>
    public override bool IsEquivalent(object other, Tolerance tolerance)
    {
      var self = this;
      if (!(other is Style style))
        return false;

      // Compare opacity
      if (!self.Opacity.IsEquivalent(style.Opacity, tolerance))
        return false;

      // Compare blend mode
      if (self.BlendMode != style.BlendMode)
        return false;

      // All requirements passed
      return true;
    }

    public virtual void InvalidatePlatformInstances(bool destroy = false)
    {
    }

    /// <summary>
    /// The default transform only clones; overrides cast this clone and adjust it, so this instance
    /// is not modified.
    /// </summary>
    public virtual Style Transform(ITransform matrix) => Clone(true);

    protected override void FillSerializableFields(IDataFields fields)
    {
      base.FillSerializableFields(fields);
      fields
        .ForType<Style>()
        .Add<float>(nameof(Opacity), r => r.Opacity, (r, v) => r.Opacity = v)
        .Add<BlendMode>(nameof(BlendMode), r => r.BlendMode, (r, v) => r.BlendMode = v);
    }

    protected virtual void OnChanged()
    {
      Notifier.RaiseEvent(Changed);
    }

    #endregion Methods

    #region Properties

    public bool CanEditPredominantColor => PredominantBrush?.CanEditPredominantColor ?? false;

    public Color? PredominantColor
    {
      get => PredominantBrush?.PredominantColor;
      set
      {
        // A null assignment is ignored; with no predominant brush the value is dropped, but
        // PropertyChanged is still raised.
        if (!value.HasValue)
          return;

        var brush = PredominantBrush;
        if (brush is not null)
          brush.PredominantColor = value.Value;
        OnPropertyChanged(nameof(PredominantColor));
      }
    }

    /// <summary>
    /// Null here makes CanEditPredominantColor false and PredominantColor null.
    /// </summary>
    public virtual Brush PredominantBrush => null;

    public float Opacity
    {
      get { return _opacity; }
      set
      {
        if (!Notifier.SetProperty(ref _opacity, value, out var previous, nameof(Opacity)))
          return;

        OnChanged();
        OnPropertyChanged(nameof(Opacity));
      }
    }

    public BlendMode BlendMode
    {
      get { return _blendMode; }
      set
      {
        if (!Notifier.SetProperty(ref _blendMode, value, out var previous, nameof(BlendMode)))
          return;

        OnChanged();
        OnPropertyChanged(nameof(BlendMode));
      }
    }

    /// <summary>
    /// Styles start fully opaque with normal blending.
    /// </summary>
    private float _opacity = 1;
    private BlendMode _blendMode = BlendMode.Normal;

    #endregion Properties
  }
}
