// Stand-in for DocX (not served here): underline styles.
namespace Novacode;

public enum UnderlineStyle
{
    singleLine,
}
