/*
 * Places a drawing inside its parent by showing a window of its content, FitRange, scaled and
 * aligned according to Fit and the two alignments. UpdateTransforms turns these into a
 * scale-and-translate matrix for the parent's layout size, and Interpolate blends the window
 * between two layouts that share the same discrete settings. Changes to FitRange, Fit or either
 * alignment raise OnChanged, and suspension and synchronization scopes on the layout are extended
 * to FitRange. The static Show helpers switch a drawing to a FitLayout with a preset window and
 * return a change holding the prior layout, shape and style.
 */
using OblaRo.Data;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.Spatial;
using OblaRo.Utils;
using System;
using System.Collections.Generic;

namespace OblaRo.Drawing {
  public class FitLayout : Layout<FitLayout> {
    //
    // Constructor
    //

    public FitLayout() {
      // FitRange is created once and never replaced, so this subscription stays valid for the
      // layout's lifetime.
      FitRange = new Viewport();
      FitRange.Changed += HandleFitRangeChanged;
    }

    //
    // Methods
    //
    public override string ToString()
      => this.ToDiagnostic(FitRange.Bounds);

    /// <summary>
    /// Interpolates between this object and another target object of the same type.
    /// Any components that cannot be interpolated (like booleans) should be set to when percent is 0 or 1.
    /// Objects of different concrete types cannot be interploated and result in an exception.
    /// </summary>
    /// <param name="percent">
    /// The percentage to use while interpoloating.
    /// A value less than or equal to 0 returns a copy of this object.
    /// A value greater than or equal to 1 return a copy of the target object.
    /// </param>
    /// <param name="final">
    /// The object to interpolate with.
    /// If null, no interpolation will take place.
    /// </param>
    /// <returns>The interpolated object, or this object if the final object was null.</returns>
    public override FitLayout Interpolate(float percent, FitLayout final) {
      // Layouts whose fit or alignments differ are not blended; the current layout is kept until
      // percent reaches 1, when final itself is returned.
      if (percent <= 0 ||
          final == null ||
          IsEquivalent(final) ||
          HorizontalAlign != final.HorizontalAlign ||
          VerticalAlign != final.VerticalAlign ||
          Fit != final.Fit)
        return this;

      if (percent >= 1)
        return final;

      // Only normalized bounds are blended. Example: from (0,0,1,1) to (0,0.9,1,0.1) at 0.5 gives
      // top-left (0,0.45) and size (1,0.55).
      var endBounds = final.FitRange.NormalizedBounds;
      var beginBounds = FitRange.NormalizedBounds;

      var topLeftOffset =
        (endBounds.TopLeft -
        beginBounds.TopLeft) * percent;

      var sizeOffset =
        (endBounds.Size.ToVector() -
        beginBounds.Size.ToVector()) * percent;

      // The blended bounds go onto a clone of this layout, whose fit and alignments already match
      // final.
      var result = (FitLayout)Clone(true);

      var candidateTopLeft = beginBounds.TopLeft + topLeftOffset;
      var candidateSize = beginBounds.Size + sizeOffset.ToSize();

      result.FitRange.NormalizedBounds =
        new Extent(
          candidateTopLeft,
          candidateSize);

      return result;
    }

    /// <summary>
    /// Returns true if this object is equivalent to another.
    /// Objects of different types are never equivalent.
    /// Null objects are never equivalent.
    /// </summary>
    /// <param name="other">The object to compare.</param>
    /// <param name="tolerance">The tolerance used when comparing floats.</param>
    /// <returns>True if the objects are equivalent.</returns>
    public sealed override bool IsEquivalent(object other, Tolerance tolerance) {
      // The runtime types must match exactly, so a subclass instance is never equivalent to a
      // FitLayout.
      if (other?.GetType() != GetType() ||
          !(other is FitLayout q)) {
        return false;
      }

      if (q.HorizontalAlign != HorizontalAlign ||
          q.VerticalAlign != VerticalAlign ||
          q.Fit != Fit) {
        return false;
      }

      return
        q.FitRange.IsEquivalent(FitRange, tolerance);
    }

