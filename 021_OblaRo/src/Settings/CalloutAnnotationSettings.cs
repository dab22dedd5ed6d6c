/*
 * Holds the look of a callout annotation and applies it: a tinted, optionally blurred mask over
 * the media, effects on the source region and the popup, popup stroke and corners, and a connector
 * drawing. SetDefaults first fills the option lists through InitializeOptions, then assigns
 * defaults, some of them picked by position in those lists. CopyTo turns the settings into media
 * effects, cloned effects, a connector copy and stroke values on a CalloutAnnotation, or copies
 * them into another settings object. IsEquivalent compares two settings member by member with a
 * tolerance. Each option holds a setter and a match test bound to this instance, so the lists must
 * be built before they are read.
 */
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Effects;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Settings;

/// <summary>
/// State lives in private fields behind notifying properties; the Options lists are created per
/// instance because their setters and match tests capture this object.
/// </summary>
public class CalloutAnnotationSettings : AnnotationSettings
{
    /// <summary>
    /// Backing fields for the properties below; the source effect, popup effect and connector may
    /// be null, which CopyTo reads as nothing to apply.
    /// </summary>
    private bool _isMaskVisible;
    private bool _showSourceRegion;
    private Color _maskColor;
    private float _maskOpacity;
    private float _maskBlurRadius;
    private Effect _sourceEffect;
    private Effect _popupEffect;
    private Color _popupStrokeColor;
    private float _popupStrokeThickness;
    private float _popupCornerRadius;
    private Thickness _popupMargin;
    private bool _syncAnnotations;
    private CanvasDrawing _connector;

    /// <summary>
    /// Resets the base settings, rebuilds the option lists and assigns defaults. With
    /// doNotPopulateStyles true, StyleOptions is left unfilled; InitializeOptions passes true for
    /// the two presets it creates, since each of those would otherwise build presets of its own and
    /// recurse without end.
    /// </summary>
    public void SetDefaults(bool doNotPopulateStyles)
    {
        base.SetDefaults();

        // Must run before the Skip lookups below, which read the lists it fills.
        InitializeOptions(doNotPopulateStyles);

        IsMaskVisible = true;
        ShowSourceRegion = true;
        MaskBlurRadius = 0;
        MaskColor = Colors.Black;
        // Opacity is a fraction from 0 to 1; CopyTo scales it to a byte alpha, so 0.5 ends up as
        // 127.
        MaskOpacity = 0.5f;

        PopupCornerRadius = 8;
        PopupStrokeColor = Colors.Black;
        PopupStrokeThickness = 1;
        PopupMargin = new Thickness(24);
        SyncAnnotations = true;

        // Defaults are taken by position as each Options enumerates its items: Skip(1) takes the
        // second entry, Skip(3) the fourth and Skip(6) the seventh. If that entry is a null item
        // or the list is too short, ?.Value leaves the property null.
        PopupEffect = PopupEffectOptions.Skip(1).FirstOrDefault()?.Value;
        SourceEffect = SourceEffectOptions.Skip(3).FirstOrDefault()?.Value;
        Connector = ConnectorOptions.Skip(6).FirstOrDefault()?.Value;
        MinSize = new Size(20);
    }
    /// <summary>
    /// Sealed, so derived types cannot override it further; the parameterless reset always builds
    /// the full style presets by passing false.
    /// </summary>
    public sealed override void SetDefaults()
    {
        SetDefaults(false);
    }

    /// <summary>
    /// Returns a fresh instance with no values copied into it; callers fill it afterwards, for
    /// example through CopyTo.
    /// </summary>
    public override AnnotationSettings CloneEmpty()
    {
        return new CalloutAnnotationSettings();
    }

