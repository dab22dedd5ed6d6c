// Stand-in for DocX (not served here): paragraph alignment; the names are WordprocessingML's w:jc values.
namespace Novacode;

public enum Alignment
{
    left,
    center,
}
