/*
 * Exposes a Color for types that carry one.
 */
using OblaRo.Drawing;

namespace OblaRo;

public interface IHasColor
{
    Color Color { get; }
}
