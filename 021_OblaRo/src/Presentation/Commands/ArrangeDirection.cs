namespace OblaRo.Presentation.Commands
{
    /// <summary>
    /// Describes the directions for arranging a drawing surface.
    /// </summary>
    public enum ArrangeDirection
    {
        /// <summary>
        /// Arrange to the front.
        /// </summary>
        ToFront,

        /// <summary>
        /// Arrange one more to the front.
        /// </summary>
        Forward,

        /// <summary>
        /// Arrange one more to the back.
        /// </summary>
        Backward,

        /// <summary>
        /// Arrange to the back.
        /// </summary>
        ToBack,
    }
}
