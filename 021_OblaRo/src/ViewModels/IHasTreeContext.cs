namespace OblaRo.ViewModels;

/// <summary>
/// Represents a view-model that contains a tree view.
/// </summary>
public interface IHasTreeContext
{
    /// <summary>
    /// Gets the context of the tree view contained by this view-model.
    /// </summary>
    ITreeContext TreeContext { get; }
} // interface IHasTreeContext

/// <summary>
/// Represents a view-model that contains a tree view.
/// </summary>
/// <typeparam name="TTreeContext">
/// The type of context for the tree view contained by this view-model.
/// </typeparam>
public interface IHasTreeContext<TTreeContext> where TTreeContext : ITreeContext
{
    /// <summary>
    /// Gets the context of the tree view contained by this view-model.
    /// </summary>
    TTreeContext TreeContext { get; }
} // interface IHasTreeContext
