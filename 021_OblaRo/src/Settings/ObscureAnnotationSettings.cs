/*
 * Holds the settings for an annotation that hides what lies beneath it. It adds an effect kind, an
 * effect strength and a fill-visibility flag on top of the filled-annotation settings. SetDefaults
 * runs the base defaults first, then builds the strength option list, then overrides fill color,
 * stroke, opacity and the obscure fields. Every setter goes through Notifier.SetProperty. Effect
 * also raises change notices for its two boolean views, IsBlurEffect and IsPixelateEffect, so
 * bindings to either view stay in step.
 */
namespace OblaRo.Settings;

using System.Collections.Generic;

using OblaRo.Collections;
using OblaRo.Drawing.Annotations;
using OblaRo.Extensions;

public class ObscureAnnotationSettings : FilledAnnotationSettings
{
    private float _effectStrength;
    private ObscureEffect _effect;
    private bool _isFillVisible;

    /// <summary>
    /// The base defaults run first, so the fill color, stroke thickness and opacity assigned here
    /// replace whatever the base set.
    /// </summary>
    public override void SetDefaults()
    {
        base.SetDefaults();
        
        InitializeOptions();
        
        FillColor = new Drawing.Color("#888");
        StrokeThickness = 0;
        EffectStrength = 2.0f;
        Effect = ObscureEffect.Blur;
        IsFillVisible = false;
        Opacity = 0.5f;
    }
    
    public override void CopyTo(AnnotationSettings destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);
        
        // Only a destination of this same type receives the obscure fields; any other settings
        // type gets just the base copy.
        if (destination is ObscureAnnotationSettings settings)
        {
            settings.EffectStrength = EffectStrength;
            settings.Effect = Effect;
            settings.IsFillVisible = IsFillVisible;
  }
}

public override void CopyTo(Annotation destination, bool deepCopy = false)
{
    base.CopyTo(destination, deepCopy);
}

private void InitializeOptions()
          {
          // Each option pairs a label with a strength. Choosing an option assigns EffectStrength,
          // and an option counts as current when IsEquivalent matches. For example, the default
          // strength of 2.0 marks "Moderate" as current.
          EffectStrengthOptions.SetItems(
                ReadOnlyArray.ToReadOnly(new Option<float>[]
                {
                    new("Light", 1.0f, v=> EffectStrength = v, v => EffectStrength.IsEquivalent(v)),
                    new("Moderate", 2.0f, v=> EffectStrength = v, v => EffectStrength.IsEquivalent(v)),
                    new("Heavy", 4.0f, v=> EffectStrength = v, v => EffectStrength.IsEquivalent(v)),
                    new("Very Heavy", 8.0f, v=> EffectStrength = v, v => EffectStrength.IsEquivalent(v))
                }));
}

public ObscureEffect Effect
{
    get => _effect;
    set
    {
        // An unchanged value returns here, so none of the derived notices below fire.
        if (!Notifier.SetProperty(ref _effect, value))
        {
            return;
        }
        
        OnPropertyChanged(nameof(IsBlurEffect));
        OnPropertyChanged(nameof(IsPixelateEffect));
        OnPropertyChanged(nameof(Effect));
    }
}

public bool IsBlurEffect
{
    get => _effect == ObscureEffect.Blur;
    set
    {
        // Assigning false does nothing; the effect only changes when the other flag is set to
        // true.
        if (value)
        {
            Effect = ObscureEffect.Blur;
        }
    }
}

public bool IsPixelateEffect
{
    get { return _effect == ObscureEffect.Pixelate; }
    set
    {
        if (value)
        {
            Effect = ObscureEffect.Pixelate;
        }
    }
}

public bool IsFillVisible
{
    get { return _isFillVisible; }
    set
    {
        Notifier.SetProperty(ref _isFillVisible, value);
    }
}

public float EffectStrength
{
    get => _effectStrength;
    set => Notifier.SetProperty(ref _effectStrength, value);
}

public Options<float> EffectStrengthOptions { get; } = new();
}
