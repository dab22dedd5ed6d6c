/*
 * A tree-node placeholder whose only behaviour is its display name: a plain loading label, or one
 * giving how many more items remain.
 */
using OblaRo.Data;
using OblaRo.Models;

namespace OblaRo.ViewModels;

public class PlaceholderRecord : CaseRecord<PlaceholderRecord>, ITreeNodeItemPlaceholder
{
    public PlaceholderRecord(IDataContext dataContext)
        : base(dataContext)
    {
        this.Name = "Loading...";
    }

    public PlaceholderRecord(int count, IDataContext dataContext)
        : base(dataContext)
    {
        this.Name = $"Loading {count:N0} more...";
    }
}
