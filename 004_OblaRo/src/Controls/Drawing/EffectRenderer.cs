/*
 * Pairs an effect with the CanvasDrawingVisual it renders for, and the generic subclass only
 * narrows Effect by cast. On detach, the platform effect is removed from the target only if it is
 * still the one this renderer set.
 */
using System.Windows.Media;
using OblaRo.Drawing.Effects;
using OblaRo.Services;
using OblaRo.Spatial;
using OblaRo.Threading;
using IDispatcher = OblaRo.Threading.IDispatcher;

namespace OblaRo.Controls.Drawing;

public abstract class EffectRenderer<TEffect> : EffectRenderer where TEffect : Effect
{
    public EffectRenderer(TEffect effect, CanvasDrawingVisual owner) : base(effect, owner)
    {
    }

    public new TEffect Effect => (TEffect)base.Effect;
}

public abstract class EffectRenderer : EffectRendererBase
{
    public EffectRenderer(Effect effect, CanvasDrawingVisual owner) : base(owner)
    {
        Effect = effect;
    }
    protected override void OnDetached()
    {
        var target = Target;

        base.OnDetached();

        if (target is not null && target.Effect is not null && target.Effect == PlatformEffect)
        {
            target.Effect = null;
        }
    }

    /// <summary>
    /// Explicit cast, which throws if the context's media provider is not an IWpfMediaProvider.
    /// </summary>
    protected IWpfMediaProvider MediaProvider => (IWpfMediaProvider)Owner.CanvasContext.MediaProvider;
    protected System.Windows.Media.Effects.Effect? PlatformEffect { get; set; }
    public Effect Effect { get; }
}
