/*
 * Serializes drawing effects into one flat DTO whose properties cover drop shadow, blur and
 * overlay effects. The constructor fills only the properties that apply to the effect's runtime
 * type. CopyTo applies them only to the matching type on the destination, so values for another
 * kind of effect are ignored. BlurRadius and Color are shared by more than one effect kind.
 */
using System.Xml.Serialization;
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;

namespace OblaRo.Dto
{
  [XmlType("Effect")]
  public class EffectDto : CreateableDto<Effect>
  {
    public EffectDto() : base("Effect") { }
    public EffectDto(Effect effect) : base(effect, "Effect")
    {
      // The type checks are separate ifs rather than else-if, so an effect that is more than one
      // of these types gets each matching group of properties filled.
      if (effect is DropShadowEffect dropShadowEffect)
      {
        BlurRadius = Dto.Create(dropShadowEffect.BlurRadius);
        Direction = Dto.Create(dropShadowEffect.Direction);
        Color = Dto.Create(dropShadowEffect.Color);
        Depth = Dto.Create(dropShadowEffect.Depth);
      }

      if (effect is BlurEffect blurEffect)
      {
        BlurChildren = Dto.Create(blurEffect.BlurChildren);
        BlurRadius = Dto.Create(blurEffect.BlurRadius);
        UseFeatheredEdges = Dto.Create(blurEffect.UseFeatheredEdges);
      }

      if (effect is OverlayEffect overlayEffect)
      {
        Color = Dto.Create(overlayEffect.Color);
      }
      
      // OwnerId stays null when the effect has no owner, so no owner is written.
      if (effect.OwnerId.HasValue)
        OwnerId = Dto.Create(effect.OwnerId.Value);
    }

    public override void CopyTo(Effect destination, bool deepCopy = false)
    {
      if (OwnerId.TryGetValue(out var ownerId))
        destination.OwnerId = ownerId;

      // The destination's concrete type decides which properties are read. A DTO holding blur
      // values that is copied onto a drop-shadow effect sets only the shadow fields.
      if (destination is DropShadowEffect dropShadowEffect)
      {
        if (Depth.TryGetValue(out var depth))
          dropShadowEffect.Depth = depth;

        if (Direction.TryGetValue(out var dir))
          dropShadowEffect.Direction = dir;
        
        if (BlurRadius.TryGetValue(out var blurRadius))
          dropShadowEffect.BlurRadius = blurRadius;

        if (Color.TryGetValue(out var color))
          dropShadowEffect.Color = color;
      }
      
      if (destination is BlurEffect blurEffect)
      {
        if (BlurRadius.TryGetValue(out var blurRadius))
          blurEffect.BlurRadius = blurRadius;
        
        if (BlurChildren.TryGetValue(out var blurChildren))
          blurEffect.BlurChildren = blurChildren;
        
        if (UseFeatheredEdges.TryGetValue(out var useFeatheredEdges))
          blurEffect.UseFeatheredEdges = useFeatheredEdges;
      }

      if (destination is OverlayEffect overlayEffect)
      {
        if (Color.TryGetValue(out var color))
          overlayEffect.Color = color;
      }
    }

    public ValueDto<bool> UseFeatheredEdges { get; set; }
    public ValueDto<float> BlurRadius { get; set; }
    public ValueDto<bool> BlurChildren { get; set; }
    public ValueDto<Color> Color { get; set; }
    public ValueDto<float> Depth { get; set; }
    public ValueDto<float> Direction { get; set; }
    public ValueDto<int> OwnerId { get; set; }
  }
}
