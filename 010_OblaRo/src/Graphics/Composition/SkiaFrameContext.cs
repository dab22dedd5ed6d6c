using OblaRo.Collections;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Rendering;
using OblaRo.Media;
using OblaRo.Spatial;
using SkiaSharp;
using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// Holds the frame context for rendering using Skia graphics API.
/// </summary>
[ServiceRegistration(
   typeof(ISkiaFrameContext)
)]
public sealed class SkiaFrameContext : FrameContext, ISkiaFrameContext
{

   private readonly SkiaImageCache                     _imageCache;
   private readonly HashSet<ISkiaAudiovisualSessionPlayer> _renderedPlayers
      = new HashSet<ISkiaAudiovisualSessionPlayer>();
   private          ISkiaRenderTarget?                 _renderTarget;

   public SkiaFrameContext(
      FrameRenderInfo renderInfo,
      IBindingContext bindingContext,
      SkiaImageCache  imageCache
   )
      : base(renderInfo, bindingContext)
   {
      _imageCache = imageCache;
   }

   public bool TryBeginRender(
      IRenderTarget<ISkiaFrameContext> renderTarget,
      SizeI                            resolution,
      [NotNullWhen(true)]
      out SkiaRenderContext? renderContext
   )
   {
      // Only Skia targets are accepted; any other target type is a caller error, not a failed
      // begin.
      if (renderTarget is not ISkiaRenderTarget skia)
         throw new ArgumentException($"The render target must be an {nameof(ISkiaRenderTarget)}, not {renderTarget.GetType().Name}.", nameof(renderTarget));
      // A false return leaves the previously stored target and no render context, so the caller
      // must not draw.
      if (!skia.BeginRender(resolution))
      {
         renderContext = null;
         return false;
      }
      // Stored for the model viewport keys built while filling visuals for this render.
      _renderTarget = skia;
      renderContext = new SkiaRenderContext(skia.Canvas, skia.Surface);
      return true;
   }

   public void EndRender(
      IRenderTarget<ISkiaFrameContext> renderTarget,
      IEnumerable<ExtentI>             dirtyRects,
      bool                             presentable = true
   )
   {
      if (renderTarget is not ISkiaRenderTarget skia)
         throw new ArgumentException($"The render target must be an {nameof(ISkiaRenderTarget)}, not {renderTarget.GetType().Name}.", nameof(renderTarget));
      skia.EndRender(dirtyRects, presentable);
   }

   public SKMatrix GetSkiaMatrix(
      Id<Visual> visualId,
      IRenderFrame frame
   )
   {
      return frame.GetLayoutResult(visualId).LocalTransform.ToSKMatrix();
   }

   public SkiaContent GetSkiaFill(
      Visual visual
   )
   {
      try
      {
         return visual.Style.Fill switch
         {
            Brush.Content content when visual.Key.TryGetMediaDescriptor(out var media)
                    => GetSkiaFill(content, media, visual.Id),
            Brush.LinearGradient gradient
                    => GetSkiaFill(gradient),
            Brush.SolidColor solidColor
                    => GetSkiaFill(solidColor),
            _       => new SkiaContent.Empty()
         };
      }
      catch (Exception) // Internal try/catch as the software context itself uses callbacks, so can't overall wrap.
      {
         // The flag is overwritten only on failure here, so a caller must read it straight after
         // this call and before the next visual.
         ContentFaulted = true;
         return new SkiaContent.Empty();
      }
   }

   /// <summary>
   /// Set by <see cref="GetSkiaFill(Visual)"/> if the current visual could not resolve any fill paint (eg. no media content).
   /// Only valid until the next call of <see cref="GetSkiaFill(Visual)"/>
   /// </summary>
   public bool ContentFaulted { get; private set; }

