namespace OblaRo.Presentation.Commands
{
    /// <summary>Which edge of this pane a new row attaches to.</summary>
    public enum PaneEdge
    {
        /// <summary>
        /// Explicit values keep the meaning fixed if members are reordered.
        /// </summary>
        Left = 0,
        Right = 1,
        Above = 2,
        Below = 3
    }
}