    /// <summary>
    /// Applies these settings to a callout annotation and does nothing for any other annotation
    /// type. Effects are appended to the annotation's collections, not swapped in, so applying
    /// twice adds them twice. deepCopy is passed only to the connector copy.
    /// </summary>
    public override void CopyTo(Annotation destination, bool deepCopy = false)
    {
        if (destination is not CalloutAnnotation annotation)
            return;

        annotation.IsSyncingAnnotationsWithMedia = SyncAnnotations;

        if (IsMaskVisible)
        {
            // Truncating cast: an opacity of 0.5 gives 127.5, stored as 127, and 1 gives 255. The
            // alpha of MaskColor is dropped and replaced by this one.
            var alpha = (byte)(MaskOpacity * 255);
            var shadeMask = MaskColor;
            var shadeEffect = new OverlayEffect(new Color(alpha, shadeMask.R, shadeMask.G, shadeMask.B));
            // The tinted overlay is added before the blur, so it comes first in MediaEffects.
            annotation.MediaEffects.Add(shadeEffect);

            // A radius within tolerance of 0 adds no blur effect, only a radius clearly above zero
            // does.
            if (MaskBlurRadius.IsGreaterThanAndNotEquivalent(0))
            {
                var blurEffect = new BlurEffect(MaskBlurRadius) { UseFeatheredEdges = true };
                annotation.MediaEffects.Add(blurEffect);
            }
        }

        var connector = Connector;
        if (connector is not null)
        {
            // The destination connector's Id is saved before the copy and restored after it, so
            // whatever CopyTo writes, the annotation keeps its own connector Id.
            var destinationId = annotation.Connector.Id;
            connector.CopyTo(annotation.Connector, deepCopy);
            annotation.Connector.Id = destinationId;
        }

        // A clone is added rather than the effect instance these settings hold.
        if (SourceEffect is not null)
            annotation.Source.Effects.Add(SourceEffect.Clone(false));

        if (PopupEffect is not null)
            annotation.Effects.Add(PopupEffect.Clone(false));

        // A zero thickness leaves the existing Style.Stroke as it is; any other value replaces it
        // with a solid stroke in PopupStrokeColor.
        if (!PopupStrokeThickness.IsEquivalentToZero())
        {
            annotation.Style.Stroke = new Stroke()
            {
                Brush = new SolidColorBrush(PopupStrokeColor),
                Thickness = PopupStrokeThickness
            };
        }
        // Both are set whatever the thickness, so StrokeThickness becomes 0 even when the stroke
        // above was left untouched.
        annotation.CornerRadius = new Size(PopupCornerRadius);
        annotation.StrokeThickness = PopupStrokeThickness;
    }

    /// <summary>
    /// Copies the values into another settings object, rejecting null first; a destination of any
    /// other type is left unchanged. Nullable members pass null through via ?., effects are cloned
    /// with false and the connector clone follows deepCopy.
    /// </summary>
    public override void CopyTo(AnnotationSettings destination, bool deepCopy = false)
    {
        Guard.IsNotNull(destination);

        if (destination is CalloutAnnotationSettings settings)
        {
            settings.Connector = Connector?.Clone(deepCopy);
            settings.IsMaskVisible = IsMaskVisible;
            settings.ShowSourceRegion = ShowSourceRegion;
            settings.MaskBlurRadius = MaskBlurRadius;
            settings.MaskColor = MaskColor;
            settings.MaskOpacity = MaskOpacity;
            settings.PopupCornerRadius = PopupCornerRadius;
            settings.PopupEffect = PopupEffect?.Clone(false);
            settings.PopupStrokeColor = PopupStrokeColor;
            settings.PopupStrokeThickness = PopupStrokeThickness;
            settings.SourceEffect = SourceEffect?.Clone(false);
            settings.SyncAnnotations = SyncAnnotations;
        }
    }

