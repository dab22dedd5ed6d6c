namespace OblaRo.Drawing
{
#nullable enable

    /// <summary>
    /// Provides the base class for a constituent item of a <see cref="Brush"/>.
    /// </summary>
    public abstract class BrushElement : ConstructibleBase<BrushElement>, ICanTransform<BrushElement>
    {
        /// <summary>
        /// Creates a transformed clone of the brush using the specified transformation matrix.
        /// </summary>
        /// <param name="matrix">The transformation matrix.</param>
        /// <returns>A transformed brush.</returns>
        public virtual BrushElement Transform(ITransform matrix)
        {
            // The default ignores the matrix and returns Clone(true). Elements whose content
            // depends on geometry must override this.
            return Clone(true);
        }
    }
#nullable disable
}
