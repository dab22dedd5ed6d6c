namespace OblaRo.Presentation.Commands
{
    /// <summary>Where an added pane goes.</summary>
    public enum PaneAddScope
    {
        /// <summary>
        /// Explicit values keep the meaning fixed if members are reordered.
        /// </summary>
        ActivePane = 0,
        AllPanes = 1,
        Floating = 2
    }
}
