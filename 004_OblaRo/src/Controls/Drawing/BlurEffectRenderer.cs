using System.Windows;
using System.Windows.Media;
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Extensions;
using PlatformBlurEffect = System.Windows.Media.Effects.BlurEffect;

namespace OblaRo.Controls.Drawing;



public class BlurEffectRenderer : EffectRenderer<BlurEffect>
{
    public BlurEffectRenderer(BlurEffect effect, CanvasDrawingVisual owner) : base(effect, owner)
    {
        // Only an unfeathered blur needs the mask; feathered edges are left to fade past the
        // item's outline.
        IsMaskRequired = !Effect.UseFeatheredEdges;
    }

    protected override void OnAttaching()
    {
        ScaledEffect = (BlurEffect) Effect.Clone(true);
        // The capture is rendered at CaptureScale, so the radius is divided by its largest axis to
        // keep the on-screen blur the same; for example, a radius of 10 at scale 2 becomes 5.
        ScaledEffect.BlurRadius = Effect.BlurRadius / Owner.CaptureScale.LargestDimension;
        
        if (Effect.BlurChildren)
        {
            Target = Owner.AllContent;
        }
        else
        {
            Target = Owner.Background;
        }
        
        // Called last, so ScaledEffect and Target are already set when the base attach runs.
        base.OnAttaching();
    }

    
    protected override void OnDetached()
    {
        base.OnDetached();
        // Cleared after the base detach, so the target no longer draws the blur once detached.
        Target.Effect = null;
    }

    protected override bool OnUpdating()
    {
        base.OnUpdating();

        if (Target.Effect is PlatformBlurEffect pe && pe != PlatformEffect)
        {
            // target effect is not our own, do not manipulate
            return false;
        }

        // compare current effect properties with those set on the target
        var blurEffect = Target.Effect as PlatformBlurEffect;
        if (!ScaledEffect.BlurRadius.IsEquivalent(
                (float) (blurEffect?.Radius ?? 0d)))
        {
            blurEffect = null;
        }

        MaskPadding = Owner.Item.Overscan;

        // if no existing, create
        if (blurEffect == null)
        {
            blurEffect = MediaProvider.GetPlatformEffect(ScaledEffect, Owner.CanvasContext) as PlatformBlurEffect;

            // if unable to create new effect, set empty
            if (blurEffect == null)
            {
                Target.Effect = null;
                return false;
            }
        }

        // freeze new (this allows rendering on background threads)
        if (blurEffect.CanFreeze)
        {
            blurEffect.Freeze();
        }
        
        // assign our effect
        PlatformEffect = blurEffect;
        Target.Effect = blurEffect;

        // if we are recaching, we need to invalidate the cached blur after a delay
        // to allow time for the image to save and load (noting we're on background thread here)
        // we need to invalidate the cache after the delay which requires a dispatch
        var cacheContext = Owner?.CacheContext;
        if (cacheContext != null)
        {
            // Not awaited, so OnUpdating returns true before the invalidation runs, and every
            // update schedules its own invalidation.
            Task.Run(async () =>
            {
                await Task.Delay(1000);
                await Owner.Dispatcher.InvokeAsync(() =>
                {
                    cacheContext.InvalidateCache(true);
                });

            });
        }

        return true;
    }

    protected override void OnUpdated()
    {
        base.OnUpdated();
    }

    private BlurEffect ScaledEffect { get; set; }
}
