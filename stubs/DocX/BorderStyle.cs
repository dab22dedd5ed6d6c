// Stand-in for DocX (not served here): border line styles; the part after "Tcbs_" is the w:val written.
namespace Novacode;

public enum BorderStyle
{
    Tcbs_single,
}
