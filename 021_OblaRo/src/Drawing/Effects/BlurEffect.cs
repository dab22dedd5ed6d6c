namespace OblaRo.Drawing.Effects;

/// <summary>
///   Represents a blurring stroke which can be applied to an <see cref="ImageCanvas"/>.
/// </summary>
public class BlurEffect : Effect<BlurEffect>
{
   private float _blurRadius;
   private bool _blurChildren;
   private bool _useFeatheredEdges;

   /// <summary>
   ///   Initializes a <see cref="BlurEffect"/> object.
   /// </summary>
   public BlurEffect() { }

   /// <summary>
   ///    Initializes a <see cref="BlurEffect"/> object.
   /// </summary>
   public BlurEffect(float blurRadius)
   {
      BlurRadius = blurRadius;
      // This constructor enables BlurChildren, while the parameterless one leaves it false.
      BlurChildren = true;
   }

   public override Effect Transform(ITransform matrix)
   {
      var effect = (BlurEffect)base.Transform(matrix);
      effect.BlurRadius = matrix.Transform(BlurRadius);
      return effect;
   }

   public override void CopyTo(Effect destination, bool copyPlatformInstanceReference, bool deepCopy)
   {
      base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);

      // Destinations that are not BlurEffect receive only the base properties.
      BlurEffect objDest = destination as BlurEffect;
      if (objDest != null)
      {
         objDest.BlurRadius = BlurRadius;
         objDest.BlurChildren = BlurChildren;
         objDest.UseFeatheredEdges = UseFeatheredEdges;
      }
   }

   /// <summary>
   ///   Determines whether this image is actually blurred.
   /// </summary>
   public bool IsBlurred => !BlurRadius.IsEquivalentToZero();

   /// <summary>
   ///   Gets or sets whether this blurring stroke applies filtering effects to the
   ///   children of the <see cref="ImageCanvas"/>.
   /// </summary>
   public bool BlurChildren
   {
      get => _blurChildren;
      // These setters raise property notifications only; no separate change event is raised here.
      set => Notifier.SetProperty(ref _blurChildren, value);
   }

   /// <summary>
   ///   Gets or sets the blur amount.
   /// </summary>
   public float BlurRadius
   {
      get => _blurRadius;
      set => Notifier.SetProperty(ref _blurRadius, value);
   }

   /// <summary>
   ///    Gets or sets whether the image's edges get feathered.
   /// </summary>
   public bool UseFeatheredEdges
   {
      get => _useFeatheredEdges;
      set => Notifier.SetProperty(ref _useFeatheredEdges, value);
   }

   /// <summary>
   ///   Determines whether two objects are equivalent.
   /// </summary>
   /// <param name="other">
   ///   The object comparing to this object.
   /// </param>
   /// <param name="tolerance">
   ///   The tolerance for comparing percision values.
   /// </param>
   /// <returns>
   ///   True if the objects are equivalent; otherwise false.
   /// </returns>
   public override bool IsEquivalent(object? other, Tolerance tolerance)
   {
      if (other is not BlurEffect objBlurEffect)
      {
         return false;
      }
      // BlurChildren takes no part in equivalence. Only feathering and radius are compared.
      if (UseFeatheredEdges != objBlurEffect.UseFeatheredEdges)
      {
         return false;
      }
      if (!BlurRadius.IsEquivalent(objBlurEffect.BlurRadius, tolerance))
      {
         return false;
      }
      return true;
   }
}
