// Stand-in for DocX (not served here): a cell border, written as a thin (half-point) automatic-colour line.
namespace Novacode;

public class Border
{
    public BorderStyle Tcbs { get; set; } = BorderStyle.Tcbs_single;
}