   /// <summary>
   /// All players will not be called until after the current render, so textures not used this frame won't update.
   /// It's hard to tell if they are used or not, however, so we have to take unused frames here.
   /// A player might have been used more than once within the one composition.
   /// </summary>
   public void TakeUndrawnFrames()
   {
      // A player can appear in several resolved bindings, so the rendered set, not this loop,
      // keeps each player advanced once.
      foreach (var res in ResolvedBindings)
         if (res.Content is IPlaybackSource ps
          && ps.Player is ISkiaAudiovisualSessionPlayer player)
            try
            {
               // Only prebuffering players not already drawn this frame get SkipFrame; Add
               // returning false means the frame was consumed by a draw, and skipping it too would
               // advance the player twice.
               if (player.Status.State == PlaybackState.Prebuffering
                && _renderedPlayers.Add(player))
                  player.SkipFrame();
            }
            catch (Exception) { /*That's the end of the playback, we'll clean it next frame*/ }
   }

   public SkiaContent GetSkiaFill(Brush.SolidColor brush)
      => new SkiaContent.SolidColor(brush.Color.ToSKColor());

   public SkiaContent GetSkiaFill(Brush.LinearGradient brush)
      => new SkiaContent.LinearGradient(brush, SKShaderTileMode.Clamp);

   public SkiaContent GetSkiaFill(
      Brush.Content            brush,
      MediaDescriptor media,
      Id<Visual>              visualId
   )
   {
      // Image content takes priority over video and model content for the same visual.
      if (this.TryResolveImage(visualId, out var imageResult))
      {
         var image = imageResult.Image;
         if (image != null)
         {
            // The decode runs only on a cache miss; a null decode result yields empty content
            // rather than an image.
            var sk = _imageCache.GetOrAdd(image, () => SkiaRasterDecoder.Decode(image!));
            return sk is null
               ? new SkiaContent.Empty()
               : new SkiaContent.Image(sk);
         }
      }
      if (this.TryResolveContent<IPlaybackSource>(visualId, ResourceKind.Fill, out var playbackSource)
       && playbackSource?.Player is ISkiaAudiovisualSessionPlayer player)
      {
         // The set is shared with TakeUndrawnFrames, so each player is rendered or skipped at most
         // once per frame even when several visuals or bindings use it.
         if (_renderedPlayers.Add(player))
            player.EnsureRendered();
         if (player.CurrentFrameImage is { } skiaFrame)
            return new SkiaContent.Video(skiaFrame);
      }
      if (this.TryResolveContent<IModelSource>(visualId, ResourceKind.Fill, out var modelSource)
       && modelSource?.Model is SkiaModelScene skiaModel)
      {
         // Out is explicitly allowed to be null; in this case take a default 4:3 landscape viewport.
         var viewport = ResolvedBindings
                      .FirstOrDefault(b => b.Kind == ResourceKind.Fill
                                        && b.Request.VisualId == visualId)
                     ?.Request.KnownOutputResolution;
         // A missing, zero or negative resolution falls back to 1440x1080, a 4:3 landscape
         // viewport.
         if (viewport is not { Width: > 0, Height: > 0 })
            viewport = new SizeI(1440, 1080);
         ModelPose? pose = null;
         // A pose needs both an animation index on the descriptor and a playback position from a
         // player bound to the same visual; otherwise the model renders unposed.
         if (media is MediaDescriptor.Model { AnimationIndex: { } animationIndex }
          && this.TryResolveContent<IPlaybackSource>(visualId, ResourceKind.Fill, out var animSource)
          && animSource?.Player?.Position is { } animPosition)
            pose = new ModelPose(animationIndex, animPosition);
         // The viewport key includes the current render target, so TryBeginRender must have
         // succeeded first, or the null-forgiving access fails.
         var skImage = skiaModel.EnsureRendered(
            new ModelViewportKey(_renderTarget!, visualId),
            brush.Camera ?? ModelCamera.Default, viewport.Value, pose,
            brush.Environment, brush.CustomEnvironment, brush.HiddenNodes
         );
         if (skImage is not null)
         {
            // A model requests bloom against black via brush.BloomStrength; PBR emissive is black when off,
            // so it has no effect.  Skipped untouched when the model has nothing bright enough to bloom.
            var bloom = skiaModel.HasEmissive && skiaModel.CurrentFrameBlooms ? brush.BloomStrength : 0f;
            return new SkiaContent.Model(skImage, bloom, brush.Background?.ToSKColor(), skiaModel.CurrentFrameSource);
         }
      }
      return new SkiaContent.Empty();
   }

}
