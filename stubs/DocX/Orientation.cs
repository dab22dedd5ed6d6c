// Stand-in for DocX (not served here): page orientation.
namespace Novacode;

public enum Orientation
{
    Portrait,
    Landscape,
}