    /// <summary>
    /// Returns false for any non-callout object. Reference members pass when both are null, fail
    /// when only one is null, and otherwise defer to their own IsEquivalent; float members go
    /// through IsEquivalent, while colors and flags must match exactly.
    /// </summary>
    public override bool IsEquivalent(object other, Tolerance tolerance)
    {
        if (other is not CalloutAnnotationSettings settings)
            return false;

        // Worked case: this Connector null and the other non-null fails the second clause; both
        // null fails no clause. The third clause is reached only when the first did not hold, so
        // settings.Connector is not null there.
        if (Connector is not null && settings.Connector is null ||
            Connector is null && settings.Connector is not null ||
            Connector is not null && settings.Connector!.IsEquivalent(Connector, tolerance) is not true)
        {
            return false;
        }

        if (SourceEffect is not null && settings.SourceEffect is null ||
            SourceEffect is null && settings.SourceEffect is not null ||
            SourceEffect is not null && settings.SourceEffect!.IsEquivalent(SourceEffect, tolerance) is not true)
        {
            return false;
        }

        // Popup stroke, corner radius and popup effect are checked together; the effect test
        // follows the same null pattern as the connector.
        if (settings.PopupStrokeThickness.IsEquivalent(PopupStrokeThickness, tolerance) is not true ||
            settings.PopupStrokeColor != PopupStrokeColor ||
            settings.PopupCornerRadius.IsEquivalent(PopupCornerRadius, tolerance) is not true ||
            (PopupEffect is not null && settings.PopupEffect is null ||
             PopupEffect is null && settings.PopupEffect is not null ||
             PopupEffect is not null && settings.PopupEffect!.IsEquivalent(PopupEffect, tolerance) is not true))
        {
            return false;
        }

        // Mask flags and color compare exactly, blur radius with the tolerance.
        if (settings.IsMaskVisible != IsMaskVisible ||
            settings.ShowSourceRegion != ShowSourceRegion ||
            settings.MaskBlurRadius.IsEquivalent(MaskBlurRadius, tolerance) is not true ||
            settings.MaskColor != MaskColor ||
            settings.MaskOpacity.IsEquivalent(MaskOpacity) is not true)
        {
            return false;
        }

        if (settings.SyncAnnotations != SyncAnnotations)
            return false;

        return true;
    }

