/*
 * Lists the two page orientations, portrait and landscape.
 */
namespace OblaRo.Models;

public enum PageOrientation
{
    Portrait,
    Landscape,
}