    public override LayoutTransformChanges UpdateTransforms(
      ILayoutTransforms parentTransforms,
      LayoutTransforms result) {
      // Without a parent or with a zero parent size, nothing is computed and result is left
      // untouched.
      if (parentTransforms == null || parentTransforms.LayoutSize.IsEquivalentToZero())
        return LayoutTransformChanges.None;

      var requestedNor = FitRange.NormalizedBounds;
      var initialReq = FitRange.Bounds;
      var fullSize = FitRange.FullSize;
      var parentSize = parentTransforms.LayoutSize;

      // When the window has no usable size, the base layout handles the transforms.
      if (!initialReq.IsValid || initialReq.Size.IsEquivalentToZero())
        return base.UpdateTransforms(parentTransforms, result);

      // Determine the usable bounds from our normalized viewport and parent size.
      GetFitAlignment(out var fit, out var horizontalAlignment, out var verticalAlignment);

      float width = 0f;
      float height = 0f;
      float scaleX = 1f;
      float scaleY = 1f;

      // Any fit other than Scaled or Stretched leaves width and height at zero and scale at one.
      switch (fit) {
        case Fit.Scaled:
          var aspect = initialReq.Aspect.Ratio;

          // Treating Ratio as width over height, as the divisions below do. Example: in a 200x100
          // parent, aspect 1 gives 200x200 scaled by min(1, 0.5) to 100x100; aspect 4 gives
          // 400x100 scaled by min(0.5, 1) to 200x50.
          if (aspect.IsLessThanAndNotEquivalent(parentSize.Aspect.Ratio)) {
            width = parentSize.Width;
            height = parentSize.Width / aspect;
          }
          else {
            width = parentSize.Height * aspect;
            height = parentSize.Height;
          }

          scaleY = scaleX = Math.Min(
            parentSize.Width / width,
            parentSize.Height / height);

          break;

        case Fit.Stretched:
          height = initialReq.Height;
          width = height;

          scaleY = scaleX = Math.Min(
            parentSize.Width / width,
            parentSize.Height / height);

          break;
      }

      initialReq = new Extent(
        initialReq.X,
        initialReq.Y,
        width,
        height);

      // Scale the dimensions
      initialReq = initialReq.Scale(scaleX, scaleY);

      // Find the size delta.
      var sizeOffset = initialReq.Size / requestedNor.Size;

      // Position based on alignment.
      float candidateX = 0;

      switch (horizontalAlignment) {
        case HorizontalAlign.Left: candidateX = 0; break;
        case HorizontalAlign.Right: candidateX = parentSize.Width - initialReq.Width; break;
        case HorizontalAlign.Center: candidateX = (parentSize.Width - sizeOffset.Width) / 2f; break;
        // Values not listed, such as the Fit used by the Show helpers, center on the fitted size.
        default: candidateX = (parentSize.Width - initialReq.Width) / 2f; break;
      }

      float candidateY = 0;

      switch (verticalAlignment) {
        case VerticalAlign.Top: candidateY = 0; break;
        case VerticalAlign.Bottom: candidateY = parentSize.Height - initialReq.Height; break;
        case VerticalAlign.Middle: candidateY = (parentSize.Height - sizeOffset.Height) / 2f; break;
        default: candidateY = (parentSize.Height - initialReq.Height) / 2f; break;
      }

      // Build a bounds that is scaled and translated.
      var reqBounds = new Extent(
        candidateX,
        candidateY,
        initialReq.Width,
        initialReq.Height);

      // The scale maps full-size content coordinates to parent coordinates, and the translation
      // moves the window's normalized top-left onto the aligned position.
      var scale = new Vector(
        sizeOffset.Width / fullSize.Width,
        sizeOffset.Height / fullSize.Height);

      var translation = new Vector(
        reqBounds.X - requestedNor.X * (sizeOffset.Width),
        reqBounds.Y - requestedNor.Y * (sizeOffset.Height));

      var matrix =
        new ScaleTranslateMatrix {
          Scale = scale,
          Translate = translation
        };

      return result.Update(fullSize, matrix);
    }

    protected void GetFitAlignment(out Fit fit, out HorizontalAlign horizontalAlign, out VerticalAlign verticalAlign) {
      fit = Fit;
      horizontalAlign = HorizontalAlign;
      verticalAlign = VerticalAlign;
    }

    protected override void FillSerializableFields(IDataFields fields) {
      base.FillSerializableFields(fields);

      fields.ForType<FitLayout>()
        .Add<Viewport>(
          nameof(FitRange),
          r => r.FitRange,
          (r, v) => {
            // FitRange has no setter, so incoming values are copied into the existing viewport,
            // which keeps the Changed subscription; a null value is ignored.
            if (v != null)
              v.CopyTo(r.FitRange);
          })
        .Add(
          nameof(Fit),
          r => r.Fit,
          (r, v) => r.Fit = v)
        .Add(
          nameof(HorizontalAlign),
          r => r.HorizontalAlign,
          (r, v) => r.HorizontalAlign = v)
        .Add(
          nameof(VerticalAlign),
          r => r.VerticalAlign,
          (r, v) => r.VerticalAlign = v);
    }