    /// <summary>
    /// Fills every option list with presets. Each Option pairs a value with a setter that writes
    /// the matching property on this instance and a test that reports whether the current property
    /// matches that value, so a list only works for the instance that built it. Null entries sit
    /// between groups of presets.
    /// </summary>
    private void InitializeOptions(bool doNotPopulateStyles = false)
    {
        // Connector presets are polygons differing only in brush: width 6 gradient strokes for the
        // outline pair, gradient fills for the rest. The first color argument is alpha, so in
        // Black Outline the stroke goes from transparent at 0.1 to opaque at 1, and the Reversed
        // form swaps which end is opaque; Gray runs from alpha 153 at 0 to transparent at 0.7, and
        // Gray Reversed from transparent at 0.3 to 153 at 1. None sets Connector to null and
        // matches only while it is null.
        ConnectorOptions.SetItems(new Option<CanvasDrawing>?[]
        {
            new("Black Outline", new CanvasDrawing<FilledStyle>
            {
                Shape = new Polygon(),
                Style =
                {
                    Stroke = new Stroke
                    {
                        Brush = new LinearGradientBrush
                        {
                            GradientBegin = new Point(0, 0),
                            GradientEnd = new Point(0, 1),
                            Stops =
                            {
                                new GradientStop { Offset = 0.1f, BlendColor = new Color(0, 34, 34, 34) },
                                new GradientStop { Offset = 1, BlendColor = new Color(255, 34, 34, 34) }
                            }
                        },
                        Thickness = 6
                    }
                }
            }, v => Connector = v, v => Connector?.IsEquivalent(v) == true),
            new("Black Outline Reversed", new CanvasDrawing<FilledStyle>
            {
                Shape = new Polygon(),
                Style =
                {
                    Stroke = new Stroke
                    {
                        Brush = new LinearGradientBrush
                        {
                            GradientBegin = new Point(0, 0),
                            GradientEnd = new Point(0, 1),
                            Stops =
                            {
                                new GradientStop { Offset = 0.9f, BlendColor = new Color(0, 34, 34, 34) },
                                new GradientStop { Offset = 0, BlendColor = new Color(255, 34, 34, 34) }
                            },
                        },
                        Thickness = 6
                    }
                }
            }, v => Connector = v, v => Connector?.IsEquivalent(v) == true),


            new("Gray", new CanvasDrawing<FilledStyle>
            {
                Shape = new Polygon(),
                Style =
                {
                    Fill = new LinearGradientBrush
                    {
                        GradientBegin = new Point(0, 0),
                        GradientEnd = new Point(0, 1),
                        Stops =
                        {
                            new GradientStop { Offset = 0, BlendColor = new Color(153, 102, 102, 102) },
                            new GradientStop { Offset = 0.7f, BlendColor = new Color(0, 102, 102, 102) }
                        }
                    }
                }
            }, v => Connector = v, v => Connector?.IsEquivalent(v) == true),
            new("Gray Reversed", new CanvasDrawing<FilledStyle>
            {
                Shape = new Polygon(),
                Style =
                {
                    Fill = new LinearGradientBrush
                    {
                        GradientBegin = new Point(0, 0),
                        GradientEnd = new Point(0, 1),
                        Stops =
                        {
                            new GradientStop { Offset = 0.3f, BlendColor = new Color(0, 102, 102, 102) },
                            new GradientStop { Offset = 1, BlendColor = new Color(153, 102, 102, 102) }
                        }
                    }
                }
            }, v => Connector = v, v => Connector?.IsEquivalent(v) == true),


            new("Purple", new CanvasDrawing<FilledStyle>
            {
                Shape = new Polygon(),
                Style =
                {
                    Fill = new LinearGradientBrush
                    {
                        GradientBegin = new Point(0, 0),
                        GradientEnd = new Point(0, 1),
                        Stops =
                        {
                            new GradientStop { Offset = 0, BlendColor = new Color(96, 255, 255, 255) },
                            new GradientStop { Offset = 1, BlendColor = new Color(160, 80, 37, 80) }
                        }
                    }
                }
            }, v => Connector = v, v => Connector?.IsEquivalent(v) == true),
            new("Unicorn", new CanvasDrawing<FilledStyle>
            {
                Shape = new Polygon(),
                Style =
                {
                    Fill = new LinearGradientBrush
                    {
                        GradientBegin = new Point(0, 0),
                        GradientEnd = new Point(0, 1),
                        Stops =
                        {
                            new GradientStop { Offset = 1, BlendColor = new Color(255, 255, 0, 0) },
                            new GradientStop { Offset = 0.8f, BlendColor = new Color(238, 255, 102, 0) },
                            new GradientStop { Offset = 0.6f, BlendColor = new Color(204, 238, 221, 0) },
                            new GradientStop { Offset = 0.4f, BlendColor = new Color(153, 0, 153, 0) },
                            new GradientStop { Offset = 0.2f, BlendColor = new Color(102, 0, 0, 170) },
                            new GradientStop { Offset = 0, BlendColor = new Color(51, 153, 0, 153) }
                        }
                    }
                }
            }, v => Connector = v, v => Connector?.IsEquivalent(v) == true),


            new("White", new CanvasDrawing<FilledStyle>
            {
                Shape = new Polygon(),
                Style =
                {
                    Fill = new LinearGradientBrush
                    {
                        GradientBegin = new Point(0, 0),
                        GradientEnd = new Point(0, 1),
                        Stops =
                        {
                            new GradientStop { Offset = 0, BlendColor = new Color(153, 255, 255, 255) },
                            new GradientStop { Offset = 0.7f, BlendColor = new Color(0, 255, 255, 255) }
                        }
                    }
                }
            }, v => Connector = v, v => Connector?.IsEquivalent(v) == true),
            new("White Reversed", new CanvasDrawing<FilledStyle>
            {
                Shape = new Polygon(),
                Style =
                {
                    Fill = new LinearGradientBrush
                    {
                        Stops =
                        {
                            new GradientStop { Offset = 0.3f, BlendColor = new Color(0, 255, 255, 255) },
                            new GradientStop { Offset = 1, BlendColor = new Color(153, 255, 255, 255) }
                        }
                    }
                }
            }, v => Connector = v, v => Connector?.IsEquivalent(v) == true),

            null,
            new("None", null, v => Connector = v, v => Connector == null) { IsDefault = true }
        }, CancellationToken.None);

        // Blur presets for MaskBlurRadius; None is 0, which CopyTo treats as no blur.
        MaskBlurRadiusOptions.SetItems(new Option<float>?[]
        {
            new ("Slight Blur", 5, v => MaskBlurRadius = v, v => MaskBlurRadius.IsEquivalent(v)),
            new ("Moderate Blur", 10, v => MaskBlurRadius = v, v => MaskBlurRadius.IsEquivalent(v)),
            new ("Intense Blur", 25, v => MaskBlurRadius = v, v => MaskBlurRadius.IsEquivalent(v)),
            null,
            new ("None", 0, v => MaskBlurRadius = v, v => MaskBlurRadius.IsEquivalent(v)) { IsDefault = true }
        }, CancellationToken.None);

        // Unnamed corner radius values; 0 is flagged as the default entry, while SetDefaults
        // assigns 8, which matches the 8 entry.
        PopupCornerRadiusOptions.SetItems(new Option<float>?[]
        {
            new (0,  v => PopupCornerRadius = v, v => PopupCornerRadius.IsEquivalent(v)) { IsDefault = true },
            null,
            new (4,  v => PopupCornerRadius = v, v => PopupCornerRadius.IsEquivalent(v)),
            new (8,  v => PopupCornerRadius = v, v => PopupCornerRadius.IsEquivalent(v)),
            new (12, v => PopupCornerRadius = v, v => PopupCornerRadius.IsEquivalent(v)),
            new (16, v => PopupCornerRadius = v, v => PopupCornerRadius.IsEquivalent(v)),
            new (24, v => PopupCornerRadius = v, v => PopupCornerRadius.IsEquivalent(v)),
            new (36, v => PopupCornerRadius = v, v => PopupCornerRadius.IsEquivalent(v))
        }, CancellationToken.None);

        // Popup presets are drop shadows: the shadows use depth 5 and blur 20, the glows depth 0
        // and a wider blur of 50; None sets PopupEffect to null.
        PopupEffectOptions.SetItems(new Option<Effect?>?[]
        {
            new ("Light Drop Shadow", new DropShadowEffect{ Direction = 270, Color = new Color("#99000000") , BlurRadius = 20, Depth = 5}, v => PopupEffect = v, v => PopupEffect?.IsEquivalent(v) == true),
            new ("Medium Drop Shadow", new DropShadowEffect{ Direction = 270, Color = new Color("#cc000000") , BlurRadius = 20, Depth = 5}, v => PopupEffect = v, v => PopupEffect?.IsEquivalent(v) == true),
            new ("Dark Drop Shadow", new DropShadowEffect{ Direction = 270, Color = Colors.Black , BlurRadius = 20, Depth = 5}, v => PopupEffect = v, v => PopupEffect?.IsEquivalent(v) == true),
            new ("White Glow", new DropShadowEffect{ Direction = 270, Color = Colors.White , BlurRadius = 50, Depth = 0}, v => PopupEffect = v, v => PopupEffect?.IsEquivalent(v) == true),
            new ("Yellow Glow", new DropShadowEffect{ Direction = 270, Color = Colors.BrightYellow , BlurRadius = 50, Depth = 0}, v => PopupEffect = v, v => PopupEffect?.IsEquivalent(v) == true),
            null,
            new ("None", null, v => PopupEffect = v, v => PopupEffect == null) { IsDefault = true }
        }, CancellationToken.None);

        // Thickness presets with 0 as the default entry; 0 is the value for which CopyTo leaves
        // the annotation's stroke unchanged, and SetDefaults assigns 1.
        PopupStrokeThicknessOptions.SetItems(new Option<float>?[]
        {
            new (0, v => PopupStrokeThickness = v, v => PopupStrokeThickness.IsEquivalent(v)) { IsDefault = true },
            null,
            new (0.25f, v => PopupStrokeThickness = v, v => PopupStrokeThickness.IsEquivalent(v)),
            new (0.75f, v => PopupStrokeThickness = v, v => PopupStrokeThickness.IsEquivalent(v)),
            new (1, v => PopupStrokeThickness = v, v => PopupStrokeThickness.IsEquivalent(v)),
            new (2, v => PopupStrokeThickness = v, v => PopupStrokeThickness.IsEquivalent(v)),
            new (3, v => PopupStrokeThickness = v, v => PopupStrokeThickness.IsEquivalent(v)),
            new (4, v => PopupStrokeThickness = v, v => PopupStrokeThickness.IsEquivalent(v)),
            new (5, v => PopupStrokeThickness = v, v => PopupStrokeThickness.IsEquivalent(v)),
            new (6, v => PopupStrokeThickness = v, v => PopupStrokeThickness.IsEquivalent(v)),
            new (7, v => PopupStrokeThickness = v, v => PopupStrokeThickness.IsEquivalent(v)),
            new (8, v => PopupStrokeThickness = v, v => PopupStrokeThickness.IsEquivalent(v)),
            new (9, v => PopupStrokeThickness = v, v => PopupStrokeThickness.IsEquivalent(v)),
            new (10, v => PopupStrokeThickness = v, v => PopupStrokeThickness.IsEquivalent(v)),
            new (12, v => PopupStrokeThickness = v, v => PopupStrokeThickness.IsEquivalent(v)),
            new (14, v => PopupStrokeThickness = v, v => PopupStrokeThickness.IsEquivalent(v)),
            new (16, v => PopupStrokeThickness = v, v => PopupStrokeThickness.IsEquivalent(v)),
            new (18, v => PopupStrokeThickness = v, v => PopupStrokeThickness.IsEquivalent(v)),
            new (20, v => PopupStrokeThickness = v, v => PopupStrokeThickness.IsEquivalent(v)),
            new (40, v => PopupStrokeThickness = v, v => PopupStrokeThickness.IsEquivalent(v)),
            new (60, v => PopupStrokeThickness = v, v => PopupStrokeThickness.IsEquivalent(v)),
            new (80, v => PopupStrokeThickness = v, v => PopupStrokeThickness.IsEquivalent(v)),
            new (100, v => PopupStrokeThickness = v, v => PopupStrokeThickness.IsEquivalent(v)),
        }, CancellationToken.None);


        // Source effects mirror the popup list but with smaller blur and depth, from blur 6 and
        // depth 3 up to blur 20 and depth 10.
        SourceEffectOptions.SetItems(new Option<Effect?>?[]
        {
            new ("Light Drop Shadow", new DropShadowEffect{ Direction = 270, Color = new Color("#99000000") , BlurRadius = 6, Depth = 3}, v => SourceEffect = v, v => SourceEffect?.IsEquivalent(v) == true),
            new ("Medium Drop Shadow", new DropShadowEffect{ Direction = 270, Color = Colors.Black , BlurRadius = 10, Depth = 5}, v => SourceEffect = v, v => SourceEffect?.IsEquivalent(v) == true),
            new ("Dark Drop Shadow", new DropShadowEffect{ Direction = 270, Color = Colors.Black , BlurRadius = 20, Depth = 10}, v => SourceEffect = v, v => SourceEffect?.IsEquivalent(v) == true),
            new ("White Glow", new DropShadowEffect{ Direction = 270, Color = Colors.White , BlurRadius = 15, Depth = 0}, v => SourceEffect = v, v => SourceEffect?.IsEquivalent(v) == true),
            new ("Yellow Glow", new DropShadowEffect{ Direction = 270, Color = Colors.BrightYellow , BlurRadius = 15, Depth = 0}, v => SourceEffect = v, v => SourceEffect?.IsEquivalent(v) == true),
            null,
            new ("None", null, v => SourceEffect = v, v => SourceEffect == null) { IsDefault = true }
        }, CancellationToken.None);

        // The preset instances below are built with true, so they stop here and never build
        // StyleOptions of their own.
        if (doNotPopulateStyles)
            return;

        // Flat preset: the defaults without popup effect, source effect or connector.
        var flatCallout = new CalloutAnnotationSettings();
        flatCallout.SetDefaults(true);
        flatCallout.PopupEffect = null;
        flatCallout.SourceEffect = null;
        flatCallout.Connector = null;

        // Enhanced preset keeps whatever effects and connector SetDefaults picked by position.
        var enhancedCallout = new CalloutAnnotationSettings();
        enhancedCallout.SetDefaults(true);

        // Choosing a style deep-copies the preset into this instance, replacing its values; the
        // test marks a style current when the single-argument IsEquivalent finds these settings
        // equivalent to it.
        StyleOptions.SetItems(new Option<CalloutAnnotationSettings?>?[]
        {
            new("Flat Callout", flatCallout, v =>
            {
                // The option value is nullable, so a null preset is ignored rather than copied.
                if (v is not null)
                    v.CopyTo(this, true);
            }, v => IsEquivalent(v)) { IsDefault = true },
            null,
            new("Enhanced Callout", enhancedCallout, v =>
            {
                if (v is not null)
                    v.CopyTo(this, true);
            }, v => IsEquivalent(v))
        }, CancellationToken.None);
    }

