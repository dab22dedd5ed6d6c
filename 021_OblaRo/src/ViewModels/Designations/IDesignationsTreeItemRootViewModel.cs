namespace OblaRo.ViewModels.Designations
{
    /// <summary>
    /// The root of the designation lists tree: a designation tree item that also answers as the
    /// tree's record root.
    /// </summary>
    public interface IDesignationsTreeItemRootViewModel : IDesignationsTreeItemViewModel, ITreeRecordRootViewModel
    {
    }
}
