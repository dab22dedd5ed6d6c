namespace OblaRo.ViewModels;

/// <summary>
/// Marks an item that only holds a tree node's place; its node cannot be selected.
/// </summary>
public interface ITreeNodeItemPlaceholder
{
}