    /// <summary>
    /// Every setter below hands its backing field and the new value to Notifier.SetProperty.
    /// </summary>
    public Thickness PopupMargin
    {
        get => _popupMargin;
        set => Notifier.SetProperty(ref _popupMargin, value);
    }

    public bool IsMaskVisible
    {
        get => _isMaskVisible;
        set => Notifier.SetProperty(ref _isMaskVisible, value);
    }

    public bool ShowSourceRegion
    {
        get => _showSourceRegion;
        set => Notifier.SetProperty(ref _showSourceRegion, value);
    }

    public Color MaskColor
    {
        get => _maskColor;
        set => Notifier.SetProperty(ref _maskColor, value);
    }

    /// <summary>
    /// Expected from 0 to 1, since CopyTo multiplies it by 255 and casts to a byte.
    /// </summary>
    public float MaskOpacity
    {
        get => _maskOpacity;
        set => Notifier.SetProperty(ref _maskOpacity, value);
    }

    public float MaskBlurRadius
    {
        get => _maskBlurRadius;
        set => Notifier.SetProperty(ref _maskBlurRadius, value);
    }

    public Effect? SourceEffect
    {
        get => _sourceEffect;
        set => Notifier.SetProperty(ref _sourceEffect, value);
    }

    public Effect? PopupEffect
    {
        get => _popupEffect;
        set => Notifier.SetProperty(ref _popupEffect, value);
    }

