namespace OblaRo.ViewModels
{
    public enum TreeSelectionMode
    {
        /// <summary>
        /// No current selection mode, and you may select one item.
        /// </summary>
        None,
        Single,
        /// <summary>
        /// Multi-selection of siblings (items with the same parent)
        /// </summary>
        Siblings,
        /// <summary>
        /// Numerically 3: Siblings (2) or Single (1), with None (0) adding nothing.
        /// </summary>
        Any = Siblings | Single | None
    }
}
