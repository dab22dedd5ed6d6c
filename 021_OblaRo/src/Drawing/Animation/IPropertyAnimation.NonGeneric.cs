namespace OblaRo.Drawing.Animation;

/// <summary>
/// An animation of one property of a target, whatever the property's type; see
/// <see cref="IPropertyAnimation{TValue}"/>.
/// </summary>
public interface IPropertyAnimation : IAnimation
{
}