    public Color PopupStrokeColor
    {
        get => _popupStrokeColor;
        set => Notifier.SetProperty(ref _popupStrokeColor, value);
    }

    /// <summary>
    /// Zero keeps CopyTo from building a stroke; any value not equivalent to zero builds one.
    /// </summary>
    public float PopupStrokeThickness
    {
        get => _popupStrokeThickness;
        set => Notifier.SetProperty(ref _popupStrokeThickness, value);
    }

    public float PopupCornerRadius
    {
        get => _popupCornerRadius;
        set => Notifier.SetProperty(ref _popupCornerRadius, value);
    }

    public bool SyncAnnotations
    {
        get => _syncAnnotations;
        set => Notifier.SetProperty(ref _syncAnnotations, value);
    }

    /// <summary>
    /// Null means no connector: CopyTo then leaves the annotation's connector as it was.
    /// </summary>
    public CanvasDrawing? Connector
    {
        get => _connector;
        set => Notifier.SetProperty(ref _connector, value);
    }

    /// <summary>
    /// Each list starts empty and is filled by InitializeOptions; DefaultValuePosition is First for
    /// most lists and Last for StyleOptions, while the corner radius and thickness lists are left
    /// with an empty Options' own settings.
    /// </summary>
    public Options<CanvasDrawing> ConnectorOptions { get; } = new() { DefaultValuePosition = OptionPosition.First };

    public Options<float> MaskBlurRadiusOptions { get; } = new() { DefaultValuePosition = OptionPosition.First };

    public Options<float> PopupCornerRadiusOptions { get; } = [];

    public Options<Effect?> PopupEffectOptions { get; } = new() { DefaultValuePosition = OptionPosition.First };

    public Options<float> PopupStrokeThicknessOptions { get; } = [];

    public Options<Effect?> SourceEffectOptions { get; } = new() { DefaultValuePosition = OptionPosition.First };

    public Options<CalloutAnnotationSettings?> StyleOptions { get; } = new() { DefaultValuePosition = OptionPosition.Last };
}