    protected override IEnumerable<NotifySuspensionScope> PropagateSuspension()
      => base.PropagateSuspension().Append(
        FitRange.BeginNotifySuspensionScope(true));

    protected override IEnumerable<NotifySynchronizationScope> PropagateSynchronization()
      => base.PropagateSynchronization().Append(
        FitRange.BeginNotifySynchronizationScope());

    private void HandleFitRangeChanged(object sender, EventArgs e)
      => OnChanged();

    public static CanvasChange ShowAll(CanvasDrawing drawing)
      => SetFitLayout(
        drawing,
        VerticalAlign.Fit,
        Full);

    public static CanvasChange ShowFullHeight(CanvasDrawing drawing)
      => ShowAll(drawing);

    public static CanvasChange ShowFullWidthAtTop(CanvasDrawing drawing)
      => SetFitLayout(
        drawing,
        VerticalAlign.Top,
        FullWidthAtTop);

    public static CanvasChange ShowFullWidthAtBottom(CanvasDrawing drawing)
      => SetFitLayout(
        drawing,
        VerticalAlign.Bottom,
        FullWidthAtBottom);

    private static CanvasChange SetFitLayout(
      CanvasDrawing drawing,
      VerticalAlign vAlign,
      Extent normalizedBounds) {
      // The prior state is captured before anything is changed so that the returned change can
      // restore it.
      if (drawing == null)
        return CanvasChange.None;

      var priorLayout = drawing.Layout.ToDataObject();
      var priorShape = drawing.Shape.ToDataObject();
      var priorStyle = drawing.Style.ToDataObject();

      using (drawing.BeginNotifySuspensionScope(false)) {
        // Any other kind of layout is replaced by a new FitLayout.
        if (drawing.Layout is not FitLayout fr) {
          fr = new FitLayout();
          drawing.Layout = fr;
        }

        if (drawing.GetFill() is IHasViewport hv)
          hv.Viewport.NormalizedBounds = new Extent(1, 1);

        // Property changes are grouped under a suspension scope while the settings are applied.
        using (fr.BeginNotifySuspensionScope(false)) {
          fr.Fit = Fit.Scaled;
          fr.HorizontalAlign = HorizontalAlign.Fit;
          fr.VerticalAlign = vAlign;

          // The shape is reset before FullSize is read, so the viewport's full size matches the
          // reset bounds.
          drawing.ResetShape();

          fr.FitRange.FullSize = drawing.Bounds.Size;
          fr.FitRange.NormalizedBounds = normalizedBounds;
        }
      }

      return CanvasChange.CreateLayoutChange(
        drawing,
        priorLayout,
        priorShape,
        priorStyle);
    }

    //
    // Properties
    //
    public static Extent FullWidthAtTop => new(0, 0, 1, 0.100f);
    public static Extent FullWidthAtBottom => new(0, 0.9f, 1, 0.100f);
    public static Extent FullHeightAtLeft => new(0, 0, 0.1f, 1);
    public static Extent Full => new(0, 0, 1, 1);

    public Viewport FitRange { get; }
    public Fit Fit {
      get => _fit;
      set {
        // SetProperty returning false means the value is unchanged, and no change or property
        // event is raised.
        if (!Notifier.SetProperty(
          ref _fit,
          value,
          out _,
          true,
          propertyName: nameof(Fit))) {
          return;
        }

        OnChanged();
        OnPropertyChanged(nameof(Fit));
      }
    }
    public HorizontalAlign HorizontalAlign {
      get => _horizontalAlign;
      set {
        if (!Notifier.SetProperty(
          ref _horizontalAlign,
          value,
          out _,
          true,
          propertyName: nameof(HorizontalAlign))) {
          return;
        }

        OnChanged();
        OnPropertyChanged(nameof(HorizontalAlign));
      }
    }
    public VerticalAlign VerticalAlign {
      get => _verticalAlign;
      set {
        if (!Notifier.SetProperty(
          ref _verticalAlign,
          value,
          out _,
          true,
          propertyName: nameof(VerticalAlign))) {
          return;
        }

        OnChanged();
        OnPropertyChanged(nameof(VerticalAlign));
      }
    }

    private Fit _fit;
    /// <summary>
    /// Unless set otherwise, content is centered on both axes.
    /// </summary>
    private HorizontalAlign _horizontalAlign = HorizontalAlign.Center;
    private VerticalAlign _verticalAlign = VerticalAlign.Middle;
  }
}
