namespace OblaRo.Models
{
    /// <summary>
    /// Describes the available workspace presets.
    /// </summary>
    public enum WorkspacePresetKind
    {
        /// <summary>
        /// No preset.
        /// </summary>
        None = 0,

        /// <summary>
        /// Workspace for adding media.
        /// </summary>
        AddMedia = 1,

        /// <summary>
        /// Workspace for annotating media.
        /// </summary>
        Annotate = 2,

        /// <summary>
        /// Workspace for building notebooks.
        /// </summary>
        BuildNotebooks = 3,

        /// <summary>
        /// Workspace for creating designations.
        /// </summary>
        CreateDesignations = 4,

        /// <summary>
        /// Workspace for linking media.
        /// </summary>
        LinkMedia = 5,

        /// <summary>
        /// Workspace for presenting designations.
        /// </summary>
        PresentDesignations = 6,
    }
}
