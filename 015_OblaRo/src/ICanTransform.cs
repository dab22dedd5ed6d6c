/*
 * Declares a type that produces a T from an ITransform.
 */
namespace OblaRo;

public interface ICanTransform<out T>
{
    T Transform(ITransform matrix);
}
