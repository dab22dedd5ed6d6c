// Stand-in for DocX (not served here): the footers that DocX.AddFooters adds.
namespace Novacode;

public class Footers
{
    /// <summary>The footer of every page but the first (Word's default footer).</summary>
    public Footer odd;

    /// <summary>The footer of the first page, shown when DocX.DifferentFirstPage is set.</summary>
    public Footer first;
}
